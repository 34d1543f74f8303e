using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>The Claude-facing vocabulary for components — titled, described, capability-picked.</summary>
public static class AiComponentKinds
{
    /// <summary>The wire name Claude should send back: "lowerThird", "cta", …</summary>
    public static string Raw(this AiComponentKind k) => TemplateLibrary.Camel(k.ToString());

    /// <summary>
    /// IsDefined is needed because TryParse accepts any integer string, which would produce an
    /// undefined kind.
    /// </summary>
    public static AiComponentKind? Parse(string? raw) =>
        raw is not null && Enum.TryParse<AiComponentKind>(raw, true, out var k) && Enum.IsDefined(k) ? k : null;

    public static string Title(this AiComponentKind k) => k switch
    {
        AiComponentKind.Auto => "Anything",
        AiComponentKind.Slide => "Slide",
        AiComponentKind.Title => "Title",
        AiComponentKind.LowerThird => "Lower third",
        AiComponentKind.Callout => "Callout",
        AiComponentKind.Cta => "Call to action",
        AiComponentKind.Overlay => "Overlay",
        _ => "Motion graphic",
    };

    public static string Symbol(this AiComponentKind k) => k switch
    {
        AiComponentKind.Auto => "sparkles",
        AiComponentKind.Slide => "rectangle.inset.filled",
        AiComponentKind.Title => "textformat.size",
        AiComponentKind.LowerThird => "person.text.rectangle",
        AiComponentKind.Callout => "bubble.left.and.text.bubble.right",
        AiComponentKind.Cta => "hand.tap",
        AiComponentKind.Overlay => "square.on.square",
        _ => "wand.and.rays",
    };

    /// <summary>
    /// Kinds without a dedicated category, including Title, Overlay and Auto, fall into Titles;
    /// ToTemplate overrides this for full-bleed Auto designs.
    /// </summary>
    public static TemplateCategory Category(this AiComponentKind k) => k switch
    {
        AiComponentKind.Slide => TemplateCategory.Slides,
        AiComponentKind.LowerThird => TemplateCategory.LowerThirds,
        AiComponentKind.Callout => TemplateCategory.Callouts,
        AiComponentKind.Cta => TemplateCategory.Social,
        _ => TemplateCategory.Title,
    };

    public static string Guidance(this AiComponentKind k) => k switch
    {
        AiComponentKind.Auto =>
            "Decide what it should be from the request (a full-screen slide, a title, a lower third, a callout, " +
            "a CTA or a small overlay).",
        AiComponentKind.Slide =>
            "A full-screen slide (fullBleed: true) with a backdrop layer first. 16:9 safe area. Intro, outro, " +
            "section, agenda, stat, quote, feature, pricing, team… whatever the request is.",
        AiComponentKind.Title =>
            "A title over the video (fullBleed: false), centred or in the upper third, readable on any footage — " +
            "give it a surface (card, glass, highlight bar) or a strong shadow.",
        AiComponentKind.LowerThird =>
            "A lower third (fullBleed: false) in the bottom-left: center about [0.26, 0.84], size about [0.7, 0.18]. " +
            "Name/role or label/value, compact, never covering the middle of the frame.",
        AiComponentKind.Callout =>
            "A callout that points at something on screen (fullBleed: false): a label/bubble with an arrow, " +
            "ring, underline or spotlight. Small (size width ≤ 0.6).",
        AiComponentKind.Cta =>
            "A call to action (fullBleed: false unless asked): a button-like pill or card with a short line " +
            "(Subscribe, Try it free, Book a demo, a URL), lower half of the frame.",
        AiComponentKind.Overlay =>
            "A small graphic overlay over the video (fullBleed: false): badge, sticker group, progress, stat chip, " +
            "social handle, logo bug — compact and placed away from the centre.",
        _ =>
            "A custom motion graphic exactly as described: animated charts and numbers, logo reveals, icon " +
            "animations, kinetic quotes, abstract shapes, UI-style mockups, transitions, looping backgrounds. " +
            "Full-frame is fine when the idea needs it; otherwise transparent around it.",
    };
}

/// <summary>
/// One layer as Claude writes it. Every appearance field is optional — where none is given the glyph simply
/// keeps its own default — so the same shape round-trips for library examples (rich) and minimal hand-made specs.
/// Enum fields are strings (no catalog to follow); unknown values are ignored.
/// </summary>
public sealed class AiLayerSpec
{
    /// <summary>The glyph kind: text, logo, image, shape, sticker, progress, effect, backdrop.</summary>
    public string Kind { get; set; } = "";
    /// <summary>[x, y, w, h], 0–1.</summary>
    public double[] Rect { get; set; } = Array.Empty<double>();
    public string? Role { get; set; }
    public string? Text { get; set; }
    public string? Font { get; set; }
    public string? Weight { get; set; }
    public double? Size { get; set; }
    public string? Align { get; set; }
    public double? Tracking { get; set; }
    public double? LineSpacing { get; set; }
    public bool? Uppercase { get; set; }
    public bool? Italic { get; set; }
    /// <summary>text · surface · card · accent · strong · accent2 (hex for logos/stickers too).</summary>
    public string? Fill { get; set; }
    public string? Fill2 { get; set; }
    public string? Stroke { get; set; }
    public double? StrokeWidth { get; set; }
    public double? Corner { get; set; }
    public double? Shadow { get; set; }
    public bool? Glass { get; set; }
    public double? Blur { get; set; }
    public string? Shape { get; set; }
    public string? Symbol { get; set; }
    /// <summary>blur · blurRegion | vignette · noise · scanlines · duotone.</summary>
    public string? Effect { get; set; }
    public double? Intensity { get; set; }
    /// <summary>How the layer animates in: rise, fade, scale, up, left, pop, reveal.</summary>
    public string? Animation { get; set; }
    /// <summary>Seconds after the overlay appears that this layer starts animating (0–3).</summary>
    public double? Delay { get; set; }
    /// <summary>A soft ongoing motion while it's on screen: drift, pulse, sway, shine.</summary>
    public string? Loop { get; set; }

    private static string Raw<T>(T e) where T : struct, Enum => TemplateLibrary.Camel(e.ToString());

    private static bool Parse<T>(string? raw, out T value) where T : struct, Enum
    {
        value = default;
        // Parsing is case-insensitive and rejects numeric strings outside the enum, so the model
        // cannot smuggle in undefined values.
        return raw is not null && Enum.TryParse(raw, true, out value) && Enum.IsDefined(value);
    }

    /// <summary>
    /// Rounds to three decimals to keep example JSON compact, for example 0.123456 becomes 0.123.
    /// </summary>
    private static double Round3(double v) => Math.Round(v * 1000) / 1000;

    // ── Glyph ↔ spec ──────────────────────────────────────────────────────────

    public static AiLayerSpec From(DesignLayer l)
    {
        var spec = new AiLayerSpec();
        spec.Kind = Raw(l.Kind);
        spec.Rect = new[] { Round3(l.Rect.X), Round3(l.Rect.Y), Round3(l.Rect.Width), Round3(l.Rect.Height) };
        spec.Role = l.Role;
        spec.Animation = l.Animation is null ? null : Raw(l.Animation.Value);
        // Default values are written as null so the serializer's WhenWritingNull drops them,
        // keeping example JSON short; ToLayer reads an absent field as "keep the glyph default".
        spec.Delay = l.Delay == 0 ? null : l.Delay;
        spec.Loop = l.Loop == default ? null : Raw(l.Loop);
        spec.Fill = l.Fill; // every glyph can be tinted (fill/fill2 meaning differs per kind)

        switch (l.Kind)
        {
            case LayerKind.Text:
                spec.Text = l.Text;
                spec.Size = l.FontSize;
                spec.Weight = Raw(l.Weight);
                // A brand-following font is sent without a face, which ToLayer maps back to
                // FontFromBrand = true, so the flag round-trips.
                spec.Font = l.FontFromBrand ? null : Raw(l.Font);  // "Use brand font" → no explicit face
                spec.Align = Raw(l.Align);
                spec.Tracking = l.Tracking == 0 ? null : l.Tracking;
                // 1.1 is the value treated as default here; any other spacing is written out
                // explicitly.
                spec.LineSpacing = l.LineSpacing == 1.1 ? null : l.LineSpacing;
                spec.Uppercase = l.Uppercase ? true : null;
                spec.Italic = l.Italic ? true : null;
                spec.Shadow = l.Shadow == 0 ? null : l.Shadow;
                spec.Stroke = l.Stroke;
                spec.StrokeWidth = l.StrokeWidth == 0 ? null : l.StrokeWidth;
                break;
            case LayerKind.Shape:
                spec.Shape = Raw(l.Shape);
                spec.Fill2 = l.Fill2;
                spec.Stroke = l.Stroke;
                spec.StrokeWidth = l.StrokeWidth == 0 ? null : l.StrokeWidth;
                spec.Corner = l.Corner == 0 ? null : l.Corner;
                spec.Shadow = l.Shadow == 0 ? null : l.Shadow;
                spec.Glass = l.Glass ? true : null;
                break;
            case LayerKind.Sticker:
                spec.Symbol = l.Symbol;
                break;
            case LayerKind.Backdrop:
            case LayerKind.Progress:
                spec.Fill2 = l.Fill2;
                break;
            case LayerKind.Effect:
                spec.Effect = Raw(l.Effect);
                spec.Intensity = l.Intensity;
                break;
            // Logo / Image carry no extra fields in the spec.
        }
        return spec;
    }

    /// <returns>The spec as a glyph, or null when the kind is unknown or the rect is malformed (the design's other glyphs are kept).</returns>
    public DesignLayer? ToLayer()
    {
        if (!Parse<LayerKind>(Kind, out var kind)) return null;
        // A rect needs exactly four numbers; NaN in any of them drops the whole layer. Infinity is
        // not rejected here.
        if (Rect.Length != 4 || Rect.Any(double.IsNaN)) return null;
        var l = new DesignLayer
        {
            Kind = kind,
            Rect = new Rect(Rect[0], Rect[1], Math.Max(0.001, Rect[2]), Math.Max(0.001, Rect[3])),
            Role = Role,
        };
        if (Text is not null) l.Text = Text;
        if (Parse<FontChoice>(Font, out var f)) { l.Font = f; l.FontFromBrand = false; }
        else l.FontFromBrand = true;   // no (or unknown) font chosen → follow the video's brand font
        if (Parse<FontWeightChoice>(Weight, out var w)) l.Weight = w;
        // Font size is clamped to 0.008–0.4; for example a reply of 0.9 becomes 0.4 and 0.001
        // becomes 0.008.
        if (Size is { } size) l.FontSize = Math.Min(Math.Max(size, 0.008), 0.4);
        if (Parse<TextAlign>(Align, out var a)) l.Align = a;
        if (Tracking is { } tr) l.Tracking = tr;
        if (LineSpacing is { } ls) l.LineSpacing = ls;
        if (Uppercase is { } u) l.Uppercase = u;
        if (Italic is { } it) l.Italic = it;
        // A missing fill gets a per-kind default: backdrops take "surface", shapes "accent", and
        // every other kind "text".
        l.Fill = Fill ?? kind switch { LayerKind.Backdrop => "surface", LayerKind.Shape => "accent", _ => "text" };
        l.Fill2 = Fill2;
        l.Stroke = Stroke;
        if (StrokeWidth is { } sw) l.StrokeWidth = sw;
        if (Corner is { } co) l.Corner = co;
        if (Shadow is { } sh) l.Shadow = sh;
        if (Glass is { } gl) l.Glass = gl;
        if (Blur is { } bl) l.Blur = bl;
        if (Parse<ShapeKind>(Shape, out var sk)) l.Shape = sk;
        if (Symbol is not null) l.Symbol = Symbol;
        if (Parse<EffectKind>(Effect, out var ek)) l.Effect = ek;
        if (Intensity is { } inn) l.Intensity = inn;
        if (Parse<OverlayAnimation>(Animation, out var an)) l.Animation = an;
        // Delay is clamped to 0–3 seconds, so -1 becomes 0 and 7 becomes 3.
        if (Delay is { } dl) l.Delay = Math.Min(Math.Max(0, dl), 3);
        if (Parse<LoopMotion>(Loop, out var lp)) l.Loop = lp;
        return l;
    }
}

/// <summary>
/// A whole overlay design as the model describes it. Used for BOTH directions — library templates go out as
/// reference examples, finished designs come back as new templates.
/// </summary>
public sealed class AiDesignSpec
{
    /// <summary>Name Claude gave the component; empty → the kind's default.</summary>
    public string Name { get; set; } = "";
    /// <summary>True → a full-screen slide cut over the video; false → a small overlay; absent → full-screen only for slides.</summary>
    public bool? FullBleed { get; set; }
    /// <summary>[x, y] center in 0–1 — where a small overlay sits on the canvas. Ignored for full-bleed slides.</summary>
    public double[]? Center { get; set; }
    /// <summary>[w, h] fraction of the canvas — how big a small overlay appears. Ignored for full-bleed slides.</summary>
    public double[]? Size { get; set; }
    /// <summary>Seconds on screen; null → 4 s.</summary>
    public double? Duration { get; set; }
    /// <summary>Overlay-level entrance animation (rise, fade, scale, …). Null → rise.</summary>
    public string? Enter { get; set; }
    /// <summary>Overlay-level exit animation. Null → fade.</summary>
    public string? Exit { get; set; }
    /// <summary>Transition into a full-bleed at its cut-in.</summary>
    public string? TransitionIn { get; set; }
    /// <summary>Transition out of a full-bleed at its cut-out.</summary>
    public string? TransitionOut { get; set; }
    /// <summary>
    /// The setter allows null because the model may send "layers": null; ToTemplate treats that as
    /// empty.
    /// </summary>
    public List<AiLayerSpec>? Layers { get; set; } = new();

    private static string Raw<T>(T e) where T : struct, Enum => TemplateLibrary.Camel(e.ToString());

    /// <summary>Template → spec (for handing the model a library example as reference).</summary>
    public static AiDesignSpec From(OverlayTemplate t) => new()
    {
        Name = t.Name,
        FullBleed = t.Design.FullBleed,
        Center = new[] { t.Center.X, t.Center.Y },
        Size = new[] { t.Size.Width, t.Size.Height },
        Duration = t.Duration,
        Enter = Raw(t.Enter),
        Exit = Raw(t.Exit),
        TransitionIn = t.Design.FullBleed ? Raw(t.TransitionIn) : null,
        TransitionOut = t.Design.FullBleed ? Raw(t.TransitionOut) : null,
        Layers = t.Design.Layers.Select(AiLayerSpec.From).ToList(),
    };

    /// <summary>An overlay clip → spec (a selected AI overlay, for the refine endpoint).</summary>
    public static AiDesignSpec From(OverlayClip clip, Design design) => new()
    {
        Name = design.Name,
        FullBleed = design.FullBleed,
        Center = new[] { clip.Center.X, clip.Center.Y },
        Size = new[] { clip.Size.Width, clip.Size.Height },
        Duration = clip.Duration,
        Enter = Raw(clip.Enter),
        Exit = Raw(clip.Exit),
        TransitionIn = clip.TransitionIn is { } ti ? Raw(ti) : null,
        TransitionOut = clip.TransitionOut is { } to ? Raw(to) : null,
        Layers = design.Layers.Select(AiLayerSpec.From).ToList(),
    };

    /// <returns>The spec as a template with the kind's defaults applied, or null when nothing usable came back.</returns>
    public OverlayTemplate? ToTemplate(string id, AiComponentKind kind, string? symbol = null)
    {
        // Layers that fail to convert are dropped individually; only when none survive is the
        // whole design rejected with null.
        var layers = (Layers ?? []).Select(l => l.ToLayer()).Where(l => l is not null).Select(l => l!).ToList();
        if (layers.Count == 0) return null;
        // With no explicit fullBleed, only Slide is full-screen; Auto and every other kind default
        // to an overlay.
        var bleed = FullBleed ?? kind == AiComponentKind.Slide;
        var name = Name.Length == 0 ? kind.Title() : Name;
        var design = new Design
        {
            Template = id,
            Name = name,
            Symbol = symbol ?? kind.Symbol(),
            Layers = layers,
            FullBleed = bleed,
        };
        // Center is only used when it has exactly two numbers, each clamped to 0–1; any other
        // length leaves the template's own default.
        Point? center = Center is { Length: 2 } c ? new Point(Math.Min(Math.Max(c[0], 0), 1), Math.Min(Math.Max(c[1], 0), 1)) : null;
        // Size bounds are 0.05–2.4 wide and 0.03–1.4 tall, so [3, 0.01] becomes [2.4, 0.03].
        Size? size = Size is { Length: 2 } s
            ? new Size(Math.Min(Math.Max(s[0], 0.05), 2.4), Math.Min(Math.Max(s[1], 0.03), 1.4))
            : null;
        // Duration defaults to 4 s and is clamped to 1.5–20 s, so 0.5 becomes 1.5 and 60 becomes
        // 20.
        return new OverlayTemplate(
            id, name,
            // An unclassified full-bleed the model left un-categorised is most likely a slide, so it lands in Slides.
            (kind == AiComponentKind.Auto && bleed ? TemplateCategory.Slides : kind.Category()),
            design,
            duration: Math.Min(Math.Max(Duration ?? 4, 1.5), 20),
            position: center, size: size,
            enter: Enum(Enter, OverlayAnimation.Rise), exit: Enum(Exit, OverlayAnimation.Fade),
            transitionIn: Enum(TransitionIn, SceneTransition.ZoomThrough),
            transitionOut: Enum(TransitionOut, SceneTransition.BlurDissolve));
    }

    private static readonly JsonSerializerOptions Write = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Write);

    /// <summary>
    /// Reading is deliberately lenient toward model output: any property casing, trailing commas,
    /// comments, and numbers sent as strings are all accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Read = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Parses a design spec out of Claude's raw reply (handles ```json fences and trims to the outermost braces).</summary>
    public static AiDesignSpec? FromReply(string reply)
    {
        var text = ClaudeContent.CodeBlock(reply, "json");
        // Taking the first '{' and the last '}' strips prose around the object; if the reply holds
        // no closing brace after an opening one, there is nothing to parse.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end < start) return null;
        // Malformed JSON yields null instead of throwing, so callers handle a bad reply the same
        // way as an empty one.
        try { return JsonSerializer.Deserialize<AiDesignSpec>(text[start..(end + 1)], Read); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Unknown or out-of-range names fall back rather than fail; IsDefined also rejects numeric
    /// strings such as "42" that TryParse would otherwise accept.
    /// </summary>
    internal static T Enum<T>(string? raw, T fallback) where T : struct, System.Enum =>
        raw is not null && System.Enum.TryParse<T>(raw, true, out var v) && System.Enum.IsDefined(v) ? v : fallback;
}

/// <summary>A generated overlay: the template plus the spec it came from (kept so refinements have a starting point).</summary>
public sealed record AiDesignResult(OverlayTemplate Template, AiDesignSpec Spec, string Direction) { public Guid Id { get; } = Guid.NewGuid(); }

/// <summary>The one error the endpoints surface — the user sees the message, so keep it human.</summary>
public sealed class AiCreateFailure(string message) : Exception(message);
