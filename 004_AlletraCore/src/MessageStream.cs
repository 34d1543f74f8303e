/*
 * Rebuilds one streamed message from JSON events passed one at a time to Apply, which files
 * content blocks by their index and returns a live item only for non-empty text and for the start
 * of a tool call. Text and tool-input fragments build up in per-index builders and are written
 * into their block later, while thinking and signature fragments are appended straight onto the
 * block. Usage fields come from the start and delta events, and the stop reason from
 * message_delta. Reply can be called at any point, since it does not check Completed. It writes
 * the gathered text into the blocks and returns them in index order, keeping a thinking block only
 * if it has a signature.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>Reassembles one stream into the content blocks the next request needs.</summary>
public sealed class MessageStream
{
    /// <summary>
    /// The sorted key makes Reply emit blocks in index order, whatever order their events arrived
    /// in.
    /// </summary>
    private readonly SortedDictionary<int, JsonObject> blocks = new();
    /// <summary>
    /// Tool-input fragments are kept as raw text because a single fragment is usually not valid
    /// JSON; they are parsed only at content_block_stop.
    /// </summary>
    private readonly Dictionary<int, StringBuilder> @partial = new();
    private readonly Dictionary<int, StringBuilder> text = new();
    /// <summary>
    /// Keys merge with the last write winning. For example, output_tokens 1 from message_start
    /// becomes 50 after a message_delta that carries 50.
    /// </summary>
    private readonly JsonObject usage = new();
    private string stop = "";

    /// <summary>Whether the stream has been told it is complete.</summary>
    public bool Completed { get; private set; }

    /// <summary>Feed one event in; returns the item it produces, if any. Throws on a mid-stream error event.</summary>
    public ClaudeStreamItem? Apply(JsonObject e)
    {
        // An event without an index is treated as index 0.
        int index = e["index"]?.GetValue<int>() ?? 0;
        switch (e["type"]?.GetValue<string>())
        {
            case "message_start":
                if (e["message"]?["usage"] is JsonObject u) Merge(u);
                return null;

            case "content_block_start":
                // The clone means later edits to the block leave the incoming event untouched.
                JsonObject block = e["content_block"] is JsonObject cb ? (JsonObject)cb.DeepClone() : new JsonObject();
                blocks[index] = block;
                // Any initial text on a text block seeds its builder, so the deltas append after
                // it.
                if (block["type"]?.GetValue<string>() == "text") text[index] = new StringBuilder(block["text"]?.GetValue<string>() ?? "");
                if (block["type"]?.GetValue<string>() == "tool_use")
                    return new ClaudeToolStarted(block["id"]?.GetValue<string>() ?? "", block["name"]?.GetValue<string>() ?? "");
                return null;

            case "content_block_delta":
                if (e["delta"] is not JsonObject delta) return null;
                // A delta for an index that never had a start gets an untyped block, which Reply
                // still keeps.
                if (!blocks.TryGetValue(index, out JsonObject? b)) blocks[index] = b = new JsonObject();
                switch (delta["type"]?.GetValue<string>())
                {
                    case "text_delta":
                        string part = delta["text"]?.GetValue<string>() ?? "";
                        (text.TryGetValue(index, out StringBuilder? tb) ? tb : text[index] = new StringBuilder()).Append(part);
                        // Text is recorded even when it is empty, but no item is produced for an
                        // empty fragment.
                        return part.Length > 0 ? new ClaudeTextDelta(part) : null;
                    case "input_json_delta":
                        (@partial.TryGetValue(index, out StringBuilder? p) ? p : @partial[index] = new StringBuilder()).Append(delta["partial_json"]?.GetValue<string>() ?? "");
                        break;
                    case "thinking_delta":
                        b["thinking"] = (b["thinking"]?.GetValue<string>() ?? "") + (delta["thinking"]?.GetValue<string>() ?? "");
                        break;
                    case "signature_delta":
                        b["signature"] = (b["signature"]?.GetValue<string>() ?? "") + (delta["signature"]?.GetValue<string>() ?? "");
                        break;
                }
                return null;

            case "content_block_stop":
                if (blocks.TryGetValue(index, out JsonObject? finished))
                {
                    if (text.TryGetValue(index, out StringBuilder? s)) finished["text"] = s.ToString();
                    if (finished["type"]?.GetValue<string>() == "tool_use")
                    {
                        string json = @partial.TryGetValue(index, out StringBuilder? p) ? p.ToString() : "";
                        JsonNode? parsed = null;
                        // Empty or unparsable input, such as a cut-off "{\"a\":1", leaves input as
                        // an empty object, as does any valid JSON that is not an object.
                        if (json.Length > 0) try { parsed = JsonNode.Parse(json); } catch (System.Text.Json.JsonException) { }
                        finished["input"] = parsed is JsonObject po ? po : new JsonObject();
                    }
                }
                return null;

            case "message_delta":
                // Only a present stop_reason overwrites the earlier value.
                if (e["delta"]?["stop_reason"]?.GetValue<string>() is { } why) stop = why;
                if (e["usage"] is JsonObject delta2) Merge(delta2);
                return null;

            case "message_stop":
                Completed = true;
                return null;

            case "error":
                // Mid-stream failure: headers are gone, so this is the only place it can surface.
                throw ClaudeErrors.FromStreamError(e["error"] as JsonObject);

            default:
                return null;
        }
    }

    private void Merge(JsonObject u)
    {
        foreach (var (k, v) in u) usage[k] = v?.DeepClone();
    }

    /// <summary>The whole message, with the reasoning trail in place.</summary>
    public ClaudeReply Reply()
    {
        // The text is copied in again because Reply may run before a block's content_block_stop.
        foreach (var (index, sb) in text)
            if (blocks.TryGetValue(index, out JsonObject? b)) b["text"] = sb.ToString();

        // A thinking block with a missing or empty signature is dropped.
        List<JsonObject> content = blocks.Values
            .Where(b => b["type"]?.GetValue<string>() != "thinking" || (b["signature"]?.GetValue<string>()?.Length > 0))
            .ToList();

        foreach (var b in content.Where(b => b["type"]?.GetValue<string>() == "thinking"))
            b["thinking"] ??= "";

        // Usage is cloned so that later merges cannot change a reply that has already been
        // returned.
        return new ClaudeReply { Content = content, StopReason = stop, Usage = (JsonObject)usage.DeepClone() };
    }
}
