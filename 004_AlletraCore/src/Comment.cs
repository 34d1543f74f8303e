/*
 * Models one comment as it arrives in JSON, with snake_case field names. Each comment belongs to a
 * team and can point at a project or a share link. It can also carry a time in seconds and a
 * parent comment for threading.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>A comment on a cloud project or share link.</summary>
public sealed class Comment
{
    [JsonPropertyName("id")]          public Guid Id { get; set; }
    [JsonPropertyName("team_id")]     public Guid TeamId { get; set; }
    [JsonPropertyName("project_id")]  public Guid? ProjectId { get; set; }
    [JsonPropertyName("share_id")]    public Guid? ShareId { get; set; }
    /// Thread parent. Null for top-level comments.
    [JsonPropertyName("parent_id")]   public Guid? ParentId { get; set; }
    /// <summary>
    /// Nullable, so a comment may have no time position.
    /// </summary>
    [JsonPropertyName("time_sec")]    public double? TimeSec { get; set; }
    [JsonPropertyName("body")]        public string Body { get; set; } = "";
    [JsonPropertyName("author_id")]   public Guid? AuthorId { get; set; }
    [JsonPropertyName("author_name")] public string AuthorName { get; set; } = "";
    /// <summary>
    /// Keeps #2985FF when the JSON leaves the field out, but an explicit null in the JSON sets it
    /// to null.
    /// </summary>
    [JsonPropertyName("author_color")] public string? AuthorColor { get; set; } = "#2985FF";
    [JsonPropertyName("is_guest")]    public bool IsGuest { get; set; }
    [JsonPropertyName("resolved_at")] public DateTimeOffset? ResolvedAt { get; set; }
    [JsonPropertyName("created_at")]  public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Resolution is stored only as a timestamp, so any non-null ResolvedAt counts as resolved.
    /// </summary>
    [JsonIgnore] public bool IsResolved => ResolvedAt != null;
}
