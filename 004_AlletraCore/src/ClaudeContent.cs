using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>Content blocks as the Messages API takes them, and the code block read back out of a reply.</summary>
public static class ClaudeContent
{
    public static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    /// <summary>An inline image; without a media type, PNG bytes are sent as PNG and anything else as JPEG.</summary>
    public static JsonObject Image(byte[] data, string? mediaType = null) => new()
    {
        ["type"] = "image",
        ["source"] = new JsonObject
        {
            ["type"] = "base64",
            ["media_type"] = mediaType ?? (data is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png" : "image/jpeg"),
            ["data"] = Convert.ToBase64String(data),
        },
    };

    /// <summary>The fenced block of a reply, or the whole reply (<see cref="LaunchScript.CodeBlock"/>).</summary>
    public static string CodeBlock(string reply, string language) => LaunchScript.CodeBlock(reply, language);
}
