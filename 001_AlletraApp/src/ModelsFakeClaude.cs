/*
 * Implements IClaude without any network call. CompleteAsync walks every content part of every
 * message, decodes each base64 image into the file path given to the constructor, and records that
 * image's byte count in ImageBytes. It keeps the last text part in Prompt and then returns one
 * fixed reply. Callers read ImageBytes and Prompt after awaiting the call. StreamAsync is not
 * supported.
 */
using System.Text.Json.Nodes;
using Alletra.Core;

namespace Alletra.App;

/// <summary>A stand-in model for the screen-model test: it keeps the image it was sent and the
/// last prompt text, and answers with a fixed set of screens and a style.</summary>
internal sealed class ModelsFakeClaude : IClaude
{
    readonly string _saveImageTo;
    public int ImageBytes;
    public string Prompt;

    public ModelsFakeClaude(string saveImageTo)
    {
        _saveImageTo = saveImageTo;
        Prompt = "";
    }

    public Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default)
    {
        foreach (var message in request.Messages)
        {
            // A message without a content array is treated as having no parts instead of failing.
            var parts = message?["content"] as JsonArray ?? new JsonArray();
            foreach (var part in parts)
            {
                if (part?["type"]?.ToString() == "image")
                {
                    var data = part["source"]?["data"]?.ToString();
                    if (data != null)
                    {
                        // Invalid base64 throws FormatException here, and each decoded image
                        // overwrites the same file, so only the last one remains.
                        var bytes = Convert.FromBase64String(data);
                        ImageBytes = bytes.Length;
                        File.WriteAllBytes(_saveImageTo, bytes);
                        continue;
                    }
                }

                if (part?["type"]?.ToString() == "text")
                {
                    // Each text part overwrites Prompt, so it ends up holding the last one across
                    // all messages.
                    Prompt = part["text"]!.ToString();
                }
            }
        }

        var reply = new ClaudeReply
        {
            Content = new List<JsonObject>
            {
                new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = "```json\n{\"screens\":[{\"archetype\":\"inbox\",\"idea\":\"Triage in one glance\",\"region\":\"list\",\"density\":2,\"focal\":\"row-1\",\"props\":{\"rows\":[\"Welcome\",\"Invoice\"]}},{\"archetype\":\"sidebar\",\"idea\":\"Everything in reach\",\"region\":\"missing\",\"density\":9}],\"style\":{\"mode\":\"dark\",\"radius\":{\"sm\":6,\"md\":10,\"lg\":16}}}\n```",
                },
            },
            StopReason = "end_turn",
        };
        return Task.FromResult(reply);
    }

    public IAsyncEnumerable<ClaudeStreamItem> StreamAsync(ClaudeRequest request, CancellationToken cancel = default)
    {
        throw new NotSupportedException();
    }
}
