/*
 * Maps one row of the team's projects table from server JSON, binding each property to its
 * snake_case column name through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>A row of the team's projects table.</summary>
public sealed class CloudProject
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("team_id")] public Guid TeamId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("status")] public ProjectStatus Status { get; set; }
    [JsonPropertyName("head_version")] public int HeadVersion { get; set; }
    /// <summary>
    /// Duration is filled from the output_duration column, not from one named duration.
    /// </summary>
    [JsonPropertyName("output_duration")] public double Duration { get; set; }
    [JsonPropertyName("thumbnail_path")] public string? ThumbnailPath { get; set; }
    /// <summary>
    /// Creator and last editor are nullable Guids, so a row that leaves them null still
    /// deserializes.
    /// </summary>
    [JsonPropertyName("created_by")] public Guid? CreatedBy { get; set; }
    [JsonPropertyName("updated_by")] public Guid? UpdatedBy { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; set; }
}
