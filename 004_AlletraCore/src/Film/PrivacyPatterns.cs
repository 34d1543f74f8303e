namespace Alletra.Core.Film;

using System.Text.Json;

/// <summary>Privacy patterns — personal paths, e-mail addresses, secret tokens and the user's own names.</summary>
public static class PrivacyPatterns
{
    /// <summary>
    /// Rules case-fold every pattern, so the AKIA and hex-digest classes also match lower-case
    /// text; the last pattern flags any run of 32 or more hex digits, such as a bare hash.
    /// </summary>
    static readonly string[] Fixed =
    [
        @"C:\\Users\\[^\\\s]+", @"/Users/[^/\s]+", @"/home/[^/\s]+", @"~/[^\s]+", @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
        @"\b(sk|pk|rk)[-_][A-Za-z0-9_-]{16,}", @"\b(ghp|gho|ghu|ghs|github_pat|xox[abpr])[-_A-Za-z0-9]{16,}",
        @"\bAKIA[0-9A-Z]{16}\b", @"\beyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}", @"\b[A-Fa-f0-9]{32,}\b"
    ];

    /// <summary>The rules a narration line or its written parts must not break — the fixed patterns plus the user's
    /// login and the parts of the full name.</summary>
    public static List<System.Text.RegularExpressions.Regex> Rules(string userName, string fullName)
    {
        var patterns = new List<string>(Fixed);
        // Logins shorter than three letters are not guarded, because a pattern like \bal\b would
        // match ordinary words.
        if (userName.Length >= 3)
        {
            // Escaping keeps regex metacharacters in a name literal; the word boundaries stop a
            // name matching inside a longer word.
            patterns.Add(@"\b" + System.Text.RegularExpressions.Regex.Escape(userName) + @"\b");
        }

        foreach (var part in fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(p => p.Length >= 3))
        {
            patterns.Add(@"\b" + System.Text.RegularExpressions.Regex.Escape(part) + @"\b");
        }

        return patterns.Select(p => new System.Text.RegularExpressions.Regex(p,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)).ToList();
    }

    /// <summary>The name shapes a privacy rule means to guard, lower-cased, at least four letters long.</summary>
    public static List<string> Names(string userName, string fullName) =>
        new[] { userName }.Concat(fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(n => n.ToLowerInvariant()).Where(n => n.Length >= 4).ToList();

    /// <summary>Whether a word is a guarded name or a close misspelling of one.</summary>
    public static bool IsName(string word, IEnumerable<string> names)
    {
        var lower = word.ToLowerInvariant();
        // The allowed edit distance grows with the name: up to 7 letters allow 1 edit, 8 to 11
        // allow 2, and so on.
        return lower.Length >= 4 && names.Any(n => Distance(lower, n) <= Math.Max(1, n.Length / 4));
    }

    public static int Distance(string a, string b)
    {
        // Lengths more than three apart can never pass the IsName threshold for names of normal
        // length, so 99 stands in for "too far" and skips the table.
        if (Math.Abs(a.Length - b.Length) > 3)
        {
            return 99;
        }

        if (a.Length == 0)
        {
            return b.Length;
        }

        if (b.Length == 0)
        {
            return a.Length;
        }

        // This is single-row Levenshtein: prev holds the diagonal cell from the row above before
        // row[j] overwrites it.
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var prev = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cur = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                prev = cur;
            }
        }

        return row[b.Length];
    }

    /// <summary>A narration line's text split into words — punctuation and separators drive the split.</summary>
    public static IEnumerable<string> Words(string text) =>
        text.Split(" /\\:._-,;()[]".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
}
