using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>One saved version in a project's history.</summary>
public sealed class VersionInfo
{
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("author_id")] public Guid? AuthorId { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
}
