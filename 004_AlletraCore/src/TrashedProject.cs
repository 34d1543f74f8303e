using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>A deleted project, kept in the trash for 30 days.</summary>
public sealed class TrashedProject
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("deleted_at")] public DateTimeOffset DeletedAt { get; set; }
    [JsonPropertyName("deleted_by")] public Guid? DeletedBy { get; set; }
    [JsonPropertyName("thumbnail_path")] public string? ThumbnailPath { get; set; }

    /// <summary>Whole days before it is deleted for good, counting a started day.</summary>
    [JsonIgnore]
    public int DaysLeft => Math.Max(0, (int)Math.Ceiling((DeletedAt.AddDays(30) - DateTimeOffset.UtcNow).TotalDays));
}
