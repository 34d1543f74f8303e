using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>A row of the team's media library.</summary>
public sealed class LibraryItem
{
    /// <summary>
    /// Id and TeamId are read from JSON strings in GUID form.
    /// </summary>
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("team_id")] public Guid TeamId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>video, image or audio.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>
    /// Size is a long, so files over 2 GB fit.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("ext")] public string Ext { get; set; } = "";
    /// <summary>
    /// Duration, Width and Height are nullable, so a row can leave them out.
    /// </summary>
    [JsonPropertyName("duration")] public double? Duration { get; set; }
    [JsonPropertyName("width")] public int? Width { get; set; }
    [JsonPropertyName("height")] public int? Height { get; set; }
    /// <summary>
    /// ThumbPath is read from thumb and may be null.
    /// </summary>
    [JsonPropertyName("thumb")] public string? ThumbPath { get; set; }
    [JsonPropertyName("created_by")] public Guid? CreatedBy { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }

    /// <summary>The glyph for its kind, the same as the library's filter chips.</summary>
    [JsonIgnore] public string Symbol => Kind switch { "video" => "film", "image" => "photo", _ => "waveform" };
}
