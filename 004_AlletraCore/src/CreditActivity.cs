/*
 * Holds a team's credit usage as read from JSON: recorded films, totals per feature and per
 * person, and single transactions. Amounts are whole numbers in thousandths of a credit, which the
 * static Credits helper turns into display text. Label maps a feature's wire key to a readable
 * name, using a fixed table shared by all callers. Neither helper keeps state, so they may be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace Alletra.Core;

/// <summary>A team's credit transactions, newest first.</summary>
public sealed class CreditActivity
{
    /// <summary>Films recorded, newest first.</summary>
    [JsonPropertyName("films")] public List<FilmEntry>? Films { get; set; }

    /// <summary>A recorded Film.</summary>
    public sealed class FilmEntry
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }

    [JsonPropertyName("by_feature")] public Dictionary<string, long> ByFeature { get; set; } = new();
    [JsonPropertyName("by_person")] public List<PersonUse> ByPerson { get; set; } = new();
    [JsonPropertyName("events")] public List<Event> Events { get; set; } = new();

    /// <summary>
    /// Both "other" and "test" map to "Other", so they show as one name.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["launch_film"] = "Launch Films",
        ["launch_film_script"] = "Launch Film scripts",
        ["film_revision"] = "Film changes",
        ["copilot"] = "Director edits",
        ["motion_graphic"] = "Motion graphics",
        ["design"] = "Design layers",
        ["images"] = "AI images",
        ["voice"] = "Voiceover",
        ["brand"] = "Brand kits",
        ["ideas"] = "Director's ideas",
        ["master_4k"] = "4K masters",
        ["other"] = "Other",
        ["test"] = "Other",
    };

    /// <summary>The room's name for a feature, falling back on its wire name.</summary>
    public static string Label(string? feature)
    {
        // A null feature is looked up as "other" and so comes back as "Other".
        if (Labels.TryGetValue(feature ?? "other", out var label))
        {
            return label;
        }
        // Unknown keys have underscores turned into spaces and the first letter upper-cased, so
        // "screen_share" becomes "Screen share"; an empty key becomes "Other".
        var fallback = (feature ?? "Other").Replace('_', ' ');
        return fallback.Length == 0 ? "Other" : char.ToUpperInvariant(fallback[0]) + fallback[1..];
    }

    /// <summary>Credits spent or returned, to one decimal when that is all they need.</summary>
    public static string Credits(long mc)
    {
        // Examples: 2500 is 2.5 and prints "2.5"; 3000 prints "3"; 12345 is at least 10 and rounds
        // to "12". A negative such as -12300 never passes the size test, so it prints "-12.3".
        double c = mc / 1000d;
        // The 1e-9 tolerance treats tiny floating-point remainders as whole numbers.
        return c >= 10 || Math.Abs(c % 1) <= 1e-9
            ? ((long)Math.Round(c, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : c.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A member of the team and what they had used.</summary>
    public sealed class PersonUse
    {
        [JsonPropertyName("user")] public Guid? User { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("mc")] public long Mc { get; set; }
    }

    /// <summary>One transaction.</summary>
    public sealed class Event
    {
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("mc")] public long Mc { get; set; }
        [JsonPropertyName("feature")] public string? Feature { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
    }
}
