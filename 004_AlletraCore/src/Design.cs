/*
 * Describes a designed overlay as an ordered list of layers that can be copied deeply and read
 * back from JSON, plus display helpers for the enums used around it. A Design owns its DesignLayer
 * list, and Copy gives each copy its own list of cloned layers. Palette walks the same list to
 * collect colors. DesignLayer's factory methods build text, shape and sticker layers with their
 * own defaults. Both classes keep unknown JSON keys in an Extra dictionary so they are written
 * back out. Each extension class maps enum values to a title, a symbol name or a font fallback
 * list, and the final discard arm catches any value not listed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>
/// A designed overlay: a template stamped into a list of layers.
/// </summary>
public sealed class Design
{
    /// <summary>The template the layers were stamped from.</summary>
    public string Template { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Shown as the overlay's symbol when OverlayClip content is a design.
    /// </summary>
    public string Symbol { get; set; } = "textformat";
    /// <summary>
    /// OverlayClip.IsScene treats a design with this set as a backing, in the same way as
    /// fullscreen media.
    /// </summary>
    public bool FullBleed { get; set; }                   // a backdrop rather than a card
    /// <summary>
    /// Order matters: TextLayers and Palette both walk the list front to back.
    /// </summary>
    public List<DesignLayer> Layers { get; set; } = [];

    //   unknown keys land in their own dictionary and write back out verbatim, so a design
    // authored by a newer client survives an editing round-trip here unchanged.
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// The text layers, in order.
    [JsonIgnore] public IEnumerable<DesignLayer> TextLayers => Layers.Where(l => l.IsText);
    /// <summary>Deep copy: the layers are copied too, so editing the copy leaves the original
    /// untouched.</summary>
    public Design Copy()
    {
        // MemberwiseClone shares the Layers list with the original until the next line replaces
        // it.
        var d = (Design)MemberwiseClone();
        // Gives the copy a new list of cloned layers, so adding, removing or editing layers in the
        // copy leaves the original unchanged.
        d.Layers = Layers.Select(l => l.Copy()).ToList();
        return d;
    }

    /// <summary>The colors the design is built from, in order of first use; the project color
    /// and a backdrop filled with it don't count.</summary>
    [JsonIgnore] public List<string> Palette
    {
        // Rebuilt on every read and never stored, so it always reflects the current layers.
        get
        {
            // A list rather than a set keeps first-use order, and the Contains check drops
            // duplicates.
            var c = new List<string>();
            // Only backdrops filled with the "project" token are skipped; a backdrop with any
            // other fill still counts. For example, a project-filled backdrop, a text layer filled
            // "text", and a shape filled "accent" with stroke "text" yield ["text", "accent"].
            foreach (var l in Layers.Where(l => l.Kind != LayerKind.Backdrop || l.Fill != "project"))
                foreach (var s in new[] { l.Fill, l.Fill2, l.Stroke })
                    if (s is { } v && v != "project" && !c.Contains(v)) c.Add(v);
            // Empty when there are no layers, or when every fill, second fill and stroke is null
            // or "project".
            return c;
        }
    }
}

/// <summary>
/// One element of a design, with its own box and look.
/// </summary>
public sealed class DesignLayer : IJsonOnDeserializing
{
    /// <summary>
    /// A fresh id on each construction, which a stored id replaces on load; Copy keeps the same id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Decides which group of properties below applies; IsText and Palette's backdrop check both
    /// read it.
    /// </summary>
    public LayerKind Kind { get; set; }
    public Rect Rect { get; set; }                    // 0…1 of the overlay, origin top-left

    // --- text ---
    public string Text { get; set; } = "";
    public string? Role { get; set; }                     // hero / cta / eyebrow / caption
    /// <summary>
    /// Matches the default weight in MakeText, so layers built in code and by hand start out bold.
    /// </summary>
    public FontWeightChoice Weight { get; set; } = FontWeightChoice.Bold;
    /// <summary>
    /// MakeText stores the default value here and sets FontFromBrand when it receives no font.
    /// </summary>
    public FontChoice Font { get; set; }
    /// <summary>Alignment of every line within the layer's box.</summary>
    public TextAlign Align { get; set; }
    public double FontSize { get; set; } = 0.08;
    public double LineSpacing { get; set; } = 1.1;
    public double Tracking { get; set; }
    /// <summary>
    /// Affects only DisplayText; Text keeps the casing the user typed.
    /// </summary>
    public bool Uppercase { get; set; }
    public bool Italic { get; set; }

    /// <summary>When text uses one of the project's brand fonts. An explicit pick means exactly
    /// that and overrides the brand.</summary>
    public bool FontFromBrand { get; set; }

    /// <summary>
    /// This "text" default applies only to layers built in code, because OnDeserializing clears it
    /// before JSON is read.
    /// </summary>
    public string? Fill { get; set; } = "text";

    // --- shapes ---
    public ShapeKind Shape { get; set; } = ShapeKind.RoundedRect;
    /// <summary>
    /// Counted in Palette alongside Fill and Stroke.
    /// </summary>
    public string? Fill2 { get; set; }                    // gradient end
    public string? Stroke { get; set; }
    public double StrokeWidth { get; set; }
    public double Corner { get; set; }                    // rounded-rect fraction
    public double Shadow { get; set; }
    public bool Glass { get; set; }                       // frosted fill
    public double Blur { get; set; } = 0.03;

    // --- stickers ---
    public string Symbol { get; set; } = "";

    // --- effects ---
    public EffectKind Effect { get; set; }
    public double Intensity { get; set; } = 1;

    // --- animation ---
    public OverlayAnimation? Animation { get; set; }
    public double Delay { get; set; }
    public LoopMotion Loop { get; set; }

    /// <summary>
    /// Unknown layer keys are kept here and written back out unchanged, as on Design.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Uses the invariant culture, so the uppercased result does not depend on the machine's
    /// current culture.
    /// </summary>
    [JsonIgnore] public string DisplayText => Uppercase ? Text.ToUpperInvariant() : Text;

    // Fill is cleared before deserializing, so a layer stored without a fill stays without one
    // instead of taking the initializer's color.
    void IJsonOnDeserializing.OnDeserializing() => Fill = null;
    /// <summary>
    /// TextLayers filters on this.
    /// </summary>
    [JsonIgnore] public bool IsText => Kind == LayerKind.Text;
    /// <summary>
    /// Memberwise clone: the copy keeps the same Id as its source.
    /// </summary>
    public DesignLayer Copy() => (DesignLayer)MemberwiseClone();

    // --- factories, so templates read as a list of elements rather than constructor soup ---

    public static DesignLayer MakeText(string text, Rect rect, double size,
        string? role = null,
        FontWeightChoice weight = FontWeightChoice.Bold,
        FontChoice? font = null,
        string? color = "text",
        TextAlign align = TextAlign.Left,
        double tracking = 0,
        bool uppercase = false,
        OverlayAnimation? animation = null,
        double delay = 0)
        => new() { Kind = LayerKind.Text, Rect = rect, Role = role, Text = text, FontSize = size,
                   Weight = weight, Font = font ?? default, FontFromBrand = font is null, Fill = color,
                   Align = align, Tracking = tracking, Uppercase = uppercase, Animation = animation,
                   Delay = delay };

    /// <summary>
    /// Builds a shape whose fill defaults to the "accent" token; passing null leaves Fill null. The
    /// text properties keep their initializer values.
    /// </summary>
    public static DesignLayer MakeShape(ShapeKind shape, Rect rect,
        string? fill = "accent", string? fill2 = null,
        string? stroke = null, double strokeWidth = 0,
        double corner = 0, double shadow = 0, bool glass = false,
        OverlayAnimation? animation = null, double delay = 0, LoopMotion loop = LoopMotion.None)
        => new() { Kind = LayerKind.Shape, Rect = rect, Shape = shape, Fill = fill,
                   Fill2 = fill2, Stroke = stroke, StrokeWidth = strokeWidth,
                   Corner = corner, Shadow = shadow, Glass = glass,
                   Animation = animation, Delay = delay, Loop = loop };

    /// <summary>
    /// The color goes into Fill, so a sticker's color shows up in Palette like any other fill.
    /// </summary>
    public static DesignLayer MakeSticker(string symbol, Rect rect, string? color = "text",
        OverlayAnimation? animation = null, double delay = 0, LoopMotion loop = LoopMotion.None)
        => new() { Kind = LayerKind.Sticker, Rect = rect, Symbol = symbol, Fill = color,
                   Animation = animation, Delay = delay, Loop = loop };
}

/// <summary>Display names for the shapes.</summary>
public static class ShapeKindInfo
{
    /// <summary>
    /// The discard arm means any value not listed, including an undefined numeric one, reads as
    /// "Spotlight".
    /// </summary>
    public static string Title(this ShapeKind s) => s switch
    {
        ShapeKind.Rect => "Square", ShapeKind.RoundedRect => "Rounded", ShapeKind.Capsule => "Pill",
        ShapeKind.Circle => "Circle", ShapeKind.Ring => "Ring", ShapeKind.Box => "Outline",
        ShapeKind.Line => "Line", ShapeKind.Arrow => "Arrow", ShapeKind.CurvedArrow => "Curved arrow",
        ShapeKind.Underline => "Underline", ShapeKind.Highlighter => "Highlighter",
        ShapeKind.Star => "Star", ShapeKind.Bubble => "Speech bubble", ShapeKind.Triangle => "Triangle",
        _ => "Spotlight",
    };
}

/// <summary>
/// Display names and installed-family fallbacks for font choices.
/// </summary>
public static class FontChoiceInfo
{
    /// <summary>
    /// Any value not listed falls to "Geometric", which matches the last entry of the family
    /// fallback table.
    /// </summary>
    public static string Title(this FontChoice f) => f switch
    {
        FontChoice.Sans => "Sans", FontChoice.Rounded => "Rounded", FontChoice.Serif => "Serif",
        FontChoice.Mono => "Mono", FontChoice.Display => "Display", FontChoice.Grotesk => "Grotesk",
        FontChoice.Condensed => "Condensed", FontChoice.Didone => "Didone",
        FontChoice.Slab => "Slab", FontChoice.Marker => "Marker", FontChoice.Script => "Script",
        _ => "Geometric",
    };

    /// <summary>Installed font families to try, in order, for each choice.</summary>
    public static string[] Families(this FontChoice f) => f switch
    {
        FontChoice.Sans => ["Segoe UI Variable Display", "Segoe UI"],
        FontChoice.Rounded => ["Nirmala UI", "Segoe UI"],
        FontChoice.Serif => ["Georgia", "Cambria", "Times New Roman"],
        FontChoice.Mono => ["Cascadia Mono", "Consolas", "Courier New"],
        FontChoice.Display => ["Franklin Gothic Medium", "Segoe UI Semibold", "Segoe UI"],
        FontChoice.Grotesk => ["Arial", "Segoe UI"],
        FontChoice.Condensed => ["Bahnschrift Condensed", "Bahnschrift", "Arial Narrow", "Segoe UI"],
        FontChoice.Didone => ["Bodoni MT", "Didot", "Georgia"],
        FontChoice.Slab => ["Rockwell", "Sitka Text", "Georgia"],
        FontChoice.Marker => ["Ink Free", "Segoe Print", "Comic Sans MS"],
        FontChoice.Script => ["Segoe Script", "Lucida Handwriting", "Brush Script MT"],
        _ => ["Century Gothic", "Tw Cen MT", "Segoe UI"],
    };
}

/// <summary>
/// Display names and symbol names for enter and exit animations.
/// </summary>
public static class OverlayAnimationInfo
{
    /// <summary>
    /// SlideLeft and SlideRight read as "Slide in" and "Slide out". Any unlisted value reads as
    /// "Bounce".
    /// </summary>
    public static string Title(this OverlayAnimation a) => a switch
    {
        OverlayAnimation.None => "None", OverlayAnimation.Fade => "Fade",
        OverlayAnimation.Rise => "Rise", OverlayAnimation.Drop => "Drop",
        OverlayAnimation.SlideLeft => "Slide in", OverlayAnimation.SlideRight => "Slide out",
        OverlayAnimation.Pop => "Pop", OverlayAnimation.Zoom => "Zoom",
        OverlayAnimation.Blur => "Focus", OverlayAnimation.Wipe => "Wipe",
        OverlayAnimation.Typewriter => "Typewriter", _ => "Bounce",
    };

    /// <summary>
    /// Fade uses the same symbol as the Crossfade transition. Any unlisted value gets the jump-rope
    /// symbol, matching "Bounce".
    /// </summary>
    public static string Symbol(this OverlayAnimation a) => a switch
    {
        OverlayAnimation.None => "circle.slash", OverlayAnimation.Fade => "circle.lefthalf.filled",
        OverlayAnimation.Rise => "arrow.up", OverlayAnimation.Drop => "arrow.down",
        OverlayAnimation.SlideLeft => "arrow.left", OverlayAnimation.SlideRight => "arrow.right",
        OverlayAnimation.Pop => "sparkle", OverlayAnimation.Zoom => "plus.magnifyingglass",
        OverlayAnimation.Blur => "camera.aperture", OverlayAnimation.Wipe => "rectangle.righthalf.inset.filled.arrow.right",
        OverlayAnimation.Typewriter => "character.cursor.ibeam", _ => "figure.jumprope",
    };
}

/// <summary>
/// Display names and symbol names for scene transitions.
/// </summary>
public static class SceneTransitionInfo
{
    /// <summary>
    /// The discard symbol pairs with the "Bars" title that Title returns for the same values.
    /// </summary>
    public static string Symbol(this SceneTransition t) => t switch
    {
        SceneTransition.Crossfade => "circle.lefthalf.filled",
        SceneTransition.BlurDissolve => "drop",
        SceneTransition.Push => "rectangle.righthalf.inset.filled.arrow.right",
        SceneTransition.Swipe => "wind",
        SceneTransition.SlideOver => "rectangle.bottomhalf.inset.filled",
        SceneTransition.ZoomThrough => "arrow.up.left.and.arrow.down.right",
        SceneTransition.Iris => "circle.circle",
        SceneTransition.SoftWipe => "line.diagonal",
        SceneTransition.Spin => "arrow.triangle.2.circlepath",
        SceneTransition.Glitch => "waveform.path.ecg",
        SceneTransition.LightLeak => "sun.max",
        SceneTransition.Flash => "bolt",
        SceneTransition.DipToBlack => "moon",
        SceneTransition.PageCurl => "book.pages",
        SceneTransition.Ripple => "water.waves",
        _ => "line.3.horizontal",
    };
    /// <summary>
    /// Several titles differ from the enum names: Swipe reads as "Whip", SlideOver as "Slide Up",
    /// and BlurDissolve as "Blur".
    /// </summary>
    public static string Title(this SceneTransition t) => t switch
    {
        SceneTransition.Crossfade => "Crossfade", SceneTransition.BlurDissolve => "Blur",
        SceneTransition.Push => "Push", SceneTransition.Swipe => "Whip",
        SceneTransition.SlideOver => "Slide Up", SceneTransition.ZoomThrough => "Zoom Through",
        SceneTransition.Iris => "Iris", SceneTransition.SoftWipe => "Soft Wipe",
        SceneTransition.Spin => "Spin", SceneTransition.Glitch => "Glitch",
        SceneTransition.LightLeak => "Light Leak", SceneTransition.Flash => "Flash",
        SceneTransition.DipToBlack => "Dip to Black", SceneTransition.PageCurl => "Page Curl",
        SceneTransition.Ripple => "Ripple", _ => "Bars",
    };
}

/// <summary>
/// Display names for effects, and a test that separates whole-stage looks from objects.
/// </summary>
public static class EffectKindInfo
{
    /// <summary>
    /// Any value not listed, ColorWash among them, reads as "Color Wash".
    /// </summary>
    public static string Title(this EffectKind e) => e switch
    {
        EffectKind.Confetti => "Confetti", EffectKind.Sparkles => "Sparkles",
        EffectKind.Snow => "Snow", EffectKind.Bokeh => "Bokeh",
        EffectKind.Hearts => "Hearts", EffectKind.EmojiRain => "Emoji Rain",
        EffectKind.Dust => "Dust Motes", EffectKind.LightLeak => "Light Leak",
        EffectKind.FilmGrain => "Film Grain", EffectKind.Vignette => "Vignette",
        EffectKind.Letterbox => "Cinematic Bars", EffectKind.Vhs => "VHS",
        EffectKind.GlowFrame => "Glow Frame", EffectKind.Viewfinder => "Viewfinder",
        EffectKind.Countdown => "Countdown",
        _ => "Color Wash",
    };

    /// A look over the whole stage rather than an object in it.
    public static bool IsLook(this EffectKind e) => e is
        EffectKind.Dust or EffectKind.FilmGrain or EffectKind.Vignette
        or EffectKind.Letterbox or EffectKind.Vhs or EffectKind.ColorWash;
}
