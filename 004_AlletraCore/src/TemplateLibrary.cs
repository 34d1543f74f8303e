/*
 * Builds the overlay template catalog once and answers lookups into it. The static constructor
 * fills each category list in turn by composing Design objects from short layer factories, whose
 * rects are given as fractions. It then joins every list into All and indexes All by id. ById,
 * Items and Search only read those lists, so they rely on the constructor having finished. Slide
 * templates come from reusable layout builders, which compute row, column, grid and orbit
 * positions and stagger each layer's entrance delay.
 */
namespace Alletra.Core;

/// <summary>Overlay templates as universal <see cref="Design"/>s.</summary>
public static class TemplateLibrary
{
    /// <summary>
    /// Each category list here is assigned exactly once, inside the static constructor; none has an
    /// inline initializer, so nothing reads them before that constructor runs.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Titles;
    /// <summary>
    /// Every entry in this list passes fullBleed true, including the one outro it also holds.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Intros;
    /// <summary>
    /// Every entry sets an explicit position point as well as a size, unlike the title and text
    /// styles, which set only a size.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> LowerThirds;
    /// <summary>
    /// Callouts also carry their own position point, and their durations run from 2.5 to 5.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Callouts;
    /// <summary>
    /// Call-to-action badges; every id in this list starts with "cta.".
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Social;
    /// <summary>
    /// Three entries come from TextStyle and six are composed by hand; all nine last 4.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Text;
    /// <summary>
    /// Filled by BuildShapes with one template per listed ShapeKind, each id shaped as
    /// "shape.&lt;camelName&gt;".
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Shapes;
    /// <summary>
    /// Sixteen emoji templates followed by sixteen symbol templates, in the order BuildStickers
    /// returns them.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Stickers;
    /// <summary>
    /// One template per EffectKind value, in the order Enum.GetValues yields them.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Effects;
    /// <summary>
    /// Three utility overlays; the progress bar and watermark use the same 10000 duration that look
    /// effects get.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Extras;
    /// <summary>
    /// Twenty-seven full-bleed presentation slides, which are also the first entries of All.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> Slides;
    /// <summary>
    /// Concatenation of every category list. Its order decides which template byId keeps for a
    /// duplicate id, and the order in which Items and Search return results.
    /// </summary>
    public static readonly IReadOnlyList<OverlayTemplate> All;
    /// <summary>
    /// Keyed by template Id and built from All only after All is set; the first template seen for
    /// an id wins.
    /// </summary>
    private static readonly Dictionary<string, OverlayTemplate> byId;

    /// <summary>A fractional layer rect.</summary>
    private static Rect R(double x, double y, double w, double h) => new(x, y, w, h);

    /// <summary>A text layer.</summary>
    private static DesignLayer Txt(string text, Rect rect, double size, string? role = null,
        FontWeightChoice weight = FontWeightChoice.Bold, FontChoice? font = null, string color = "text",
        TextAlign align = TextAlign.Left, double tracking = 0, bool uppercase = false,
        OverlayAnimation? animation = null, double delay = 0)
        => DesignLayer.MakeText(text, rect, size, role, weight, font, color, align, tracking, uppercase, animation, delay);

    /// <summary>A shape layer (default fill is the design's accent).</summary>
    private static DesignLayer Shp(ShapeKind shape, Rect rect, string? fill = "accent", string? fill2 = null,
        string? stroke = null, double strokeWidth = 0, double corner = 0, double shadow = 0,
        bool glass = false, OverlayAnimation? animation = null, double delay = 0, LoopMotion loop = LoopMotion.None)
        => DesignLayer.MakeShape(shape, rect, fill, fill2, stroke, strokeWidth, corner, shadow, glass, animation, delay, loop);

    /// <summary>A sticker layer (symbol or emoji).</summary>
    private static DesignLayer Stk(string symbol, Rect rect, string color = "text", OverlayAnimation? animation = null,
        double delay = 0, LoopMotion loop = LoopMotion.None)
        => DesignLayer.MakeSticker(symbol, rect, color, animation, delay, loop);

    /// <summary>Runs `edit` on a layer and returns it (mutate-and-return).</summary>
    private static DesignLayer Mod(DesignLayer layer, Action<DesignLayer> edit) { edit(layer); return layer; }

    /// <summary>
    /// Materializes the layers with ToList, so the Design holds its own list. The id goes into
    /// Template, and fullBleed defaults to false. Only callers that pass true get a full-bleed
    /// design: every intro, every effect, the progress bar and every slide.
    /// </summary>
    private static Design D(string id, string name, string symbol, IEnumerable<DesignLayer> layers, bool fullBleed = false)
        => new() { Template = id, Name = name, Symbol = symbol, Layers = layers.ToList(), FullBleed = fullBleed };

    /// <summary>
    /// Lowercases only the first character, using the invariant culture, and keeps the rest:
    /// "CurvedArrow" becomes "curvedArrow" and "EmojiRain" becomes "emojiRain". An empty name
    /// throws, because name[0] does not exist. The "shape." and "effect." ids are built from this,
    /// so renaming an enum member changes its template id.
    /// </summary>
    internal static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    /// <summary>A Text-section quick style — live-typed text sized by `box`.</summary>
    private static OverlayTemplate TextStyle(string id, string name, string text, double size,
        FontWeightChoice weight, Size box)
        => new(
            id, name, TemplateCategory.Text,
            D(id, name, "textformat", new[] { Txt(text, R(0, 0, 1, 1), size, "Text", weight, color: "text", align: TextAlign.Center) }),
            duration: 4.0, size: box, enter: OverlayAnimation.Rise, exit: OverlayAnimation.Fade);

    // MARK: - Shapes

    /// <summary>The Shapes category — one vector shape per ShapeKind, each dropped as its own
    /// Shape-category template.</summary>
    private static IReadOnlyList<OverlayTemplate> BuildShapes() { Rect full = R(0, 0, 1, 1); return new[]
    {
        ShapeTemplate(ShapeKind.Arrow, new Size(0.4, 0.14),
            Shp(ShapeKind.Arrow, full, "accent"), OverlayAnimation.Wipe),
        ShapeTemplate(ShapeKind.CurvedArrow, new Size(0.36, 0.3),
            Shp(ShapeKind.CurvedArrow, full, null, null, "accent", 0.008), OverlayAnimation.Wipe),
        ShapeTemplate(ShapeKind.Ring, new Size(0.36, 0.24),
            Shp(ShapeKind.Ring, full, null, null, "#FF3B30", 0.008)),
        ShapeTemplate(ShapeKind.Box, new Size(0.5, 0.3),
            Shp(ShapeKind.Box, full, null, null, "accent", 0.006, 0.02)),
        ShapeTemplate(ShapeKind.Underline, new Size(0.5, 0.06),
            Shp(ShapeKind.Underline, full, null, null, "#FF3B30", 0.008), OverlayAnimation.Wipe),
        ShapeTemplate(ShapeKind.Highlighter, new Size(0.5, 0.08),
            Shp(ShapeKind.Highlighter, full, "#FFD84DAA"), OverlayAnimation.Wipe),
        ShapeTemplate(ShapeKind.Line, new Size(0.5, 0.02),
            Shp(ShapeKind.Line, full, null, null, "text", 0.004), OverlayAnimation.Wipe),
        ShapeTemplate(ShapeKind.RoundedRect, new Size(0.5, 0.3), Shp(ShapeKind.RoundedRect, full, "accent", null, null, 0, 0.03)),
        ShapeTemplate(ShapeKind.Circle, new Size(0.3, 0.3), Shp(ShapeKind.Circle, full, "accent")),
        ShapeTemplate(ShapeKind.Capsule, new Size(0.5, 0.14), Shp(ShapeKind.Capsule, full, "accent")),
        ShapeTemplate(ShapeKind.Star, new Size(0.3, 0.3), Shp(ShapeKind.Star, full, "#FFD84D")),
        ShapeTemplate(ShapeKind.Triangle, new Size(0.3, 0.26), Shp(ShapeKind.Triangle, full, "accent")),
        ShapeTemplate(ShapeKind.Bubble, new Size(0.5, 0.3),
            Shp(ShapeKind.Bubble, full, "#FFFFFF", null, null, 0, 0, 0.4)),
        ShapeTemplate(ShapeKind.Spotlight, new Size(0.5, 0.32), Shp(ShapeKind.Spotlight, full, "#000000A6"), OverlayAnimation.Fade),
        ShapeTemplate(ShapeKind.Rect, new Size(0.5, 0.3), Shp(ShapeKind.Rect, full, "#00000099", glass: true), OverlayAnimation.Fade),
    }; }

    // MARK: - Stickers

    private static IReadOnlyList<OverlayTemplate> BuildStickers()
    {
        // Each pair holds the symbol name used as the sticker's content and the color token or hex
        // color that tints it; the raw name also becomes the id suffix.
        var symbols = new (string Raw, string Color)[]
        {
            ("cursorarrow.click.2", "text"), ("hand.tap.fill", "text"), ("checkmark.circle.fill", "#34D399"),
            ("xmark.circle.fill", "#FF453A"), ("exclamationmark.circle.fill", "#FFB020"), ("star.fill", "#FFD84D"),
            ("heart.fill", "#FF375F"), ("bolt.fill", "#FFD60A"), ("flame.fill", "#FF7A1A"), ("sparkles", "#FFD84D"),
            ("lightbulb.max.fill", "#FFD84D"), ("hand.thumbsup.fill", "accent"), ("arrow.down.circle.fill", "accent"),
            ("keyboard.fill", "text"), ("magnifyingglass", "text"), ("gearshape.fill", "text"),
        };
        // Emoji stickers use the character itself as their content, display name and id suffix,
        // giving ids such as "emoji.🔥".
        var emoji = new[] { "🔥", "🚀", "✨", "👀", "🎉", "💡", "✅", "❌", "⚡️", "🤯", "👇", "👋", "❤️", "😂", "🙌", "💯" };
        // Display names drop every ".fill" and turn the remaining dots into spaces:
        // "hand.tap.fill" shows as "hand tap" and "lightbulb.max.fill" as "lightbulb max". The
        // Select is deferred and runs only when the Concat below is materialized. Icons pop in,
        // float in place, and last 2.5 in a 0.18 by 0.18 box.
        IEnumerable<OverlayTemplate> icons = symbols.Select(sym => new OverlayTemplate(
            $"sticker.{sym.Raw}", sym.Raw.Replace(".fill", "").Replace(".", " "), TemplateCategory.Stickers,
            D($"sticker.{sym.Raw}", "Sticker", sym.Raw, new[] { Stk(sym.Raw, R(0, 0, 1, 1), sym.Color, null, 0, LoopMotion.Float) }),
            duration: 2.5, size: new Size(0.18, 0.18), enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade));
        // Emoji come first and the symbol icons after them, so emoji lead both the Stickers list
        // and that part of All. Emoji bounce in, wiggle, and all share the face.smiling design
        // symbol, while icons use their own name as the symbol.
        return emoji.Select(ch => new OverlayTemplate(
            $"emoji.{ch}", ch, TemplateCategory.Stickers,
            D($"emoji.{ch}", "Emoji", "face.smiling", new[] { Stk(ch, R(0, 0, 1, 1), null, null, 0, LoopMotion.Wiggle) }),
            duration: 2.5, size: new Size(0.18, 0.18), enter: OverlayAnimation.Bounce, exit: OverlayAnimation.Fade)).Concat(icons).ToList();
    }

    // MARK: - Effects & extras

    private static string EffectSymbol(EffectKind e) => e switch
    {
        EffectKind.Confetti => "party.popper", EffectKind.Sparkles => "sparkles", EffectKind.Snow => "snowflake",
        EffectKind.Bokeh => "circle.hexagongrid", EffectKind.Hearts => "heart", EffectKind.EmojiRain => "face.smiling",
        EffectKind.Dust => "aqi.low", EffectKind.LightLeak => "sun.haze", EffectKind.FilmGrain => "film",
        EffectKind.Vignette => "circle.dashed", EffectKind.Letterbox => "rectangle.compress.vertical", EffectKind.Vhs => "videoprojector",
        EffectKind.GlowFrame => "rectangle.dashed", EffectKind.Viewfinder => "viewfinder", EffectKind.Countdown => "timer",
        _ => "paintbrush.pointed",
    };

    /// <summary>A full-frame backdrop layer.</summary>
    private static DesignLayer Backdrop(string fill) => new()
    {
        Kind = LayerKind.Backdrop, Rect = R(0, 0, 1, 1), Fill = fill, Animation = OverlayAnimation.None,
    };

    /// <summary>
    /// Builds a translucent glass rect that covers the frame exactly. Mod clears its animation so
    /// it appears without motion, and sets Blur to 0.14, a field the Shp factory does not accept.
    /// The launch and spotlight intros place it after their zooming circles.
    /// </summary>
    private static DesignLayer GlassBlur() => Mod(
        Shp(ShapeKind.Rect, R(0, 0, 1, 1), "#00000033", glass: true),
        l => { l.Animation = OverlayAnimation.None; l.Blur = 0.14; });

    /// <summary>
    /// Public so that code outside this class can reuse the card. The rect runs from -0.05 to 1.05
    /// across and from -0.1 to 1.1 down, so the card overhangs the title's box by those margins.
    /// The positional arguments after the fill are fill2 (none), stroke, strokeWidth 0.0015, corner
    /// 0.045, shadow 0.6, glass true and Zoom. Mod then adds Blur 0.05. Each call returns a new
    /// layer, so an edit to one title's card never touches another's.
    /// </summary>
    public static DesignLayer TitleCard() => Mod(
        Shp(ShapeKind.RoundedRect, R(-0.05, -0.1, 1.1, 1.2), "#0B0C10A6", null, "#FFFFFF1F", 0.0015, 0.045, 0.6, true, OverlayAnimation.Zoom),
        l => l.Blur = 0.05);

    /// <summary>
    /// Uses the four-argument Slide overload, so it lasts 5. The large circle runs from x 0.68 to
    /// 1.30 and y -0.35 to 0.75, past the right and top edges, and Frost follows it in the list.
    /// Logo and LogoLetter take the same rect, which centers the letter on the mark. Entrance
    /// delays climb 0.1, 0.15, 0.25, 0.40, 0.45 from the company line down to the presenter line.
    /// </summary>
    private static OverlayTemplate TitleSlide() => Slide("slide.title", "Title", "rectangle.inset.topleft.filled",
        "cover opening presentation", new[]
        {
            SlideBackdrop(),
            Shp(ShapeKind.Circle, R(0.68, -0.35, 0.62, 1.10), "accent", "#8B5CF6", animation: OverlayAnimation.Zoom, loop: LoopMotion.Float),
            Frost(),
            Logo("M", R(0.07, 0.10, 0.05, 0.089)),
            LogoLetter("M", R(0.07, 0.10, 0.05, 0.089)),
            Txt("ACME INC.", R(0.135, 0.10, 0.40, 0.089), 0.032, "Company", FontWeightChoice.Bold, tracking: 0.2, animation: OverlayAnimation.Fade, delay: 0.1),
            Txt("Q3 Product Update", R(0.07, 0.36, 0.70, 0.20), 0.13, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.15),
            Txt("Everything we shipped, and what's next", R(0.07, 0.56, 0.60, 0.08), 0.04, "Subtitle", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Rise, delay: 0.25),
            Shp(ShapeKind.Rect, R(0.07, 0.80, 0.04, 0.004), "accent", animation: OverlayAnimation.Wipe, delay: 0.40),
            Txt("Alex Morgan · October 2026", R(0.07, 0.82, 0.60, 0.06), 0.028, "Presenter", FontWeightChoice.Semibold, color: "muted", animation: OverlayAnimation.Fade, delay: 0.45),
        });

    /// <summary>
    /// Lasts 5 through the four-argument overload. The pill and its label share a rect and delay
    /// 0.05, and only the capsule pulses. The tall accent panel spans x 0.62 to 0.93 and holds the
    /// people sticker. The calendar sticker sits just left of the date text, which begins at x
    /// 0.11.
    /// </summary>
    private static OverlayTemplate WebinarSlide() => Slide("slide.webinar", "Webinar", "video.badge.waveform",
        "live event stream", new[]
        {
            SlideBackdrop(),
            Shp(ShapeKind.RoundedRect, R(0.62, 0.12, 0.31, 0.76), "accent", "#22D3EE", corner: 0.04, animation: OverlayAnimation.SlideLeft),
            Stk("person.2.fill", R(0.70, 0.34, 0.15, 0.30), "onAccent", OverlayAnimation.Pop, 0.30),
            Pill("LIVE WEBINAR", R(0.07, 0.18, 0.17, 0.07), 0.05, LoopMotion.Pulse),
            PillLabel("LIVE WEBINAR", R(0.07, 0.18, 0.17, 0.07), 0.05),
            Txt("Scaling support without scaling headcount", R(0.07, 0.30, 0.50, 0.32), 0.075, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.12),
            Stk("calendar", R(0.07, 0.68, 0.03, 0.053), "accent", OverlayAnimation.Fade, 0.30),
            Txt("Thu, Nov 14 · 10:00 AM PT", R(0.11, 0.66, 0.45, 0.09), 0.034, "Date", FontWeightChoice.Semibold, animation: OverlayAnimation.Fade, delay: 0.30),
            Txt("with Alex Morgan & Sam Lee", R(0.07, 0.76, 0.50, 0.08), 0.030, "Speakers", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Fade, delay: 0.40),
        });

    /// <summary>
    /// Runs 6 seconds. The three Dot calls step x by 0.035 and delay by 0.15 (0.30, 0.45, 0.60), so
    /// the dots bounce in from left to right below the centered subtitle. Frost is given 0.16,
    /// heavier than its 0.12 default.
    /// </summary>
    private static OverlayTemplate SoonSlide() => Slide("slide.soon", "Starting Soon", "hourglass", 6, "waiting countdown pre-roll", new[]
        {
            SlideBackdrop(),
            Shp(ShapeKind.Circle, R(0.30, 0.05, 0.40, 0.90), "accent", animation: OverlayAnimation.Zoom, loop: LoopMotion.Pulse),
            Frost(0.16),
            Txt("Starting soon", R(0.10, 0.38, 0.80, 0.16), 0.12, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise),
            Txt("Grab a coffee — we'll begin in a moment", R(0.15, 0.55, 0.70, 0.08), 0.036, "Subtitle", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.20),
            Dot(0.46, 0.30), Dot(0.495, 0.45), Dot(0.53, 0.60),
        });

    /// <summary>
    /// The header layers are a List&lt;DesignLayer?&gt; so that Concat can append the NumberedList
    /// rows before ToList. With y 0.40 and row height 0.12, the four rows start at 0.40, 0.52, 0.64
    /// and 0.76, and their delays run from 0.20 to 0.50.
    /// </summary>
    private static OverlayTemplate AgendaSlide() => Slide("slide.agenda", "Agenda", "list.number", 6, "outline contents overview",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Kicker("AGENDA", R(0.07, 0.12, 0.30, 0.06)),
            Txt("What we'll cover", R(0.07, 0.18, 0.50, 0.14), 0.085, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
        }.Concat(NumberedList(new[] { "Where we are today", "What we shipped this quarter", "Customer results", "What's next" },
            0.07, 0.40, 0.60, 0.12, 0.20)).ToList());

    /// <summary>
    /// The large "02" is a text layer that Mod turns into outline lettering: Fill is cleared and an
    /// accent stroke of 0.004 is set. The short accent rule wipes in at 0.20, just before the title
    /// slides in at 0.25.
    /// </summary>
    private static OverlayTemplate SectionSlide() => Slide("slide.section", "Section", "number.square", "divider chapter part", new[]
        {
            SlideBackdrop(),
            Mod(Txt("02", R(0.05, 0.08, 0.50, 0.60), 0.50, "Number", FontWeightChoice.Heavy, animation: OverlayAnimation.Zoom), l => { l.Fill = null; l.Stroke = "accent"; l.StrokeWidth = 0.004; }),
            Shp(ShapeKind.Rect, R(0.07, 0.66, 0.06, 0.006), "accent", animation: OverlayAnimation.Wipe, delay: 0.20),
            Txt("Customer results", R(0.07, 0.69, 0.80, 0.14), 0.09, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.SlideLeft, delay: 0.25),
        });

    /// <summary>
    /// The kicker and the icon rows share one hex color passed explicitly in place of the accent
    /// token. IconList places the three points at y 0.56, 0.66 and 0.76, with delays 0.25, 0.35 and
    /// 0.45.
    /// </summary>
    private static OverlayTemplate ProblemSlide() => Slide("slide.problem", "Problem", "exclamationmark.bubble", 6, "pain challenge",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Kicker("THE PROBLEM", R(0.07, 0.14, 0.40, 0.06), "#FF6B6B"),
            Txt("Support teams drown in repetitive tickets", R(0.07, 0.20, 0.56, 0.30), 0.075, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
        }.Concat(IconList(new[]
        {
            ("xmark.circle.fill", "60% of tickets are the same 20 questions"),
            ("xmark.circle.fill", "Customers wait 11 hours for a reply"),
            ("xmark.circle.fill", "Agents burn out on copy-paste"),
        }, "#FF6B6B", 0.07, 0.56, 0.25)).ToList());

    /// <summary>
    /// Same structure as ProblemSlide with a different hex color, plus a floating accent circle at
    /// x 0.72 to 1.22 followed by Frost 0.12. Its list rows start at y 0.56, with the first delay
    /// at 0.30, so they come in after the subtitle at 0.15.
    /// </summary>
    private static OverlayTemplate SolutionSlide() => Slide("slide.solution", "Solution", "checkmark.seal", 6, "answer benefit meet",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Shp(ShapeKind.Circle, R(0.72, 0.18, 0.50, 0.89), "accent", animation: OverlayAnimation.Zoom, loop: LoopMotion.Float),
            Frost(0.12),
            Kicker("THE SOLUTION", R(0.07, 0.14, 0.40, 0.06), "#34D399"),
            Txt("Meet Acme Assist", R(0.07, 0.20, 0.60, 0.16), 0.09, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
            Txt("Answers the routine questions, so your team handles the ones that matter.", R(0.07, 0.36, 0.55, 0.14), 0.036, "Subtitle", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Fade, delay: 0.15),
        }.Concat(IconList(new[]
        {
            ("checkmark.circle.fill", "Resolves 62% of tickets instantly"),
            ("checkmark.circle.fill", "Replies in seconds, 24/7"),
            ("checkmark.circle.fill", "Learns from your help center"),
        }, "#34D399", 0.07, 0.56, 0.30)).ToList());

    /// <summary>
    /// Lasts the default 5. The highlighter spans x 0.33 to 0.67, centered on the centered text
    /// column from 0.08 to 0.92 (both centers at 0.50). It wipes in at 0.35, so the bar has started
    /// drawing before the onAccent word pops in at 0.45.
    /// </summary>
    private static OverlayTemplate StatementSlide() => Slide("slide.statement", "Big Statement", "text.quote", "mission vision headline", new[]
        {
            SlideBackdrop(),
            Txt("We believe great support should feel", R(0.08, 0.30, 0.84, 0.14), 0.085, "Line 1", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise),
            Shp(ShapeKind.Highlighter, R(0.33, 0.47, 0.34, 0.11), "accent", animation: OverlayAnimation.Wipe, delay: 0.35),
            Txt("effortless.", R(0.08, 0.44, 0.84, 0.16), 0.10, "Highlight", FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.45),
        });

    /// <summary>
    /// The three FeatureCard groups sit at x 0.07, 0.375 and 0.68 and are 0.25 wide. That leaves
    /// gaps of 0.055 between cards and margins of 0.07 on both sides, since the last card ends at
    /// 0.93. Card delays step by 0.12, so the cards rise one after another.
    /// </summary>
    private static OverlayTemplate FeaturesSlide() => Slide("slide.features", "Three Features", "square.grid.3x1.below.line.grid.1x2", 6, "benefits cards grid",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Kicker("WHY TEAMS SWITCH", R(0.07, 0.10, 0.50, 0.06), "accent"),
            Txt("Built for how you work", R(0.07, 0.16, 0.86, 0.14), 0.080, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
        }.Concat(FeatureCard("bolt.fill", "Instant", "Answers in under a second.", 0.07, 0.20))
         .Concat(FeatureCard("lock.shield.fill", "Secure", "SOC 2 and GDPR ready.", 0.375, 0.32))
         .Concat(FeatureCard("puzzlepiece.extension.fill", "Connected", "Works with your stack.", 0.68, 0.44))
         .ToList());

    /// <summary>
    /// The translucent panel spans x 0.50 to 0.94, and the floating wand sticker is centered across
    /// it (both centers at x 0.72). The panel's positional arguments give corner 0.03, shadow 0.5,
    /// glass false and SlideLeft. The NEW pill and its label share a rect and delay 0.05.
    /// </summary>
    private static OverlayTemplate FeatureSlide() => Slide("slide.feature", "Feature Spotlight", "sparkles.rectangle.stack", 6, "product screenshot highlight", new[]
        {
            SlideBackdrop(),
            Shp(ShapeKind.RoundedRect, R(0.50, 0.14, 0.44, 0.72), "#FFFFFF0D", null, "#FFFFFF1F", 0.0015, 0.03, 0.5, false, OverlayAnimation.SlideLeft),
            Stk("wand.and.stars", R(0.65, 0.35, 0.14, 0.25), "accent", OverlayAnimation.Pop, 0.30, LoopMotion.Float),
            Pill("NEW", R(0.07, 0.24, 0.07, 0.065), 0.05),
            PillLabel("NEW", R(0.07, 0.24, 0.07, 0.065), 0.05),
            Txt("Smart Replies", R(0.07, 0.33, 0.40, 0.14), 0.085, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.10),
            Txt("Drafts the perfect answer from your docs, in your tone of voice. Review, tweak, send.", R(0.07, 0.48, 0.38, 0.20), 0.034, "Body", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Fade, delay: 0.20),
            Txt("Learn more →", R(0.07, 0.70, 0.30, 0.07), 0.032, "Link", FontWeightChoice.Bold, null, "accent", animation: OverlayAnimation.Fade, delay: 0.35),
        });

    /// <summary>
    /// Builds a mutable list rather than a Concat chain so that connector arrows can be inserted
    /// between the Step groups. Step delays are 0.20, 0.40 and 0.60, and each arrow wipes in at
    /// 0.35 or 0.55, between the steps on either side of it.
    /// </summary>
    private static OverlayTemplate StepsSlide()
    {
        // The element type is nullable so the list matches Slide's layer parameter.
        List<DesignLayer?> layers =
        [
            SlideBackdrop(),
            Kicker("HOW IT WORKS", R(0.07, 0.12, 0.50, 0.06)),
            Txt("Live in three steps", R(0.07, 0.18, 0.86, 0.14), 0.080, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
        ];
        // Step 1 sits at x 0.07; its 0.24-wide title and body end at 0.31, just left of the first
        // arrow at 0.315.
        layers.AddRange(Step(1, "Connect", "Link your help center", 0.07, 0.20));
        // This arrow spans x 0.315 to 0.365 and y 0.53 to 0.57, inside the vertical band of the
        // step circles, which runs from 0.44 to 0.582.
        layers.Add(Shp(ShapeKind.Arrow, R(0.315, 0.53, 0.05, 0.04), "muted", animation: OverlayAnimation.Wipe, delay: 0.35));
        // Step 2 starts at 0.385, which is 0.02 after the first arrow ends.
        layers.AddRange(Step(2, "Train", "We learn your answers", 0.385, 0.40));
        // The second arrow spans x 0.63 to 0.68, just past step 2's text, which ends at 0.625.
        layers.Add(Shp(ShapeKind.Arrow, R(0.63, 0.53, 0.05, 0.04), "muted", animation: OverlayAnimation.Wipe, delay: 0.55));
        // Step 3 starts at 0.70, and its text columns end at 0.94.
        layers.AddRange(Step(3, "Launch", "Go live in minutes", 0.70, 0.60));
        // A six-second slide; its layers keep the order in which they were added above.
        return Slide("slide.steps", "How It Works", "arrow.right.circle", 6, "process steps flow 1 2 3", layers);
    }

    /// <summary>
    /// The hub circle and its letter share the rect (0.45, 0.45, 0.10, 0.178). That rect's center,
    /// (0.50, 0.539), lies close to the (0.50, 0.53) orbit center that Orbit uses. The faint ring
    /// is centered exactly on (0.50, 0.53). Orbit receives six symbols, so they are spaced pi/3
    /// apart.
    /// </summary>
    private static OverlayTemplate IntegrationsSlide() => Slide("slide.integrations", "Integrations", "point.3.connected.trianglepath.dotted", 6, "apps connect ecosystem",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Txt("Works with the tools you love", R(0.10, 0.08, 0.80, 0.12), 0.070, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise),
            Shp(ShapeKind.Ring, R(0.36, 0.28, 0.28, 0.50), null, null, "#FFFFFF26", 0.002, animation: OverlayAnimation.Zoom, delay: 0.10),
            Shp(ShapeKind.Circle, R(0.45, 0.45, 0.10, 0.178), "accent", null, null, 0, 0, 0.6, false, OverlayAnimation.Pop, 0.15, LoopMotion.Pulse),
            Txt("A", R(0.45, 0.45, 0.10, 0.178), 0.08, "Logo", FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.15),
        }.Concat(Orbit(new[] { "envelope.fill", "bubble.left.and.bubble.right.fill", "cart.fill", "chart.bar.fill", "calendar", "doc.text.fill" })).ToList());

    /// <summary>
    /// The three Stat groups sit at the same x columns as the FeaturesSlide cards (0.07, 0.375,
    /// 0.68), with delays 0.20, 0.32 and 0.44.
    /// </summary>
    private static OverlayTemplate StatsSlide() => Slide("slide.stats", "Stats", "chart.line.uptrend.xyaxis", 6, "numbers metrics kpi results",
        new List<DesignLayer?> { SlideBackdrop(), Kicker("BY THE NUMBERS", R(0.07, 0.14, 0.50, 0.06)),
            Txt("Results that compound", R(0.07, 0.20, 0.86, 0.14), 0.080, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05) }.Concat(Stat("62%", "tickets resolved automatically", 0.07, 0.20)).Concat(Stat("4.8×", "faster first response", 0.375, 0.32)).Concat(Stat("$1.2M", "saved per year", 0.68, 0.44)).ToList());

    /// <summary>
    /// Bars receives five relative heights, where 1.0 is the tallest, and five labels of matching
    /// length; only the last bar is drawn in accent. The title and note keep to the left, at widths
    /// 0.50 and 0.40 from x 0.07, because the bars start at x 0.55.
    /// </summary>
    private static OverlayTemplate ChartSlide() => Slide("slide.chart", "Bar Chart", "chart.bar.xaxis", 6, "growth revenue graph data",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Kicker("GROWTH", R(0.07, 0.12, 0.40, 0.06)),
            Txt("Revenue up 3× in a year", R(0.07, 0.18, 0.50, 0.20), 0.075, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
            Txt("Quarterly recurring revenue, $M", R(0.07, 0.40, 0.40, 0.06), 0.026, "Note", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Fade, delay: 0.15),
        }.Concat(Bars(new[] { 0.25, 0.38, 0.52, 0.74, 1.0 }, new[] { "Q3", "Q4", "Q1", "Q2", "Q3" })).ToList());

    /// <summary>
    /// Two 0.42-wide panels, spanning 0.06 to 0.48 and 0.52 to 0.94, slide in from opposite sides.
    /// Each IconList call passes width 0.34 and its own icon and text color so its rows stay in
    /// their column. The left rows start at delay 0.30 and the right rows at 0.40, after the right
    /// panel's 0.10 entrance.
    /// </summary>
    private static OverlayTemplate CompareSlide() => Slide("slide.compare", "Before & After", "rectangle.split.2x1", 6, "comparison vs versus old new",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Shp(ShapeKind.RoundedRect, R(0.06, 0.14, 0.42, 0.72), "#FFFFFF08", null, "#FFFFFF14", 0.0015, 0.03, animation: OverlayAnimation.SlideRight),
            Shp(ShapeKind.RoundedRect, R(0.52, 0.14, 0.42, 0.72), "accent", "#7C5CFF", null, 0, 0.03, 0.5, false, OverlayAnimation.SlideLeft, 0.10),
            Txt("Before", R(0.10, 0.20, 0.34, 0.10), 0.050, "Left title", FontWeightChoice.Bold, color: "muted", animation: OverlayAnimation.Fade, delay: 0.15),
            Txt("With Acme", R(0.56, 0.20, 0.34, 0.10), 0.050, "Right title", FontWeightChoice.Bold, null, "onAccent", animation: OverlayAnimation.Fade, delay: 0.25),
        }.Concat(IconList(new[] { ("xmark", "Hours to reply"), ("xmark", "Copy-paste answers"), ("xmark", "Tickets pile up") }, "muted", 0.10, 0.36, 0.30, 0.34, "muted"))
         .Concat(IconList(new[] { ("checkmark", "Seconds to reply"), ("checkmark", "On-brand drafts"), ("checkmark", "Inbox zero, daily") }, "onAccent", 0.56, 0.36, 0.40, 0.34, "onAccent")).ToList());

    /// <summary>
    /// The avatar circle and its initials share a rect and delay 0.35. The name and role start at x
    /// 0.16, just right of the avatar, which ends at 0.14. Stars adds five stars on y 0.86 starting
    /// at delay 0.5, and the opening quote mark has no role.
    /// </summary>
    private static OverlayTemplate TestimonialSlide() => Slide("slide.testimonial", "Testimonial", "quote.bubble", 6, "review quote customer social proof",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Txt("“", R(0.07, 0.04, 0.10, 0.30), 0.30, null, FontWeightChoice.Black, FontChoice.Didone, "accent", TextAlign.Left, animation: OverlayAnimation.Pop),
            Txt("Acme cut our response time from hours to seconds. Our customers noticed in the first week.", R(0.07, 0.24, 0.80, 0.34), 0.060, "Quote", FontWeightChoice.Semibold, FontChoice.Serif, animation: OverlayAnimation.Rise, delay: 0.10),
            Shp(ShapeKind.Circle, R(0.07, 0.68, 0.07, 0.124), "accent", animation: OverlayAnimation.Pop, delay: 0.35),
            Txt("JL", R(0.07, 0.68, 0.07, 0.124), 0.034, "Initials", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.35),
            Txt("Jordan Lee", R(0.16, 0.68, 0.50, 0.065), 0.034, "Name", FontWeightChoice.Bold, animation: OverlayAnimation.Fade, delay: 0.40),
            Txt("VP Customer Experience, Northwind", R(0.16, 0.745, 0.50, 0.06), 0.026, "Role", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Fade, delay: 0.45),
        }.Concat(Stars(0.07, 0.86, 0.5)).ToList());

    /// <summary>
    /// A five-second slide. The eight names fill LogoWall's four-column grid in exactly two rows.
    /// </summary>
    private static OverlayTemplate LogosSlide() => Slide("slide.logos", "Trusted By", "building.2", 5, "customers logos clients brands",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Txt("Trusted by 2,000+ teams", R(0.10, 0.16, 0.80, 0.14), 0.075, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise),
        }.Concat(LogoWall(new[] { "Northwind", "Globex", "Initech", "Umbrella", "Hooli", "Stark", "Wayne", "Acme" })).ToList());

    /// <summary>
    /// A left accent panel covers x 0 to 0.40 over the full height. The result and metric are
    /// centered within x 0.03 to 0.37 on top of it, and the story column starts at 0.46.
    /// </summary>
    private static OverlayTemplate CaseSlide() => Slide("slide.case", "Case Study", "doc.text.magnifyingglass", 6, "customer story result",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Shp(ShapeKind.Rect, R(0, 0, 0.40, 1), "accent", "#7C5CFF", animation: OverlayAnimation.SlideRight),
            Txt("+42%", R(0.03, 0.30, 0.34, 0.26), 0.170, "Result", FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.25),
            Txt("conversion rate", R(0.03, 0.56, 0.34, 0.08), 0.036, "Metric", FontWeightChoice.Semibold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.35),
            Kicker("CASE STUDY", R(0.46, 0.20, 0.40, 0.06)),
            Txt("How Northwind turned support into sales", R(0.46, 0.27, 0.48, 0.26), 0.070, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.10),
            Txt("By answering pre-sales questions instantly, Northwind's team closed more deals without adding headcount.", R(0.46, 0.56, 0.46, 0.20), 0.030, "Body", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Fade, delay: 0.25),
        });

    /// <summary>
    /// A seven-second slide. The cards at 0.08, 0.365 and 0.65 are each 0.27 wide, leaving 0.015
    /// gaps, and the last ends at 0.92. Only the middle card is featured, and card delays step by
    /// 0.10.
    /// </summary>
    private static OverlayTemplate PricingSlide() => Slide("slide.pricing", "Pricing", "creditcard", 7, "plans tiers cost",
        new List<DesignLayer?> { SlideBackdrop(), Txt("Simple, transparent pricing", R(0.10, 0.06, 0.80, 0.12), 0.070, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise) }
            .Concat(PriceCard("Starter", "$29", "For small teams", 0.08, false, 0.15))
            .Concat(PriceCard("Growth", "$99", "Most popular", 0.365, true, 0.25))
            .Concat(PriceCard("Enterprise", "Custom", "SSO, SLA & more", 0.65, false, 0.35))
            .ToList());

    /// <summary>
    /// The Person groups at x 0.18, 0.43 and 0.68 are 0.25 apart. Their centered text columns start
    /// at x - 0.02 and are 0.24 wide, so neighboring columns leave 0.01 between them: 0.16 to 0.40,
    /// 0.41 to 0.65, 0.66 to 0.90.
    /// </summary>
    private static OverlayTemplate TeamSlide() => Slide("slide.team", "Team", "person.3", 6, "people speakers founders about us",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Kicker("THE TEAM", R(0.10, 0.12, 0.80, 0.06), align: TextAlign.Center),
            Txt("The people behind Acme", R(0.10, 0.18, 0.80, 0.12), 0.075, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.05),
        }.Concat(Person("AM", "Alex Morgan", "CEO", 0.18, 0.20)).Concat(Person("SL", "Sam Lee", "CTO", 0.43, 0.30)).Concat(Person("RK", "Riya Kapoor", "Design", 0.68, 0.40)).ToList());

    /// <summary>
    /// The thin rule at y 0.60 spans x 0.07 to 0.93, and the Milestone dots sit on it at x 0.07,
    /// 0.30, 0.53 and 0.76. Milestone delays step by 0.13 from 0.25, so they follow the rule's 0.15
    /// wipe. Only the first two milestones are marked done.
    /// </summary>
    private static OverlayTemplate RoadmapSlide() => Slide("slide.roadmap", "Roadmap", "point.topleft.down.to.point.bottomright.curvepath", 7, "timeline milestones future plan",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Kicker("ROADMAP", R(0.07, 0.12, 0.40, 0.06)),
            Txt("Where we're headed", R(0.07, 0.18, 0.86, 0.14), 0.080, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
            Shp(ShapeKind.Rect, R(0.07, 0.60, 0.86, 0.004), "#FFFFFF33", animation: OverlayAnimation.Wipe, delay: 0.15),
        }.Concat(Milestone("Q1", "Voice support", 0.07, true, 0.25))
         .Concat(Milestone("Q2", "Analytics 2.0", 0.30, true, 0.38))
         .Concat(Milestone("Q3", "Mobile SDK", 0.53, false, 0.51))
         .Concat(Milestone("Q4", "Marketplace", 0.76, false, 0.64))
         .ToList());

    /// <summary>
    /// The version pill and its label use delay 0. The ChangeRow rows at y 0.42, 0.53 and 0.64 are
    /// 0.11 apart, and each passes its own six-digit hex color.
    /// </summary>
    private static OverlayTemplate ChangelogSlide() => Slide("slide.changelog", "What's New", "sparkles", 6, "release notes updates changelog version",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Pill("v2.4", R(0.07, 0.14, 0.08, 0.065), 0),
            PillLabel("v2.4", R(0.07, 0.14, 0.08, 0.065), 0),
            Txt("What's new", R(0.07, 0.22, 0.60, 0.14), 0.090, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
        }.Concat(ChangeRow("NEW", "#34D399", "Smart replies in 30 languages", 0.42, 0.20))
         .Concat(ChangeRow("IMPROVED", "#38BDF8", "Search is 3× faster", 0.53, 0.30))
         .Concat(ChangeRow("FIXED", "#FBBF24", "Attachments in Safari", 0.64, 0.40)).ToList());

    /// <summary>
    /// Same header pattern as AgendaSlide. The NumberedList rows here are 0.13 apart from y 0.42
    /// and are 0.80 wide, so three rows reach y 0.68.
    /// </summary>
    private static OverlayTemplate TakeawaysSlide() => Slide("slide.takeaways", "Key Takeaways", "checklist", 6, "summary recap conclusion",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Kicker("RECAP", R(0.07, 0.14, 0.40, 0.06)),
            Txt("Three things to remember", R(0.07, 0.20, 0.86, 0.14), 0.080, "Title", FontWeightChoice.Heavy, animation: OverlayAnimation.Rise, delay: 0.05),
        }.Concat(NumberedList(new[] { "Automate the repetitive 60%", "Keep humans on the hard 40%", "Measure time-to-answer weekly" }, 0.07, 0.42, 0.80, 0.13, 0.20)).ToList());

    /// <summary>
    /// The shortest slide, at 3.0. The play sticker spans x 0.475 to 0.525 and the pulsing circle x
    /// 0.44 to 0.56, so both are centered at x 0.50, and they pop in together at delay 0.
    /// </summary>
    private static OverlayTemplate DemoSlide() => Slide("slide.demo", "Demo Time", "play.rectangle", 3.0,
        "transition let's see live product", new[]
        {
            SlideBackdrop(),
            Shp(ShapeKind.Circle, R(0.44, 0.22, 0.12, 0.213), "accent", null, null, 0, 0, 0.6, false, OverlayAnimation.Pop, 0, LoopMotion.Pulse),
            Stk("play.fill", R(0.475, 0.285, 0.05, 0.089), "onAccent", OverlayAnimation.Pop),
            Txt("Let's see it in action", R(0.10, 0.50, 0.80, 0.14), 0.085, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.15),
        });

    /// <summary>
    /// Lasts 4.0. The "?" text has no role and uses the bubble's rect shortened at both ends, y
    /// 0.18 to 0.42 against the bubble's 0.16 to 0.46.
    /// </summary>
    private static OverlayTemplate QaSlide() => Slide("slide.qa", "Q&A", "questionmark.bubble", 4.0, "questions ask", new[]
        {
            SlideBackdrop(),
            Shp(ShapeKind.Bubble, R(0.40, 0.16, 0.20, 0.30), "accent", null, null, 0, 0, 0.5, false, OverlayAnimation.Bounce, 0, LoopMotion.Float),
            Txt("?", R(0.40, 0.18, 0.20, 0.24), 0.14, null, FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.15),
            Txt("Questions?", R(0.10, 0.52, 0.80, 0.14), 0.10, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.20),
            Txt("Drop them in the chat", R(0.10, 0.66, 0.80, 0.08), 0.036, "Subtitle", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.30),
        });

    /// <summary>
    /// The button capsule and its label share a rect and delay 0.20, and only the capsule pulses.
    /// The floating circle hangs off the left and bottom edges, spanning x -0.15 to 0.35 and y 0.50
    /// to 1.39, and Frost 0.12 follows it.
    /// </summary>
    private static OverlayTemplate CtaSlide() => Slide("slide.cta", "Book a Demo", "calendar.badge.plus", 6, "contact sales call to action signup", new[]
        {
            SlideBackdrop(),
            Shp(ShapeKind.Circle, R(-0.15, 0.50, 0.50, 0.89), "accent", animation: OverlayAnimation.Zoom, loop: LoopMotion.Float),
            Frost(0.12),
            Txt("Ready to see it with your data?", R(0.10, 0.24, 0.80, 0.20), 0.085, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise),
            Shp(ShapeKind.Capsule, R(0.38, 0.52, 0.24, 0.11), "accent", null, null, 0, 0, 0.5, false, OverlayAnimation.Pop, 0.20, LoopMotion.Pulse),
            Txt("Book a demo →", R(0.38, 0.52, 0.24, 0.11), 0.036, "Button", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.20),
            Txt("acme.com/demo  ·  sales@acme.com", R(0.10, 0.70, 0.80, 0.07), 0.030, "Contact", FontWeightChoice.Semibold, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.35),
        });

    /// <summary>
    /// Lasts 5.0. Socials lays out three handles starting at delay 0.40, after the accent rule's
    /// wipe at 0.30.
    /// </summary>
    private static OverlayTemplate ThanksSlide() => Slide("slide.thanks", "Thank You", "heart", 5.0, "outro end closing goodbye",
        new List<DesignLayer?>
        {
            SlideBackdrop(),
            Txt("Thank you", R(0.10, 0.30, 0.80, 0.20), 0.15, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Blur),
            Shp(ShapeKind.Rect, R(0.47, 0.53, 0.06, 0.006), "accent", animation: OverlayAnimation.Wipe, delay: 0.30),
        }.Concat(Socials(new[] { "@acmehq", "acme.com", "linkedin.com/company/acme" }, 0.40)).ToList());

    // MARK: - Slide builders

    private static OverlayTemplate Slide(string id, string name, string symbol, string keywords, IEnumerable<DesignLayer?> layers)
        => Slide(id, name, symbol, 5, keywords, layers);

    /// <summary>
    /// Every slide is a full-bleed design in the Slides category that fades in and out. " b2b
    /// presentation" is appended to its keywords, so a Search for either word finds every slide.
    /// The four-argument overload forwards here with duration 5.
    /// </summary>
    private static OverlayTemplate Slide(string id, string name, string symbol, double duration, string keywords, IEnumerable<DesignLayer?> layers)
        => new(id, name, TemplateCategory.Slides, D(id, name, symbol, layers, fullBleed: true), duration: duration,
            enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: keywords + " b2b presentation");

    /// <summary>
    /// The first layer of every slide; it fills the frame with the surface color token.
    /// </summary>
    private static DesignLayer SlideBackdrop() => Backdrop("surface");

    /// <summary>
    /// The rect runs from -0.5 to 1.5 on both axes, so the glass covers the frame with half a frame
    /// of margin on every side. Mod clears the animation and sets Blur, which defaults to 0.12;
    /// SoonSlide passes 0.16.
    /// </summary>
    private static DesignLayer Frost(double blur = 0.12) => Mod(
        Shp(ShapeKind.Rect, R(-0.5, -0.5, 2, 2), "#00000026", glass: true),
        l => { l.Animation = OverlayAnimation.None; l.Blur = blur; });

    /// <summary>
    /// A small tracked label with size 0.026 and tracking 0.25 that fades in with no delay. The
    /// color defaults to accent; callers pass a hex color or a centered alignment where needed.
    /// </summary>
    private static DesignLayer Kicker(string text, Rect at, string color = "accent",
        TextAlign align = TextAlign.Left) => Txt(text, at, 0.026, "Kicker", FontWeightChoice.Bold, color: color,
            align: align, tracking: 0.25, animation: OverlayAnimation.Fade);

    /// <summary>
    /// Builds the accent capsule that sits behind a PillLabel, and Mod clears its Role so the
    /// capsule carries none. Callers pass the same rect and delay to Pill and PillLabel so the two
    /// pop in together; the optional loop applies to the capsule only.
    /// </summary>
    private static DesignLayer Pill(string text, Rect at, double delay, LoopMotion loop = LoopMotion.None)
        => Mod(Shp(ShapeKind.Capsule, at, "accent", animation: OverlayAnimation.Pop, delay: delay, loop: loop), l => l.Role = null);

    /// <summary>
    /// Centered onAccent text with size 0.022, tracking 0.14 and role "Tag", meant to sit on a Pill
    /// with the same rect.
    /// </summary>
    private static DesignLayer PillLabel(string text, Rect at, double delay) => Txt(text, at, 0.022, "Tag",
        FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, tracking: 0.14, animation: OverlayAnimation.Pop, delay: delay);

    /// <summary>
    /// A centered onAccent letter, size 0.040 with role "Logo", placed on a Logo mark that shares
    /// its rect.
    /// </summary>
    private static DesignLayer LogoLetter(string letter, Rect at) => Txt(letter, at, 0.040, "Logo",
        FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop);

    /// <summary>The logo mark: a rounded-square accent shape.</summary>
    private static DesignLayer Logo(string letter, Rect at)
        => Shp(ShapeKind.RoundedRect, at, "accent", corner: 0.012, animation: OverlayAnimation.Pop);

    /// <summary>
    /// A small circle at the fixed height y 0.68, so only x varies between calls; it bounces in
    /// after its delay and then keeps pulsing.
    /// </summary>
    private static DesignLayer Dot(double at, double delay)
        => Shp(ShapeKind.Circle, R(at, 0.68, 0.014, 0.025), "text", animation: OverlayAnimation.Bounce,
            delay: delay, loop: LoopMotion.Pulse);

    /// <summary>
    /// Stacks rows downward from y in steps of rowHeight. Each row is a number badge, its digit and
    /// the item text, numbered from 1.
    /// </summary>
    private static List<DesignLayer> NumberedList(string[] items, double x, double y, double width, double rowHeight, double firstDelay)
    {
        var layers = new List<DesignLayer>();
        // An empty items array yields an empty list.
        for (int i = 0; i < items.Length; i++)
        {
            // For the agenda, y 0.40 with rowHeight 0.12 puts index 2 at rowY 0.64.
            double rowY = y + i * rowHeight;
            // Rows appear 0.1 apart, so with firstDelay 0.20 the third row starts at 0.40.
            double delay = firstDelay + i * 0.1;
            // The badge is nudged 0.01 below the row top so it sits within the 0.10-tall text
            // line; it is 0.045 wide and 0.08 tall.
            layers.Add(Shp(ShapeKind.Circle, R(x, rowY + 0.01, 0.045, 0.08), "accent", animation: OverlayAnimation.Pop, delay: delay));
            // The digit shares the badge's rect and delay so both pop in together; it has no role.
            layers.Add(Txt($"{i + 1}", R(x, rowY + 0.01, 0.045, 0.08), 0.032, null, FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: delay));
            // The text starts 0.065 right of x, which leaves 0.02 after the badge, and slides in
            // 0.04 after it. Its role is "Item n", counting from 1.
            layers.Add(Txt(items[i], R(x + 0.065, rowY, width, 0.10), 0.042, $"Item {i + 1}", FontWeightChoice.Semibold, animation: OverlayAnimation.SlideLeft, delay: delay + 0.04));
        }
        return layers;
    }

    /// <summary>
    /// Works like NumberedList, but with a symbol on each row and a fixed row pitch of 0.10; width
    /// defaults to 0.60 and textColor to text.
    /// </summary>
    private static List<DesignLayer> IconList((string Symbol, string Text)[] items, string color,
        double x, double y, double firstDelay, double width = 0.60, string textColor = "text")
    {
        var layers = new List<DesignLayer>();
        for (int i = 0; i < items.Length; i++)
        {
            // ProblemSlide's y of 0.56 gives rows at 0.56, 0.66 and 0.76.
            double rowY = y + i * 0.10;
            // Each row starts 0.1 after the previous one, and the icon and text in a row share
            // that delay.
            double delay = firstDelay + i * 0.1;
            // The icon sits 0.018 below the row top, measures 0.03 by 0.053, and is tinted with
            // color, which can differ from textColor.
            layers.Add(Stk(items[i].Symbol, R(x, rowY + 0.018, 0.03, 0.053), color, OverlayAnimation.Pop, delay));
            // The text starts 0.045 right of x, which is 0.015 past the icon, and its role is
            // "Point n".
            layers.Add(Txt(items[i].Text, R(x + 0.045, rowY, width, 0.09), 0.034, $"Point {i + 1}",
                FontWeightChoice.Semibold, color: textColor, animation: OverlayAnimation.SlideLeft, delay: delay));
        }
        return layers;
    }

    /// <summary>
    /// Returns five layers for one card at the fixed y 0.38 and height 0.46: the card, an accent
    /// tile, its icon, the title and the body. Every inner rect is offset from x, so changing x
    /// moves the whole card. The inner layers add 0.08, 0.10 and 0.14 to the card's delay.
    /// </summary>
    private static DesignLayer[] FeatureCard(string symbol, string title, string body, double x, double delay) =>
    [
        Shp(ShapeKind.RoundedRect, R(x, 0.38, 0.25, 0.46), "#FFFFFF0D", null, "#FFFFFF1A", 0.0015, 0.025, animation: OverlayAnimation.Rise, delay: delay),
        Shp(ShapeKind.RoundedRect, R(x + 0.025, 0.43, 0.05, 0.089), "accent", null, null, 0, 0.014, animation: OverlayAnimation.Pop, delay: delay + 0.08),
        Stk(symbol, R(x + 0.035, 0.448, 0.03, 0.053), "onAccent", OverlayAnimation.Pop, delay + 0.08),
        Txt(title, R(x + 0.025, 0.56, 0.20, 0.08), 0.040, $"{title} title", FontWeightChoice.Bold,
            animation: OverlayAnimation.Rise, delay: delay + 0.10),
        Txt(body, R(x + 0.025, 0.64, 0.20, 0.14), 0.028, $"{title} text", FontWeightChoice.Medium,
            color: "muted", animation: OverlayAnimation.Rise, delay: delay + 0.14),
    ];

    /// <summary>
    /// Returns four layers per step. The circle and numeral share a rect and delay, and the title
    /// and body rise 0.06 and 0.10 later. The numeral has no role, while the title and body roles
    /// include n.
    /// </summary>
    private static DesignLayer[] Step(int n, string title, string body, double x, double delay) =>
    [
        Shp(ShapeKind.Circle, R(x, 0.44, 0.08, 0.142), "accent", null, null, 0, 0, 0.4, false, OverlayAnimation.Pop, delay),
        Txt($"{n}", R(x, 0.44, 0.08, 0.142), 0.055, null, FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: delay),
        Txt(title, R(x, 0.62, 0.24, 0.08), 0.042, $"Step {n}", FontWeightChoice.Bold, animation: OverlayAnimation.Rise, delay: delay + 0.06),
        Txt(body, R(x, 0.70, 0.24, 0.08), 0.028, $"Step {n} text", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Rise, delay: delay + 0.10),
    ];

    /// <summary>
    /// A thin accent rule drops in at x. The value and its label sit 0.025 to its right, and the
    /// label rises 0.1 after the value.
    /// </summary>
    private static DesignLayer[] Stat(string value, string label, double x, double delay) =>
    [
        Shp(ShapeKind.Rect, R(x, 0.44, 0.004, 0.36), "accent", animation: OverlayAnimation.Drop, delay: delay),
        Txt(value, R(x + 0.025, 0.44, 0.26, 0.20), 0.130, "Stat", FontWeightChoice.Heavy, null, "accent", animation: OverlayAnimation.Pop, delay: delay),
        Txt(label, R(x + 0.025, 0.64, 0.24, 0.14), 0.032, "Stat label", FontWeightChoice.Semibold, color: "muted", animation: OverlayAnimation.Rise, delay: delay + 0.1),
    ];

    /// <summary>
    /// Bars grow upward from a shared baseline at y 0.80, with heights scaled from values. labels
    /// must have at least values.Length entries, or the index into it throws.
    /// </summary>
    private static List<DesignLayer> Bars(double[] values, string[] labels)
    {
        var layers = new List<DesignLayer>();
        for (int i = 0; i < values.Length; i++)
        {
            // Bars sit 0.08 apart starting at 0.55, so five bars put the last one at 0.87, ending
            // at 0.925.
            double barX = 0.55 + i * 0.08;
            // A value of 1.0 gives the full height of 0.56, and 0.52 gives 0.2912.
            double height = 0.56 * values[i];
            // Bars rise 0.09 apart, starting at 0.20.
            double delay = 0.20 + i * 0.09;
            // Only the final bar gets the accent fill with a second fill; the earlier bars use a
            // translucent hex fill and no second fill.
            bool last = i == values.Length - 1;
            // The top is 0.80 minus height, so every bar's bottom lands on 0.80: height 0.2912
            // gives y 0.5088, and a value of 1.0 gives y 0.24.
            layers.Add(Shp(ShapeKind.RoundedRect, R(barX, 0.80 - height, 0.055, height),
                last ? "accent" : "#FFFFFF2E", last ? "#7C5CFF" : null, null, 0, 0.008,
                animation: OverlayAnimation.Rise, delay: delay));
            // The label box starts 0.01 left of the bar and is 0.075 wide, so its center (barX +
            // 0.0275) matches that of the 0.055-wide bar. It sits at 0.82, just below the
            // baseline, and fades in with its bar.
            layers.Add(Txt(labels[i], R(barX - 0.01, 0.82, 0.075, 0.06), 0.024, $"Bar {i + 1}", FontWeightChoice.Semibold, null, "muted", TextAlign.Center, animation: OverlayAnimation.Fade, delay: delay));
        }
        return layers;
    }

    /// <summary>
    /// Always adds five stars: x and y place the first star, and delay sets when it pops in.
    /// </summary>
    private static List<DesignLayer> Stars(double x, double y, double delay)
    {
        var layers = new List<DesignLayer>();
        // Each star steps 0.03 to the right and 0.06 later, so the fifth sits at x + 0.12 and pops
        // at delay + 0.24.
        for (int i = 0; i < 5; i++)
            layers.Add(Stk("star.fill", R(x + i * 0.03, y, 0.024, 0.043), "#FFC83D", OverlayAnimation.Pop, delay + i * 0.06));
        return layers;
    }

    /// <summary>
    /// Lays out a grid of name cards, four per row, filled left to right and then downward.
    /// </summary>
    private static List<DesignLayer> LogoWall(string[] names)
    {
        var layers = new List<DesignLayer>();
        for (int i = 0; i < names.Length; i++)
        {
            // Index 5 gives column 1, row 1.
            int col = i % 4, row = i / 4;
            // Columns are 0.205 apart for cards 0.185 wide, leaving 0.02 gaps; the fourth column
            // spans 0.715 to 0.90, matching the 0.10 left margin. Index 5 lands at (0.305, 0.60).
            // A ninth name would start a third row at y 0.80.
            double cardX = 0.10 + col * 0.205, cardY = 0.40 + row * 0.20;
            // Cards appear 0.05 apart in index order, so index 5 pops in at 0.40.
            double delay = 0.15 + i * 0.05;
            layers.Add(Shp(ShapeKind.RoundedRect, R(cardX, cardY, 0.185, 0.15), "#FFFFFF0A", null, "#FFFFFF14", 0.0015, 0.02, animation: OverlayAnimation.Pop, delay: delay));
            // The name text shares the card's rect and fades in 0.05 after the card pops.
            layers.Add(Txt(names[i], R(cardX, cardY, 0.185, 0.15), 0.034, $"Logo {i + 1}", FontWeightChoice.Heavy, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Fade, delay: delay + 0.05));
        }
        return layers;
    }

    /// <summary>
    /// Returns six layers per plan card. The featured flag changes the card's geometry, fill,
    /// stroke, shadow and text colors together.
    /// </summary>
    private static DesignLayer[] PriceCard(string plan, string price, string note, double x, bool featured, double delay)
    {
        // A featured card starts higher and runs longer: 0.22 to 0.88 against 0.26 to 0.84, so it
        // extends 0.04 past the regular cards at both ends. Its button is then placed at cardY +
        // cardH - 0.15, which is 0.73 when featured and 0.69 otherwise.
        double cardY = featured ? 0.22 : 0.26, cardH = featured ? 0.66 : 0.58;
        // The plan name and price switch to onAccent when the card is filled with the accent.
        string nameColor = featured ? "onAccent" : "text";
        return
        [
            Shp(ShapeKind.RoundedRect, R(x, cardY, 0.27, cardH), featured ? "accent" : "#FFFFFF0D", featured ? "#7C5CFF" : null, featured ? null : "#FFFFFF1A", 0.0015, 0.03, featured ? 0.6 : 0, animation: OverlayAnimation.Rise, delay: delay),
            Txt(plan, R(x + 0.03, cardY + 0.05, 0.21, 0.07), 0.034, $"{plan} name", FontWeightChoice.Bold, null, nameColor, animation: OverlayAnimation.Fade, delay: delay + 0.08),
            Txt(price, R(x + 0.03, cardY + 0.14, 0.21, 0.16), 0.100, $"{plan} price", FontWeightChoice.Heavy, null, nameColor, animation: OverlayAnimation.Pop, delay: delay + 0.12),
            Txt(note, R(x + 0.03, cardY + 0.32, 0.21, 0.07), 0.026, $"{plan} note", FontWeightChoice.Semibold, color: featured ? "onAccent" : "muted", animation: OverlayAnimation.Fade, delay: delay + 0.16),
            Shp(ShapeKind.Capsule, R(x + 0.03, cardY + cardH - 0.15, 0.21, 0.09), featured ? "#FFFFFF" : "#FFFFFF1A", animation: OverlayAnimation.Fade, delay: delay + 0.20),
            Txt("Get started", R(x + 0.03, cardY + cardH - 0.15, 0.21, 0.09), 0.026, $"{plan} button", FontWeightChoice.Bold, null, featured ? "#111111" : "text", TextAlign.Center, animation: OverlayAnimation.Fade, delay: delay + 0.20),
        ];
    }

    /// <summary>
    /// The avatar circle at x + 0.03, 0.14 wide, and the text columns at x - 0.02, 0.24 wide, are
    /// all centered on x + 0.10, so the name and role sit centered under the initials.
    /// </summary>
    private static DesignLayer[] Person(string initials, string name, string role, double x, double delay) =>
    [
        Shp(ShapeKind.Circle, R(x + 0.03, 0.38, 0.14, 0.249), "accent", "#7C5CFF", null, 0, 0, 0.4, false, OverlayAnimation.Pop, delay),
        Txt(initials, R(x + 0.03, 0.38, 0.14, 0.249), 0.070, $"{name} initials", FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: delay),
        Txt(name, R(x - 0.02, 0.66, 0.24, 0.07), 0.036, "Name", FontWeightChoice.Bold, align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: delay + 0.08),
        Txt(role, R(x - 0.02, 0.73, 0.24, 0.06), 0.028, "Role", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: delay + 0.12),
    ];

    /// <summary>
    /// The dot's rect at y 0.583 with height 0.039 centers it near 0.6025, on RoadmapSlide's rule
    /// at y 0.60. A done milestone gets an accent dot and an accent label with no loop; a pending
    /// one gets a surface-filled, accent-stroked dot that pulses. The when text also serves as the
    /// label's role.
    /// </summary>
    private static DesignLayer[] Milestone(string when, string what, double x, bool done, double delay) =>
    [
        Shp(ShapeKind.Circle, R(x, 0.583, 0.022, 0.039), done ? "accent" : "surface", null, "accent", 0.003, 0, 0, false, OverlayAnimation.Pop, delay, done ? LoopMotion.None : LoopMotion.Pulse),
        Txt(when, R(x, 0.48, 0.20, 0.08), 0.034, when, FontWeightChoice.Heavy, null, done ? "accent" : "text", animation: OverlayAnimation.Rise, delay: delay),
        Txt(what, R(x, 0.65, 0.20, 0.10), 0.030, $"{when} milestone", FontWeightChoice.Semibold, color: "muted", animation: OverlayAnimation.Rise, delay: delay + 0.06),
    ];

    /// <summary>
    /// The badge fill is the row color with "33" appended, so callers pass six-digit hex colors and
    /// get an eight-digit value. The same color strokes the badge and tints the tag text. The text
    /// role lowercases the tag before ToTitleCase, because ToTitleCase leaves all-uppercase words
    /// unchanged; "IMPROVED" becomes "Improved item".
    /// </summary>
    private static DesignLayer[] ChangeRow(string tag, string color, string text, double y, double delay) =>
    [
        Shp(ShapeKind.Capsule, R(0.07, y + 0.012, 0.12, 0.06), $"{color}33", null, color, 0.0015, animation: OverlayAnimation.Pop, delay: delay),
        Txt(tag, R(0.07, y + 0.012, 0.12, 0.06), 0.022, null, FontWeightChoice.Bold, null, color, TextAlign.Center, tracking: 0.12, animation: OverlayAnimation.Pop, delay: delay),
        Txt(text, R(0.21, y, 0.70, 0.085), 0.036, $"{System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(tag.ToLowerInvariant())} item", FontWeightChoice.Semibold, null, "text", animation: OverlayAnimation.SlideLeft, delay: delay + 0.05),
    ];

    /// <summary>
    /// Places each symbol inside a floating circle on an ellipse around (0.50, 0.53), evenly spaced
    /// and starting from the point with the smallest y; an empty array yields no layers.
    /// </summary>
    private static List<DesignLayer> Orbit(string[] symbols)
    {
        var layers = new List<DesignLayer>();
        for (int i = 0; i < symbols.Length; i++)
        {
            // Subtracting pi/2 puts index 0 where the sine is -1, the smallest y; with six symbols
            // each step is pi/3.
            double angle = (double)i / symbols.Length * 2 * Math.PI - Math.PI / 2;
            // The horizontal radius is 0.24 × 0.5625 = 0.135 and the vertical radius is 0.30.
            // Index 0 lands at (0.50, 0.23), and index 1, at angle -pi/6, lands at about (0.617,
            // 0.38).
            double x = 0.5 + 0.24 * Math.Cos(angle) * 0.5625, y = 0.53 + 0.30 * Math.Sin(angle);
            // The circles pop in 0.07 apart, starting at 0.25.
            double size = 0.07, height = 0.124, delay = 0.25 + i * 0.07;
            // The rect is offset by half its width and height so the circle is centered on (x, y).
            layers.Add(Shp(ShapeKind.Circle, R(x - size / 2, y - height / 2, size, height), "#FFFFFF14", null, "#FFFFFF26", 0.0015, animation: OverlayAnimation.Pop, delay: delay, loop: LoopMotion.Float));
            // The sticker is 0.036 by 0.064 and offset by half of that, so it is centered on the
            // same point; Stk's color falls back to the text token.
            layers.Add(Stk(symbols[i], R(x - 0.018, y - 0.032, 0.036, 0.064), animation: OverlayAnimation.Pop, delay: delay, loop: LoopMotion.Float));
        }
        return layers;
    }

    /// <summary>
    /// Places handles in a row of 0.26-wide columns 0.27 apart, starting at x 0.10. Three handles
    /// end at 0.90, and each one rises 0.08 after the previous one.
    /// </summary>
    private static List<DesignLayer> Socials(string[] handles, double delay)
    {
        var layers = new List<DesignLayer>();
        for (int i = 0; i < handles.Length; i++)
            layers.Add(Txt(handles[i], R(0.10 + i * 0.27, 0.62, 0.26, 0.07), 0.028, $"Link {i + 1}", FontWeightChoice.Semibold, null, "muted", TextAlign.Center, animation: OverlayAnimation.Rise, delay: delay + i * 0.08));
        return layers;
    }

    /// <summary>
    /// Must run after All is assigned, which is why the static constructor calls it last.
    /// </summary>
    private static Dictionary<string, OverlayTemplate> BuildIndex()
    {
        var index = new Dictionary<string, OverlayTemplate>();
        // TryAdd keeps the first template for an id and silently skips any later one. When two
        // templates share an id, the one earlier in All wins: slides before titles, titles before
        // intros, and so on.
        foreach (OverlayTemplate template in All) index.TryAdd(template.Id, template);
        return index;
    }

    /// <summary>Look up a template by its stable id (saved recents outlive renames).</summary>
    public static OverlayTemplate? ById(string id) => byId.GetValueOrDefault(id);

    /// <summary>Templates in one category.</summary>
    public static IReadOnlyList<OverlayTemplate> Items(TemplateCategory category) => All.Where(t => t.Category == category).ToList();

    /// <summary>Templates matching a search query (all of them when it is blank).</summary>
    public static IReadOnlyList<OverlayTemplate> Search(string query)
    {
        // The query is lowercased and then trimmed, so " Slide " becomes "slide"; a null query
        // throws here.
        string q = query.ToLowerInvariant().Trim();
        // Blank or whitespace-only input returns All itself rather than a filtered copy.
        if (q.Length == 0) return All;
        // Matches q as a substring of the name, category title and keywords, joined by spaces and
        // lowercased, using an ordinal comparison. Because of these joins, "b2b presentation"
        // matches every slide, and a query can span the end of one field and the start of the
        // next. Results keep All's order.
        return All.Where(t => $"{t.Name} {TemplateCategoryInfo.Title(t.Category)} {t.Keywords}".ToLowerInvariant().Contains(q, StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// Assigns each category list and then All and byId. Only the last step has a fixed order: All
    /// reads every category list, and byId reads All, so those two assignments must stay at the
    /// end.
    /// </summary>
    static TemplateLibrary()
    {
        // Title templates set a size but no position, and each one builds its own TitleCard as its
        // first layer. The Gradient entry uses Mod to give its text an accent Fill and a hex
        // Fill2.
        Titles =
        [
            new OverlayTemplate("title.headline", "Headline", TemplateCategory.Title,
                D("title.headline", "Headline", "textformat.size", new[]
                {
                    TitleCard(),
                    Txt("Make every frame count", R(0, 0, 1, 0.66), 0.105, "Title", FontWeightChoice.Heavy, color: "text", align: TextAlign.Center, animation: OverlayAnimation.Rise),
                    Txt("A quick tour of what's new", R(0.1, 0.68, 0.8, 0.3), 0.042, "Subtitle", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.12),
                }), 4, size: new Size(1.4, 0.42), enter: OverlayAnimation.Rise, exit: OverlayAnimation.Fade, keywords: "heading big"),
            new OverlayTemplate("title.kicker", "Kicker", TemplateCategory.Title,
                D("title.kicker", "Kicker", "tag", new[]
                {
                    TitleCard(),
                    Shp(ShapeKind.Capsule, R(0.36, 0, 0.28, 0.2), "accent", animation: OverlayAnimation.Pop),
                    Txt("NEW FEATURE", R(0.36, 0, 0.28, 0.2), 0.030, "Label", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, tracking: 0.12, animation: OverlayAnimation.Pop),
                    Txt("Auto zoom, rebuilt", R(0, 0.26, 1, 0.5), 0.100, "Title", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.1),
                    Txt("Smoother. Smarter. Yours.", R(0.1, 0.76, 0.8, 0.24), 0.040, "Subtitle", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.22),
                }), 4, size: new Size(1.3, 0.46), enter: OverlayAnimation.Rise, exit: OverlayAnimation.Fade, keywords: "label badge"),
            new OverlayTemplate("title.editorial", "Editorial", TemplateCategory.Title,
                D("title.editorial", "Editorial", "book", new List<DesignLayer?>
                {
                    TitleCard(),
                    Txt("The Making Of", R(0, 0, 1, 0.62), 0.12, "Title", FontWeightChoice.Regular, FontChoice.Didone, align: TextAlign.Center, animation: OverlayAnimation.Blur),
                    Shp(ShapeKind.Line, R(0.42, 0.66, 0.16, 0.02), null, null, "accent", 0.004, animation: OverlayAnimation.Wipe, delay: 0.2),
                    Txt("A STORY IN THREE PARTS", R(0.1, 0.74, 0.8, 0.22), 0.028, "Subtitle", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, tracking: 0.3, animation: OverlayAnimation.Fade, delay: 0.3),
                }), 4, size: new Size(1.3, 0.44), enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "serif elegant classy"),
            new OverlayTemplate("title.gradient", "Gradient", TemplateCategory.Title,
                D("title.gradient", "Gradient", "paintbrush", new List<DesignLayer?>
                {
                    TitleCard(),
                    Mod(Txt("Ship it faster", R(0, 0, 1, 1), 0.14, "Title", FontWeightChoice.Heavy, null, "text", TextAlign.Center, animation: OverlayAnimation.Pop), l => { l.Fill = "accent"; l.Fill2 = "#FF5FA2"; }),
                }), 4, size: new Size(1.4, 0.36), enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "colorful"),
            new OverlayTemplate("title.number", "Big Number", TemplateCategory.Title,
                D("title.number", "Big Number", "number", new[]
                {
                    TitleCard(),
                    Txt("3×", R(0, 0, 1, 0.72), 0.30, "Number", FontWeightChoice.Heavy, null, "accent", TextAlign.Center, animation: OverlayAnimation.Pop),
                    Txt("faster exports", R(0, 0.72, 1, 0.28), 0.050, "Caption", FontWeightChoice.Semibold, color: "text", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.15),
                }), 4, size: new Size(1.1, 0.5), enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "stat metric"),
            new OverlayTemplate("title.quote", "Quote", TemplateCategory.Title,
                D("title.quote", "Quote", "quote.opening", new List<DesignLayer?>
                {
                    TitleCard(),
                    Txt("“", R(0, 0, 0.14, 0.4), 0.2, null, FontWeightChoice.Black, FontChoice.Didone, "accent", TextAlign.Left, animation: OverlayAnimation.Pop),
                    Txt("Simplicity is the ultimate sophistication.", R(0.12, 0.05, 0.86, 0.62), 0.065, "Quote", FontWeightChoice.Regular, FontChoice.Serif, color: "text", TextAlign.Left, animation: OverlayAnimation.Typewriter, delay: 0.15),
                    Txt("— Leonardo da Vinci", R(0.12, 0.72, 0.86, 0.2), 0.035, "Author", FontWeightChoice.Semibold, color: "muted", align: TextAlign.Left, animation: OverlayAnimation.Fade, delay: 0.9),
                }), 5, size: new Size(1.3, 0.5), enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "testimonial"),
        ];

        // MARK: - Intros

        Intros =
        [
            new OverlayTemplate("intro.launch", "Launch", TemplateCategory.Intros,
                D("intro.launch", "Launch", "sparkles", new[]
                {
                    Backdrop("surface"),
                    Shp(ShapeKind.Circle, R(0.62, -0.25, 0.6, 0.95), "accent", animation: OverlayAnimation.Zoom, loop: LoopMotion.Float),
                    Shp(ShapeKind.Circle, R(-0.2, 0.55, 0.45, 0.75), "#FF5FA2", animation: OverlayAnimation.Zoom, delay: 0.1, loop: LoopMotion.Float),
                    GlassBlur(),
                    Txt("INTRODUCING", R(0.1, 0.30, 0.8, 0.08), 0.030, "Kicker", FontWeightChoice.Bold, null, "accent", TextAlign.Center, tracking: 0.35, animation: OverlayAnimation.Fade, delay: 0.15),
                    Txt("Alletra 2.0", R(0.05, 0.38, 0.9, 0.2), 0.15, "Title", FontWeightChoice.Heavy, color: "text", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.25),
                    Txt("Record. Edit. Wow.", R(0.1, 0.6, 0.8, 0.1), 0.045, "Subtitle", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.4),
                }, fullBleed: true), duration: 3.5, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "product launch opener"),
            new OverlayTemplate("intro.chapter", "Chapter", TemplateCategory.Intros,
                D("intro.chapter", "Chapter", "bookmark", new List<DesignLayer?>
                {
                    Backdrop("surface"),
                    Txt("CHAPTER 01", R(0.08, 0.36, 0.84, 0.08), 0.032, "Chapter", FontWeightChoice.Bold, null, "accent", animation: OverlayAnimation.SlideLeft, tracking: 0.3, delay: 0),
                    Txt("Getting started", R(0.08, 0.44, 0.84, 0.18), 0.12, "Title", FontWeightChoice.Bold, animation: OverlayAnimation.SlideLeft, delay: 0.1),
                    Shp(ShapeKind.Rect, R(0.08, 0.66, 0.84, 0.006), "accent", animation: OverlayAnimation.Wipe, delay: 0.3),
                }, fullBleed: true), duration: 3, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "section part episode"),
            new OverlayTemplate("intro.wallpaper", "On Brand", TemplateCategory.Intros,
                D("intro.wallpaper", "On Brand", "photo.artframe", new List<DesignLayer?>
                {
                    Backdrop("project"),
                    Shp(ShapeKind.RoundedRect, R(0.2, 0.3, 0.6, 0.4), "#FFFFFF22", null, "#FFFFFF55", 0.002, 0.04, 0.5, true, OverlayAnimation.Pop),
                    Txt("Your title here", R(0.22, 0.36, 0.56, 0.18), 0.10, "Title", FontWeightChoice.Bold, color: "text", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.15),
                    Txt("Uses this project's background", R(0.22, 0.54, 0.56, 0.10), 0.036, "Subtitle", FontWeightChoice.Medium, color: "muted", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.25),
                }, fullBleed: true), duration: 3.5, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "glass background"),
            new OverlayTemplate("intro.spotlight", "Spotlight", TemplateCategory.Intros,
                D("intro.spotlight", "Spotlight", "light.max", new List<DesignLayer?>
                {
                    Backdrop("#000000"),
                    Shp(ShapeKind.Circle, R(0.25, 0.05, 0.5, 0.9), "accent", animation: OverlayAnimation.Zoom, loop: LoopMotion.Pulse),
                    GlassBlur(),
                    Txt("Big news", R(0.1, 0.40, 0.8, 0.20), 0.16, "Title", FontWeightChoice.Heavy, null, "#FFFFFF", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.2),
                }, fullBleed: true), duration: 3, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "dramatic reveal"),
            new OverlayTemplate("intro.paper", "Paper", TemplateCategory.Intros,
                D("intro.paper", "Paper", "doc.plaintext", new List<DesignLayer?>
                {
                    Backdrop("#F6F1E7"),
                    Txt("How we built it", R(0.08, 0.36, 0.84, 0.2), 0.13, "Title", FontWeightChoice.Regular, FontChoice.Didone, "#141414", TextAlign.Left, animation: OverlayAnimation.Blur),
                    Shp(ShapeKind.Highlighter, R(0.08, 0.56, 0.36, 0.05), "#FFD84D", animation: OverlayAnimation.Wipe, delay: 0.35),
                    Txt("A behind-the-scenes look", R(0.08, 0.555, 0.6, 0.06), 0.038, "Subtitle", FontWeightChoice.Semibold, null, "#141414", TextAlign.Left, animation: OverlayAnimation.Fade, delay: 0.3),
                }, fullBleed: true), duration: 3.5, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "light minimal clean"),
            new OverlayTemplate("outro.thanks", "Thanks", TemplateCategory.Intros,
                D("outro.thanks", "Thanks", "hand.wave", new List<DesignLayer?>
                {
                    Backdrop("surface"),
                    Stk("👋", R(0.45, 0.2, 0.1, 0.16), "text", OverlayAnimation.Pop, loop: LoopMotion.Wiggle),
                    Txt("Thanks for watching", R(0.1, 0.4, 0.8, 0.16), 0.11, "Title", FontWeightChoice.Heavy, color: "text", align: TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.15),
                    Shp(ShapeKind.Capsule, R(0.38, 0.62, 0.24, 0.1), "accent", animation: OverlayAnimation.Pop, delay: 0.35, loop: LoopMotion.Pulse),
                    Txt("Subscribe", R(0.38, 0.62, 0.24, 0.1), 0.040, "Button", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.35),
                }, fullBleed: true), duration: 4, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "outro end bye"),
            new OverlayTemplate("intro.split", "Split Color", TemplateCategory.Intros,
                D("intro.split", "Split Color", "rectangle.split.2x1", new List<DesignLayer?>
                {
                    Backdrop("surface"),
                    Shp(ShapeKind.Rect, R(0, 0, 0.42, 1), "accent", animation: OverlayAnimation.SlideRight),
                    Txt("01", R(0.04, 0.3, 0.34, 0.4), 0.30, "Number", FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.2),
                    Txt("Set up your workspace", R(0.48, 0.38, 0.48, 0.24), 0.080, "Title", FontWeightChoice.Bold, color: "text", align: TextAlign.Left, animation: OverlayAnimation.SlideLeft, delay: 0.25),
                }, fullBleed: true), duration: 3, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "step number section"),
        ];

        // MARK: - Lower thirds

        LowerThirds =
        [
            new OverlayTemplate("lt.glass", "Glass Name", TemplateCategory.LowerThirds,
                D("lt.glass", "Glass Name", "person.text.rectangle", new[]
                {
                    Shp(ShapeKind.RoundedRect, R(0, 0, 1, 1), "#0000004D", null, "#FFFFFF33", 0.0015, 0.035, 0.4, true, OverlayAnimation.Wipe),
                    Shp(ShapeKind.Circle, R(0.05, 0.30, 0.045, 0.40), "accent", animation: OverlayAnimation.Pop, delay: 0.15),
                    Txt("Alex Morgan", R(0.13, 0.12, 0.84, 0.46), 0.048, "Name", FontWeightChoice.Bold, color: "text", animation: OverlayAnimation.Rise, delay: 0.10),
                    Txt("Product Designer", R(0.13, 0.54, 0.84, 0.34), 0.030, "Role", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Rise, delay: 0.20),
                }), duration: 5, position: new Point(0.24, 0.84), size: new Size(0.66, 0.17),
                enter: OverlayAnimation.SlideRight, exit: OverlayAnimation.Fade, keywords: "name tag speaker"),
            new OverlayTemplate("lt.bar", "Accent Bar", TemplateCategory.LowerThirds,
                D("lt.bar", "Accent Bar", "rectangle.leadinghalf.filled", new[]
                {
                    Shp(ShapeKind.Rect, R(0, 0.05, 0.012, 0.9), "accent", animation: OverlayAnimation.Drop),
                    Txt("Alex Morgan", R(0.04, 0.05, 0.94, 0.5), 0.055, "Name", FontWeightChoice.Heavy, color: "text", animation: OverlayAnimation.SlideRight, delay: 0.08),
                    Txt("FOUNDER, ALLETRA", R(0.04, 0.55, 0.94, 0.38), 0.028, "Role", FontWeightChoice.Semibold, null, "accent", animation: OverlayAnimation.SlideRight, tracking: 0.18, delay: 0.16),
                }), duration: 5, position: new Point(0.24, 0.84), size: new Size(0.66, 0.17),
                enter: OverlayAnimation.SlideRight, exit: OverlayAnimation.Fade, keywords: "name speaker minimal"),
            new OverlayTemplate("lt.news", "Bold Block", TemplateCategory.LowerThirds,
                D("lt.news", "Bold Block", "rectangle.bottomhalf.filled", new List<DesignLayer?>
                {
                    Shp(ShapeKind.Rect, R(0, 0, 0.82, 0.55), "accent", animation: OverlayAnimation.Wipe),
                    Txt("ALEX MORGAN", R(0.03, 0, 0.78, 0.55), 0.050, "Name", FontWeightChoice.Black, FontChoice.Condensed, "onAccent", TextAlign.Left, animation: OverlayAnimation.Fade, delay: 0.15),
                    Shp(ShapeKind.Rect, R(0, 0.55, 1, 0.42), "surface", animation: OverlayAnimation.Wipe, delay: 0.1),
                    Txt("Live from the studio", R(0.03, 0.55, 0.94, 0.42), 0.032, "Role", FontWeightChoice.Semibold, null, "onSurface", animation: OverlayAnimation.Fade, delay: 0.25),
                }), duration: 5, position: new Point(0.26, 0.83), size: new Size(0.72, 0.20),
                enter: OverlayAnimation.Wipe, exit: OverlayAnimation.Fade, keywords: "news broadcast"),
            new OverlayTemplate("lt.pill", "Pill", TemplateCategory.LowerThirds,
                D("lt.pill", "Pill", "capsule", new[]
                {
                    Shp(ShapeKind.Capsule, R(0, 0, 1, 1), "#FFFFFF", shadow: 0.5, animation: OverlayAnimation.Pop),
                    Shp(ShapeKind.Circle, R(0.025, 0.12, 0.15, 0.76), "accent", animation: OverlayAnimation.Pop, delay: 0.1),
                    Txt("AM", R(0.025, 0.12, 0.15, 0.76), 0.034, "Initials", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.1),
                    Txt("Alex Morgan", R(0.22, 0.10, 0.74, 0.50), 0.036, "Name", FontWeightChoice.Bold, null, "#111111", animation: OverlayAnimation.Fade, delay: 0.15),
                    Txt("@alexmakes", R(0.22, 0.52, 0.74, 0.38), 0.026, "Handle", FontWeightChoice.Medium, null, "#6B6B6B", animation: OverlayAnimation.Fade, delay: 0.22),
                }), duration: 5, position: new Point(0.20, 0.86), size: new Size(0.56, 0.13),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "avatar handle social"),
            new OverlayTemplate("lt.line", "Underline", TemplateCategory.LowerThirds,
                D("lt.line", "Underline", "underline", new[]
                {
                    Txt("Alex Morgan", R(0, 0, 1, 0.5), 0.050, "Name", FontWeightChoice.Semibold, FontChoice.Serif, animation: OverlayAnimation.Rise),
                    Shp(ShapeKind.Rect, R(0, 0.53, 0.5, 0.012), "accent", animation: OverlayAnimation.Wipe, delay: 0.15),
                    Txt("Head of Design", R(0, 0.6, 1, 0.36), 0.030, "Role", FontWeightChoice.Medium, color: "muted", animation: OverlayAnimation.Rise, delay: 0.25),
                }), duration: 5, position: new Point(0.22, 0.85), size: new Size(0.6, 0.16),
                enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "elegant name"),
        ];

        // MARK: - Callouts

        Callouts =
        [
            new OverlayTemplate("co.step", "Step", TemplateCategory.Callouts,
                D("co.step", "Step", "1.circle", new[]
                {
                    Shp(ShapeKind.Capsule, R(0, 0, 1, 1), "#000000AA", null, "#FFFFFF26", 0.0015, animation: OverlayAnimation.Drop, glass: true),
                    Shp(ShapeKind.Circle, R(0.02, 0.14, 0.11, 0.72), "accent", animation: OverlayAnimation.Pop, delay: 0.1),
                    Txt("1", R(0.02, 0.14, 0.11, 0.72), 0.042, "Number", FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.1),
                    Txt("Open Settings and choose Display", R(0.16, 0, 0.80, 1), 0.038, "Text", FontWeightChoice.Semibold, animation: OverlayAnimation.Fade, delay: 0.18),
                }), duration: 4, position: new Point(0.5, 0.14), size: new Size(0.86, 0.13),
                enter: OverlayAnimation.Drop, exit: OverlayAnimation.Fade, keywords: "tutorial instruction number"),
            new OverlayTemplate("co.tip", "Pro Tip", TemplateCategory.Callouts,
                D("co.tip", "Pro Tip", "lightbulb", new[]
                {
                    Shp(ShapeKind.RoundedRect, R(0, 0, 1, 1), "#00000099", null, "#FFFFFF26", 0.0015, 0.03, 0.4, true, OverlayAnimation.Pop),
                    Stk("lightbulb.max.fill", R(0.05, 0.14, 0.10, 0.32), "#FFD84D", OverlayAnimation.Pop, 0.1, LoopMotion.Pulse),
                    Txt("PRO TIP", R(0.18, 0.12, 0.78, 0.3), 0.026, "Label", FontWeightChoice.Bold, null, "#FFD84D", animation: OverlayAnimation.Fade, tracking: 0.2, delay: 0.12),
                    Txt("Hold ⌥ to snap to the grid", R(0.18, 0.42, 0.78, 0.46), 0.036, "Text", FontWeightChoice.Semibold, animation: OverlayAnimation.Fade, delay: 0.2),
                }), duration: 5, position: new Point(0.76, 0.2), size: new Size(0.62, 0.22),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "hint lightbulb"),
            new OverlayTemplate("co.click", "Click Here", TemplateCategory.Callouts,
                D("co.click", "Click Here", "cursorarrow.click", new[]
                {
                    Shp(ShapeKind.Capsule, R(0.42, 0, 0.58, 0.32), "accent", shadow: 0.4, animation: OverlayAnimation.Pop),
                    Txt("Click here", R(0.42, 0, 0.58, 0.32), 0.038, "Text", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop),
                    Shp(ShapeKind.CurvedArrow, R(0.02, 0.24, 0.42, 0.7), null, null, "accent", 0.007, animation: OverlayAnimation.Wipe, delay: 0.15, loop: LoopMotion.Float),
                }), duration: 3, position: new Point(0.62, 0.42), size: new Size(0.5, 0.32),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "arrow point button"),
            new OverlayTemplate("co.warning", "Heads Up", TemplateCategory.Callouts,
                D("co.warning", "Heads Up", "exclamationmark.triangle", new[]
                {
                    Shp(ShapeKind.RoundedRect, R(0, 0, 1, 1), "#FFB020", null, null, 0, 0.03, 0.4, false, OverlayAnimation.Drop),
                    Stk("exclamationmark.triangle.fill", R(0.03, 0.2, 0.07, 0.6), "#1A1200", OverlayAnimation.Pop, 0.1, LoopMotion.Wiggle),
                    Txt("Don't close the window while saving", R(0.13, 0, 0.84, 1), 0.034, "Text", FontWeightChoice.Bold, null, "#1A1200", animation: OverlayAnimation.Fade, delay: 0.12),
                }), duration: 4, position: new Point(0.5, 0.14), size: new Size(0.8, 0.13),
                enter: OverlayAnimation.Drop, exit: OverlayAnimation.Fade, keywords: "alert warning caution"),
            new OverlayTemplate("co.keys", "Shortcut", TemplateCategory.Callouts,
                D("co.keys", "Shortcut", "command", new[]
                {
                    Shp(ShapeKind.RoundedRect, R(0.12, 0.05, 0.2, 0.9), "#FFFFFF", "#D9DCE3", null, 0, 0.02, 0.5, false, OverlayAnimation.Pop),
                    Txt("⌘", R(0.12, 0.05, 0.2, 0.9), 0.060, "Key 1", FontWeightChoice.Semibold, null, "#222222", TextAlign.Center, animation: OverlayAnimation.Pop),
                    Txt("+", R(0.32, 0.05, 0.1, 0.9), 0.045, null, FontWeightChoice.Bold, null, "muted", TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.1),
                    Shp(ShapeKind.RoundedRect, R(0.42, 0.05, 0.2, 0.9), "#FFFFFF", "#D9DCE3", null, 0, 0.02, 0.5, false, OverlayAnimation.Pop, 0.12),
                    Txt("K", R(0.42, 0.05, 0.2, 0.9), 0.055, "Key 2", FontWeightChoice.Semibold, null, "#222222", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.12),
                    Txt("Search", R(0.66, 0.05, 0.34, 0.9), 0.036, "Label", FontWeightChoice.Semibold, null, "text", animation: OverlayAnimation.Fade, delay: 0.2),
                }), duration: 3, position: new Point(0.5, 0.82), size: new Size(0.6, 0.16),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "keyboard keys hotkey"),
            new OverlayTemplate("co.done", "Done!", TemplateCategory.Callouts,
                D("co.done", "Done!", "checkmark.seal", new[]
                {
                    Stk("checkmark.seal.fill", R(0.32, 0, 0.36, 0.62), "#34D399", OverlayAnimation.Bounce),
                    Txt("Done!", R(0, 0.64, 1, 0.36), 0.070, "Text", FontWeightChoice.Heavy, null, "text", TextAlign.Center, animation: OverlayAnimation.Rise, delay: 0.15),
                }), duration: 2.5, position: new Point(0.5, 0.5), size: new Size(0.5, 0.42),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "success check complete"),
            new OverlayTemplate("co.new", "New Badge", TemplateCategory.Callouts,
                D("co.new", "New Badge", "star", new[]
                {
                    Shp(ShapeKind.Star, R(0, 0, 1, 1), "accent", animation: OverlayAnimation.Pop, loop: LoopMotion.Wiggle),
                    Txt("NEW", R(0, 0, 1, 1), 0.050, "Text", FontWeightChoice.Heavy, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.1),
                }), duration: 3, position: new Point(0.8, 0.2), size: new Size(0.26, 0.26),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "burst sale"),
        ];

        // MARK: - Social

        Social =
        [
            new OverlayTemplate("cta.subscribe", "Subscribe", TemplateCategory.Social,
                D("cta.subscribe", "Subscribe", "bell", new[]
                {
                    Shp(ShapeKind.RoundedRect, R(0, 0, 0.78, 1), "#FF0033", null, null, 0, 0.025, 0.4, false, OverlayAnimation.Pop),
                    Txt("Subscribe", R(0, 0, 0.78, 1), 0.045, "Text", FontWeightChoice.Bold, null, "#FFFFFF", TextAlign.Center, animation: OverlayAnimation.Pop),
                    Shp(ShapeKind.Circle, R(0.82, 0.02, 0.18, 0.96), "#FFFFFF", null, null, 0, 0, 0.4, false, OverlayAnimation.Pop, 0.15),
                    Stk("bell.fill", R(0.86, 0.22, 0.10, 0.56), "#111111", OverlayAnimation.Pop, 0.15, LoopMotion.Wiggle),
                }), duration: 4, position: new Point(0.5, 0.84), size: new Size(0.5, 0.13),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "youtube bell"),
            new OverlayTemplate("cta.try", "Try It Free", TemplateCategory.Social,
                D("cta.try", "Try It Free", "cursorarrow.rays", new[]
                {
                    Shp(ShapeKind.Capsule, R(0, 0, 1, 1), "accent", "#7C5CFF", shadow: 0.5, animation: OverlayAnimation.Pop, loop: LoopMotion.Pulse),
                    Txt("Try it free  →", R(0, 0, 1, 1), 0.045, "Text", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop),
                }), duration: 4, position: new Point(0.5, 0.82), size: new Size(0.5, 0.13),
                enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade, keywords: "button signup cta"),
            new OverlayTemplate("cta.follow", "Follow", TemplateCategory.Social,
                D("cta.follow", "Follow", "person.badge.plus", new[]
                {
                    Shp(ShapeKind.Capsule, R(0, 0, 1, 1), "#0000008C", null, "#FFFFFF26", 0.0015, animation: OverlayAnimation.Rise, glass: true),
                    Shp(ShapeKind.Circle, R(0.02, 0.12, 0.12, 0.76), "accent", animation: OverlayAnimation.Pop, delay: 0.08),
                    Stk("person.fill", R(0.045, 0.28, 0.07, 0.44), "onAccent", OverlayAnimation.Pop, 0.08),
                    Txt("@alexmakes", R(0.18, 0, 0.5, 1), 0.036, "Handle", FontWeightChoice.Bold, null, "text", animation: OverlayAnimation.Fade, delay: 0.12),
                    Shp(ShapeKind.Capsule, R(0.7, 0.16, 0.27, 0.68), "#FFFFFF", animation: OverlayAnimation.Pop, delay: 0.2),
                    Txt("Follow", R(0.7, 0.16, 0.27, 0.68), 0.030, "Button", FontWeightChoice.Bold, null, "#111111", TextAlign.Center, animation: OverlayAnimation.Pop, delay: 0.2),
                }), duration: 4, position: new Point(0.5, 0.84), size: new Size(0.62, 0.13),
                enter: OverlayAnimation.Rise, exit: OverlayAnimation.Fade, keywords: "social handle instagram x"),
            new OverlayTemplate("cta.link", "Link Below", TemplateCategory.Social,
                D("cta.link", "Link Below", "link", new DesignLayer?[]
                {
                    Txt("Link in the description", R(0, 0, 1, 0.55), 0.050, "Text", FontWeightChoice.Bold, null, "text", TextAlign.Center, animation: OverlayAnimation.Rise),
                    Stk("arrow.down", R(0.46, 0.58, 0.08, 0.4), "accent", OverlayAnimation.Drop, 0.15, LoopMotion.Float),
                }), duration: 4, position: new Point(0.5, 0.8), size: new Size(0.7, 0.2),
                enter: OverlayAnimation.Rise, exit: OverlayAnimation.Fade, keywords: "description url"),
            new OverlayTemplate("cta.like", "Like", TemplateCategory.Social,
                D("cta.like", "Like", "hand.thumbsup", new[]
                {
                    Shp(ShapeKind.Circle, R(0, 0, 1, 1), "accent", shadow: 0.5, animation: OverlayAnimation.Pop),
                    Stk("hand.thumbsup.fill", R(0.24, 0.22, 0.52, 0.52), "onAccent", OverlayAnimation.Bounce, 0.1, LoopMotion.Wiggle),
                }), duration: 2.5, position: new Point(0.82, 0.78), size: new Size(0.24, 0.24),
                enter: OverlayAnimation.Bounce, exit: OverlayAnimation.Fade, keywords: "thumbs up heart"),
        ];

        // MARK: - Text styles

        Text =
        [
            TextStyle("text.heading", "Heading", "Add a heading", 0.10, FontWeightChoice.Black, new Size(1.2, 0.2)),
            TextStyle("text.subheading", "Subheading", "Add a subheading", 0.06, FontWeightChoice.Semibold, new Size(1, 0.13)),
            TextStyle("text.body", "Body", "Add a little bit of body text", 0.036, FontWeightChoice.Regular, new Size(0.9, 0.1)),
            new OverlayTemplate("text.label", "Label", TemplateCategory.Text,
                D("text.label", "Label", "tag", new[]
                {
                    Shp(ShapeKind.Capsule, R(0, 0, 1, 1), "accent", animation: OverlayAnimation.Pop),
                    Txt("LABEL", R(0, 0, 1, 1), 0.034, "Text", FontWeightChoice.Bold, null, "onAccent", TextAlign.Center, animation: OverlayAnimation.Pop, tracking: 0.14),
                }), duration: 4, size: new Size(0.42, 0.1), enter: OverlayAnimation.Pop, exit: OverlayAnimation.Fade),
            new OverlayTemplate("text.highlight", "Highlighted", TemplateCategory.Text,
                D("text.highlight", "Highlighted", "highlighter", new[]
                {
                    Shp(ShapeKind.Highlighter, R(0, 0.42, 1, 0.5), "accent", animation: OverlayAnimation.Wipe),
                    Txt("This part matters", R(0, 0, 1, 1), 0.070, "Text", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.1),
                }), duration: 4, size: new Size(0.9, 0.14), enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade),
            new OverlayTemplate("text.outline", "Outline", TemplateCategory.Text,
                D("text.outline", "Outline", "character", new[]
                {
                    Mod(Txt("OUTLINE", R(0, 0, 1, 1), 0.140, "Text", FontWeightChoice.Heavy, align: TextAlign.Center, animation: OverlayAnimation.Zoom), l => { l.Fill = null; l.Stroke = "text"; l.StrokeWidth = 0.003; }),
                }), duration: 4, size: new Size(1.1, 0.2), enter: OverlayAnimation.Zoom, exit: OverlayAnimation.Fade),
            new OverlayTemplate("text.boxed", "Boxed", TemplateCategory.Text,
                D("text.boxed", "Boxed", "square.text.square", new[]
                {
                    Shp(ShapeKind.Rect, R(0, 0, 1, 1), "text", animation: OverlayAnimation.Wipe),
                    Txt("Say it loud", R(0, 0, 1, 1), 0.070, "Text", FontWeightChoice.Heavy, null, "surface", TextAlign.Center, animation: OverlayAnimation.Fade, delay: 0.15),
                }), duration: 4, size: new Size(0.9, 0.14), enter: OverlayAnimation.Wipe, exit: OverlayAnimation.Fade),
            new OverlayTemplate("text.script", "Signature", TemplateCategory.Text,
                D("text.script", "Signature", "signature", new DesignLayer?[]
                {
                    Txt("with love", R(0, 0, 1, 1), 0.11, "Text", FontWeightChoice.Regular, FontChoice.Script, "text", TextAlign.Center, animation: OverlayAnimation.Wipe),
                }), duration: 4, size: new Size(0.9, 0.2), enter: OverlayAnimation.Wipe, exit: OverlayAnimation.Fade),
            new OverlayTemplate("text.typed", "Typed", TemplateCategory.Text,
                D("text.typed", "Typed", "character.cursor.ibeam", new DesignLayer?[]
                {
                    Txt("npm install alletra", R(0, 0, 1, 1), 0.05, "Text", FontWeightChoice.Semibold, FontChoice.Mono, "#7CFFB2", TextAlign.Center, animation: OverlayAnimation.Typewriter),
                }), duration: 4, size: new Size(1.0, 0.13), enter: OverlayAnimation.Typewriter, exit: OverlayAnimation.Fade),
        ];

        // MARK: - Shapes, stickers, effects, extras

        Shapes = BuildShapes();
        // BuildShapes and BuildStickers read no other static field, so their place in this
        // sequence carries no ordering constraint.
        Stickers = BuildStickers();

        // One full-bleed template per effect kind.
        Effects = Enum.GetValues<EffectKind>()
            .Select(kind => {
                // Every effect layer covers the frame, has no entrance animation, and starts with
                // an accent fill.
                var layer = new DesignLayer { Kind = LayerKind.Effect, Rect = R(0, 0, 1, 1), Effect = kind, Animation = OverlayAnimation.None, Fill = "accent" };
                // EmojiRain is the only kind given a Symbol.
                if (kind == EffectKind.EmojiRain) layer.Symbol = "🎉";
                // ColorWash alone gets a second fill and an Intensity of 0.35.
                if (kind == EffectKind.ColorWash) { layer.Fill = "accent"; layer.Fill2 = "#FF5FA2"; layer.Intensity = 0.35; }
                // Kinds accepted by EffectKindInfo.IsLook get 10000, and that check comes first.
                // Of the rest, Countdown gets 3.2 and every other kind 3.5.
                double duration = EffectKindInfo.IsLook(kind) ? 10000 : kind == EffectKind.Countdown ? 3.2 : 3.5;
                // Ids follow the "effect.<camelName>" pattern, so Countdown becomes
                // "effect.countdown". EffectSymbol supplies the design symbol and uses its
                // fallback for kinds it does not list, such as ColorWash.
                return new OverlayTemplate(
                    $"effect.{Camel(kind.ToString())}", EffectKindInfo.Title(kind), TemplateCategory.Effects,
                    D($"effect.{Camel(kind.ToString())}", EffectKindInfo.Title(kind), EffectSymbol(kind), new[] { layer }, fullBleed: true),
                    duration: duration, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "overlay fx effect animation");
            })
            .ToList();

        // MARK: - Extras

        Extras =
        [
            new OverlayTemplate("extra.progress", "Progress Bar", TemplateCategory.Extras,
                D("extra.progress", "Progress Bar", "chart.bar.fill", new[]
                {
                    Mod(new DesignLayer { Kind = LayerKind.Progress, Rect = R(0, 0.985, 1, 0.015) }, l => { l.Fill = "accent"; l.Fill2 = "#FFFFFF33"; }),
                }, fullBleed: true), duration: 10000, enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "timeline bar"),
            new OverlayTemplate("extra.watermark", "Watermark", TemplateCategory.Extras,
                D("extra.watermark", "Watermark", "signature", new[]
                {
                    Txt("yourname.com", R(0, 0, 1, 1), 0.028, "Text", FontWeightChoice.Semibold, color: "#FFFFFFB3", align: TextAlign.Right),
                }), duration: 10000, position: new Point(0.88, 0.92), size: new Size(0.32, 0.07),
                enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "logo brand url"),
            new OverlayTemplate("extra.rec", "REC", TemplateCategory.Extras,
                D("extra.rec", "REC", "record.circle", new[]
                {
                    Shp(ShapeKind.Circle, R(0, 0.25, 0.16, 0.5), "#FF3B30", loop: LoopMotion.Pulse),
                    Txt("REC", R(0.22, 0, 0.78, 1), 0.034, "Text", FontWeightChoice.Bold, null, "#FFFFFF"),
                }), duration: 5, position: new Point(0.1, 0.08), size: new Size(0.2, 0.08),
                enter: OverlayAnimation.Fade, exit: OverlayAnimation.Fade, keywords: "live recording"),
        ];

        // The order here is the order slides appear in Items and Search, and these slides lead
        // All.
        Slides =
        [
            TitleSlide(), WebinarSlide(), SoonSlide(), AgendaSlide(), SectionSlide(), ProblemSlide(), SolutionSlide(),
            StatementSlide(), FeaturesSlide(), FeatureSlide(), StepsSlide(), IntegrationsSlide(), StatsSlide(), ChartSlide(),
            CompareSlide(), TestimonialSlide(), LogosSlide(), CaseSlide(), PricingSlide(), TeamSlide(), RoadmapSlide(),
            ChangelogSlide(), TakeawaysSlide(), DemoSlide(), QaSlide(), CtaSlide(), ThanksSlide(),
        ];

        // Fixed concatenation order: slides, titles, intros, lower thirds, callouts, social, text,
        // effects, shapes, stickers, extras. This order drives Items and Search results and
        // decides which template byId keeps for a duplicate id.
        var everything = new List<OverlayTemplate>();
        everything.AddRange(Slides); everything.AddRange(Titles); everything.AddRange(Intros);
        everything.AddRange(LowerThirds); everything.AddRange(Callouts); everything.AddRange(Social);
        everything.AddRange(Text); everything.AddRange(Effects); everything.AddRange(Shapes);
        everything.AddRange(Stickers); everything.AddRange(Extras);
        // All is set to this List instance itself; Items and Search read from it and return new
        // lists, except that a blank Search returns All.
        All = everything;
        // Built last, from the All assigned just above.
        byId = BuildIndex();
    }

    /// <summary>
    /// Internal, so other code in the assembly can build a shape template the same way. The id and
    /// name derive from the kind, so ShapeKind.CurvedArrow gives "shape.curvedArrow". Every shape
    /// template shares the square.on.circle design symbol, lasts 3, fades out, and pops in unless
    /// another enter animation is passed.
    /// </summary>
    internal static OverlayTemplate ShapeTemplate(ShapeKind kind, Size box, DesignLayer layer, OverlayAnimation enter = OverlayAnimation.Pop)
        => new($"shape.{Camel(kind.ToString())}", ShapeKindInfo.Title(kind), TemplateCategory.Shapes,
            D($"shape.{Camel(kind.ToString())}", ShapeKindInfo.Title(kind), "square.on.circle", new[] { layer }),
            duration: 3, size: box, enter: enter, exit: OverlayAnimation.Fade);
}
