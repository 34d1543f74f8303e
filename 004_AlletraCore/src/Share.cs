/*
 * Describes share links. The LinkKind extensions give each kind a label, a symbol name, a short
 * explanation and a lowercase raw value. ShareLink maps one link from JSON and derives its viewer
 * URL, an iframe embed snippet and whether it is still live. The URL and embed code use the slug
 * when there is one, else the token.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core;

public static class LinkKindInfo
{
    /// <summary>
    /// Any kind other than Review or Public falls through to the Private wording, as in the two
    /// switches below.
    /// </summary>
    public static string Title(this LinkKind k) => k switch
    {
        LinkKind.Review => "Review",
        LinkKind.Public => "Public",
        _ => "Private",
    };

    public static string Symbol(this LinkKind k) => k switch
    {
        LinkKind.Review => "text.bubble",
        LinkKind.Public => "globe",
        _ => "lock.fill",
    };

    public static string Blurb(this LinkKind k) => k switch
    {
        LinkKind.Review => "Anyone with the link can watch and leave comments on exact moments.",
        LinkKind.Public => "A clean page with rich previews when shared, and an embed code for websites.",
        _ => "Only people with the password can watch.",
    };

    /// <summary>
    /// Lowercased enum name, so LinkKind.Review gives "review".
    /// </summary>
    public static string Raw(this LinkKind k) => k.ToString().ToLowerInvariant();
}

public sealed class ShareLink
{
    /// <summary>
    /// A comma-separated list of the same names used in the JsonPropertyName attributes below, in
    /// the same order.
    /// </summary>
    public const string Columns =
        "id,token,team_id,project_id,title,video_path,poster_path,duration," +
        "allow_comments,allow_download,view_count,created_at,revoked_at,expires_at,visibility,slug,indexable,created_by,video_size";

    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("team_id")] public Guid TeamId { get; set; }
    [JsonPropertyName("project_id")] public Guid? ProjectId { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("video_path")] public string VideoPath { get; set; } = "";
    [JsonPropertyName("poster_path")] public string? PosterPath { get; set; }
    [JsonPropertyName("duration")] public double Duration { get; set; }
    [JsonPropertyName("allow_comments")] public bool AllowComments { get; set; }
    [JsonPropertyName("allow_download")] public bool AllowDownload { get; set; }
    [JsonPropertyName("view_count")] public int ViewCount { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("revoked_at")] public DateTimeOffset? RevokedAt { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>
    /// The JSON field is named visibility, but the property is Kind.
    /// </summary>
    [JsonPropertyName("visibility")] public LinkKind Kind { get; set; }
    [JsonPropertyName("slug")] public string? Slug { get; set; }
    [JsonPropertyName("indexable")] public bool Indexable { get; set; }
    [JsonPropertyName("created_by")] public Guid? CreatedBy { get; set; }
    [JsonPropertyName("video_size")] public long? VideoSize { get; set; }

    /// <summary>
    /// Public links get a /v/ path on WebUrl, and other kinds go through CloudConfig.ReviewUrl with
    /// the token. Trimming the trailing slash keeps a single slash, so a base ending in "/" with
    /// slug "intro" gives ".../v/intro".
    /// </summary>
    [JsonIgnore]
    public Uri Url => Kind == LinkKind.Public
        ? new Uri(CloudConfig.WebUrl.ToString().TrimEnd('/') + "/v/" + (Slug ?? Token))
        : CloudConfig.ReviewUrl(Token);

    [JsonIgnore]
    public string EmbedCode
    {
        get
        {
            var src = CloudConfig.WebUrl.ToString().TrimEnd('/') + "/e/" + (Slug ?? Token);
            // The frame is a fixed 960x540. Double quotes in Title become &quot; so they cannot
            // close the title attribute, and all other characters go in unchanged.
            return $"<iframe src=\"{src}\" width=\"960\" height=\"540\" frameborder=\"0\" allow=\"autoplay; fullscreen; picture-in-picture\" allowfullscreen title=\"{Title.Replace("\"", "&quot;")}\"></iframe>";
        }
    }

    /// <summary>
    /// A link with no ExpiresAt never expires. The check reads the current UTC time each time, so
    /// the result can change between calls.
    /// </summary>
    [JsonIgnore] public bool IsExpired => ExpiresAt is { } e && e < DateTimeOffset.UtcNow;
    /// <summary>
    /// Live means the link is neither revoked nor past its expiry.
    /// </summary>
    [JsonIgnore] public bool IsLive => RevokedAt == null && !IsExpired;
}
