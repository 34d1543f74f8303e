using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>
/// Manifest defaults to an empty dictionary, so it is never null unless JSON sets it to null.
/// </summary>
public sealed class VersionData
{
    [JsonPropertyName("version")] public int Version { get; set; }

    /// <summary>The project document as raw JSON, passed through untouched.</summary>
    [JsonPropertyName("doc")] public System.Text.Json.JsonElement Doc { get; set; }

    [JsonPropertyName("manifest")] public Dictionary<string, ManifestEntry> Manifest { get; set; } = new();
}
