/*
 * Compiles a launch scene description into a timed scene graph of layers plus a camera. Compile
 * scales the canvas so its shorter side is 1, packs the scene, palette, heading font, image lookup
 * and render engine into a Context, and hands it to one template builder chosen by the scene's
 * template. Each builder places text, drawn art, image and group nodes in normalized units and
 * animates them with keyframe tracks measured in seconds. It then passes them to Graph, which adds
 * a per-frame Background closure and a camera. Costly backdrop layers are built through the
 * engine's string-keyed cache, and the installed-font set is a static filled on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;
using Alletra.Core;
using Rect = Windows.Foundation.Rect;
using Point = Windows.Foundation.Point;

namespace Alletra.App.Render.Launch;

/// <summary>
/// Turns a <see cref="LaunchScene"/> into an <see cref="MGraph"/> of layers and camera
/// keys in a normalized canvas whose shorter side is 1.
/// </summary>
internal static class SceneCompiler
{
    /// <summary>
    /// Per-compile state shared by every builder. W and H are the canvas sides divided by the
    /// shorter one, so one of them is exactly 1 and the other is at least 1; positions and sizes in
    /// the builders are in these units.
    /// </summary>
    sealed class Context
    {
        public required LaunchScene Scene;
        public double Duration;
        public double W, H;             // normalized canvas, min side 1
        public required LaunchPalette P;
        public required BrandKit Brand;
        public required string Family;
        /// <summary>
        /// Resolves a scene image key to a bitmap, or null when it cannot; the Flyover, LogoReveal,
        /// UiParts and UiTour builders fall back to drawn art or the sample screen on null.
        /// </summary>
        public required Func<string, CanvasBitmap?> Image;
        public required LaunchEngine Engine;
        /// <summary>
        /// Strictly taller than wide; a square canvas counts as landscape.
        /// </summary>
        public bool Portrait => H > W;
        /// <summary>
        /// String form of the look, embedded in art keys so renders for different looks get
        /// different keys.
        /// </summary>
        public string Look => Scene.Look.ToString();
    }

    /// <summary>
    /// System font families, compared case-insensitively, built on the first HeadingFamily call
    /// that needs it and reused by every later call.
    /// </summary>
    static HashSet<string>? installed;

    /// <summary>
    /// Both canvas sides must be positive: with a zero side, min is 0 and W and H come out infinite
    /// or NaN.
    /// </summary>
    public static MGraph Compile(LaunchEngine engine, LaunchScene scene, double duration, double canvasW, double canvasH,
        BrandKit brand, Func<string, CanvasBitmap?> image)
    {
        // Example: 1920×1080 gives min 1080, W ≈ 1.778, H = 1; 1080×1920 gives W = 1, H ≈ 1.778
        // and Portrait true.
        double min = Math.Min(canvasW, canvasH);
        var c = new Context
        {
            Scene = scene, Duration = duration,
            W = canvasW / min, H = canvasH / min,
            P = new LaunchPalette(scene.Look, brand), Brand = brand,
            Family = HeadingFamily(brand), Image = image, Engine = engine,
        };
        // Any template value not listed here, including unknown ones, is built by UiTour.
        return scene.Template switch
        {
            LaunchTemplate.KineticStatement => Kinetic(c),
            LaunchTemplate.HeroWord => HeroWord(c),
            LaunchTemplate.TypedPrompt => TypedPrompt(c),
            LaunchTemplate.UiFlyover => Flyover(c),
            LaunchTemplate.CardStack => CardStack(c),
            LaunchTemplate.CursorDemo => CursorDemo(c),
            LaunchTemplate.AiStream => AiStream(c),
            LaunchTemplate.FeatureGrid => FeatureGrid(c),
            LaunchTemplate.StatCounter => Stats(c),
            LaunchTemplate.WordSlot => WordSlot(c),
            LaunchTemplate.LogoReveal => LogoReveal(c),
            LaunchTemplate.CtaEndCard => EndCard(c),
            LaunchTemplate.UiDecompose => UiParts(c, false),
            LaunchTemplate.UiAssemble => UiParts(c, true),
            _ => UiTour(c),
        };
    }

    /// <summary>
    /// Picks the heading family in priority order: a bundled brand font, then the first candidate
    /// family from the heading font (or the body font when no heading font is set) that is
    /// installed, then a fixed system family.
    /// </summary>
    static string HeadingFamily(BrandKit brand)
    {
        string? bundled = BrandFonts.Family(brand, true);
        if (bundled != null) return bundled;
        // The installed set is only built when no bundled font matched, and only once per process.
        installed ??= new HashSet<string>(CanvasTextFormat.GetSystemFontFamilies(), StringComparer.OrdinalIgnoreCase);
        // Candidates are tried in the order FontChoiceInfo returns them, so earlier entries win
        // when several are installed.
        foreach (string f in FontChoiceInfo.Families(brand.HeadingFont ?? brand.Font))
            if (installed.Contains(f)) return f;
        return "Segoe UI";
    }

    // Headline constructors ------------------------------------------------------

    static KineticText Text(Context c, IEnumerable<string> lines, double size,
        TextMotion motion = TextMotion.BlurRise, double start = 0.15,
        FontWeightChoice weight = FontWeightChoice.Bold, Color? color = null,
        Core.TextAlign align = Core.TextAlign.Center) => new(lines, size, color ?? c.P.Text, c.P.Accent)
        {
            Family = c.Family, Weight = weight, Motion = motion, Start = start, Align = align,
            Accent2 = c.Scene.Look != LaunchLook.Mono ? c.P.Accent2 : null,
        };

    /// <summary>
    /// Reserves a height of size × line spacing × line count × 1.9. For example, the AiStream body
    /// at size 0.033, spacing 1.55 and 3 lines gets 0.033 × 1.55 × 3 × 1.9 ≈ 0.29. Passing lines
    /// overrides the count, which typewriter and slot text use to reserve a single row.
    /// </summary>
    static MNode TextNode(KineticText k, double width, int? lines = null)
        => MNode.TextNode(k, width, k.Size * k.LineSpacing * (lines ?? k.Lines.Count) * 1.9);

    /// <summary>
    /// Adapts a three-argument draw callback to MNode.Art, dropping the fourth argument.
    /// </summary>
    static MNode Art(string key, double w, double h, Action<ArtContext, double, double> draw)
        => MNode.Art(key, w, h, (ctx, pw, ph, _) => draw(ctx, pw, ph));

    /// <summary>
    /// Replaces the node's Y, Opacity and Scale tracks with an entrance that starts at time at. The
    /// node rises from y + from to y over d seconds, scales 0.94 → 1 with the same ease, and fades
    /// in over 0.45·d. With d = 0.7 the fade ends at at + 0.315, while the move runs until at +
    /// 0.7.
    /// </summary>
    static void Enter(MNode n, double at, double from = 0.08, MEase ease = MEase.Back, double d = 0.7)
    {
        // The rest position is read from the node's Y at time 0, so At must already have placed
        // the node; calling Enter before At animates toward the old position.
        double y = n.Y.Value(0);
        n.Y = MTrack.Move(y + from, y, at, d, ease);
        n.Opacity = MTrack.Move(0, 1, at, d * 0.45, MEase.In);
        n.Scale = MTrack.Move(0.94, 1, at, d, ease);
    }

    /// <summary>
    /// An empty line list yields a placeholder headline, so builders never lay out zero lines.
    /// </summary>
    static IReadOnlyList<string> Headline(Context c) => c.Scene.Lines.Count == 0 ? (["Your headline"]) : c.Scene.Lines;

    /// <summary>
    /// Negative widths or heights are clamped to 0 rather than producing an inverted rectangle.
    /// </summary>
    static Rect Rc(double x, double y, double w, double h) => new(x, y, Math.Max(0, w), Math.Max(0, h));
    /// <summary>
    /// Shorthand keyframe; ease defaults to InOut when not given.
    /// </summary>
    static MKey K(double t, double v, MEase e = MEase.InOut) => new(t, v, e);

    /// <summary>
    /// Captures palette, look and engine once and returns a drawer called with the render size and
    /// time t. Every frame it paints the vertical base gradient, the look's lights and layers, then
    /// grain on top. Blend mode is restored to SourceOver after each additive step, so later
    /// drawing is unaffected.
    /// </summary>
    static Action<CanvasDrawingSession, double, double, double> Background(Context c)
    {
        var p = c.P;
        var look = c.Scene.Look;
        var engine = c.Engine;
        return (ds, W, H, t) =>
        {
            var full = new Rect(0, 0, W, H);
            using (var g = new CanvasLinearGradientBrush(ds, p.Background, p.Background2) { StartPoint = Vector2.Zero, EndPoint = new Vector2(0, (float)H) })
                ds.FillRectangle(full, g);
            double min = Math.Min(W, H);
            // Three slow oscillators with periods of about 15 s (2π/0.42), 20 s (2π/0.31) and 27 s
            // (2π/0.23), so lights wander without moving in lockstep.
            double drift = Math.Sin(t * 0.42), d2 = Math.Cos(t * 0.31), d3 = Math.Sin(t * 0.23 + 1.3);
            switch (look)
            {
                case LaunchLook.Envelope:
                    // Light measures y upward from the bottom edge. A yUp of -0.62·H puts the
                    // center at 1.62·H, below the frame, so only the rim of this wide light rises
                    // into view.
                    Light(W * (0.5 + 0.04 * drift), -H * 0.62, H * 1.15, p.Accent, 0.62);
                    Light(W * (0.85 - 0.05 * d2), H * 1.05, H * 0.7, p.Accent2, 0.26);
                    // Sizes are truncated to whole units before being passed to the cached
                    // builders, which are keyed and sized on those integers.
                    ds.DrawImage(Horizon(engine, (int)W, (int)H, p.Accent));
                    ds.DrawImage(Grid(engine, (int)W, (int)H, Cx.Gray(1, 0.03), min / 14, false));
                    Beam(ds, W, H, t);
                    break;
                case LaunchLook.OrbitalDark:
                    Light(W * (0.2 + 0.12 * drift), H * (0.75 + 0.08 * d2), H * 0.95, p.Accent, 0.7);
                    Light(W * (0.8 + 0.1 * d3), H * (0.3 + 0.1 * drift), H * 0.9, p.Accent2, 0.6);
                    Light(W * (0.55 + 0.15 * d2), H * (0.05 + 0.08 * d3), H * 0.75, Cx.Srgb(0.2, 0.9, 0.85), 0.32);
                    // Drawn with normal blending instead of additive (screen: false), so this
                    // light covers the layers beneath it rather than brightening them.
                    Light(W / 2, H / 2, H * 0.55, Cx.Gray(0, 1), 0.55, screen: false);
                    break;
                case LaunchLook.Stage:
                    // The cone is composited additively, then the mode is reset before the next
                    // Light call sets its own.
                    ds.Blend = CanvasBlend.Add;
                    ds.DrawImage(Cone(engine, (int)W, (int)H, p.Accent));
                    ds.Blend = CanvasBlend.SourceOver;
                    Light(W * 0.5, H * 0.85, H * 0.6, p.Accent, 0.25);
                    Motes(ds, W, H, t);
                    break;
                case LaunchLook.Signal:
                    Light(W * (0.2 + 0.05 * drift), H * 0.85, H * 0.85, p.Accent, 0.18, false);
                    Light(W * (0.85 - 0.05 * d2), H * 0.2, H * 0.85, p.Accent2, 0.16, false);
                    Light(W * (0.6 + 0.06 * d3), H * 1, H * 0.6, Cx.Srgb(1, 0.8, 0.6), 0.12, false);
                    ds.DrawImage(Grid(engine, (int)W, (int)H, Cx.Gray(0, 0.045), min / 16, true));
                    break;
                default:
                    Light(W * 0.5, H * (0.5 + 0.04 * drift), H * 0.95, p.Accent, 0.2);
                    break;
            }
            // Signal gets weaker grain (0.035 vs 0.05); each strength value builds and caches its
            // own tile.
            Grain(ds, engine, W, H, t, look == LaunchLook.Signal ? 0.035 : 0.05);

            // Fills the whole frame with a radial gradient from the color at alpha a to fully
            // transparent, centered at (x, H − yUp) with radius r. Additive blending is used
            // unless screen is false, and the mode is always reset afterwards.
            void Light(double x, double yUp, double r, Color color, double a, bool screen = true)
            {
                using var b = new CanvasRadialGradientBrush(ds, Cx.With(color, a), Cx.With(color, 0))
                {
                    Center = new Vector2((float)x, (float)(H - yUp)), RadiusX = (float)r, RadiusY = (float)r,
                };
                ds.Blend = screen ? CanvasBlend.Add : CanvasBlend.SourceOver;
                ds.FillRectangle(full, b);
                ds.Blend = CanvasBlend.SourceOver;
            }
        };
    }

    /// <summary>A glowing planet-horizon arc in the given color.</summary>
    static ICanvasImage Horizon(LaunchEngine engine, int W, int H, Color color) => engine.Cached(
        $"horizon-{color}", W, H, ds =>
        {
            // The arc is part of a circle of radius 0.95·W whose center sits below the frame at cy
            // = H + r − 0.30·H, so the circle's top touches y = 0.70·H.
            double r = W * 0.95;
            double cx = W / 2.0, cy = H + r - H * 0.30;
            // Thin arc plus two blurred glows, faded out by a radial mask.
            using var arcCmds = new CanvasCommandList(ds);
            using (var arc = arcCmds.CreateDrawingSession())
            {
                using var path = new CanvasPathBuilder(arc);
                // 91 points sweep angles from 0.15π to 0.85π (27° to 153°), tracing the upper part
                // of the circle.
                for (int i = 0; i <= 90; i++)
                {
                    double a = Math.PI * (0.15 + 0.7 * i / 90.0);
                    var p = new Vector2((float)(cx + r * Math.Cos(a)), (float)(cy - r * Math.Sin(a)));
                    if (i == 0) path.BeginFigure(p);
                    else path.AddLine(p);
                }
                path.EndFigure(CanvasFigureLoop.Open);
                using var geo = CanvasGeometry.CreatePath(path);
                // Stroke width scales with height but never drops under 1.5, e.g. H = 1080 gives
                // 2, H = 540 gives 1.5.
                arc.DrawGeometry(geo, Cx.With(color, 0.9), (float)Math.Max(1.5, H / 540.0));
            }
            // Opacity mask: fully opaque out to one sixth of its 0.48·W radius, centered on the
            // arc's peak, then fading to nothing. This cuts off the arc's long ends.
            using var glow = new CanvasRadialGradientBrush(ds, new[]
            {
                new CanvasGradientStop { Position = 0, Color = Cx.Gray(1, 1) },
                new CanvasGradientStop { Position = 0.1667f, Color = Cx.Gray(1, 1) },
                new CanvasGradientStop { Position = 1, Color = Cx.Gray(1, 0) },
            })
            { Center = new Vector2((float)(W / 2.0), (float)(H * 0.7)), RadiusX = (float)(W * 0.48), RadiusY = (float)(W * 0.48) };
            // Two blur radii from height, e.g. H = 1080 gives about 12 for the halo and 49 for the
            // wide glow.
            using var halo = new GaussianBlurEffect { Source = arcCmds, BlurAmount = (float)(H / 90.0), BorderMode = EffectBorderMode.Soft };
            using var wide = new GaussianBlurEffect { Source = arcCmds, BlurAmount = (float)(H / 22.0), BorderMode = EffectBorderMode.Soft };
            // Inside the masked layer, the widest glow goes down first, then the halo, then the
            // sharp arc on top.
            using (ds.CreateLayer(glow)) { ds.DrawImage(wide); ds.DrawImage(halo); ds.DrawImage(arcCmds); }
        });

    /// <summary>A soft diagonal spotlight that sweeps the backdrop.</summary>
    static void Beam(CanvasDrawingSession ds, double W, double H, double t)
    {
        // The beam's left x sweeps from −0.30·W to 1.30·W as t·0.06 wraps at 1.6, repeating about
        // every 26.7 s.
        double x0 = W * (-0.30 + ((t * 0.06) % 1.6));
        using var b = new CanvasLinearGradientBrush(ds, new[]
        {
            new CanvasGradientStop { Position = 0, Color = Cx.Gray(1, 0) },
            new CanvasGradientStop { Position = 0.5f, Color = Cx.Gray(1, 0.05) },
            new CanvasGradientStop { Position = 1, Color = Cx.Gray(1, 0) },
        }) { StartPoint = new Vector2((float)x0, 0), EndPoint = new Vector2((float)(x0 + W * 0.25), (float)(H * 0.4)) };
        // The filled strip starts 0.1·W left of x0 and is 0.45·W wide, enough to hold the
        // gradient's full run from x0 to x0 + 0.25·W.
        ds.FillRectangle(new Rect(x0 - W * 0.1, 0, W * 0.45, H), b);
    }

    /// <summary>A blurred spotlight cone from the top.</summary>
    static ICanvasImage Cone(LaunchEngine engine, int W, int H, Color color) => engine.Cached(
        $"cone-{color}", W, H, ds =>
        {
            // A trapezoid 8% of the width at the top, from 0.46·W to 0.54·W, widening to 60% at
            // the bottom. It is filled with the color fading from alpha 0.45 at the top to 0 at
            // the bottom, then blurred.
            using var cmds = new CanvasCommandList(ds);
            using (var d = cmds.CreateDrawingSession())
            using (var brush = new CanvasLinearGradientBrush(d, Cx.With(color, 0.45), Cx.With(color, 0))
                { StartPoint = new Vector2(W / 2f, 0), EndPoint = new Vector2(W / 2f, (float)H) })
            using (var geo = CanvasGeometry.CreatePolygon(d, new Vector2[]
            {
                new((float)(W * 0.46), 0), new((float)(W * 0.54), 0), new((float)(W * 0.8), (float)H), new((float)(W * 0.2), (float)H),
            }))
                d.FillGeometry(geo, brush);
            // The blur radius is 2% of the width, e.g. about 38 at W = 1920.
            using var blur = new GaussianBlurEffect { Source = cmds, BlurAmount = (float)(W * 0.02), BorderMode = EffectBorderMode.Soft };
            ds.DrawImage(blur);
        });

    static void Motes(CanvasDrawingSession ds, double W, double H, double t)
    {
        // 60 motes; their horizontal band, start height and size come from MTrack.Rnd keyed by
        // mote index and a channel number, with time adding sway and rise.
        for (int i = 0; i < 60; i++)
        {
            double sx = W * (0.3 + 0.4 * MTrack.Rnd(i, 1)) + Math.Sin(t * 0.4 + i) * W * 0.02;
            // Height rises 1.5% of H per second and wraps with %, and it is drawn at H − y, so
            // motes climb and reappear at the bottom.
            double y = (H * MTrack.Rnd(i, 2) + t * H * 0.015) % H;
            double d = H * (0.0008 + 0.002 * MTrack.Rnd(i, 3));
            // Alpha pulses between 0.25 and 0.65 with a per-mote phase offset i.
            ds.FillEllipse((float)sx, (float)(H - y), (float)d, (float)d, Cx.Gray(1, 0.25 + 0.4 * Math.Abs(Math.Sin(t + i))));
        }
    }

    /// <summary>Film grain as a tiled speckle layer, shifted at 24fps.</summary>
    static void Grain(CanvasDrawingSession ds, LaunchEngine engine, double W, double H, double t, double strength)
    {
        // A 256×256 speckle tile cached per strength; the fixed Random seed gives the same pattern
        // every time it is rebuilt.
        var tile = engine.Cached($"grain-{strength}", 256, 256, d =>
        {
            var rnd = new Random(7);
            var px = new byte[256 * 256 * 4];
            // Alpha from strength, e.g. 0.05 → 13 and 0.035 → 9.
            byte a = (byte)Math.Round(strength * 255);
            for (int i = 0; i < 256 * 256; i++)
            {
                // Scaling by a keeps every color channel at or below alpha, giving gray speckles
                // no brighter than their coverage.
                byte v = (byte)(rnd.Next(256) * a / 255);
                px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = v;
                px[i * 4 + 3] = a;
            }
            using var bmp = CanvasBitmap.CreateFromBytes(d, px, 256, 256, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized);
            d.DrawImage(bmp);
        });
        // The frame index advances 24 times per second, so the tile offset jumps at that rate
        // however often the background is drawn.
        int frame = (int)(t * 24);
        // The wrapped brush tiles the speckle across the frame; the per-frame translation of up to
        // 900 units in each axis comes from MTrack.Rnd keyed by the frame index.
        using var brush = new CanvasImageBrush(ds, tile)
        {
            ExtendX = CanvasEdgeBehavior.Wrap, ExtendY = CanvasEdgeBehavior.Wrap,
            Transform = Matrix3x2.CreateTranslation((float)(MTrack.Rnd(frame, 1) * 900), (float)(MTrack.Rnd(frame, 2) * 900)),
        };
        ds.FillRectangle(new Rect(0, 0, W, H), brush);
    }

    /// <summary>A centered line grid (or dot field), faded toward the rim.</summary>
    static ICanvasImage Grid(LaunchEngine engine, int W, int H, Color color, double step, bool dots) => engine.Cached(
        $"grid-{color}-{dots}-{step:0.#}", W, H, ds =>
        {
            using var cmds = new CanvasCommandList(ds);
            using (var d = cmds.CreateDrawingSession())
            {
                // Line thickness grows with spacing, step/60, but stays at least 1.
                float thick = (float)Math.Max(1, step / 60);
                // Steps back from the center until at or before 0, so one column lands exactly on
                // the center and the grid is symmetric.
                double x0 = W / 2.0;
                while (x0 > 0) x0 -= step;
                for (double x = x0; x < W; x += step)
                {
                    double y0 = H / 2.0;
                    while (y0 > 0) y0 -= step;
                    // Dot mode puts a dot at every crossing inside this column loop; line mode
                    // draws the column here and the rows in the next block.
                    if (dots) { for (double y = y0; y < H; y += step) d.FillEllipse((float)x, (float)y, 1.2f, 1.2f, color); }
                    else d.DrawLine((float)x, 0, (float)x, (float)H, color, thick);
                }
                if (!dots)
                {
                    double yStart = H / 2.0;
                    while (yStart > 0) yStart -= step;
                    for (double y = yStart; y < H; y += step)
                        d.DrawLine(0, (float)y, (float)W, (float)y, color, thick);
                }
            }
            // Radial fade to the rim.
            using var mask = new CanvasRadialGradientBrush(ds, Cx.Gray(1, 1), Cx.Gray(1, 0))
            { Center = new Vector2(W / 2f, H / 2f), RadiusX = (float)(Math.Min(W, H) * 0.95), RadiusY = (float)(Math.Min(W, H) * 0.95) };
            // The radial mask fades the grid to nothing at 0.95 of the shorter side from the
            // center.
            using (ds.CreateLayer(mask)) ds.DrawImage(cmds);
        });

    /// <summary>
    /// Every builder ends here. A null camera becomes a default MCamera, and the background closure
    /// is attached to the graph.
    /// </summary>
    static MGraph Graph(Context c, List<MNode> nodes, MCamera? camera = null)
        => new() { Background = Background(c), Nodes = nodes, Camera = camera ?? new MCamera() };

    /// <summary>
    /// Linear zoom over the whole duration, by default 1 → 1.045; EndCard passes the reverse for a
    /// slow pull-out.
    /// </summary>
    static MCamera Drift(Context c, double from = 1, double to = 1.045)
        => new() { Zoom = MTrack.Move(from, to, 0, c.Duration, MEase.Linear) };

    // ---- Templates ---------------------------------------------------------------

    static MGraph Kinetic(Context c)
    {
        var lines = Headline(c);
        var h = Text(c, lines, c.Portrait ? 0.100 : 0.115);
        // Lines that hold accent marks, as parsed by LaunchScene.Parse.
        var brackets = lines.Where(l => LaunchScene.Parse(l).Accents.Count > 0).ToList();
        int len = brackets.Count > 0 ? LaunchScene.Parse(brackets[0]).Accents.Count : 0;
        // Brackets only when exactly one line is accented and that line has two or more accents; a
        // single accent on the first accented line gives an underline instead. With no accents
        // both stay off.
        h.Brackets = len > 1 && brackets.Count == 1;
        h.Underline = len == 1;
        // The headline shifts up 0.05 only when a subtitle follows it.
        var nodes = new List<MNode> { TextNode(h, c.W * 0.88).At(0, c.Scene.Subtitle.Length == 0 ? 0 : -0.05) };
        if (c.Scene.Subtitle.Length > 0)
        {
            // The subtitle starts 0.1 s after the headline's Settled time, so it enters after the
            // headline finishes.
            var s = Text(c, [c.Scene.Subtitle], 0.04, TextMotion.BlurRise, h.Settled + 0.1,
                FontWeightChoice.Regular, c.P.Muted);
            // The subtitle drops 0.07 per headline line, e.g. two lines put it at 0.22.
            nodes.Add(TextNode(s, c.W * 0.8).At(0, lines.Count * 0.07 + 0.08));
        }
        return Graph(c, nodes, Drift(c));
    }

    static MGraph HeroWord(Context c)
    {
        var lines = Headline(c).ToList();
        // ToList copies the lines, so the scene's own list is untouched. When no line contains
        // '[', the last line is wrapped in brackets so the slam always has an accented word.
        if (!string.Concat(lines).Contains('[')) lines[^1] = "[" + lines[^1] + "]";
        var h = Text(c, lines, c.Portrait ? 0.170 : 0.220, TextMotion.Slam, 0.2, FontWeightChoice.Black);
        var nodes = new List<MNode> { TextNode(h, c.W * 0.92).At(0, -0.03) };
        if (c.Scene.Subtitle.Length > 0)
        {
            var s = Text(c, [c.Scene.Subtitle], 0.045, TextMotion.BlurRise, 0.75, FontWeightChoice.Medium, c.P.Muted);
            nodes.Add(TextNode(s, c.W * 0.8).At(0, 0.2));
        }
        // Zoom holds at 1 until the 0.2 s slam, then punches to 1.06 at 0.42 s, settles back to 1
        // by 1.3 s, and creeps to 1.03 by the end.
        var cam = new MCamera
        {
            Zoom = new MTrack([K(0, 1), K(0.2, 1, MEase.Hold), K(0.42, 1.06), K(1.3, 1, MEase.Smooth), K(c.Duration, 1.03, MEase.Linear)]),
        };
        return Graph(c, nodes, cam);
    }

    /// <summary>Composer pill with a streamed query.</summary>
    static MGraph TypedPrompt(Context c)
    {
        // The pill is capped at 1.3 units wide so it does not stretch across wide canvases.
        double pillW = Math.Min(1.3, c.W * 0.86), pillH = 0.17;
        var pill = Art($"pill-{c.Look}", pillW, pillH, (ctx, pw, ph) => UIArt.InputPill(ctx, pw, ph, c.P, 1, true));
        string q = c.Scene.Lines.Count > 0 ? c.Scene.Lines[0] : "Ask anything";
        var text = Text(c, [q], 0.045, TextMotion.Typewriter, 0.75, FontWeightChoice.Medium, align: Core.TextAlign.Left);
        // Characters per second chosen so typing ends about 1.6 s before the scene ends, never
        // under 18. For 40 characters over 5 s, 40/3.4 ≈ 11.8 → 18. Durations of 2.6 s or less
        // clamp the divisor to 1.
        text.Cps = Math.Max(18, q.Length / Math.Max(1, c.Duration - 1.6));
        // The text box is narrowed by 1.9 pill heights and shifted left 0.12 pill heights, keeping
        // it off the pill's ends.
        var textNode = TextNode(text, pillW - pillH * 1.9, lines: 1).At(-pillH * 0.12, 0);
        // At places the group before Enter reads its rest Y.
        var group = MNode.Group([pill, textNode], pillW, pillH).At(0, 0.06);
        Enter(group, 0.15, from: 0.12, d: 0.7);
        // Glass follows the palette's Dark flag.
        group.Glass = c.P.Dark;
        var nodes = new List<MNode> { group };
        if (c.Scene.Subtitle.Length > 0)
        {
            var sub = Text(c, [c.Scene.Subtitle], 0.075, TextMotion.BlurRise, 0.1, FontWeightChoice.Bold);
            // Inserted at index 0, so the subtitle comes first in the node list ahead of the pill.
            nodes.Insert(0, TextNode(sub, c.W * 0.85).At(0, -0.17));
        }
        // Zoom and vertical pan run together from 0.3 s to the end with the same ease.
        var cam = new MCamera
        {
            Zoom = MTrack.Move(1, 1.12, 0.3, c.Duration, MEase.Smooth),
            Y = MTrack.Move(0, 0.03, 0.3, c.Duration, MEase.Smooth),
        };
        return Graph(c, nodes, cam);
    }

    static MGraph Flyover(Context c)
    {
        // With no scene items, three built-in rows fill the window art.
        var rows = c.Scene.Items.Count > 0 ? c.Scene.Items : ["Welcome aboard", "Your first project", "Invite your team"];
        double winW = c.Portrait ? c.W * 1.15 : Math.Min(1.45, c.W * 0.82);
        double winH = winW * 0.62;
        MNode win;
        // A resolvable first image replaces the drawn window. Its height follows the bitmap's
        // aspect ratio, and Max guards a zero width.
        if (c.Scene.Images.Count > 0 && c.Image(c.Scene.Images[0]) is { } bmp)
        {
            var b = bmp.Bounds;
            win = MNode.Image(c.Scene.Images[0], bmp, b, 0, winW, winW * b.Height / Math.Max(b.Width, 1));
        }
        else win = Art($"window-{string.Join("", rows)}-{c.Look}", winW, winH, (ctx, pw, ph) => UIArt.AppWindow(ctx, pw, ph, c.P, rows, 1));
        double restY = c.Portrait ? 0.32 : 0.14;
        // The window flies up from 0.55 below its rest and pushes back from depth 1.1 to 0 by 2.4
        // s, while its tilt flattens.
        win.Y = new MTrack([K(0, restY + 0.55), K(2.4, restY, MEase.Smooth)]);
        win.Z = new MTrack([K(0, 1.1), K(2.4, 0, MEase.Smooth)]);
        // X and Z tilts mostly resolve by 2.6 s (38° → 6°, −9° → −2°), then ease to 0 linearly
        // over the remaining time.
        win.RotX = new MTrack([K(0, 38), K(2.6, 6, MEase.Smooth), K(c.Duration, 0, MEase.Linear)]);
        win.RotZ = new MTrack([K(0, -9), K(2.6, -2, MEase.Smooth), K(c.Duration, 0, MEase.Linear)]);
        win.Opacity = MTrack.Move(0, 1, 0, 0.5, MEase.In);

        var head = TextNode(Text(c, Headline(c), c.Portrait ? 0.085 : 0.075, TextMotion.BlurRise, 0.35), c.W * 0.86)
            .At(0, c.Portrait ? -0.45 : -0.36);
        var cam = new MCamera
        {
            Dof = 0.6, Focus = new MTrack(0),
            Zoom = MTrack.Move(1, 1.04, 0, c.Duration, MEase.Linear),
        };
        return Graph(c, [win, head], cam);
    }

    static MGraph CardStack(Context c)
    {
        // Each item is split by LaunchText.Split into a head and a value for its card.
        var items = c.Scene.Items.Count > 0 ? c.Scene.Items : ["One: first", "Two: second", "Three: third"];
        var icons = new[] { "envelope.fill", "bubble.left.and.bubble.right.fill", "number", "phone.fill", "bolt.fill", "star.fill" };
        double w = c.Portrait ? 0.62 : 0.50, h = w * 0.62;
        double step = c.Portrait ? 0 : c.W * 0.20, baseY = c.Portrait ? 0.30 : 0.02;
        var nodes = new List<MNode>();
        // At most five cards; icons cycle every six.
        var list = items.Take(5).ToList();
        for (int i = 0; i < list.Count; i++)
        {
            string it = list[i];
            var (head, value) = LaunchText.Split(it);
            var icon = icons[i % icons.Length];
            var card = Art($"stat-{it}-{c.Look}", w, h, (ctx, pw, ph) => UIArt.StatCard(ctx, pw, ph, c.P, value, head, icon));
            // Offsets are centered on the middle card, e.g. three cards get −0.06, 0, +0.06 around
            // step.
            double ox = step + (i - (list.Count - 1) / 2.0) * 0.060;
            // Start angles fall by 4° per card (14, 10, 6, …); cards land at −4 + 2i degrees.
            double ang = 14 - i * 4;
            double oy = baseY + (i - (list.Count - 1) / 2.0) * 0.075;
            // Cards start 0.16 s apart from 0.35 s.
            double t0 = 0.35 + i * 0.16;
            // Each card waits 0.5 right and 0.25 below its slot until t0, then springs in with a
            // Back ease over 0.8 s.
            card.X = new MTrack([K(0, ox + 0.5), K(t0, ox + 0.5, MEase.Hold), K(t0 + 0.8, ox, MEase.Back)]);
            card.Y = new MTrack([K(0, oy + 0.25), K(t0, oy + 0.25, MEase.Hold), K(t0 + 0.8, oy, MEase.Back)]);
            card.RotZ = new MTrack([K(0, ang), K(t0, ang, MEase.Hold), K(t0 + 0.8, -4 + i * 2, MEase.Back)]);
            card.RotY = new MTrack(c.Portrait ? 0 : -16);
            // Later cards sit at lower Z, 0.05 per index.
            card.Z = new MTrack(-i * 0.05);
            card.Opacity = new MTrack([K(t0, 0), K(t0 + 0.25, 1, MEase.In)]);
            nodes.Add(card);
        }
        var heading = TextNode(
            Text(c, Headline(c), c.Portrait ? 0.085 : 0.090, align: c.Portrait ? Core.TextAlign.Center : Core.TextAlign.Left),
            c.Portrait ? c.W * 0.86 : c.W * 0.42)
            .At(c.Portrait ? 0 : -c.W * 0.24, c.Portrait ? -0.42 : 0);
        // The heading goes to the front of the node list, ahead of the cards.
        nodes.Insert(0, heading);
        return Graph(c, nodes, Drift(c));
    }

    static MGraph CursorDemo(Context c)
    {
        var fields = c.Scene.Items.Count > 0 ? c.Scene.Items : ["Name: Acme"];
        // Up to four "label: value" items, each split into Label and Value.
        var vList = fields.Take(4).Select(LaunchText.Split).ToList();
        double w = c.Portrait ? c.W * 0.82 : 0.95;
        // Card height is a 0.11 header, 0.165 per field and 0.2 for the footer, e.g. two fields →
        // 0.64.
        double cardH = 0.11 + vList.Count * 0.165 + 0.10 + 0.10;
        var nodes = new List<MNode>();
        // Form panel
        var form = Art($"form-{c.Look}-{vList.Count}", w + 0.08, cardH + 0.06, (ctx, pw, ph) =>
        {
            // A 3% inset on each side of the panel's width leaves room for the shadow drawn around
            // the rounded panel.
            double inset = pw * 0.06 / 2;
            ctx.Round(Rc(inset, inset, pw - 2 * inset, ph - 2 * inset), pw * 0.025, c.P.Card, c.P.Border, 1, pw * 0.04,
                Cx.Gray(0, c.P.Dark ? 0.55 : 0.14));
        });
        nodes.Add(form);
        var title = Text(c, [c.Scene.Lines.Count > 0 ? LaunchScene.Parse(c.Scene.Lines[0]).Plain : "New workflow"], 0.04,
            TextMotion.BlurRise, 0, FontWeightChoice.Bold, align: Core.TextAlign.Left);
        // Motion is overridden to a plain fade after construction.
        title.Motion = TextMotion.Fade;
        nodes.Add(TextNode(title, w - 0.08, lines: 1).At(0, -cardH / 2 + 0.066));

        // Each field gets an equal slot ending 1.6 s before the end, e.g. a 6 s scene with two
        // fields gives 2.2 s each. A scene shorter than 1.6 s makes the slot negative.
        double typeTotal = (c.Duration - 1.6) / Math.Max(1, vList.Count);
        var cx = new List<MKey> { K(0, w * 0.55, MEase.InOut) };
        var cy = new List<MKey> { K(0, cardH * 0.7, MEase.InOut) };
        var camX = new List<MKey> { K(0, 0) };
        var camY = new List<MKey> { K(0, 0) };
        var camZ = new List<MKey> { K(0, 1) };
        var rings = new List<(double t, double x, double y)>();
        for (int i = 0; i < vList.Count; i++)
        {
            var f = vList[i];
            // Row centers step 0.165 down from just below the header, measured from the panel's
            // center.
            double rowY = -cardH / 2 + 0.11 + i * 0.165 + 0.065;
            var field = Art($"field-{f.Label}-{c.Look}", w - 0.08, 0.13, (ctx, pw, ph) => UIArt.Field(ctx, pw, ph, c.P, f.Label));
            field.At(0, rowY);
            nodes.Add(field);
            // Field i's slot opens at 0.7 + i·typeTotal.
            double tAt = 0.7 + i * typeTotal;
            // Focus ring behind the live field
            var ring = Art($"ring-{c.Look}", w - 0.07, 0.078, (ctx, pw, ph) =>
                ctx.Round(ArtContext.Inset(Rc(0, 0, pw, ph), 2, 2), ph * 0.24, null, c.P.Accent, Math.Max(2, ph * 0.05)));
            ring.At(0, rowY + 0.0221);
            // The focus ring fades in 0.4–0.5 s into the slot and holds until 0.05 s before it
            // ends. It is gone 0.1 s after the slot, overlapping the next ring's fade-in.
            ring.Opacity = new MTrack([K(tAt + 0.40, 0), K(tAt + 0.50, 1, MEase.In), K(tAt + typeTotal - 0.05, 1, MEase.Hold), K(tAt + typeTotal + 0.10, 0, MEase.In)]);
            nodes.Add(ring);
            var txt = Text(c, [f.Value], 0.0360, TextMotion.Typewriter, tAt + 0.5, FontWeightChoice.Medium, align: Core.TextAlign.Left);
            // Typing speed is chosen so the value finishes about 0.8 s before the slot ends, never
            // under 16 cps. The divisor is floored at 0.4 s. For 12 characters in a 2.2 s slot,
            // 12/1.4 ≈ 8.6 → 16.
            txt.Cps = Math.Max(16, f.Value.Length / Math.Max(0.4, typeTotal - 0.8));
            // The caret stays visible until the slot closes, after the text has finished.
            txt.CaretUntil = tAt + typeTotal;
            nodes.Add(TextNode(txt, w - 0.16, lines: 1).At(0, rowY + 0.0221));

            // Cursor path: glide to the field, then type straight from there.
            double label = -w / 2 + 0.22;
            double valX = rowY + 0.0221;
            // A hold key at the last target keeps the cursor still until tAt, then it glides over
            // 0.42 s to the field; cx[^1] is always the previous target.
            cx.Add(K(tAt, cx[^1].V, MEase.Hold));
            cx.Add(K(tAt + 0.42, label, MEase.Out));
            cy.Add(K(tAt, cy[^1].V, MEase.Hold));
            cy.Add(K(tAt + 0.42, valX, MEase.Out));
            // The click ripple fires at tAt + 0.45, just after the cursor arrives.
            rings.Add((tAt + 0.45, label, valX));
            camX.Add(K(tAt + 0.2, 0, MEase.Out));
            // The camera pans to 85% of the row's height, with X kept at 0.
            camY.Add(K(tAt + 0.2, valX * 0.85, MEase.Smooth));
            camZ.Add(K(tAt + 0.2, camZ[^1].V, MEase.Hold));
            // Zoom holds at its previous value, then eases in to 1.55 (1.35 in portrait) by tAt +
            // 0.75.
            camZ.Add(K(tAt + 0.75, c.Portrait ? 1.35 : 1.55, MEase.Smooth));
        }
        // Press
        double pressAt = c.Duration - 0.85;
        string buttonText = c.Scene.Cta.Length == 0 ? "Save" : c.Scene.Cta;
        // The pressed flag is part of the live key, so the button art is only redrawn when it
        // enters and leaves the pressed window.
        var btn = MNode.Live(t => $"btn-{t >= pressAt && t < pressAt + 0.15}-{c.Look}-{buttonText}",
            0.34, 0.10, (ctx, pw, ph, _, t) => UIArt.Button(ctx, pw, ph, c.P, buttonText, t >= pressAt && t < pressAt + 0.15 ? 1 : 0));
        // Bottom-right of the panel; the cursor targets the same point (cpx, cty).
        btn.At(w / 2 - 0.21, cardH / 2 - 0.05 - 0.05);
        // The press dips the button to 0.95 in 0.08 s, then springs back by 0.35 s.
        btn.Scale = new MTrack([K(pressAt, 1), K(pressAt + 0.08, 0.95, MEase.In), K(pressAt + 0.35, 1, MEase.Back)]);
        nodes.Add(btn);
        double cty = cardH / 2 - 0.05 - 0.05;
        double cpx = w / 2 - 0.21;
        const double dwell = 0.5; // seconds of stillness on the target before pressing
        // The cursor stays still for dwell seconds, then reaches the button exactly at pressAt.
        cx.Add(K(pressAt - dwell, cx[^1].V, MEase.Hold));
        cx.Add(K(pressAt, cpx, MEase.Out));
        cy.Add(K(pressAt - dwell, cy[^1].V, MEase.Hold));
        cy.Add(K(pressAt, cty, MEase.Out));
        rings.Add((pressAt, cpx, cty));
        // The camera pans home 0.6 s before the press and zooms back to 1 by 0.1 s before it, so
        // the click is seen unzoomed.
        camX.Add(K(pressAt - 0.6, 0, MEase.Smooth));
        camY.Add(K(pressAt - 0.6, 0, MEase.Smooth));
        camZ.Add(K(pressAt - 0.7, camZ[^1].V, MEase.Hold));
        camZ.Add(K(pressAt - 0.1, 1, MEase.Smooth));

        // Everything measured at an instant sits in one rigid group, so the click,
        // the ring and the live fields can never drift apart.
        var page = MNode.Group(nodes, w + 0.1, cardH + 0.1);
        // The page enters at 0.1 s, rising 0.10.
        Enter(page, 0.1, 0.10, MEase.Back, 0.7);
        var camNodes = new List<MNode> { page };
        // Ripples and the cursor are added beside the page group rather than inside it, but use
        // the same panel coordinates.
        foreach (var (t, x, y) in rings)
        {
            var wave = Ripple(c, 0.12);
            wave.At(x, y);
            // Each ripple grows 0.2 → 1.2 over 0.45 s, snapping to 0.9 opacity at its time and
            // fading out as it grows.
            wave.Scale = new MTrack([K(t, 0.2), K(t + 0.45, 1.2, MEase.In)]);
            wave.Opacity = new MTrack([K(t - 0.01, 0), K(t, 0.9, MEase.Hold), K(t + 0.45, 0, MEase.In)]);
            camNodes.Add(wave);
        }
        var cursor = Art("cursor", 0.05, 0.065, (ctx, pw, ph) => UIArt.Cursor(ctx, pw, ph));
        // Every cursor key is shifted by a fixed offset; timing and easing are kept.
        cursor.X = new MTrack(cx.Select(k => K(k.T, k.V + 0.017, k.Ease)));
        cursor.Y = new MTrack(cy.Select(k => K(k.T, k.V + 0.025, k.Ease)));
        cursor.Opacity = MTrack.Move(0, 1, 0.45, 0.2, MEase.In);
        // Each click squashes the cursor to 0.86 over 0.06 s and springs back by 0.15 s.
        cursor.Scale = new MTrack(rings.SelectMany(z => new[] { K(z.t - 0.06, 1, MEase.Hold), K(z.t, 0.86, MEase.In), K(z.t + 0.15, 1, MEase.Back) }));
        camNodes.Add(cursor);
        var cam = new MCamera { X = new MTrack(camX), Y = new MTrack(camY), Zoom = new MTrack(camZ) };
        return Graph(c, camNodes, cam);
    }

    /// <summary>
    /// A stroked circle inset 5% with a stroke 6% of its size, keyed by look and size so equal
    /// ripples share one render.
    /// </summary>
    static MNode Ripple(Context c, double size)
    {
        var node = Art($"ripple-{c.Look}-{size}", size, size, (ctx, pw, ph) =>
            ctx.StrokeEllipse(ArtContext.Inset(Rc(0, 0, pw, ph), pw * 0.05, pw * 0.05), c.P.Accent, pw * 0.06));
        // Motion blur is off for this node.
        node.MotionBlur = false;
        return node;
    }

    static MGraph AiStream(Context c)
    {
        // The question uses the plain text of the first line; the answer is the first item.
        string q = LaunchScene.Parse(c.Scene.Lines.Count > 0 ? c.Scene.Lines[0] : "Ask a question").Plain;
        string answer = c.Scene.Items.Count > 0 ? c.Scene.Items[0] : "Here's what I found.";
        double cardW = c.Portrait ? c.W * 0.86 : 1.15;

        // Question: right-leaning translucent bubble.
        var qText = Text(c, [q], 0.036, TextMotion.Fade, 0.1, FontWeightChoice.Medium, Cx.Gray(1, 1), Core.TextAlign.Center);
        // Bubble width is estimated from character count, 0.021 per character plus 0.12, and
        // capped at 80% of the card. For example, 20 characters → 0.54.
        double qw = Math.Min(cardW * 0.80, q.Length * 0.021 + 0.12), qh = 0.10;
        // Width in hundredths goes into the key, so different bubble widths do not share one
        // render.
        var qb = Art($"q-{c.Look}-{(int)(qw * 100)}", qw, qh, (ctx, pw, ph) => UIArt.Bubble(ctx, pw, ph, c.P, true));
        var qGroup = MNode.Group([qb, TextNode(qText, qw - 0.06, lines: 1)], qw, qh);
        // Right-aligns the bubble within the answer card's width.
        qGroup.At(cardW / 2 - qw / 2, -0.24);
        Enter(qGroup, 0.15, from: 0.06, d: 0.7);

        // Answer: card, bullets type in.
        var lines = LaunchText.Wrap(answer, c.Portrait ? 30 : 46);
        double answerH = 0.12 + lines.Count * 0.058;
        var card = Art($"a-{c.Look}-{lines.Count}-{(int)(cardW * 100)}", cardW, answerH, (ctx, pw, ph) =>
        {
            UIArt.Bubble(ctx, pw, ph, c.P, false);
            // Converts normalized offsets to the art's drawn size, so the sparkle icon stays in
            // the bottom-left corner at any render scale.
            double k = ph / answerH;
            ctx.Symbol("sparkles", Rc(0.035 * k, ph - 0.075 * k, 0.040 * k, 0.040 * k), c.P.Accent);
        });
        var body = Text(c, lines, 0.033, TextMotion.Reading, 0.95, FontWeightChoice.Regular, align: Core.TextAlign.Left);
        // Per-word stagger so reading ends about 1.6 s before the scene ends, e.g. 17 words in 5 s
        // → 3.4/17 = 0.2. It is never under 0.025.
        body.Stagger = Math.Max(0.025, (c.Duration - 1.6) / Math.Max(1, answer.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length));
        body.Duration = 0.20;
        body.LineSpacing = 1.55;
        var answerNode = MNode.Group([card, TextNode(body, cardW - 0.12, lines.Count).At(0.010, 0.025)], cardW, answerH);
        // The center is placed so the card's top edge sits at −0.06 whatever its height.
        answerNode.At(0, -0.12 + answerH / 2 + 0.06);
        Enter(answerNode, 0.75, from: 0.05, d: 0.7);

        // Slow linear zoom 1.02 → 1.07 and a smooth pan down from 0.6 s to the end.
        var cam = new MCamera
        {
            Zoom = MTrack.Move(1.02, 1.07, 0, c.Duration, MEase.Linear),
            Y = MTrack.Move(-0.04, 0.03, 0.6, c.Duration, MEase.Smooth),
        };
        return Graph(c, [qGroup, answerNode], cam);
    }

    static MGraph FeatureGrid(Context c)
    {
        var items = c.Scene.Items.Count > 0 ? c.Scene.Items : ["star.fill"];
        // Three columns in portrait, four in landscape; rows round up, e.g. five items in four
        // columns → two rows.
        int cols = c.Portrait ? 3 : 4, rows = (int)Math.Ceiling(items.Count / (double)cols);
        // Grid extent uses 0.20 tiles with 0.04 gutters, e.g. four columns → 0.92 wide.
        double tileW = cols * 0.20 + (cols - 1) * 0.04, tileH = rows * 0.20 + (rows - 1) * 0.04;
        var nodes = new List<MNode>();
        var tint = new[] { c.P.Accent, c.P.Accent2, c.P.Text };
        // At most four rows' worth of tiles are built.
        var group = items.Take(cols * 4).ToList();
        for (int i = 0; i < group.Count; i++)
        {
            string name = group[i];
            int col = i % cols, row = i / cols;
            // Tile centers in grid coordinates, measured from the grid's center.
            double x = -tileW / 2 + 0.10 + col * 0.24, y = -tileH / 2 + 0.10 + row * 0.24;
            // Tints cycle through accent, second accent and text color; the index modulo 3 goes
            // into the key.
            var col0 = tint[i % 3];
            var tile = Art($"tile-{name}-{c.Look}-{i % 3}", 0.20, 0.20, (ctx, pw, ph) => UIArt.IconTile(ctx, pw, ph, c.P, name, col0));
            tile.At(x, y);
            // Scale in from the center, staggered by distance.
            double rad = Math.Sqrt(x * x + y * y), t0 = 0.4 + rad * 0.9;
            tile.Scale = new MTrack([K(0, 0.3), K(t0, 0.3, MEase.Hold), K(t0 + 0.6, 1, MEase.Back)]);
            tile.Opacity = new MTrack([K(t0, 0), K(t0 + 0.2, 1, MEase.In)]);
            nodes.Add(tile);
        }
        var stage = MNode.Group(nodes, tileW + 0.1, tileH + 0.1);
        stage.At(0, c.Portrait ? 0.22 : 0.12);
        // The whole grid lies tilted at 40° and slowly rises to 22° while its twist eases from
        // −14° to −8°.
        stage.RotX = new MTrack([K(0, 40), K(c.Duration, 22, MEase.Smooth)]);
        stage.RotZ = new MTrack([K(0, -14), K(c.Duration, -8, MEase.Smooth)]);
        // Motion blur is off for the tilted grid group.
        stage.MotionBlur = false;
        var head = TextNode(Text(c, Headline(c), 0.08), c.W * 0.86).At(0, c.Portrait ? -0.45 : -0.36);
        var cam = new MCamera { Dof = 0.4, Zoom = MTrack.Move(0.98, 1.05, 0, c.Duration, MEase.Linear) };
        return Graph(c, [stage, head], cam);
    }

    static MGraph Stats(Context c)
    {
        // At most three stats, each split into a figure (Label) and a caption (Value).
        var list = (c.Scene.Items.Count > 0 ? c.Scene.Items : ["100%: wow"]).Take(3).Select(LaunchText.Split).ToList();
        int n = list.Count;
        // Landscape cards share 88% of the width minus 0.05 gaps, capped at 0.5. For example, W ≈
        // 1.778 and three cards → (1.564 − 0.1)/3 ≈ 0.488.
        double cw = c.Portrait ? c.W * 0.8 : Math.Min(0.5, (c.W * 0.88 - (n - 1) * 0.05) / n);
        double ch = c.Portrait ? 0.24 : cw * 0.72;
        var cards = new List<MNode>();
        for (int i = 0; i < n; i++)
        {
            var item = list[i];
            double t0 = 0.45 + i * 0.18;
            var parsed = LaunchText.ParseNumber(item.Label);
            string Shown(double t)
            {
                if (parsed == null) return item.Label;
                // Count-up progress starts 0.1 s after the card's entrance, is clamped to 0–1 over
                // 1.4 s, and is eased. Text with no parsable number is shown unchanged.
                double e = MEaseMath.At(MEase.InOut, Math.Min(1, Math.Max(0, (t - t0 - 0.1) / 1.4)));
                // Formats with the parsed decimal count and the invariant culture, so the
                // separator does not depend on system locale and the prefix and suffix stay around
                // the number.
                return parsed.Value.Prefix + (parsed.Value.Value * e).ToString($"F{parsed.Value.Decimals}", System.Globalization.CultureInfo.InvariantCulture) + parsed.Value.Suffix;
            }
            // The shown figure is part of the art key, so the card redraws only when the count changes.
            var card = MNode.Live(t => $"stat-{Shown(t)}-{item.Value}-{c.Look}", cw, ch,
                (ctx, pw, ph, _, t) => UIArt.StatCard(ctx, pw, ph, c.P, Shown(t), item.Value, null));
            // Portrait stacks cards downward with 0.04 gaps; landscape spreads them centered
            // across the row.
            if (c.Portrait) card.At(0, -0.12 + i * (ch + 0.04));
            else card.At((i - (n - 1) / 2.0) * (cw + 0.05), 0.12);
            Enter(card, t0, 0.10, MEase.Back, 0.7);
            cards.Add(card);
        }
        // The headline is inserted first in the node list, ahead of the cards.
        cards.Insert(0, TextNode(Text(c, Headline(c), 0.08), c.W * 0.86).At(0, c.Portrait ? -0.5 : -0.3));
        return Graph(c, cards, Drift(c));
    }

    static MGraph WordSlot(Context c)
    {
        // Spaces become non-breaking spaces, so a multi-word alternate cannot wrap mid-slot.
        var words = (c.Scene.Alternates.Count > 0 ? c.Scene.Alternates : ["you"]).Select(w => w.Replace(' ', '\u00A0')).ToList();
        string head = LaunchScene.Parse(c.Scene.Lines.Count > 0 ? c.Scene.Lines[0] : "Built for").Plain;
        // Layout text is the head plus the last alternate.
        var h = Text(c, [head + " " + words[^1]], c.Portrait ? 0.10 : 0.13, TextMotion.Slot);
        h.SlotItems = words;
        return Graph(c, [TextNode(h, c.W * 0.92, lines: 1)], Drift(c));
    }

    static MGraph LogoReveal(Context c)
    {
        string name = LaunchScene.Parse(c.Scene.Lines.Count > 0 ? c.Scene.Lines[0] : "Acme").Plain;
        MNode mark;
        if (c.Scene.Images.Count > 0 && c.Image(c.Scene.Images[0]) is { } bmp)
            mark = MNode.Image(c.Scene.Images[0], bmp, bmp.Bounds, 0, 0.22, 0.22);
        else
        {
            // The first character of the name, upper-cased, or "A" when the name is empty.
            string initial = name.Length > 0 ? name[..1].ToUpperInvariant() : "A";
            mark = Art($"logo-{initial}-{c.Look}", 0.22, 0.22, (ctx, pw, ph) =>
            {
                var r = ArtContext.Inset(Rc(0, 0, pw, ph), pw * 0.06, pw * 0.06);
                ctx.Round(r, r.Width * 0.28, c.P.Accent, null, 1, r.Width * 0.2, Cx.With(c.P.Accent, 0.6));
                // The letter's height is 58% of the tile; the y offset places its center near the
                // tile's center.
                ctx.TextCentered(initial, r.X + r.Width / 2, r.Y + r.Height / 2 - r.Height * 0.58 * 0.36, r.Height * 0.58, Cx.Gray(1, 1), FontWeights.Black);
            });
        }
        var nameText = Text(c, [name], c.Portrait ? 0.11 : 0.13, TextMotion.BlurRise, 0.85, FontWeightChoice.Black, align: Core.TextAlign.Left);
        // Name width is estimated per character, e.g. four characters in landscape → 0.332.
        double nameW = name.Length * (c.Portrait ? 0.07 : 0.083);
        // Mark plus name form one centered group. In the four-character example, groupW = 0.602
        // and gx ≈ −0.19 is the mark's final center.
        double groupW = 0.27 + nameW, gx = -groupW / 2 + 0.11;
        // The mark grows centered, with rotation and fade, then slides left from 0.75 s to 1.25 s
        // to make room for the name.
        mark.X = new MTrack([K(0, 0), K(0.75, 0, MEase.Hold), K(1.25, gx, MEase.Out)]);
        mark.Scale = new MTrack([K(0, 0.2), K(0.15, 0.2, MEase.Hold), K(0.8, 1, MEase.Back)]);
        mark.Opacity = MTrack.Move(0, 1, 0.15, 0.2, MEase.In);
        mark.RotZ = new MTrack([K(0.15, -25), K(0.8, 0, MEase.Back)]);
        // The name is centered just right of the mark, e.g. −0.19 + 0.21 + 0.166 ≈ 0.186 in the
        // same example.
        var nameNode = TextNode(nameText, nameW + 0.1, lines: 1).At(gx + 0.11 + 0.05 + nameW / 2 + 0.05, 0);
        // Glow pulse behind
        var glow = Art($"glow-{c.Look}", 0.9, 0.9, (ctx, pw, ph) =>
            ctx.RadialGlow(new Point(pw / 2, ph / 2), pw / 2, Cx.With(c.P.Accent, 0.55)));
        // The glow flares to full by 0.7 s, then settles at 35% by 2.2 s while it grows 0.5 → 1.3.
        glow.Opacity = new MTrack([K(0.3, 0), K(0.7, 1, MEase.In), K(2.2, 0.35, MEase.Smooth)]);
        glow.Scale = new MTrack([K(0.3, 0.5), K(1.4, 1.3, MEase.Smooth)]);
        glow.MotionBlur = false;
        var nodes = new List<MNode> { glow, mark, nameNode };
        if (c.Scene.Subtitle.Length > 0)
        {
            var tag = Text(c, [c.Scene.Subtitle], 0.04, TextMotion.Typewriter, 1.5, FontWeightChoice.Medium, c.P.Muted);
            // The tagline types at a fixed 34 characters per second from 1.5 s.
            tag.Cps = 34;
            nodes.Add(TextNode(tag, c.W * 0.86, lines: 1).At(0, 0.19));
        }
        return Graph(c, nodes, new MCamera { Zoom = MTrack.Move(1.06, 1, 0, c.Duration, MEase.Smooth) });
    }

    /// <summary>
    /// A sample app window and its normalized regions, used when no screen image is given.
    /// </summary>
    static (CanvasBitmap Image, List<UIPart> Parts) SampleScreen(Context c)
    {
        var rows = LaunchTemplateInfo.Sample(LaunchTemplate.UiFlyover).Items;
        // Drawn once per look at 1600×992 and cached.
        var bmp = c.Engine.Cached($"sample-screen-{c.Look}", 1600, 992, ds =>
            UIArt.AppWindow(new ArtContext(ds, 1600, 992), 1600, 992, c.P, rows, 1));
        // Boxes are fractions of the image (x, y, width, height), as the part loops in UiParts and
        // UiTour read them.
        var parts = new List<UIPart>
        {
            new("Sidebar", "sidebar", new Core.Rect(0.030, 0.085, 0.190, 0.885)),
            new("Inbox", "list", new Core.Rect(0.225, 0.100, 0.385, 0.600)),
            new("Conversation", "panel", new Core.Rect(0.615, 0.120, 0.345, 0.660)),
            new("Composer", "input", new Core.Rect(0.630, 0.820, 0.315, 0.090)),
        };
        return (bmp, parts);
    }

    /// <summary>
    /// Splits a screen into its parts. Assembling flies the parts in from afar and fades the
    /// whole screen in beneath them; otherwise the screen lands, blurs back, and its parts
    /// lift out while the camera visits the first few.
    /// </summary>
    static MGraph UiParts(Context c, bool assemble)
    {
        CanvasBitmap? source = null;
        // Parts defined in the scene are used as given; none means an empty list.
        var parts = c.Scene.Parts ?? [];
        string sourceKey = "sample";
        if (c.Scene.Images.Count > 0 && c.Image(c.Scene.Images[0]) is { } bmp)
        {
            source = bmp;
            sourceKey = c.Scene.Images[0];
        }
        // The sample screen replaces both image and parts only when no scene image resolved.
        if (source == null || parts.Count == 0)
        {
            var sample = SampleScreen(c);
            if (source == null)
            {
                source = sample.Image;
                parts = sample.Parts;
                sourceKey = "sample-" + c.Look;
            }
        }
        // Bounds supply the pixel rectangle that part boxes are mapped into.
        var b = source.Bounds;
        double screenW = c.Portrait ? c.W * 1.10 : Math.Min(1.5, c.W * 0.80);
        // Screen height keeps the source aspect; Max avoids dividing by a zero width.
        double screenH = screenW * b.Height / Math.Max(b.Width, 1);
        double cy0 = c.Portrait ? 0.15 : 0.08;
        // Corner radius is 4% of the source's shorter side, in source pixels.
        var screen = MNode.Image(sourceKey, source, b, Math.Min(b.Width, b.Height) * 0.040, screenW, screenH).At(0, cy0);
        var shadow = Art($"shadow-{c.Look}", screenW * 1.08, screenH * 1.12, (ctx, pw, ph) =>
        {
            var rr = ArtContext.Inset(Rc(0, 0, pw, ph), pw * 0.04, ph * 0.06);
            ctx.Round(rr, pw * 0.018, c.P.Background, null, 1, pw * 0.04 * 2, Cx.Gray(0, c.P.Dark ? 0.7 : 0.25));
        });
        shadow.At(0, cy0 + 0.01);
        shadow.MotionBlur = false;
        // Decompose starts lifting parts 1.1 s in, after the screen has landed at 1.0 s; assemble
        // starts at once.
        double enter = assemble ? 0 : 1.1;
        var camX = new List<MKey> { K(0, 0) };
        var camY = new List<MKey> { K(0, 0) };
        var camZ = new List<MKey> { K(0, 1) };
        var ps = new List<MNode>();
        // At most six parts are animated.
        var show = parts.Take(6).ToList();
        for (int i = 0; i < show.Count; i++)
        {
            var p = show[i];
            // Maps the normalized box into source pixels, offset by the bounds' origin.
            var frame = new Rect(
                p.Box.X * b.Width + b.X, p.Box.Y * b.Height + b.Y,
                p.Box.Width * b.Width, p.Box.Height * b.Height);
            double cardW = p.Box.Width * screenW, cardH = p.Box.Height * screenH;
            // Layout center is the box center measured from the screen center. For example, a box
            // at x 0.03 with width 0.19 has its center at 0.125, giving (0.125 − 0.5)·screenW.
            double layoutX = (p.Box.X + p.Box.Width / 2 - 0.5) * screenW;
            double layoutY = cy0 + (p.Box.Y + p.Box.Height / 2 - 0.5) * screenH;
            // Each part crops its own region of the source and gets a key suffixed with its index.
            var tile = MNode.Image($"{sourceKey}#{i}", source, frame, Math.Min(frame.Width, frame.Height) * 0.04, cardW, cardH);
            var partShadow = Art($"part-shadow-{c.Look}", cardW * 1.12, cardH * 1.2, (ctx, gw, gh) =>
            {
                var rr = ArtContext.Inset(Rc(0, 0, gw, gh), gw * 0.05, gh * 0.08);
                ctx.Round(rr, 6, c.P.Card, null, 1, gw * 0.05 * 2, Cx.Gray(0, c.P.Dark ? 0.75 : 0.30));
            });
            var card = MNode.Group([partShadow, tile], cardW * 1.12, cardH * 1.2);
            // Parts start 0.14 s apart when assembling and 0.12 s apart when decomposing.
            double delay = enter + i * (assemble ? 0.14 : 0.12);
            if (assemble)
            {
                // Fragmented far out, then drawn together — and out again before the end.
                double fx = layoutX + (i % 2 == 0 ? -1 : 1) * 0.9, fy = layoutY + (i % 3 == 0 ? 0.5 : -0.4);
                card.X = new MTrack([K(0, fx), K(0.3 + delay, fx, MEase.Hold), K(1.2 + delay, layoutX, MEase.Smooth)]);
                card.Y = new MTrack([K(0, fy), K(0.3 + delay, fy, MEase.Hold), K(1.2 + delay, layoutY, MEase.Smooth)]);
                card.RotZ = new MTrack([K(0.3 + delay, i % 2 == 0 ? -18 : 14), K(1.3 + delay, 0, MEase.Back)]);
                card.Z = new MTrack([K(0.3 + delay, -0.5), K(1.3 + delay, 0, MEase.Smooth)]);
                // Parts fade out from 2.3 s to 2.6 s while the whole screen fades in from 2.1 s to
                // 2.6 s, handing over to the intact screen.
                card.Opacity = new MTrack([K(0.3 + delay, 0), K(0.55 + delay, 1, MEase.In), K(2.3, 1, MEase.Hold), K(2.6, 0, MEase.In)]);
            }
            else
            {
                card.At(layoutX, layoutY);
                // Each part lifts back 0.3 in depth and tilts 8° over 0.9 s from its delay.
                card.Z = new MTrack([K(delay, 0), K(delay + 0.9, -0.3, MEase.Smooth)]);
                card.RotX = new MTrack([K(delay, 0), K(delay + 0.9, 8, MEase.Smooth)]);
                // Opacity jumps from 0 to 1 in 0.01 s at the delay, so each part appears in place.
                card.Opacity = new MTrack([K(delay - 0.01, 0), K(delay, 1, MEase.Hold)]);
                // Zoom rides the part being read.
                if (i < 3)
                {
                    // The first three parts get camera visits 0.95 s apart, starting 1 s after the
                    // lift begins.
                    double zt = enter + 1.0 + i * 0.95;
                    double zs = 1 / 0.875;
                    camX.Add(K(zt, layoutX * zs * 0.75, MEase.Out));
                    // Targets are scaled by 1/0.875 and damped by 0.75; the vertical target is
                    // measured from the screen's center plus half its offset.
                    camY.Add(K(zt, ((layoutY - cy0) * zs + cy0 * 0.5) * 0.75, MEase.Out));
                    camZ.Add(K(zt, 1.22, MEase.Out));
                }
            }
            card.MotionBlur = assemble;
            ps.Add(card);
        }
        if (assemble)
        {
            screen.Opacity = new MTrack([K(0, 0), K(2.1, 0, MEase.Hold), K(2.6, 1, MEase.In)]);
            // Shares the screen's track instance so the shadow fades exactly with it.
            shadow.Opacity = screen.Opacity;
            screen.RotX = new MTrack([K(2.4, 0), K(c.Duration, 10, MEase.Smooth)]);
            // Assemble discards the collected zoom keys for a single slow push 0.92 → 1.02.
            camZ = [K(0, 0.92), K(c.Duration, 1.02, MEase.Smooth)];
        }
        else
        {
            // The screen rises 0.4 and flattens from a 30° tilt during the first second.
            screen.Y = new MTrack([K(0, cy0 + 0.4), K(1, cy0, MEase.Smooth)]);
            screen.RotX = new MTrack([K(0, 30), K(1, 0, MEase.Smooth)]);
            screen.Opacity = new MTrack([K(0, 0), K(0.3, 1, MEase.In), K(enter, 1, MEase.Hold), K(enter + 0.8, 0.55, MEase.Smooth)]);
            // After landing, the screen blurs to 14, dims to 0.55 and shrinks to 0.97, so the
            // lifted parts read against it.
            screen.Blur = new MTrack([K(enter, 0), K(enter + 0.8, 14, MEase.Smooth)]);
            screen.Scale = new MTrack([K(enter, 1), K(enter + 0.8, 0.97, MEase.Smooth)]);
            shadow.Y = screen.Y;
            shadow.RotX = screen.RotX;
            shadow.Opacity = screen.Opacity;
            // The camera returns home 0.7 s before the end.
            camX.Add(K(c.Duration - 0.7, 0, MEase.Out));
            camY.Add(K(c.Duration - 0.7, 0, MEase.Out));
            camZ.Add(K(c.Duration - 0.7, 1, MEase.Out));
        }
        var cam = new MCamera { X = new MTrack(camX), Y = new MTrack(camY), Zoom = new MTrack(camZ) };
        // Shadow, then screen, then parts, then the headline.
        var nodes = new List<MNode> { shadow, screen };
        nodes.AddRange(ps);
        var text = Text(c, Headline(c), c.Portrait ? 0.08 : 0.07, TextMotion.BlurRise, assemble ? 2.5 : 0.2);
        nodes.Add(TextNode(text, c.W * 0.86).At(0, c.Portrait ? -0.50 : -0.40));
        return Graph(c, nodes, cam);
    }

    static MGraph UiTour(Context c)
    {
        CanvasBitmap? source = null;
        var parts = c.Scene.Parts ?? [];
        string sourceKey = "sample";
        if (c.Scene.Images.Count > 0 && c.Image(c.Scene.Images[0]) is { } imported)
        {
            source = imported;
            sourceKey = c.Scene.Images[0];
        }
        // Without a resolvable image, both image and parts come from the sample screen.
        if (source == null)
        {
            var sample = SampleScreen(c);
            source = sample.Image;
            parts = sample.Parts;
            sourceKey = "sample-" + c.Look;
        }
        var b = source.Bounds;
        double screenW = c.Portrait ? c.W * 1.05 : Math.Min(1.55, c.W * 0.86);
        double screenH = screenW * b.Height / Math.Max(b.Width, 1);
        // Without headline lines the screen is centered; otherwise it drops to leave room for the
        // text.
        double finalY = c.Scene.Lines.Count == 0 ? 0 : (c.Portrait ? 0.12 : 0.06);
        // Corner radius is 1.2% of the source width.
        var screen = MNode.Image(sourceKey, source, b, b.Width * 0.012, screenW, screenH).At(0, finalY);
        screen.Y = new MTrack([K(0, finalY + 0.25), K(0.9, finalY, MEase.Smooth)]);
        screen.RotX = new MTrack([K(0, 22), K(1, 0, MEase.Smooth)]);
        screen.Opacity = MTrack.Move(0, 1, 0, 0.35, MEase.In);

        // Visits up to three parts, each with an equal slot ending about 1.6 s before the end.
        var show = parts.Take(3).ToList();
        double typeTotal = (c.Duration - 1.6) / Math.Max(1, show.Count);
        var camX = new List<MKey> { K(0, 0) };
        var camY = new List<MKey> { K(0, 0) };
        var camZ = new List<MKey> { K(0, 1) };
        var cursorX = new List<MKey> { K(0, screenW * 0.32, MEase.InOut) };
        var cursorY = new List<MKey> { K(0, finalY + screenH * 0.42, MEase.InOut) };
        var pings = new List<double>();
        var nodes = new List<MNode> { screen };
        for (int i = 0; i < show.Count; i++)
        {
            var p = show[i];
            double layoutX = (p.Box.X + p.Box.Width / 2 - 0.5) * screenW;
            double layoutY = finalY + (p.Box.Y + p.Box.Height / 2 - 0.5) * screenH;
            double cardW = p.Box.Width * screenW, cardH = p.Box.Height * screenH;
            // Visit i starts at 1 + i·typeTotal. The cursor glides there in 0.5 s and pings at
            // +0.55.
            double t = 1 + i * typeTotal;
            cursorX.Add(K(t, cursorX[^1].V, MEase.Hold));
            cursorX.Add(K(t + 0.5, layoutX, MEase.Out));
            cursorY.Add(K(t, cursorY[^1].V, MEase.Hold));
            cursorY.Add(K(t + 0.5, layoutY, MEase.Out));
            pings.Add(t + 0.55);

            // Zoom that makes the part fill about 1/1.7 of the width, with height converted to
            // width units, clamped to 1.25–2.4. For example, W ≈ 1.778, H = 1 and a 0.4×0.3 part →
            // 1.778/(0.533·1.7) ≈ 1.96.
            double z = Math.Min(2.4, Math.Max(1.25, c.W / (Math.Max(cardW, cardH * c.W / c.H) * 1.7)));
            // The camera waits for the cursor, holding until t + 0.35, then moves over 0.65 s.
            camX.Add(K(t + 0.35, camX[^1].V, MEase.Hold)); camX.Add(K(t + 1.0, layoutX, MEase.Smooth));
            camY.Add(K(t + 0.35, camY[^1].V, MEase.Hold)); camY.Add(K(t + 1.0, layoutY, MEase.Smooth));
            camZ.Add(K(t + 0.35, camZ[^1].V, MEase.Hold)); camZ.Add(K(t + 1.0, z, MEase.Smooth));

            // Ring size in thousandths goes into the key, so differently sized rings do not share
            // a render.
            var ring = Art($"tour-ring-{c.Look}-{(int)(cardW * 1000)}x{(int)(cardH * 1000)}", cardW + 0.03, cardH + 0.03,
                (ctx, rw, rh) =>
                {
                    var rr = ArtContext.Inset(Rc(0, 0, rw, rh), rh * 0.05 + 2, rh * 0.05 + 2);
                    double th = Math.Max(2, rh * 0.02);
                    // The outline is drawn into a command list, drawn once through ShadowEffect as
                    // a colored glow, then stroked again crisply on top.
                    using var cmds = new CanvasCommandList(ctx.Ds);
                    using (var dd = cmds.CreateDrawingSession())
                        dd.DrawRoundedRectangle(rr, 8, 8, c.P.Accent, (float)th);
                    using var glow = new ShadowEffect { Source = cmds, BlurAmount = (float)(rh * 0.04), ShadowColor = c.P.Accent };
                    ctx.Ds.DrawImage(glow);
                    ctx.Ds.DrawRoundedRectangle(rr, 8, 8, c.P.Accent, (float)th);
                });
            ring.At(layoutX, layoutY);
            // The ring fades in as the cursor arrives, holds through the slot, and fades out 0.2 s
            // after it.
            ring.Opacity = new MTrack([K(t + 0.5, 0), K(t + 0.7, 1, MEase.In), K(t + typeTotal - 0.1, 1, MEase.Hold), K(t + typeTotal + 0.2, 0, MEase.In)]);
            ring.Scale = new MTrack([K(t + 0.5, 1.06), K(t + 0.9, 1, MEase.Back)]);
            ring.MotionBlur = false;
            nodes.Add(ring);
        }
        // Settle home as the ending approaches: the screen finishes comfortably framed.
        camX.Add(K(c.Duration - 0.8, camX[^1].V, MEase.Hold)); camX.Add(K(c.Duration - 0.1, 0, MEase.Smooth));
        camY.Add(K(c.Duration - 0.8, camY[^1].V, MEase.Hold)); camY.Add(K(c.Duration - 0.1, 0, MEase.Smooth));
        camZ.Add(K(c.Duration - 0.8, camZ[^1].V, MEase.Hold)); camZ.Add(K(c.Duration - 0.1, 1, MEase.Smooth));
        foreach (double t in pings)
        {
            var wave = Ripple(c, 0.1);
            // Pings reuse the cursor's key lists, so each ripple appears where the cursor is at
            // its ping time.
            wave.X = new MTrack(cursorX);
            wave.Y = new MTrack(cursorY);
            wave.Scale = new MTrack([K(t, 0.2), K(t + 0.45, 1.3, MEase.In)]);
            wave.Opacity = new MTrack([K(t - 0.01, 0), K(t, 0.9, MEase.Hold), K(t + 0.45, 0, MEase.In)]);
            nodes.Add(wave);
        }
        var cursor = Art("cursor", 0.045, 0.058, (ctx, pw, ph) => UIArt.Cursor(ctx, pw, ph));
        cursor.X = new MTrack(cursorX.Select(k => K(k.T, k.V + 0.015, k.Ease)));
        cursor.Y = new MTrack(cursorY.Select(k => K(k.T, k.V + 0.022, k.Ease)));
        // The cursor appears from 0.7 s to 0.9 s and fades out over the last 0.6 s to 0.3 s.
        cursor.Opacity = new MTrack([K(0.7, 0), K(0.9, 1, MEase.In), K(c.Duration - 0.6, 1, MEase.Hold), K(c.Duration - 0.3, 0)]);
        cursor.Scale = new MTrack(pings.SelectMany(t => new[] { K(t - 0.06, 1, MEase.Hold), K(t, 0.85, MEase.In), K(t + 0.15, 1, MEase.Back) }));
        nodes.Add(cursor);

        if (c.Scene.Lines.Count > 0)
        {
            var text = Text(c, Headline(c), c.Portrait ? 0.08 : 0.07, TextMotion.BlurRise, 0.2);
            text.ExitAt = 0.95;
            nodes.Add(TextNode(text, c.W * 0.86).At(0, c.Portrait ? -0.50 : -0.40));
        }
        var cam = new MCamera { X = new MTrack(camX), Y = new MTrack(camY), Zoom = new MTrack(camZ) };
        return Graph(c, nodes, cam);
    }


    static MGraph EndCard(Context c)
    {
        // The headline's Settled time drives the button and URL timing below.
        var h = Text(c, Headline(c), c.Portrait ? 0.095 : 0.110, TextMotion.BlurRise, 0.15);
        var nodes = new List<MNode> { TextNode(h, c.W * 0.88).At(0, -0.1) };
        string title = c.Scene.Cta.Length == 0 ? "Get started" : c.Scene.Cta;
        // Button width grows 0.024 per character on top of 0.16 padding, e.g. "Get started" (11) →
        // 0.424.
        double cw = title.Length * 0.024 + 0.16;
        var btn = Art($"cta-{title}-{c.Look}", cw, 0.11, (ctx, pw, ph) => UIArt.Button(ctx, pw, ph, c.P, title));
        btn.At(0, 0.10);
        // The button sits at 0.6 scale until the headline settles, then springs to full size over
        // 0.6 s.
        btn.Scale = new MTrack([K(0, 0.6), K(h.Settled, 0.6, MEase.Hold), K(h.Settled + 0.6, 1, MEase.Back)]);
        btn.Opacity = MTrack.Move(0, 1, h.Settled, 0.2, MEase.In);
        nodes.Add(btn);
        if (c.Scene.Url.Length > 0)
        {
            // The URL types at 30 characters per second, starting 0.5 s after the headline
            // settles.
            var url = Text(c, [c.Scene.Url], 0.035, TextMotion.Typewriter, h.Settled + 0.5, FontWeightChoice.Medium, c.P.Muted);
            url.Cps = 30;
            nodes.Add(TextNode(url, c.W * 0.8, lines: 1).At(0, 0.23));
        }
        // Reversed drift: a slow zoom out from 1.04 to 1 over the whole card.
        return Graph(c, nodes, Drift(c, 1.04, 1));
    }
}
