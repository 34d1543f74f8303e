using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>
/// Everything that may leave the machine in a crash report goes through Text below.
/// </summary>
public static partial class CrashScrub
{
    const int MaxBytes = 14_000;

    [GeneratedRegex(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{4,}")] private static partial Regex Jwt();
    [GeneratedRegex(@"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]{8,}")] private static partial Regex Bearer();
    [GeneratedRegex(@"\b(?:sk|pk|rk)[-_][A-Za-z0-9_-]{12,}")] private static partial Regex ApiKey();
    [GeneratedRegex(@"(?i)\b(?:api[_-]?key|token|secret|password|apikey|access_token|refresh_token)\s*[=:]\s*[^\s&""',;]+")] private static partial Regex Assignment();
    [GeneratedRegex(@"(?i)\balletra://[^\s""'<>]*")] private static partial Regex Link();
    // Any URL has its query string and fragment cut off — presigned links otherwise carry
    // a live token. The scheme, host and path stay.
    [GeneratedRegex(@"(?i)(https?://[^\s""'<>?#]+)[?#][^\s""'<>]*")] private static partial Regex Query();
    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")] private static partial Regex Email();
    [GeneratedRegex(@"(?i)\b[A-Za-z]:\\Users\\[^\\/:*?""<>|\r\n]+")] private static partial Regex ProfilePath();
    [GeneratedRegex(@"(?i)/Users/[^/\s]+")] private static partial Regex ProfilePathSlash();
    [GeneratedRegex(@"\b[A-Za-z0-9_+/=-]{32,}\b")] private static partial Regex LongToken();
    // File names with these extensions are reduced to the extension alone.
    private static readonly string[] MediaExtensions =
        ["mp4", "mov", "m4v", "mkv", "wav", "mp3", "m4a", "aac", "png", "jpg", "jpeg", "gif", "webp", "svg", "pdf", "ttf", "otf", "json", "txt", "alletra"];
    static Regex Files { get; } = new(
        @"(?:(?<=[\\/])[^\\/:*?""<>|\r\n]*\.(?:" + string.Join('|', MediaExtensions) + @")|[^\\/:*?""<>|\s]*\.(?:" + string.Join('|', MediaExtensions) + @"))\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] CommonNames =
        ["user", "users", "admin", "public", "default", "system", "alletra", "windows"];

    public static string Text(string? text, string? home = null, string? user = null)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string s = text;
        // Token patterns run before Email and LongToken so the more specific placeholders win over
        // generic ones.
        s = Jwt().Replace(s, "<token>");
        s = Bearer().Replace(s, "Bearer <token>");
        s = ApiKey().Replace(s, "<key>");
        // The key name and its '=' or ':' stay, so a report still shows which setting was set.
        s = Assignment().Replace(s, m => m.Value[..(m.Value.IndexOfAny(['=', ':']) + 1)] + " <hidden>");
        s = Link().Replace(s, "alletra://<link>");
        s = Query().Replace(s, "$1?<query>");
        s = Email().Replace(s, "<email>");
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A home of three characters or fewer, such as a drive root, is not replaced, so short
        // paths are not rewritten across the text.
        if (home.Length > 3)
            s = s.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        s = ProfilePath().Replace(s, @"C:\Users\<user>");
        s = ProfilePathSlash().Replace(s, "/Users/<user>");
        user ??= Environment.UserName;
        // Names under three characters or generic account names would replace ordinary words, so
        // they are left alone.
        if (user.Length >= 3 && !CommonNames.Contains(user, StringComparer.OrdinalIgnoreCase))
            s = Regex.Replace(s, @"(?<![A-Za-z0-9])" + Regex.Escape(user) + @"(?![A-Za-z0-9])", "<user>", RegexOptions.IgnoreCase);
        // Media file names last, case-insensitively, keeping only the extension — e.g.
        // interview_field_2018.mov becomes <file>.mov, clip_01.mp4 becomes <file>.mp4, and a
        // project file's stem becomes <project>.
        s = Files.Replace(s, m => (m.Value.EndsWith(".alletra", StringComparison.OrdinalIgnoreCase) ? "<project>" : "<file>") + m.Value[m.Value.LastIndexOf('.')..]);
        // Only runs of 32 or more holding both digits and letters are hidden, so long words or
        // pure numbers stay readable.
        s = LongToken().Replace(s, m => m.Value.Any(char.IsDigit) && m.Value.Any(char.IsLetter) ? "<id>" : m.Value);
        // MaxBytes counts UTF-16 characters, not encoded bytes.
        return s.Length <= MaxBytes ? s : s[..MaxBytes] + "\n… (cut)";
    }
}

/// <summary>A ring of the last steps taken, newest kept.</summary>
public static class Breadcrumbs
{
    const int Capacity = 60;
    private static readonly object gate = new();
    private static readonly Queue<string> items = new();
    static long version;

    /// <summary>Incremented on every addition — a cheap staleness key for callers that
    /// snapshot the trail themselves.</summary>
    public static long Version => Interlocked.Read(ref version);

    public static void Add(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return;
        // The version rises even though the entry is added later under the lock, so a reader may
        // see the new version a moment before the entry.
        Interlocked.Increment(ref version);
        // Scrubbed at write time, so no secret, path or user name is kept in the trail.
        string entry = $"{DateTime.Now:HH:mm:ss} {CrashScrub.Text(label.Replace('\n', ' ').Trim())}";
        // The cut applies after scrubbing, so it can fall inside a placeholder.
        if (entry.Length > 140) entry = entry[..140];
        // Oldest entries are dropped once more than 60 are held.
        lock (gate) { items.Enqueue(entry); while (items.Count > Capacity) items.Dequeue(); }
    }

    public static string[] Snapshot() { lock (gate) return [.. items]; }
    public static void Clear() { lock (gate) items.Clear(); }
}
