using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>Thrown when a script reply isn't in a shape that can be read.</summary>
public sealed class ScriptFormatException : Exception
{
    public ScriptFormatException(string message) : base(message) { }
}

/// <summary>
/// Turns a website, raw notes or a recording into the film's script prompt,
/// and parses the AI's reply into the brief.
/// </summary>
public static class LaunchScript
{
    /// <summary>
    /// The same sentence opens SystemWith; change both together.
    /// </summary>
    public const string System =
        "You are a senior SaaS launch copywriter and motion-film scriptwriter. Clear, specific, punchy; never generic.";

    /// <summary>The prompt when the input is a fetched website.</summary>
    public static string FromSite(string siteText, string website) =>
        $"This is the content of a company's website ({website}).\n{siteText}";

    /// <summary>
    /// The same job when the user typed raw notes instead of a URL: their
    /// product, audience, what's new, features, story and CTA — any of it
    /// may be empty.
    /// </summary>
    public static string FromRaw(LaunchBrief b)
    {
        var parts = new StringBuilder("RAW INFORMATION FROM THE USER (their facts — rewrite into great on-screen text, keep their meaning):");
        if (b.Product.Length > 0) parts.Append($"\nProduct: {b.Product}");
        if (b.Launch.Length > 0) parts.Append($"\nWhat's new: {b.Launch}");
        if (b.Audience.Length > 0) parts.Append($"\nAudience: {b.Audience}");
        // Typed features and AIDA features are both listed, so one feature can appear twice when
        // it is entered in both.
        var features = b.Features.Where(f => f.Length > 0)
            .Concat(b.Aida.Features.Where(f => f.Title.Length > 0 || f.Description.Length > 0)
                .Select(f => $"{f.Title}: {f.Description} {f.OnScreen}")).ToList();
        if (features.Count > 0) parts.Append("\nFeatures:\n- " + string.Join("\n- ", features));
        // The full AIDA card is sent as well as the feature list, so the AI sees the user's
        // ordering and on-screen lines.
        if (!b.Aida.IsEmpty) parts.Append($"\nTheir draft script:\n{b.Aida.Text}");
        if (!string.IsNullOrEmpty(b.Notes)) parts.Append($"\nNotes: {b.Notes}");
        if (b.Cta.Length > 0) parts.Append($"\nCTA: {b.Cta}");
        return parts.ToString();
    }

    /// <summary>
    /// The source named "a Alletra Recording": a window/screen recording of
    /// the user's product — the typed words are what the speaker said while
    /// recording (the best source for the script), the moments show what
    /// their clicks did.
    /// </summary>
    public static string FromRecording(
        IEnumerable<string> words, IEnumerable<string> chosenMoments, string raw = "")
    {
        var parts = new StringBuilder(
            "This film is made from the user's own screen recording of their product (likely a feature launch).");
        if (raw.Trim().Length > 0)
            parts.Append($"\nIN THEIR OWN WORDS (rough — rewrite into great on-screen text, keep their meaning):\n{raw}");
        var said = string.Join(' ', words);
        if (said.Length > 0)
            parts.Append($"\nWHAT THEY SAID WHILE RECORDING (their own words — the best source for the script):\n“{(said.Length > 6000 ? said[..6000] : said)}”");
        var moments = chosenMoments.ToList();
        if (moments.Count > 0)
            parts.Append("\nWHAT THEIR CLICKS DID, in order:\n" + string.Join("\n", moments.Select((m, i) => $"{i + 1}. {m}")));
        return parts.ToString();
    }

    /// <summary>The system prompt with a script example appended, so the
    /// reply is written in the product's own dialect.</summary>
    public static string SystemWith(string scriptExample) =>
        $"You are a senior SaaS launch copywriter and motion-film scriptwriter. Clear, specific, punchy; never generic.\n\n{scriptExample}";

    /// <summary>The instruction appended to either source.</summary>
    public static string Prompt(string source, bool textOnly) => source + """


Write the launch-film brief and on-screen script from this.

Rules:
- Use ONLY what the source says: never invent features, numbers, customers or claims. Prefer their own strong wording.
- Product name as they write it. CTA = their main button label if known; URL = the bare domain if known.
- hook: the pain or a provocation as TEXT, ≤ 6 words per line, 1–3 short lines (e.g. "Too many tabs. / Too little time.").
- introduce: "Meet <Product>." (or the site's own intro phrasing).
- oneLiner: what it is and why it matters, one sentence, ≤ 16 words.
- Features: as many as are REALLY there, 1 to 4 (never pad). A single-feature launch is great — then go deeper on that one.
  title (2–4 words), description (what it does for the user, 1–2 sentences), onScreen: 1–3 numbered on-screen lines, 2–6
  words each, punchy.
- interrupt: a short pattern interrupt ("And there's more…" or better, specific to the product).
- closing: 2–3 short lines building to the promise (e.g. "No more X. / No more Y. / Just Z.").

""" + (textOnly
    ? "- FILM TYPE: text only (stomp typography): write lines that hit hard on the beat — short, rhythmic, with repetition and contrast.\n"
    : "- FILM TYPE: text + product: every feature's on-screen lines must pair with showing that feature working in the real UI.\n") + """
Reply with JSON only:
{"product":"","launch":"what's new, 1–2 sentences","audience":"","cta":"","url":"",
 "aida":{"hook":"","introduce":"","oneLiner":"","features":[{"title":"","description":"","onScreen":"1. …\n2. …"}],
         "interrupt":"","closing":"","cta":"","url":""}}
""";

    /// <summary>The fenced block of a reply, or the whole reply.</summary>
    public static string CodeBlock(string reply, string language)
    {
        // Lazy match with Singleline takes the first fenced block of that language; with no fence
        // the whole reply goes on to the brace search.
        var m = Regex.Match(reply, "```" + language + @"\s*\n(.*?)```", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : reply;
    }

    /// <summary>
    /// Parses the JSON reply into the brief (a copy of the input), or
    /// throws a user-facing <see cref="ScriptFormatException"/> when the
    /// shape isn't there.
    /// </summary>
    public static LaunchBrief Apply(string reply, LaunchBrief brief, string website)
    {
        var text = CodeBlock(reply, "json");
        // The outermost braces are taken so prose before or after the JSON is ignored; with no
        // pair, d stays null and the call throws.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        JsonObject? d = null;
        if (start >= 0 && end > start)
        {
            // Valid JSON that isn't an object, such as an array, also leaves d null.
            try { d = JsonNode.Parse(text[start..(end + 1)]) as JsonObject; }
            catch (JsonException) { /* unreadable JSON is "not a shape Alletra could read" */ }
        }
        if (d == null)
            throw new ScriptFormatException("The script came back in a shape Alletra couldn't read.");

        var b = brief.Copy();
        // Top-level fields keep the brief's value when the reply omits them or gives an empty or
        // non-string value.
        b.Product = StringAt(d, "product") ?? b.Product;
        b.Launch = StringAt(d, "launch") ?? b.Launch;
        b.Audience = StringAt(d, "audience") ?? b.Audience;
        b.Cta = StringAt(d, "cta") ?? b.Cta;
        if (d["aida"] is JsonObject a)
        {
            // Unlike the top level, AIDA text fields are cleared when missing, so old copy never
            // mixes with a new script; the interrupt is the exception and keeps its old value.
            b.Aida.Hook = StringAt(a, "hook") ?? "";
            b.Aida.Introduce = StringAt(a, "introduce") ?? "";
            b.Aida.OneLiner = StringAt(a, "oneLiner") ?? "";
            b.Aida.Interrupt = StringAt(a, "interrupt") ?? b.Aida.Interrupt;
            b.Aida.Closing = StringAt(a, "closing") ?? "";
            b.Aida.Cta = StringAt(a, "cta") ?? b.Cta;
            // URL falls back from aida.url to top-level url to the website passed in.
            b.Aida.Url = StringAt(a, "url") ?? StringAt(d, "url") ?? website;
            // A missing or non-array "features" value gives no features; non-object entries are
            // skipped and anything past four is dropped.
            var fs = (a["features"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Take(4)
                .Select(f => new AIDASheet.Feature
                {
                    Title = StringAt(f, "title") ?? "",
                    Description = StringAt(f, "description") ?? "",
                    OnScreen = StringAt(f, "onScreen") ?? ""
                }).ToList();
            // Padded to exactly four slots; e.g. 1 returned feature plus 3 blanks.
            b.Aida.Features = [.. fs, .. Enumerable.Range(0, Math.Max(0, 4 - fs.Count)).Select(_ => new AIDASheet.Feature())];
            // Typed features mirror the titles and pad to at least three; with four features this
            // list holds four.
            b.Features = [.. fs.Select(f => f.Title), .. Enumerable.Range(0, Math.Max(0, 3 - fs.Count)).Select(_ => "")];
        }
        return b;
    }

    /// <summary>
    /// The site's words as a plain page would show them: title, description,
    /// and its headings/labels/buttons/paragraphs — markup-free text an AI
    /// can read, with the scripts, styles and decorative markup taken out.
    /// </summary>
    public static string Readable(string html)
    {
        var s = html;
        // Scripts, styles, SVG, noscript and comments are removed first so their text never
        // matches the tag patterns below.
        foreach (var junk in new[] { @"<script[\s\S]*?</script>", @"<style[\s\S]*?</style>", @"<svg[\s\S]*?</svg>", @"<noscript[\s\S]*?</noscript>", @"<!--[\s\S]*?-->" })
            s = Regex.Replace(s, junk, " ", RegexOptions.IgnoreCase);

        var lines = new List<string>();
        void Grab(string pattern, string tag)
        {
            foreach (Match m in Regex.Matches(s, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                // Inner tags are replaced with spaces, not removed, so adjacent words don't run
                // together.
                var t = Regex.Replace(m.Groups[1].Value, "<[^>]+>", " ");
                t = WebUtility.HtmlDecode(t);
                t = Regex.Replace(t, @"\s+", " ").Trim();
                var line = tag + " " + t;
                // Text of 2 characters or fewer, or 400 or more, is dropped, as is an exact repeat
                // of tag plus text.
                if (t.Length > 2 && t.Length < 400 && !lines.Contains(line)) lines.Add(line);
            }
        }
        Grab(@"<title[^>]*>(.*?)</title>", "TITLE:");
        // Only matches when name comes before content in the tag; the reverse order is not caught.
        Grab(@"<meta[^>]+name=[""']description[""'][^>]+content=[""']([^""']+)", "DESCRIPTION:");
        Grab(@"<meta[^>]+property=[""']og:description[""'][^>]+content=[""']([^""']+)", "DESCRIPTION:");
        Grab(@"<h1[^>]*>(.*?)</h1>", "H1:");
        Grab(@"<h2[^>]*>(.*?)</h2>", "H2:");
        Grab(@"<h3[^>]*>(.*?)</h3>", "H3:");
        Grab(@"<p[^>]*>(.*?)</p>", "-");
        Grab(@"<li[^>]*>(.*?)</li>", "•");
        Grab(@"<button[^>]*>(.*?)</button>", "BUTTON:");
        // Anchors count as buttons only when their class holds btn, button or cta, e.g.
        // class="nav-cta".
        Grab(@"<a[^>]+class=[""'][^""']*(?:btn|button|cta)[^""']*[""'][^>]*>(.*?)</a>", "BUTTON:");
        return string.Join("\n", lines);
    }

    /// <summary>The bare host of a website address: no scheme, no "www.",
    /// no path.</summary>
    public static string SiteName(string website)
    {
        var name = website.Trim().ToLowerInvariant();
        foreach (var prefix in new[] { "https://", "http://", "www." })
            if (name.StartsWith(prefix, StringComparison.Ordinal)) name = name[prefix.Length..];
        // The first non-empty segment is the host; an empty input has no segments and falls back
        // to the empty name.
        return name.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;
    }

    /// <summary>
    /// Only non-empty JSON strings count; numbers, booleans, null and "" all return null so callers
    /// fall back.
    /// </summary>
    internal static string? StringAt(JsonObject d, string k) =>
        d[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>The pages a site digest reads, home first.</summary>
    public static readonly string[] SitePaths = ["", "/features", "/product", "/pricing"];

    /// <summary>The script brief's field keys in film order: product, hook,
    /// one-liner, each feature's title and description (`f0t`/`f0d`…),
    /// closing, CTA and URL.</summary>
    public static string[] StoryKeys(int features)
    {
        // Key order is film order; callers rely on this sequence.
        var keys = new List<string>
        {
            "product", "hook", "oneLiner"
        };
        // Two keys per feature, e.g. 2 features give f0t, f0d, f1t, f1d.
        keys.AddRange(Enumerable.Range(0, features)
            .SelectMany(i => new[] { $"f{i}t", $"f{i}d" }));
        keys.Add("closing");
        keys.Add("cta");
        keys.Add("url");
        return keys.ToArray();
    }
}
