using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>Content blocks as the Messages API takes them, and the code block read back out of a reply.</summary>
public static class ClaudeContent
{
    public static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    /// <summary>An inline image; without a media type, the type is read from the bytes (<see cref="MediaType"/>).</summary>
    public static JsonObject Image(byte[] data, string? mediaType = null) => new()
    {
        ["type"] = "image",
        ["source"] = new JsonObject
        {
            ["type"] = "base64",
            ["media_type"] = mediaType ?? MediaType(data),
            ["data"] = Convert.ToBase64String(data),
        },
    };

    /// <summary>The type of the formats the Messages API takes — PNG, JPEG, GIF, WebP — from their bytes; null for any
    /// other, which is re-encoded before it is sent.</summary>
    public static string? MediaType(byte[] data) => data switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [0x47, 0x49, 0x46, 0x38, ..] => "image/gif",
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "image/webp",
        _ => null,
    };

    /// <summary>The fenced block of a reply, or the whole reply (<see cref="LaunchScript.CodeBlock"/>).</summary>
    public static string CodeBlock(string reply, string language) => LaunchScript.CodeBlock(reply, language);
}
