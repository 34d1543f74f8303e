using System.Text;

namespace Alletra.Core;

/// <summary>The human words for a share link: titles, slugs, and the ages.</summary>
public static class LinkText
{
    /// <summary>A readable address out of whatever the person typed.</summary>
    public static string Slug(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s.ToLowerInvariant())
        {
            // Any run of non-alphanumerics becomes one dash and leading ones are dropped, so "  My
            // Clip!" gives "my-clip-"; a trailing dash can remain.
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var result = sb.ToString();
        // Cut to 48 characters, which can also leave a trailing dash.
        return result.Length > 48 ? result[..48] : result;
    }

    /// <summary>Empty, or at least three characters and not ending in a dash.</summary>
    public static bool SlugIsValid(string s) => s.Length == 0 || (s.Length >= 3 && !s.EndsWith('-'));

    public static string CreateTitle(this LinkKind k) => k switch
    {
        LinkKind.Review => "Create Review Link",
        LinkKind.Public => "Publish",
        _ => "Create Private Link",
    };

    /// <summary>When the link stops working, or null, when it never stops.</summary>
    public static string? Life(this ShareLink link, DateTimeOffset? now = null)
    {
        var now_ = now ?? DateTimeOffset.UtcNow;
        // A turned-off link reads so even if its expiry has also passed.
        if (link.RevokedAt != null) return "Turned off";
        if (link.ExpiresAt is not { } at) return null;
        return at < now_ ? "Expired" : $"Expires {Relative(at, now_)}";
    }

    public static string Stats(this ShareLink link) => $"{link.ViewCount} {(link.ViewCount == 1 ? "view" : "views")}";

    /// <summary>A relative age that reads the way people speak: "a minute ago", "in 3 days".</summary>
    public static string Relative(DateTimeOffset at, DateTimeOffset now)
    {
        var elapsed = at - now;
        var future = elapsed > TimeSpan.Zero;
        var span = future ? elapsed : -elapsed;
        // Rounded, so 89 minutes reads "1 hour" and 1.6 days reads "2 days".
        static string Unit(double n, string one, string many) { var r = (int)Math.Round(n); return r == 1 ? "1 " + one : $"{r} {many}"; }
        string body;
        // Under 45 seconds either way reads "now", before the direction matters.
        if (span.TotalSeconds < 45) return "now";
        if (span.TotalMinutes < 60) body = Unit(span.TotalMinutes, "minute", "minutes");
        else if (span.TotalHours < 24) body = Unit(span.TotalHours, "hour", "hours");
        else if (span.TotalDays < 1.5 && !future) return "yesterday";
        else if (span.TotalDays < 1.5) return "tomorrow";
        else if (span.TotalDays < 30) body = Unit(span.TotalDays, "day", "days");
        else if (span.TotalDays < 365) body = Unit(span.TotalDays / 30, "month", "months");
        else body = Unit(span.TotalDays / 365, "year", "years");
        return future ? $"in {body}" : $"{body} ago";
    }
}
