/*
 * Builds launch-video storyboards as lists of LaunchScene, either by fixed rules over a brief and
 * the site's branding or by prompting a model and parsing its JSON reply. Rules shortens brief
 * text with Clean, Phrase, SplitInTwo and AccentLast into short titles with bracketed accents.
 * SystemPrompt and UserPrompt produce the text sent to the model, and Parse reads the reply back,
 * using Raw and Template to map wire names to enum values and dropping templates the code
 * excludes. Clips then turns either storyboard into timed, overlapping clips on two tracks.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alletra.Core;
// LAUNCH STORYBOARD
//
// Chooses which templates draw a launch video, and their content, from the brief: either by fixed
// rules, or by parsing a storyboard the model wrote.

/// <summary>A moment picked from a recording.</summary>
public sealed class RecordingMoment
{
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>When it happens in the raw video.</summary>
    public double Time { get; set; }
    /// <summary>What the viewer sees at that moment.</summary>
    public string Before { get; set; } = "";
    /// <summary>What the viewer sees straight after.</summary>
    public string After { get; set; } = "";
    /// <summary>What it does.</summary>
    public string Label { get; set; } = "";
    /// <summary>What the presenter says here.</summary>
    public string Said { get; set; } = "";
    /// <summary>Where they clicked.</summary>
    public double ClickX { get; set; }
    public double ClickY { get; set; }
    /// <summary>How much of the frame changed.</summary>
    public double Change { get; set; }

    /// <summary>
    /// A new moment counts as picked until something clears it.
    /// </summary>
    public bool Selected { get; set; } = true;

    /// <summary>What shows in the list.</summary>
    public string Title => Label.Length > 0 ? Label : $"Click at {(int)Time / 60}:{(int)Time % 60:00}";
}

/// <summary>
/// Every member is static and works only on its arguments; Dangling is the only shared state, and
/// it is read-only.
/// </summary>
public static class LaunchStoryboard
{
    /// <summary>A storyboard built by fixed rules from the brief and the site's branding.</summary>
    public static List<LaunchScene> Rules(LaunchBrief b, SiteBrand brand)
    {
        // The product name wins, then the brand name, then a generic placeholder.
        string name = b.Product.Length == 0 ? brand.Name.Length == 0 ? "Your product" : brand.Name : b.Product;
        // Features are trimmed and blanks dropped, so the feature counts tested below count only
        // non-blank features.
        List<string> feats = b.Features.Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
        // When no launch text is given, the brand description stands in for it.
        string launch = b.Launch.Length == 0 ? brand.Description : b.Launch;

        var scenes = new List<LaunchScene>();
        // Each scene starts from its template's sample content, so any field the edit leaves alone
        // keeps its sample value; the brief's Look is set before the edit runs.
        void Add(LaunchTemplate t, Action<LaunchScene> edit)
        {
            var s = LaunchTemplateInfo.Sample(t);
            s.Look = b.Look;
            edit(s);
            scenes.Add(s);
        }

        string[] words(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The hook is the launch text's first sentence, cut to 10 words; when it is empty, the
        // scene says "Meet" plus the name instead.
        string hook = Phrase(words(Clean(launch)), 10);
        // Example: the hook "Ship faster with one shared inbox" has 6 words, so it splits after 3
        // into "Ship faster with" and "one shared [inbox]".
        Add(LaunchTemplate.KineticStatement, s => s.Lines = AccentLast(SplitInTwo(hook.Length == 0 ? "Meet " + name : hook)));

        Add(LaunchTemplate.HeroWord, s =>
        {
            // The whole name sits in brackets, so all of it is accented.
            s.Lines = new() { $"[{name}]" };
            // The subtitle prefers the brand description and falls back to the launch text.
            s.Subtitle = Phrase(words(Clean(brand.Description.Length == 0 ? launch : brand.Description)), 8);
        });

        // With screenshots, an early decompose scene is titled by the first feature, or by the
        // launch text when there are no features.
        if (b.Screenshots.Count > 0)
            Add(LaunchTemplate.UiDecompose, s => s.Lines =
                AccentLast(SplitInTwo(Phrase(words(Clean(feats.FirstOrDefault() ?? launch)), 6))));

        // UI scenes cycle through these three templates in order.
        LaunchTemplate[] uiRotation = { LaunchTemplate.UiTour, LaunchTemplate.UiDecompose, LaunchTemplate.UiFlyover };
        // At most four features get a statement scene. With screenshots, each of the first three
        // is followed by a UI scene with no lines, and since i < 3 each rotation template is used
        // once.
        for (int i = 0; i < Math.Min(4, feats.Count); i++)
        {
            // A fresh array is made on each pass, so each lambda captures its own feature's words.
            string[] fw = words(Clean(feats[i]));
            Add(LaunchTemplate.KineticStatement, s => s.Lines = AccentLast(SplitInTwo(Phrase(fw, 7))));
            if (b.Screenshots.Count > 0 && i < 3)
                Add(uiRotation[i % uiRotation.Length], s => s.Lines = new List<string>());
        }

        // The icon grid appears only when there is nothing real to show and there are at least
        // three features; it keeps the sample's items.
        if (feats.Count >= 3 && b.Screenshots.Count == 0)
            Add(LaunchTemplate.FeatureGrid, s => s.Lines = new() { "Everything in [one place]" });

        if (b.Audience.Length > 0)
        {
            // The audience is split on commas, slashes and ampersands, so "Designers, engineers &
            // PMs" gives three words to roll; fewer than two parts means no scene, and at most
            // five are used.
            var parts = b.Audience.Split(',', '/', '&').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (parts.Count >= 2)
                Add(LaunchTemplate.WordSlot, s =>
                {
                    s.Lines = new() { "Built for" };
                    s.Alternates = parts.Take(5).ToList();
                });
        }

        // An assemble scene needs more than one screenshot, or one screenshot plus at least two
        // features.
        if (b.Screenshots.Count > 1 || (b.Screenshots.Count > 0 && feats.Count >= 2))
            Add(LaunchTemplate.UiAssemble, s => s.Lines = new() { "Built for [how you work]" });

        Add(LaunchTemplate.LogoReveal, s =>
        {
            s.Lines = new() { name };
            s.Subtitle = Phrase(words(Clean(brand.Description.Length == 0 ? launch : brand.Description)), 7);
        });

        Add(LaunchTemplate.CtaEndCard, s =>
        {
            s.Lines = new() { "Try " + name + " [today]" };
            s.Cta = b.Cta.Length == 0 ? "Get started" : b.Cta;
            s.Url = Regex.Replace(b.Website, "^https?://(www\\.)?", "");
        });

        // The order runs hook, name, optional UI, features, grid, audience, assemble, then the
        // logo and CTA, which are always the last two scenes.
        return scenes;
    }

    /// <summary>Split a phrase into two lines at its middle; short phrases stay on one line.</summary>
    public static List<string> SplitInTwo(string s)
    {
        string[] words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Four words or fewer come back as the original string, spacing included.
        if (words.Length <= 4) return new() { s };
        // The middle rounds up, so the first line gets the extra word: 7 words split 4 and 3.
        int mid = (words.Length + 1) / 2;
        return new() { String.Join(' ', words[..mid]), String.Join(' ', words[mid..]) };
    }

    /// <summary>Accent the last word of the last line, unless a line already carries an accent there.</summary>
    public static List<string> AccentLast(List<string> lines)
    {
        // Any '[' anywhere in the last line counts as an accent. In that case, and for an empty
        // list, the same list instance is returned.
        if (lines.Count == 0 || lines[^1].Contains('[')) return lines;
        var last = lines[^1].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A blank or whitespace-only last line is left alone.
        if (last.Count == 0) return lines;
        last[^1] = "[" + last[^1] + "]";
        var result = new List<string>();
        // Earlier lines are copied unchanged into a new list, so the caller's list is not modified
        // here.
        result.AddRange(lines.Take(lines.Count - 1));
        result.Add(string.Join(' ', last));
        return result;
    }

    /// <summary>
    /// Keeps the text before the first '.', '!', '?' or newline, trimmed, so "Fast. Simple."
    /// becomes "Fast".
    /// </summary>
    public static string Clean(string s) => s.Split('.', '!', '?', '\n')[0].Trim();

    /// <summary>
    /// Words that leave a phrase hanging; Phrase strips any it finds at the end of a title.
    /// </summary>
    private static readonly HashSet<string> Dangling = new(StringComparer.OrdinalIgnoreCase)
    { "and", "or", "the", "a", "an", "to", "for", "with", "of", "in", "on", "your", "our", "that", "while", "by" };

    /// <summary>The first <paramref name="max"/> words. A title carries ideas, not clauses, so where a
    /// comma shortens it cleanly we cut there; and we never finish on a word that leaves a phrase
    /// waiting to be answered.</summary>
    public static string Phrase(string[] words, int max)
    {
        var kept = words.Take(max).ToList();
        if (words.Length > max)
        {
            // Only when words were cut off: a comma at index 2 or later marks a clause end, and
            // the title is cut back to it, keeping at least three words.
            int lastClause = kept.FindLastIndex(x => x.EndsWith(','));
            if (lastClause >= 2) kept = kept.Take(lastClause + 1).ToList();
        }
        // Example: "Plan, track and ship your work" with max 5 keeps "Plan, track and ship your";
        // its only comma is at index 0, so there is no clause cut, and "your" is dropped, leaving
        // "Plan, track and ship".
        while (kept.Count > 0)
        {
            var sig = kept[^1].Trim(',', '.', '!', '?', ':', ';', '"', '\'', '(', ')').ToLowerInvariant();
            if (Dangling.Contains(sig) || (kept.Count > 1 && kept[^1].EndsWith(',') && words.Length > max))
            {
                // A trailing comma is removed and the loop stops, so the word before the comma
                // stays even when it is a dangling word.
                if (kept[^1].EndsWith(',')) { kept[^1] = kept[^1][..^1]; break; }
                else kept.RemoveAt(kept.Count - 1);
            }
            else break;
        }
        // The final trim removes a stray comma left on an untruncated phrase, such as a single
        // word "Hello,".
        return string.Join(' ', kept).Trim(',', ' ');
    }

    /// <summary>The system prompt: every template with its guide, and the ones never to use.</summary>
    public static string SystemPrompt(LaunchBrief b)
    {
        // Lists one menu line per enum value, with its wire name and its guide.
        string menu = string.Join("\n",
            Enum.GetValues<LaunchTemplate>().Select(t => "- " + Raw(t) + ": " + Guide(t)));
        // These same templates are dropped by Parse whatever the model returns.
        string notDrawn = string.Join(", ", Enum.GetValues<LaunchTemplate>()
            .Where(LaunchTemplateInfo.DrawsGenericUI).Select(Raw));
        int length = (int)b.Length;
        return
            $"You are the creative director of a premium SaaS launch-video studio (think Linear, Arc, Raycast launch films). " +
            $"Write a storyboard for a ~{length}-second motion-graphics launch video using ONLY these scene templates:\n{menu}\n\n" +
            $"Never use these templates — they draw invented UI, and launch videos must only show the company's real product: {notDrawn}. " +
            "Rules: 6–10 scenes. Open with a hook, show the product, prove it, end with logoReveal then ctaEndCard. " +
            "On-screen text is short and punchy: at most 6 words per line, at most 2 lines. " +
            "Wrap 1–2 key words per scene in [brackets] to accent them. " +
            "Never invent statistics; only use statCounter if the brief gives numbers. " +
            $"Scene durations between 2.4 and 5 seconds and sum to about {length}. " +
            "Reply with JSON only: {\"scenes\":[{\"template\":\"…\",\"duration\":3.2,\"lines\":[\"…\"],\"subtitle\":\"…\",\"items\":[\"…\"],\"alternates\":[\"…\"],\"cta\":\"…\",\"url\":\"…\"}]}";
    }

    /// <summary>
    /// Zero-length features are left out and the rest are joined with semicolons. The screenshot
    /// count tells the model whether the UI templates may be used at all.
    /// </summary>
    public static string UserPrompt(LaunchBrief b, SiteBrand brand) =>
        $"Company: {(brand.Name.Length == 0 ? b.Product : brand.Name)}\n" +
        $"Product: {b.Product}\nWebsite: {b.Website}\nWhat the site says: {brand.Description}\n" +
        $"What we're launching: {b.Launch}\nKey features: {string.Join("; ", b.Features.Where(f => f.Length > 0))}\n" +
        $"Audience: {b.Audience}\nCall to action: {b.Cta}\n" +
        $"Product screenshots provided: {b.Screenshots.Count} (use uiDecompose / uiAssemble {(b.Screenshots.Count == 0 ? "NOT at all" : "1–2 times, early")})";

    /// Parse the model's JSON into scenes. Null if it didn't return at least three.
    public static List<LaunchScene>? Parse(string reply, LaunchBrief b)
    {
        // Only the text from the first '{' to the last '}' is parsed, so prose or fences around
        // the JSON are ignored.
        int s = reply.IndexOf('{'), e = reply.LastIndexOf('}');
        if (s < 0 || e <= s) return null;
        List<JsonElement> raw;
        try
        {
            using var doc = JsonDocument.Parse(reply[s..(e + 1)]);
            if (!doc.RootElement.TryGetProperty("scenes", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
            // Elements are cloned so they stay usable after the document is disposed at the end of
            // the try block.
            raw = arr.EnumerateArray().Select(x => x.Clone()).ToList();
        }
        catch (JsonException) { return null; }

        static List<string> Strings(JsonElement e, string key)
        {
            // A missing or non-array key gives an empty list, and non-string entries are skipped.
            if (!e.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return new();
            return arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                      .Select(x => x.GetString()!).ToList();
        }
        static string? Str(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Bracket accents are stripped from items, alternates and cta, while lines and the
        // subtitle keep them.
        static string Plain(string x) => x.Replace("[", "").Replace("]", "");

        var scenes = new List<LaunchScene>();
        foreach (var it in raw)
        {
            // Skips non-objects, unknown template names and the excluded templates, plus the
            // decompose, assemble and tour templates when no screenshots were given.
            if (it.ValueKind != JsonValueKind.Object) continue;
            var t = Template(Str(it, "template"));
            if (t is null || LaunchTemplateInfo.DrawsGenericUI(t.Value)) continue;
            if (t.Value is LaunchTemplate.UiDecompose or LaunchTemplate.UiAssemble or LaunchTemplate.UiTour
                && b.Screenshots.Count == 0) continue;

            // Fields the model omitted, or sent as empty lists, keep their sample content.
            var scene = LaunchTemplateInfo.Sample(t.Value);
            scene.Look = b.Look;
            var lines = Strings(it, "lines");
            if (lines.Count > 0) scene.Lines = lines;
            if (Str(it, "subtitle") is { } sub) scene.Subtitle = sub;
            var items = Strings(it, "items");
            if (items.Count > 0) scene.Items = items.Select(Plain).ToList();
            var alts = Strings(it, "alternates");
            if (alts.Count > 0) scene.Alternates = alts.Select(Plain).ToList();
            if (Str(it, "cta") is { } cta) scene.Cta = Plain(cta);
            if (Str(it, "url") is { } url) scene.Url = url;
            scenes.Add(scene);
        }
        // Fewer than three usable scenes counts as failure and returns null.
        return scenes.Count >= 3 ? scenes : null;
    }

    /// <summary>The name a template is written as on the wire — `kineticStatement`.</summary>
    public static string Raw(LaunchTemplate t)
    {
        string name = t.ToString();
        // Lowercases the first letter, so KineticStatement becomes "kineticStatement".
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Matching is exact and case-sensitive against each value's wire name; null or unmatched input
    /// gives null.
    /// </summary>
    public static LaunchTemplate? Template(string? raw) =>
        raw is null ? null : Enum.GetValues<LaunchTemplate>().Cast<LaunchTemplate?>().FirstOrDefault(t => Raw(t!.Value) == raw);

    /// <summary>
    /// UiTour has no arm of its own, so it gets the default text, as does any other unlisted value.
    /// </summary>
    private static string Guide(LaunchTemplate t) => t switch
    {
        LaunchTemplate.KineticStatement => "1–2 lines of animated text (lines; optional subtitle)",
        LaunchTemplate.HeroWord => "one big word slams in (lines: one short line; subtitle)",
        LaunchTemplate.TypedPrompt => "a prompt typed into an AI input (lines: the prompt; subtitle: small heading above)",
        LaunchTemplate.UiFlyover => "the product's app window flies in in 3D (lines: headline; items: 5 short inbox/list rows)",
        LaunchTemplate.CardStack => "cards cascade into a deck (lines: headline; items: 3–4 'Title: value')",
        LaunchTemplate.CursorDemo => "a cursor fills a form and clicks a button (lines: title; items: 2–3 'Field: typed value'; cta: button)",
        LaunchTemplate.AiStream => "a question and a streaming AI answer (lines: the question; items: [the answer, ≤40 words])",
        LaunchTemplate.FeatureGrid => "a 3D grid of icons (lines: headline; items: 8–12 SF Symbol names)",
        LaunchTemplate.StatCounter => "up to 3 numbers counting up (lines: headline; items: 'value: label', e.g. '62%: tickets resolved')",
        LaunchTemplate.WordSlot => "'Built for X' where X rolls through words (lines: lead-in; alternates: 3–5 words, last is the landing)",
        LaunchTemplate.LogoReveal => "logo and wordmark reveal (lines: [product name]; subtitle: tagline)",
        LaunchTemplate.CtaEndCard => "closing call to action (lines: headline; cta: button text; url)",
        LaunchTemplate.UiDecompose => "the product screenshot sinks back while its UI components lift forward and the camera visits each (lines: headline). Only if screenshots were provided.",
        LaunchTemplate.UiAssemble => "the product's UI components fly in and assemble into the full screen (lines: headline). Only if screenshots were provided.",
        _ => "a cursor glides over the real product screenshot, clicking 2–3 components while the camera leans in (lines: optional short headline, or none). Only if screenshots were provided.",
    };

    /// <summary>Lay a storyboard onto tracks: alternating tracks, crossfades between, varied cuts,
    /// scaled so the whole video lands near the requested length.</summary>
    public static (List<OverlayClip> Clips, double Length) Clips(IReadOnlyList<LaunchScene> scenes, double length)
    {
        // Each scene's base length is its template default, scaled by 0.85 for CursorDemo and by
        // 0.72 for everything else.
        var raw = scenes.Select(s => LaunchTemplateInfo.DefaultDuration(s.Template) * (s.Template == LaunchTemplate.CursorDemo ? 0.85 : 0.72)).ToArray();
        // The target is the requested length, or 2 s per scene if that is more, plus 0.5 s per
        // overlap, because each crossfade removes 0.5 s. Example: 8 scenes, 30 s requested and a
        // base sum of 24 give (30 + 3.5) / 24 ≈ 1.40.
        double scale = (Math.Max(length, scenes.Count * 2.0) + 0.5 * (scenes.Count - 1)) / raw.Sum();
        // The first scene always crossfades in; scene i uses cuts[i % 8], so scene 1 gets
        // BlurDissolve and scene 8 gets ZoomThrough.
        SceneTransition[] cuts =
        {
            SceneTransition.ZoomThrough, SceneTransition.BlurDissolve, SceneTransition.Push, SceneTransition.ZoomThrough,
            SceneTransition.SoftWipe, SceneTransition.BlurDissolve, SceneTransition.Iris, SceneTransition.ZoomThrough,
        };
        // Neighbouring scenes alternate tracks so their crossfade overlap never shares a track.
        const int tracks = 2;
        var clips = new List<OverlayClip>();
        double start = 0;
        for (int i = 0; i < scenes.Count; i++)
        {
            // The 2-second floor can push the total above the target.
            double dur = Math.Max(2.0, raw[i] * scale);
            clips.Add(new OverlayClip
            {
                Track = i % tracks,
                Start = start,
                Duration = dur,
                Content = new OverlayContent { Scene = scenes[i].ToElement() },
                TransitionIn = i == 0 ? SceneTransition.Crossfade : cuts[i % cuts.Length],
                TransitionOut = null,
                TransitionDuration = 0.5,
            });
            start += dur - 0.5; // overlap for the crossfade
        }
        // The last overlap is added back, so the length is the end of the last clip: clips of 3 s
        // and 4 s start at 0 and 2.5, giving 6.5. With no scenes, the result is an empty list and
        // a length of 0.5.
        return (clips, start + 0.5);
    }
}
