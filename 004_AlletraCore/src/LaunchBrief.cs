using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// The launch brief, saved as the project's brief.json.
public sealed class LaunchBrief
{
    public string Website { get; set; } = "";
    public string Product { get; set; } = "";
    public string Launch { get; set; } = "";
    /// <summary>
    /// Three empty slots by default, matching the three typed-feature fields; Apply pads this list
    /// back to three when the AI returns fewer.
    /// </summary>
    public List<string> Features { get; set; } = ["", "", ""];
    public string Audience { get; set; } = "";
    public string Cta { get; set; } = "";
    public LaunchLook Look { get; set; } = new();
    /// <summary>
    /// Film length default; stored as a double so fractional lengths survive the JSON round trip.
    /// </summary>
    public double Length { get; set; } = 8.0;
    public List<string> Screenshots { get; set; } = [];
    public string Music { get; set; } = "";
    public string Accent { get; set; } = "";
    public string? Voiceover { get; set; }
    public AIDASheet Aida { get; set; } = new();
    public string Notes { get; set; } = "";
    /// Film type: "text" (stomp typography over brand-coloured boards) or
    /// "product" (your actual UI with the launch text on top).
    public string FilmType { get; set; } = "text";
    /// The word drawn over each window-recording take (index → word), typed
    /// on once a take has played a moment.
    public Dictionary<string, string> ScreenshotLabels { get; set; } = new();
    /// Acts to leave out of today's film (e.g. "screenshot:2", "demo:0").
    public List<string> ExcludedCaptures { get; set; } = [];
    /// A script handed in by URL. It REPLACES what the client and the AI
    /// would say: JSON in the launch shape reskins the default film's words,
    /// or a `// alletra-film v1` script as the whole film. Set from the editor,
    /// the CLI, or saved in the project's brief.json.
    public string? ScriptOverride { get; set; }
    /// What the film should FEEL like — free text into the script prompt
    /// (Settings → Tone or --tone). A preset's sentence or the user's own.
    public string Tone { get; set; } = "default";
    /// Which voice reads the narration — a voice-test id (Settings, or
    /// --voice-id). "alletra.energetic" is the script default.
    public string Voice { get; set; } = "alletra.energetic";
    /// The film's shape: "horizontal" 1920×1080, "vertical" 1080×1920,
    /// "square" 1080×1080 or "feed" 1080×1350.
    public string Format { get; set; } = "horizontal";
    /// Shoot fresh screen recordings instead of reusing the project's cached
    /// ones (the company brand's recordings, or a previous film's).
    public bool? FreshLook { get; set; }
    /// The company-brand profile this film is built on (a .mazicbrand name,
    /// or null for this machine's own defaults).
    public string? BrandId { get; set; }

    /// <summary>
    /// Any FilmType other than exactly "text" counts as a product film, including a misspelt or
    /// empty value.
    /// </summary>
    [JsonIgnore] public bool IsTextOnly => FilmType == "text";
    /// Pixel size of the film box for the chosen shape.
    [JsonIgnore] public (int Width, int Height) Canvas => Format switch
    {
        "vertical" => (1080, 1920),
        "square" => (1080, 1080),
        // The LinkedIn feed post — 1080 × 1350, the 4:5 the platform prints.
        "feed" => (1080, 1350),
        _ => (1920, 1080)
    };

    /// The shape as the core's OutputAspect type.
    [JsonIgnore] public OutputAspect OutputAspect => Format switch
    {
        "vertical" => OutputAspect.Vertical,
        "square" => OutputAspect.Square,
        "feed" => OutputAspect.Feed,
        _ => OutputAspect.Wide
    };

    /// <summary>
    /// Deep copy by JSON round trip, so nested lists, Look and Aida are new objects; properties
    /// marked JsonIgnore are derived and need no copying.
    /// </summary>
    public LaunchBrief Copy() =>
        JsonSerializer.Deserialize<LaunchBrief>(
            JsonSerializer.Serialize(this, AlletraJson.Compact), AlletraJson.Options)!;

    /// <summary>
    /// The brief always lives at &lt;project&gt;/brief.json; Save and Load both go through here so
    /// the two never disagree on the name.
    /// </summary>
    public static string FileIn(string project) => Path.Combine(project, "brief.json");

    /// Writes the brief into the project folder next to the manifest.
    public static void Save(LaunchBrief brief, string project)
    {
        // IO and permission failures are swallowed, so a failed save leaves the previous
        // brief.json on disk and the caller is not told.
        try { File.WriteAllText(FileIn(project), JsonSerializer.Serialize(brief, AlletraJson.Options)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// The saved brief that built this project, or null if there's none.
    public static LaunchBrief? Load(string project)
    {
        // A missing file, unreadable JSON or a denied read all come back as null, the same as "no
        // brief saved".
        try
        {
            var brief = JsonSerializer.Deserialize<LaunchBrief>(
                File.ReadAllText(FileIn(project)), AlletraJson.Options);
            // A file holding the JSON literal null deserializes to null rather than throwing.
            if (brief == null) return null;
            // Local-file uploads store as file:// URLs; the film reads paths.
            brief.Screenshots = brief.Screenshots.Select(Local).ToList();
            // Voiceover stays null when unset; only a present value is mapped to a local path.
            if (brief.Voiceover != null) brief.Voiceover = Local(brief.Voiceover);
            return brief;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    // The film's readers take local paths, so map any file:// value back.
    private static string Local(string path) =>
        path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
        && Uri.TryCreate(path, UriKind.Absolute, out var uri)
            ? uri.LocalPath : path;
}

/// The brief's launch sheet in the AIDA shape: an on-screen hook, an
/// introduction, a one-liner, up to four features with on-screen texts, a
/// pattern interrupt, the closing promise, and logo + CTA.
public sealed class AIDASheet
{
    /// <summary>
    /// Every sheet field starts empty rather than null, so the Length checks below never need a
    /// null guard.
    /// </summary>
    public string Hook { get; set; } = "";
    public string Introduce { get; set; } = "";
    public string OneLiner { get; set; } = "";
    /// <summary>
    /// Four feature slots, the most a film holds; Apply keeps exactly four after reading a reply.
    /// </summary>
    public List<Feature> Features { get; set; } =
        [new(), new(), new(), new()];
    public string Interrupt { get; set; } = "";
    public string Closing { get; set; } = "";
    public string Cta { get; set; } = "";
    public string Url { get; set; } = "";

    /// One launch feature: a title, a module-blurb description, and one
    /// on-screen line per line of onScreen — the brief's own on-screen script.
    public sealed class Feature
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string OnScreen { get; set; } = "";
    }

    /// <summary>
    /// Only the hook, one-liner and feature titles and descriptions count; a sheet with just a
    /// closing or CTA is still empty.
    /// </summary>
    [JsonIgnore] public bool IsEmpty =>
        Hook.Length == 0 && OneLiner.Length == 0
        && Features.All(f => f.Title.Length == 0 && f.Description.Length == 0);

    /// The film's short brief, laid out like the AIDA card the user gets back.
    [JsonIgnore] public string Text
    {
        get
        {
            // Hook, intro and one-liner are always printed, even when empty, so the card keeps its
            // fixed layout.
            var sb = new System.Text.StringBuilder(
                $"HOOK (Attention): {Hook}\n\nINTRODUCE: {Introduce}\n\nONE-LINER: {OneLiner}\n");
            for (var i = 0; i < Features.Count; i++)
            {
                var f = Features[i];
                // Blank slots are skipped but keep their number, so a gap at slot 2 prints FEATURE
                // 1 then FEATURE 3.
                if (f.Title.Length == 0 && f.Description.Length == 0) continue;
                sb.Append($"\nFEATURE {i + 1} — {f.Title}: {f.Description}\n");
                if (f.OnScreen.Length > 0) sb.Append($"On-screen texts:\n{f.OnScreen}\n");
                // The pattern interrupt sits after the second slot (index 1) and only when that
                // slot is filled, since a skipped slot never reaches this line.
                if (i == 1 && Interrupt.Length > 0) sb.Append($"\nPATTERN INTERRUPT (breather): {Interrupt}\n");
            }
            sb.Append($"\nCLOSING:\n{Closing}\n\nLOGO + CTA: logo · {Cta} · {Url}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// A feature counts when it has a title or a description; on-screen lines alone don't make it
    /// filled.
    /// </summary>
    [JsonIgnore] public int FilledFeatures => Features.Count(f => f.Title.Length > 0 || f.Description.Length > 0);
}

/// The film's tone presets — the client's plain-English choice becomes a
/// direction sentence the script prompt receives verbatim, so the copy, the
/// boards and the accent all play the same game.
public static class LaunchTone
{
    /// Prompt direction for the user's stated tone — a named preset's
    /// sentence, or the user's own free text; null for the default tone.
    public static string? Direction(string tone)
    {
        // Trimmed first, so "  polished " matches the preset and all-whitespace means the default
        // tone.
        var t = tone.Trim();
        // The default tone adds no direction at all, so the prompt stays unchanged.
        if (t.Length == 0 || t == "default") return null;
        // Preset ids are compared exactly and case-sensitively; "Polished" is treated as the
        // user's own free text.
        var preset = All.FirstOrDefault(p => p.Id == t);
        return preset != null
            ? $"TONE — {preset.Title}: {preset.Direction}"
            : $"TONE (the client's direction): {t}. Interpret it through pacing, boards, transitions, sound and type — the quality rules still apply.";
    }

    public sealed record Preset(string Id, string Title, string Detail, string Direction);

    /// <summary>
    /// The "default" entry has an empty Direction; Direction() returns before reaching it, so that
    /// text is never sent.
    /// </summary>
    public static readonly IReadOnlyList<Preset> All =
    [
        new("default", "Default", "Punchy, kinetic, clean", ""),
        new("polished", "Polished", "Elegant, restrained, confident",
            "Serious and elegant. Fewer boards held longer (about 1.5× the default holds), soft blur hand-overs instead of hard cuts, Apple-style calm reveals, stomp only for the hook. Generous negative space, refined type. Very few, soft sound effects."),
        new("cinematic", "Cinematic", "Trailer-scale, big reveals",
            "Trailer-scale. Huge type, dramatic reveals landing on the drops, slow camera pushes into the product, wide-to-close moves, darker grade with light sweeps. Impact sounds only on the 2–3 hero moments; build tension before each reveal."),
        new("energetic", "Energetic", "Fast, loud, stomp everywhere",
            "Fast and loud. Many short boards (some under a second), stomp runs throughout, flash and zoom cuts on the beat, punchy all-caps hits for the biggest words, sound effects on most hits — still every line readable and every feature shown working."),
        new("deadpan", "Deadpan", "Calm, dry, big empty space",
            "Calm and dry; nothing is a joke. Big empty space, one short line at a time, long holds, slow fades, minimal motion and very sparse, quiet sound. Let the product's claims land flatly."),
        new("app-store", "App Store", "Clean feature cards, friendly",
            "Clean and friendly like an App Store preview. Each feature as a tidy card or framed screen with a short headline above it, smooth slides between them, one consistent light sound per card, bright and approachable."),
        new("yc-parody", "YC launch", "Deadpan startup launch, played straight",
            "A deadpan startup launch played completely straight: one bold claim per board, hard cuts, serious founder-style statements, a confident metric-style moment if the facts support it (never invent numbers). Restrained sound."),
    ];
}
