using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>One file of a project version: its content hash and size.</summary>
public sealed class ManifestEntry
{
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}
