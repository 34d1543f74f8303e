using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>The final message of a turn: its content blocks and why it stopped.</summary>
public sealed class ClaudeReply
{
    public List<JsonObject> Content { get; init; } = [];
    public string StopReason { get; init; } = "";
    public JsonObject Usage { get; init; } = [];

    /// <summary>
    /// Text blocks are joined in order with no separator; a block missing its text contributes
    /// nothing.
    /// </summary>
    public string Text => string.Concat(Content.Where(b => b["type"]?.GetValue<string>() == "text")
        .Select(b => b["text"]?.GetValue<string>() ?? ""));

    /// <summary>
    /// Lazily filtered, so it reflects Content each time it is enumerated.
    /// </summary>
    public IEnumerable<JsonObject> ToolUses => Content.Where(b => b["type"]?.GetValue<string>() == "tool_use");
}

public abstract record ClaudeStreamItem;

public sealed record ClaudeTextDelta(string Text) : ClaudeStreamItem;

/// <summary>The moment the tool's name is known, while its input is still arriving.</summary>
public sealed record ClaudeToolStarted(string Id, string Name) : ClaudeStreamItem;

/// <summary>
/// The last item of a stream, carrying the whole reply assembled from the deltas before it.
/// </summary>
public sealed record ClaudeDone(ClaudeReply Reply) : ClaudeStreamItem;
