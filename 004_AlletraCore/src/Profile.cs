/*
 * A member's profile row, read and written through exact column names, with display initials
 * derived from the name.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core;

public sealed class Profile
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("color")] public string Color { get; set; } = "#2985FF";
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }

    [JsonIgnore]
    public string Initials
    {
        get
        {
            // Takes the first letter of at most two space-separated words, so "ada byron king"
            // gives "AB"; a blank name gives "?".
            var i = string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0].ToString()));
            return i.Length > 0 ? i.ToUpperInvariant() : "?";
        }
    }
}
