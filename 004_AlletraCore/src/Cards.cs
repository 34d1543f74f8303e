using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/* ── Title styles — on-screen text overlays ──
   An entry carries the default Data JSON the card renders with. */
public sealed record TitleStyle(
    string Id, string Name, string Group, double Duration, double PosterAt,
    string Keywords, string Data)
{
    /// <summary>
    /// Order sets how the groups are listed; the names must match the Group strings of the entries
    /// exactly.
    /// </summary>
    public static readonly string[] Groups =
        { "Headlines", "Keyword moments", "Cinematic & rhythmic", "Kickers, numbers & quotes" };

    /* Ground treatments behind the title — the same Ground names the
       styles take as a ScreenData property. */
    public static readonly (string Id, string Label)[] Grounds =
    {
        ("focus", "Focus blur"), ("pushback", "Push back"), ("glass", "Glass panel"),
        ("duotone", "Brand duotone"), ("spotlight", "Spotlight"), ("scrim", "Soft shade"),
        ("solid", "Title card"), ("none", "None"),
    };

    /// <summary>
    /// Ids must stay unique, since Find returns only the first match; Group should be one of the
    /// Groups names.
    /// </summary>
    public static readonly IReadOnlyList<TitleStyle> All =
    [
        // Headlines
        new("blur-rise", "Blur Rise", "Headlines", 4.6, 2.6, "apple keynote blur headline gradient",
            """{"title":"Edit at the speed of [thought.]"}"""),
        new("line-rise", "Line Rise", "Headlines", 4.6, 2.2, "mask reveal introducing kicker linear stripe",
            """{"kicker":"Introducing","title":"Alletra 2.0","sub":"Your demos, directed."}"""),
        new("hero-settle", "Hero Settle", "Headlines", 4.8, 2.6, "product name glow pro reveal",
            """{"title":"Alletra Pro","sub":"The editor for people who ship."}"""),
        new("split-slice", "Split Slice", "Headlines", 4.6, 2.4, "slice cut halves after effects",
            """{"title":"Precision cuts.","sub":"Frame-accurate trimming, built in."}"""),
        new("knockout", "Knockout", "Headlines", 4.7, 2.4, "zoom through gradient fill nike transition",
            """{"kicker":"Export in 4K · 60 fps","title":"Ship it"}"""),

        // Keyword moments
        new("word-swap", "Word Swap", "Keyword moments", 5.3, 1.4,
            "rotating words slot pill vercel framer",
            """{"title":"Make demos that","words":["convert.","explain.","sell.","ship."]}"""),
        new("serif-swap", "Serif Swap", "Keyword moments", 4.8, 3.1,
            "italic serif keyword editorial framer notion",
            """{"title":"Videos that feel [handmade.]"}"""),
        new("highlighter", "Highlighter", "Keyword moments", 4.6, 2.65,
            "highlight cursor marker keyword",
            """{"title":"Zoom follows your [cursor.]"}"""),
        new("retype", "Retype", "Keyword moments", 5.1, 4.0,
            "typing typewriter caret select replace raycast",
            """{"text":"Record a demo","retype":"Record a launch film."}"""),

        // Cinematic & rhythmic
        new("tracking", "Tracking Snap", "Cinematic & rhythmic", 4.8, 2.4,
            "chapter trailer letter spacing cinematic light sweep",
            """{"title":"The making of","sub":"A story in three parts"}"""),
        new("outline-fill", "Outline Fill", "Cinematic & rhythmic", 4.8, 3.1,
            "stroke outline draw fill launch event",
            """{"title":"Launch day","sub":"Oct 28 · 10 AM PT · Live"}"""),
        new("weight-wave", "Weight Wave", "Cinematic & rhythmic", 4.8, 2.3,
            "variable font weight wave kinetic",
            """{"title":"Motion, made simple."}"""),
        new("echo", "Echo Stack", "Cinematic & rhythmic", 4.8, 1.5,
            "repeat outline stack sports nike",
            """{"title":"Faster","sub":"Exports in seconds, not minutes."}"""),
        new("stomp", "Stomp", "Cinematic & rhythmic", 4.3, 2.8,
            "beat hits stomp intro montage music",
            """{"words":["Record.","Zoom.","Cut.","Ship."],"title":"Alletra","sub":"Edit like a studio."}"""),

        // Kickers, numbers & quotes
        new("pill-dot", "Pill Kicker", "Kickers, numbers & quotes", 4.6, 2.4,
            "new badge pill kicker announcement",
            """{"kicker":"New · Auto zoom 2","title":"Smoother. Smarter. Yours."}"""),
        new("ticker", "Odometer", "Kickers, numbers & quotes", 4.8, 2.6,
            "number stat counter big number odometer",
            """{"prefix":"","value":"3.2","suffix":"×","sub":"faster exports than v1"}"""),
        new("quote", "Quote", "Kickers, numbers & quotes", 5.4, 3.6,
            "quote testimonial statement",
            """{"quote":"Simplicity is the ultimate sophistication.","name":"Leonardo da Vinci"}"""),
    ];

    /// <summary>
    /// Lookup is by exact, case-sensitive Id; an unknown id returns null.
    /// </summary>
    public static TitleStyle? Find(string id) => All.FirstOrDefault(s => s.Id == id);

    /* Search/filter — the query must appear in the style's name, group,
       or keywords (case-insensitive). An empty query returns the full
       gallery. */
    public static IReadOnlyList<TitleStyle> Search(string query)
    {
        // Trim and lower-casing make a whitespace-only query count as empty; a null query throws
        // here.
        var q = query.Trim().ToLowerInvariant();
        // An empty query returns the shared All list itself rather than a copy.
        if (q.Length == 0) return All;

        // The words "title titles" are part of the searched text, so a query like "title" or
        // "itle" matches every style.
        return All.Where(s => $"title titles {s.Name} {s.Group} {s.Keywords}"
            .ToLowerInvariant().Contains(q)).ToList();
    }

    /* The Data JSON the on-screen card renders with, carrying the preview
       context (ground + colors). */
    public string ScreenData(string? ground = null, string color = "#FFFFFF",
        string accent = "")
    {
        // Data is parsed on every call, so each result is a fresh object and the stored JSON is
        // never changed.
        var data = JsonNode.Parse(Data)!.AsObject();
        // These keys overwrite any same-named keys in Data, so a style's default JSON cannot set
        // its own style, ground or colors.
        data["style"] = Id;
        // With no ground given, Stomp falls back to the solid title card and every other style to
        // focus blur.
        data["ground"] = ground ?? (Id == "stomp" ? "solid" : "focus");
        data["color"] = color;
        // An empty accent is written as an empty string, not omitted.
        data["accent"] = accent;
        return data.ToJsonString();
    }

    /* Whether a ground acts on the footage behind it. */
    public static bool GroundActsOnVideo(string ground) =>
        ground is "focus" or "pushback" or "duotone" or "glass";
}

/* ── Text looks — animated looks the text clips apply: animation, font,
   weight, casing, fill and optional background. */
public sealed record TextLook(string Id, string Name, string Animation, string Font,
    string Weight = "bold", bool Italic = false, bool Upper = false,
    string Color = "#FFFFFF", string? Background = null)
{
    /// <summary>
    /// Positional arguments follow the record's order: Weight, Italic, Upper, Color, Background. A
    /// null Background means no background.
    /// </summary>
    public static readonly IReadOnlyList<TextLook> All =
    [
        new("keynote", "Keynote", "rise", "Segoe UI Variable Display"),
        new("kicker", "Launch", "apple", "Segoe UI Variable Display", "heavy"),
        new("gradient", "Gradient", "apple", "Segoe UI Variable Display", "black",
            false, false, "#7399FF"),
        new("bignumber", "Big number", "slam", "Segoe UI Variable Display", "black",
            false, false, "#7399FF"),
        new("stomp", "Stomp", "slam", "Impact", "regular", false, true),
        new("monument", "Monument", "build", "Arial", "black", false, true),
        new("hollow", "Hollow", "rise", "Arial", "black", false, true),
        new("swiss", "Swiss", "rise", "Arial", "bold"),
        new("editorial", "Editorial", "apple", "Cambria", "bold", true, false, "#F5EDE3"),
        new("luxury", "Luxury", "track", "Bodoni MT", "regular", false, true, "#E8D4A3"),
        new("classic", "Classic", "rise", "Baskerville Old Face", "semibold"),
        new("engraved", "Engraved", "track", "Copperplate Gothic Bold", "semibold", false, true),
        new("geometric", "Geometric", "box", "Century Gothic", "bold", false, true, "#FFFFFF", "#2985FF"),
        new("label", "Label", "pill", "Segoe UI", "semibold", false, false, "#000000", "#FFFFFF"),
        new("terminal", "Terminal", "typewriter", "Cascadia Mono", "medium", false, false, "#3DDB85", "#000000"),
        new("glitch", "Glitch", "smear", "Segoe UI Variable Display", "heavy", false, true),
        new("neon", "Neon", "apple", "Segoe Script", "bold", false, false, "#FFD6F0"),
        new("splice", "Retro", "flip", "Bodoni MT", "bold", false, false, "#FF8A3D"),
        new("retroslab", "Slab", "cascade", "Rockwell", "bold", false, true, "#F2C250"),
        new("note", "Note", "typewriter", "Ink Free", "bold", false, false, "#FFD64A"),
        new("sticky", "Sticky", "pill", "Segoe Print", "bold", false, false, "#000000", "#FFD64A"),
        new("playful", "Playful", "cascade", "Bahnschrift", "heavy", false, false, "#FFD93D"),
    ];
}

/* Audio spec — one audio element (a sound effect or a music bed):
   which media file, where it sits on the timeline, how much to trim,
   whether it loops, and its gain envelope. Times are in seconds. */
public sealed class SoundSpec
{
    public required Guid Id { get; init; }
    public required string Path { get; init; }
    public required double Start { get; init; }
    public required double Duration { get; init; }
    public double TrimStart { get; init; }
    /* The source media's own length — lets a looping clip wrap its
       source position instead of clamping. */
    public double SourceDuration { get; init; }
    public bool Loop { get; init; }
    /* gain keys, sorted by t */
    public required IReadOnlyList<(double T, double V)> Keys { get; init; }
    public bool IsMusic { get; init; }

    /// <summary>
    /// Timeline end; trimming and looping do not change it, only Duration does.
    /// </summary>
    public double End => Start + Duration;
    public double Gain(double t)
    {
        var k = Keys;
        // With no keys the clip plays at unit gain.
        if (k.Count == 0) return 1;
        // Before the first key the envelope holds the first value, so a fade-in key at t>0 starts
        // at that key's level.
        if (t <= k[0].T) return k[0].V;
        // Keys must be sorted by T; the first key at or after t bounds the segment. Example: keys
        // (0,0) and (2,1) give 0.25 at t=0.5.
        for (var i = 1; i < k.Count; i++)
            if (t <= k[i].T)
            {
                var span = k[i].T - k[i - 1].T;
                // Two keys at the same time make a step: the later key's value wins and no
                // division by a near-zero span happens.
                return span <= 1e-9 ? k[i].V
                    : k[i - 1].V + (k[i].V - k[i - 1].V) * (t - k[i - 1].T) / span;
            }
        // After the last key the envelope holds its final value.
        return k[k.Count - 1].V;
    }
    /* Source position for a timeline-relative local time — offset by the
       trim for a one-shot, wraps modulo the source length for a loop. */
    public double SourcePosition(double local)
    {
        // A one-shot, or a source too short to know its length, never wraps; the position grows
        // past the media end and clamping is left to the reader.
        if (!Loop || SourceDuration <= 0.05) return TrimStart + local;

        // The 0.05 floor keeps available positive when TrimStart reaches or passes SourceDuration,
        // so a loop still wraps after a short first pass.
        var available = Math.Max(0.05, SourceDuration - TrimStart);
        // Past the first pass the position wraps over the whole source, not the trimmed part.
        // Example: SourceDuration 10, TrimStart 4 gives available 6; local 7 gives (7-6)%10 = 1,
        // and local 3 gives 4+3 = 7.
        return local >= available ? (local - available) % SourceDuration
            : TrimStart + local;
    }
}
