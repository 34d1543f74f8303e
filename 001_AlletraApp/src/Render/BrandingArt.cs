/*
 * Draws the branding over exported video frames. Compose gets the frame time and asks the
 * FreeBranding instance two things: whether the time falls in the fully branded window, and
 * whether the badge shows. It then either passes the frame through, or clears to black and draws
 * the intro (before outroStart) or the outro (from outroStart on), with the badge always drawn
 * last on top. Intro, outro and badge all draw the animated mark through Mark. The outro starts
 * the mark at the intro's centred tile (same 0.3·S size and 0.62/0.6 dot offsets) and moves it to
 * the lockup position. Badge and lockup text layouts are measured on first draw and cached, so an
 * instance serves one frame size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Alletra.Core;
using CanvasRect = Windows.Foundation.Rect;

namespace Alletra.App.Render;

/// <summary>
/// Free-tier branding drawn over exported video frames.
///
///   palette ........ sky #5CC7FF, blue #2985FF, electric #1F4AFF;
///                    text in Segoe UI Variable Display
///   the mark ....... rays from the edge of a surrounding square into the
///                    corner dot, clipped to a rounded square and filled
///                    with a white->sky->blue->electric radial ramp
///   intro .......... blue wash, the mark converges and zooms into its dot,
///                    which opens onto the video; a pulse ring and a flash
///   outro .......... the video folds into a slab on the mark's dot, the
///                    mark settles beside the wordmark, the letters land
///                    one by one, MADE WITH above and a sub-line under
///   badge .......... a "Made with" capsule at the bottom right with the
///                    mark, a frosted-glass backdrop, a glint every 7s and
///                    a light running round its border
/// </summary>
internal sealed class BrandingArt
{
    /// <summary>
    /// Brand colours for the mark's ramp, glows and text; several Rgba calls elsewhere repeat these
    /// same channel values inline with their own alpha.
    /// </summary>
    private static readonly Windows.UI.Color Sky = Rgba(92, 199, 255);
    private static readonly Windows.UI.Color Blue = Rgba(41, 133, 255);
    private static readonly Windows.UI.Color Electric = Rgba(31, 74, 255);

    /// <summary>
    /// Font family used by every text layout, including the outro sub-line, which builds its own
    /// format.
    /// </summary>
    private const string Family = "Segoe UI Variable Display";

    /// <summary>
    /// Consulted with the frame time and outroStart to gate the full branding (IsFresh) and the
    /// badge (BadgeOn), and read for BadgeIn, the badge's entrance time.
    /// </summary>
    private readonly FreeBranding branding;
    private readonly float W;
    private readonly float H;
    /// <summary>
    /// Shorter frame side; most sizes scale from it so proportions hold in portrait and landscape.
    /// For 1920×1080, S = 1080.
    /// </summary>
    private readonly float S;
    /// <summary>
    /// Seconds at which the outro begins; Compose switches to DrawOutro here and passes it time
    /// relative to this point.
    /// </summary>
    private readonly double outroStart;
    private readonly Badge badge;
    /// <summary>
    /// Size records built once from the frame size; MeasureBadge and MeasureLockup add measured
    /// text on top of them.
    /// </summary>
    private readonly Lockup lockup;

    /// <summary>End of the branded timeline: the outro runs 4.6 s.</summary>
    public double Total => outroStart + 4.6;

    /// <summary>
    /// W, H and S are fixed here, so cached layouts and positions stay valid only for this frame
    /// size.
    /// </summary>
    public BrandingArt(FreeBranding branding, int width, int height, double outroStart)
    {
        this.branding = branding;
        W = width;
        H = height;
        S = MathF.Min(width, height);
        this.outroStart = outroStart;
        badge = new Badge(S);
        lockup = new Lockup(W, H, S);
    }

    // ── compose ────────────────────────────────────────────────────────────

    /// <summary>Stamp the branding onto a frame the session already drew;
    /// outside the branded window the frame passes through untouched.</summary>
    public void Compose(CanvasDrawingSession ds, double t, CanvasBitmap frame)
    {
        // Both checks use the absolute frame time; the badge is checked independently and can
        // appear over both the pass-through frame and the branded intro or outro.
        var fresh = branding.IsFresh(t, outroStart);
        var badgeOn = branding.BadgeOn(t, outroStart);
        if (!fresh)
        {
            // Outside the branded window the video is drawn unchanged, with only the optional
            // badge on top.
            ds.DrawImage(frame);
            if (badgeOn) DrawBadge(ds, t, frame);
            return;
        }
        // Clearing to black is needed because the intro shows the video only inside a growing disc
        // and the outro only inside a shrinking slab; everything else must read as black.
        ds.Clear(Colors.Black);
        if (t >= outroStart) DrawOutro(ds, t - outroStart, frame);
        else DrawIntro(ds, t, frame);
        // The badge is drawn after the intro or outro so it sits above them.
        if (badgeOn) DrawBadge(ds, t, frame);
    }

    // ── color / geometry helpers ───────────────────────────────────────────

    private static Windows.UI.Color Rgba(double r, double g, double b, double a = 1)
        => Windows.UI.Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)r, (byte)g, (byte)b);

    private static Vector2 P(double x, double y) => new((float)x, (float)y);
    private static float F(double v) => (float)v;

    /// <summary>
    /// Converts (position, colour) tuples to gradient stops in the order given; positions are
    /// expected in 0..1.
    /// </summary>
    private static CanvasGradientStop[] Stops(params (double At, Windows.UI.Color Color)[] stops)
        => stops.Select(s => new CanvasGradientStop { Position = (float)s.At, Color = s.Color })
            .ToArray();

    /// <summary>
    /// Fills the whole frame with a radial gradient. Clamp edge behaviour paints everything past
    /// the radius with the last stop's colour, which is why every caller ends on a fully
    /// transparent stop.
    /// </summary>
    private void Radial(CanvasDrawingSession ds, Vector2 p, double radius,
        params (double At, Windows.UI.Color Color)[] stops)
    {
        using CanvasRadialGradientBrush b = new(ds, Stops(stops), CanvasEdgeBehavior.Clamp, CanvasAlphaMode.Straight)
        {
            Center = p, RadiusX = (float)radius, RadiusY = (float)radius,
        };
        // The full-frame rectangle lets the gradient reach anywhere; the brush's centre and radius
        // decide what actually shows.
        ds.FillRectangle(0, 0, W, H, b);
    }

    /// A soft glow: the body's drawing over a blurred shadow of itself in
    /// the glow color.
    private static void Glow(CanvasDrawingSession ds, double blur, Windows.UI.Color color,
        Action<CanvasDrawingSession> body)
    {
        // The body is recorded once into a command list, so the same drawing can feed the shadow
        // effect and then be drawn again crisp.
        using var cmd = new CanvasCommandList(ds);
        using (var cds = cmd.CreateDrawingSession()) body(cds);
        // The blur is half the requested amount, floored at 0.1. For example, S·0.03 at S = 1080
        // is 32.4, giving BlurAmount 16.2.
        using var shadow = new ShadowEffect { Source = cmd, BlurAmount = (float)Math.Max(0.1, blur / 2), ShadowColor = color };
        // The shadow goes down first so the sharp body lands on top of its own halo.
        ds.DrawImage(shadow);
        ds.DrawImage(cmd);
    }

    /// A scale about a point, as a graphics transform (the moving canvas).
    private static Matrix3x2 Around(Vector2 center, float scaleX, float scaleY)
        => Matrix3x2.CreateTranslation(-center) * Matrix3x2.CreateScale(scaleX, scaleY)
           * Matrix3x2.CreateTranslation(center);

    // ── text layout ─────────────────────────────────────────────────────────

    private CanvasTextLayout Text(ICanvasResourceCreator creator, string text, double size,
        Windows.UI.Text.FontWeight weight, double kern = 0)
    {
        // NoWrap and left alignment keep each layout a single line whose bounds start at x = 0,
        // which the centring maths in the badge and outro relies on.
        var format = new CanvasTextFormat
        {
            FontFamily = Family, FontSize = (float)size, FontWeight = weight,
            WordWrapping = CanvasWordWrapping.NoWrap,
            HorizontalAlignment = CanvasHorizontalAlignment.Left,
        };
        // The 10 000 × 10 000 box is large enough that a single line is never constrained.
        var layout = new CanvasTextLayout(creator, text, format, 10_000, 10_000);
        // Kern is applied as trailing spacing after every character, including the last. A
        // negative value tightens the word, and a positive value adds width past the last glyph.
        if (kern != 0 && text.Length > 0)
            layout.SetCharacterSpacing(0, text.Length, 0, (float)kern, 0);
        return layout;
    }

    /// <summary>
    /// LayoutBounds width includes any trailing character spacing.
    /// </summary>
    private static float Width(CanvasTextLayout l) => (float)l.LayoutBounds.Width;

    /// <summary>
    /// Distance from the layout top to the first baseline; if no line metrics are reported, it
    /// falls back to 80 % of the layout height.
    /// </summary>
    private static float Baseline(CanvasTextLayout l)
        => l.LineMetrics.Length > 0 ? l.LineMetrics[0].Baseline : (float)(l.LayoutBounds.Height * 0.8);

    /// The draw point is the layout's baseline (left end).
    private static void DrawText(CanvasDrawingSession ds, CanvasTextLayout layout,
        double x, double y, Windows.UI.Color color)
        => ds.DrawTextLayout(layout, F(x), F(y) - Baseline(layout), color);

    // ── the brand mark ──────────────────────────────────────────────────────

    /// The animated mark inside the square (x, y, side): the perimeter of a
    /// surrounding square three times as wide is cut into
    /// <paramref name="rays"/> * 2 slices, and every other slice becomes a
    /// triangle whose tip moves toward the corner dot; the triangles are
    /// clipped to the rounded square and filled with the radial ramp.
    /// <paramref name="converge"/> 1 = every ray reaches the dot, 0 = none
    /// drawn; <paramref name="spin"/> turns the slices round the perimeter;
    /// <paramref name="paper"/> fills the corner dot (null = no dot), sized
    /// by <paramref name="dot"/>.
    private void Mark(CanvasDrawingSession ds, double x, double y, double side, double converge,
        double spin, int rays, double dot = 1, Windows.UI.Color? paper = null)
    {
        // A side of 3·side gives a perimeter of 12·side. With 30 rays there are 60 slices, each
        // 1/60 of that perimeter.
        int n = rays * 2;
        // The dot sits at 62 % / 60 % of the tile. DrawIntro (ccTile) and DrawOutro (dot) repeat
        // these offsets, so a change here must be made there too.
        var corner = new Vector2((float)(x + (0.62 * side)), (float)(y + (0.6 * side)));
        // The bound square extends one side past each edge of the tile. For x = 0 and side = 100
        // it spans −100..200, giving boundS = 300 and outer = 1200.
        double boundX = x - side, boundY = y - side, boundS = 3 * side;
        double outer = 4 * boundS;
        Vector2 atPoint(double t)
        {
            // Wraps any phase, including a negative spin, into [0, 1). For example, −0.25 becomes
            // 0.75, which is d = 900 with boundS 300, and that lands on the bottom-left corner.
            // The walk runs along the top edge to the right, down the right edge, along the bottom
            // to the left, then up the left edge.
            double d = ((t % 1) + 1) % 1 * outer;
            if (d < boundS)
                return P(boundX + d, boundY);
            d -= boundS;
            if (d < boundS)
                return P(boundX + boundS, boundY + d);
            d -= boundS;
            if (d < boundS)
                return P(boundX + boundS - d, boundY + boundS);
            d -= boundS;
            return P(boundX, boundY + boundS - d);
        }
        var polys = new List<CanvasGeometry>();
        for (int idx = 0; idx < n; idx += 2)    // every other slice is a ray
        {
            // The rays are staggered. Ray 0 gets converge·1.35 and finishes at converge ≈ 0.74.
            // The last ray of 60 slices (idx 58) gets converge·1.35 − 0.338, which reaches 1 only
            // at converge = 1. At converge 0 every ray is skipped.
            double progress = FreeBranding.Clamp(converge * 1.35 - (double)idx / n * 0.35, 0, 1);
            if (progress <= 0) continue;
            // Quartic ease-out of the ray's progress; eased 1 puts the tip exactly on the corner
            // dot.
            float eased = (float)(1 - Math.Pow(1 - progress, 4));
            // Each slice's endpoints are shifted a quarter slice plus spin. A slice that straddles
            // a corner of the bound square has a chord as its base.
            var p0 = atPoint((double)idx / n + 0.25 / n + spin);
            var p1 = atPoint((idx + 1) / (double)n + 0.25 / n + spin);
            // At eased 0 the tip sits on the base midpoint, giving a zero-area triangle. It then
            // slides toward the dot.
            var cn = (p0 + p1) / 2;
            polys.Add(CanvasGeometry.CreatePolygon(ds, [cn + ((corner - cn) * eased), p0, p1]));
        }
        using CanvasGeometry ground = CanvasGeometry.CreateRoundedRectangle(ds,
            F(x), F(y), F(side), F(side), F(side * 0.24), F(side * 0.24));
        using CanvasActiveLayer _ = ds.CreateLayer(1f, ground);
        // Winding fill makes the overlapping triangles near the dot one union. The group becomes a
        // clip layer, nested inside the rounded-square layer opened above, which stays open until
        // the method returns and so also clips the dot.
        if (polys.Count > 0)
        using (CanvasGeometry cells = CanvasGeometry.CreateGroup(ds, polys.ToArray(),
            CanvasFilledRegionDetermination.Winding))
        using (ds.CreateLayer(1f, cells))
        using (CanvasRadialGradientBrush ramp = new(ds, Stops(
            (0.0, Rgba(255, 255, 255)), (0.28, Rgba(214, 238, 255)),
            (0.55, Sky), (0.8, Blue), (1.0, Electric)), CanvasEdgeBehavior.Clamp, CanvasAlphaMode.Straight)
        {
            // The ramp is centred on the dot with radius 1.05·side, so it is white at the dot and
            // shades to electric blue toward the far tile edges.
            Center = corner, RadiusX = F(side * 1.05), RadiusY = F(side * 1.05),
        })
        {
            // The fill covers the whole bound square; only the triangle and rounded-square clips
            // decide what shows.
            ds.FillRectangle(F(x - side), F(y - side), F(3 * side), F(3 * side), ramp);
        }
        // The ray geometries are disposed only after the group built from them has been drawn.
        foreach (var poly in polys) poly.Dispose();
        if (paper is { } dotColor)
        {
            // The dot diameter is 17 % of the side, or 26 % below 40 px so small marks keep a
            // visible dot. For side 30 and dot 1, the diameter is 7.8 and the radius 3.9.
            double size = side * (side >= 40 ? 0.17 : 0.26) * dot;
            ds.FillEllipse(corner, F(size / 2), F(size / 2), dotColor);
        }
    }

    // ── intro (blue wash, the mark converges, the video opens from its dot) ─

    private void DrawIntro(CanvasDrawingSession ds, double t, CanvasBitmap frame)
    {
        // The intro tile is 30 % of S and centred; DrawOutro starts its mark from this same tile.
        double size = 0.3 * S;
        double x0 = (W - size) / 2, y0 = (H - size) / 2;
        var ccTile = P(x0 + (0.62 * size), y0 + (0.6 * size));
        // fFold drives the zoom into the dot over t = 1.1–2.05 s.
        double fFold = FreeBranding.InOutQuart(FreeBranding.Seg(t, 1.1, 2.05));
        // This equals 70^fFold: 1 at the start, about 8.37 at the midpoint and 70 at the end. The
        // zoom is exponential, so each equal time step multiplies the scale by the same factor.
        double scale = Math.Exp(fFold * Math.Log(70));
        double tScale = FreeBranding.OutCubic(FreeBranding.Seg(t, 0, 1.05));
        // Over the first 1.05 s the mark settles from 116 % scale and −0.2 rad to 100 % and no
        // rotation.
        double rotScale = 1.16 - (0.16 * tScale);
        double rot = (1 - tScale) * -0.2;
        // The zoom centre slides from the tile's dot to the frame centre as the fold proceeds, so
        // the dot ends up centred.
        var cc = P(FreeBranding.Lerp(ccTile.X, W / 2f, fFold),
            FreeBranding.Lerp(ccTile.Y, H / 2f, fFold));
        // The wash rises over 0–0.6 s and falls over 1.3–2.0 s.
        double wash = FreeBranding.Seg(t, 0, 0.6) * (1 - FreeBranding.Seg(t, 1.3, 2.0));
        if (wash > 0)   // the blue wash reads over the cleared black
            Radial(ds, cc, S * 0.8,
                (0, Rgba(41, 133, 255, 0.42 * wash)),
                (0.45, Rgba(31, 74, 255, 0.13 * wash)), (1, Rgba(31, 74, 255, 0)));
        // A brief white core glows at the tile dot before the rays arrive, fading out over
        // 0.45–0.85 s.
        double coreA = FreeBranding.Seg(t, 0, 0.12) * (1 - FreeBranding.Seg(t, 0.45, 0.85));
        if (coreA > 0)
            Radial(ds, ccTile, S * (0.02 + (0.05 * FreeBranding.Seg(t, 0, 0.6))),
                (0, Rgba(255, 255, 255, coreA)), (0.3, Rgba(92, 199, 255, 0.8 * coreA)),
                (1, Rgba(41, 133, 255, 0)));
        // The mark fades by zoom amount rather than time, going from scale 14 to 45, so the rays
        // are gone before they fill the frame.
        double tVisible = 1 - FreeBranding.Seg(scale, 14, 45);
        if (tVisible > 0)
        {
            var save = ds.Transform;
            using var layer = ds.CreateLayer((float)tVisible);
            // The dot (ccTile) is moved to the origin, scaled and rotated there, then placed at
            // cc, so the dot tracks cc exactly. The rotation is multiplied by 1 − fFold so it
            // unwinds as the fold completes.
            ds.Transform = Matrix3x2.CreateTranslation(-ccTile) * Matrix3x2.CreateScale((float)(rotScale * scale))
                           * Matrix3x2.CreateRotation((float)(rot * (1 - fFold)))
                           * Matrix3x2.CreateTranslation(cc) * save;
            // No paper colour is passed, so the mark has no dot; the video disc drawn next takes
            // the dot's place.
            Mark(ds, x0, y0, size, FreeBranding.OutCubic(FreeBranding.Seg(t, 0.06, 0.95)), 0, 30);
            // The transform is restored before the fading layer closes at the end of this block.
            ds.Transform = save;
        }
        // OutBack with overshoot 2.4 makes the disc pop slightly past full size.
        double pop = FreeBranding.OutBack(FreeBranding.Seg(t, 0.86, 1.08), 2.4);
        // Same radius as the mark's dot (side·0.17/2) under the same scale, so the disc covers it.
        // For S = 1080 and every factor at 1, this is 324·0.085 = 27.54 px.
        double discR = size * 0.17 / 2 * pop * rotScale * scale;
        // Sub-half-pixel discs are skipped.
        if (discR > 0.5)
        {
            // Distance from cc to the farthest frame corner; a disc this large covers the whole
            // frame. With cc at the centre of 1920×1080, this is √(960² + 540²) ≈ 1101.
            double deep = Math.Sqrt(Math.Pow(Math.Max(cc.X, W - cc.X), 2) + Math.Pow(Math.Max(cc.Y, H - cc.Y), 2));
            // The video inside the disc starts zoomed to 124 % about the frame centre and eases to
            // 100 % over t = 1–2.45 s.
            double over = 1.24 - (0.24 * FreeBranding.InOutCubic(FreeBranding.Seg(t, 1, 2.45)));
            // The radius is capped just past full coverage, so the ellipse stays bounded while the
            // scale reaches 70.
            double r = Math.Min(discR, deep + 2);
            var save = ds.Transform;
            using (CanvasGeometry disc = CanvasGeometry.CreateEllipse(ds, cc, (float)r, (float)r))
            {
                // The video is clipped to the disc while drawn at full frame size, so the disc
                // reveals the video in place rather than a shrunken copy.
                using var photo = ds.CreateLayer(1f, disc);
                ds.Transform = Around(P(W / 2f, H / 2f), (float)over, (float)over) * save;
                ds.DrawImage(frame, new CanvasRect(0, 0, W, H));
                ds.Transform = save;
            }
            // The rim glow is drawn only while the disc is smaller than the frame, and fades over
            // the last 45 % of its growth.
            if (discR < deep)
            {
                double fade = 1 - FreeBranding.Seg(discR, deep * 0.55, deep);
                Glow(ds, S * 0.03, Sky, d =>
                    d.DrawEllipse(cc, F(discR), F(discR), Rgba(150, 215, 255, 0.9 * fade),
                        F(Math.Max(2, (S * 0.004) + (discR * 0.012)))));
            }
        }
        // The pulse runs 0.9–1.55 s. It starts at the dot radius without the pop factor and
        // expands by 0.32·S while thinning and fading.
        double pulseT = FreeBranding.Seg(t, 0.9, 1.55);
        if (pulseT is > 0 and < 1)
        {
            double rPulse = size * 0.17 / 2 * rotScale * scale + (S * 0.32 * FreeBranding.OutCubic(pulseT));
            ds.DrawEllipse(cc, F(rPulse), F(rPulse),
                Rgba(92, 199, 255, 0.6 * (1 - pulseT)), F((S * 0.004 * (1 - pulseT)) + 1));
        }
        // The flash rises over 1.8–2.0 s and decays by 2.5 s.
        double flash = FreeBranding.Seg(t, 1.8, 2.0) * (1 - FreeBranding.Seg(t, 2.0, 2.5));
        if (flash > 0)
        {
            // Additive blending brightens the frame instead of covering it. The blend is reset
            // afterwards because the badge is drawn with this session next.
            ds.Blend = CanvasBlend.Add;
            Radial(ds, P(W / 2f, H / 2f), Math.Sqrt((W * W) + (H * H)) / 2,
                (0, Rgba(120, 200, 255, 0.16 * flash)), (1, Rgba(31, 74, 255, 0.1 * flash)));
            ds.Blend = CanvasBlend.SourceOver;
        }
    }

    // ── badge (mark + Made with + wordmark in a glass capsule, bottom-right) ─

    // Badge text layouts, measured once.
    private CanvasTextLayout? madeLayout, wordLayout;
    /// <summary>
    /// −1 means not yet measured; both widths are set together with the layouts.
    /// </summary>
    private double madeWidth = -1, wordWidth = -1;

    /// <summary>
    /// Layouts need a resource creator, so they are built lazily on the first badge draw and reused
    /// for every later frame.
    /// </summary>
    private void MeasureBadge(ICanvasResourceCreator creator)
    {
        if (madeLayout is not null) return;
        madeLayout = Text(creator, badge.Made, badge.MadeSize, Microsoft.UI.Text.FontWeights.Medium);
        // The wordmark is tightened by 3 % of its font size per character.
        wordLayout = Text(creator, badge.Wordmark, badge.WordSize, Microsoft.UI.Text.FontWeights.SemiBold,
            kern: -badge.H * 0.39 * 0.03);
        madeWidth = Width(madeLayout);
        wordWidth = Width(wordLayout);
    }

    private void DrawBadge(CanvasDrawingSession ds, double t, CanvasBitmap backdrop)
    {
        // u counts from the badge's entrance; e counts from 0.3 s before the outro, so the badge
        // exits just as the outro arrives.
        double u = t - branding.BadgeIn, e = t - (outroStart - 0.3);
        if (u < 0) return;
        // Visibility drops over e = 0.2–0.45, which is outroStart − 0.1 to outroStart + 0.15.
        double vis = 1 - FreeBranding.Seg(e, 0.2, 0.45);
        if (vis <= 0) return;
        MeasureBadge(ds);
        var m = badge;
        double Hb = m.H;
        // The full capsule width is the mark inset, mark, gap, "Made with", gap, wordmark and
        // right padding, using measured widths.
        double fullW = m.Inset + m.Ms + (Hb * 0.24) + madeWidth + (Hb * 0.15) + wordWidth + (Hb * 0.36);
        double s = FreeBranding.OutBack(FreeBranding.Seg(u, 0, 0.45), 1.8);
        // The capsule widens over u = 0.32–0.92 and narrows back over e = 0–0.3.
        double exp = FreeBranding.InOutCubic(FreeBranding.Seg(u, 0.32, 0.92)) * (1 - FreeBranding.InOutCubic(FreeBranding.Seg(e, 0, 0.3)));
        // At exp 0 the width equals the height, a circle holding only the mark; at exp 1 it is the
        // full capsule.
        double bw = FreeBranding.Lerp(Hb, fullW, exp);
        double margin = m.M;
        // The capsule is anchored to the right margin, so expansion grows it leftward and carries
        // the mark with its left end.
        double bx = W - margin - bw, by = H - margin - Hb, cy = by + (Hb / 2);
        var pill = new CanvasRect(bx, by, bw, Hb);
        var save = ds.Transform;
        // The pop scale is centred on the right-end circle, which is where the collapsed badge
        // sits.
        var origin = P(W - margin - (Hb / 2), cy);
        using var lay = ds.CreateLayer((float)vis);
        ds.Transform = Around(origin, (float)s, (float)s) * save;
        // A corner radius of half the height makes the ends semicircles.
        using var shape = CanvasGeometry.CreateRoundedRectangle(ds, pill, F(Hb / 2), F(Hb / 2));
        {   // soft drop shadow
            using var cmd = new CanvasCommandList(ds);
            using (var mds = cmd.CreateDrawingSession())
                mds.FillGeometry(shape, Rgba(6, 9, 18, 0.5));
            using var drop = new ShadowEffect { Source = cmd, BlurAmount = F(Hb * 0.3), ShadowColor = Rgba(0, 0, 0, 0.45) };
            // The shadow is offset down by 12 % of the height. The recorded 50 % dark fill is then
            // drawn over it as the capsule's base.
            ds.DrawImage(drop, 0, F(Hb * 0.12));
            ds.DrawImage(cmd);
        }
        using (ds.CreateLayer(1f, shape))
        {
            // frosted glass: the blurred backdrop around the pill, a dark
            // tint, then a rim light from the top
            var expanded = new CanvasRect(Math.Max(0, bx - Hb), Math.Max(0, by - Hb), 0, 0);
            expanded.Width = Math.Min(W - expanded.X, bw + (Hb * 2));
            expanded.Height = Math.Min(H - expanded.Y, Hb * 3);
            // Regions of 4 px or less are skipped.
            if (expanded.Width > 4 && expanded.Height > 4)
            {
                // Hard border mode keeps the blur from fading in transparent pixels at the frame
                // edge. The blur is 9 px, scaled up with S above 1080.
                using var glass = new GaussianBlurEffect
                {
                    Source = backdrop, BlurAmount = (float)(9 * Math.Max(1, S / 1080)),
                    BorderMode = EffectBorderMode.Hard,
                };
                // The blur samples the raw frame passed in, not what the intro or outro has drawn.
                ds.DrawImage(glass, F(expanded.X), F(expanded.Y), expanded);
            }
            ds.FillRectangle(pill, Rgba(8, 12, 24, 0.58));
            using (CanvasLinearGradientBrush rim = new(ds, Stops(
                (0.0, Rgba(255, 255, 255, 0.13)), (0.5, Rgba(255, 255, 255, 0.0))),
                CanvasEdgeBehavior.Clamp, CanvasAlphaMode.Straight)
            {
                StartPoint = P(0, by), EndPoint = P(0, by + Hb),
            })
            {
                ds.FillRectangle(pill, rim);
            }
            // the mark turns a step every 7s
            var since = Math.Max(0, t - (branding.BadgeIn + 1.4));
            var cycles = Math.Floor(since / 7);
            var cycleT = since % 7;
            // With 14 rays there are 28 slices, so a spin of 1/14 moves every ray one ray over.
            // Each cycle therefore steps the pattern into its own shape again, plus a slow drift
            // of 0.0025 perimeter per second. Converge is 1, so all rays are fully formed.
            Mark(ds, bx + m.Inset, by + m.Inset, m.Ms, 1,
                (cycles + FreeBranding.IoBack(FreeBranding.Seg(cycleT, 0, 0.7), 1.6)) / 14 + (t * 0.0025), 14, 1,
                Rgba(12, 18, 34));   // dark dot
            // The text waits until the capsule is a quarter expanded, and fades with the badge.
            double texts = vis * FreeBranding.Seg(exp, 0.25, 1.0);
            if (texts > 0)
            using (ds.CreateLayer((float)texts))
            {
                // Text starts after the mark plus a gap of 24 % of the height; the wordmark
                // follows "Made with" with a gap of 15 %.
                double textX = bx + m.Inset + m.Ms + (Hb * 0.24);
                DrawText(ds, madeLayout!, textX, cy + (m.MadeSize * 0.35) + (Hb * 0.015),
                    Rgba(255, 255, 255, 0.74));
                DrawText(ds, wordLayout!, textX + madeWidth + (Hb * 0.15),
                    cy + (m.WordSize * 0.25) + (Hb * 0.02), Rgba(255, 255, 255));
            }
            // For the first 1.1 s of each cycle, a diagonal band 1.2 heights wide sweeps from left
            // of the capsule to past its right end.
            if (since > 0 && cycleT < 1.1)   // the glint rides on top
            {
                var glintX = FreeBranding.Lerp(bx - (Hb * 1.5), W - margin + (Hb * 0.5), FreeBranding.InOutCubic(cycleT / 1.1));
                using CanvasLinearGradientBrush s2 = new(ds, Stops(
                    (0.0, Rgba(255, 255, 255, 0)), (0.5, Rgba(220, 240, 255, 0.28)),
                    (1.0, Rgba(255, 255, 255, 0))), CanvasEdgeBehavior.Clamp, CanvasAlphaMode.Straight)
                {
                    StartPoint = P(glintX, by), EndPoint = P(glintX + (Hb * 1.2), by + Hb),
                };
                ds.FillRectangle(pill, s2);
            }
        }
        // The border is at least 1 px, and thickens with S.
        float borderW = MathF.Max(1, S / 900);
        using CanvasLinearGradientBrush border = new(ds, Stops(
            (0.0, Rgba(255, 255, 255, 0.42)), (1.0, Rgba(255, 255, 255, 0.08))),
            CanvasEdgeBehavior.Clamp, CanvasAlphaMode.Straight)
        {
            StartPoint = P(0, by), EndPoint = P(0, by + Hb),
        };
        // The stroke rectangle is inset by half the stroke width, so the border lies inside the
        // capsule.
        using (var line = CanvasGeometry.CreateRoundedRectangle(ds,
            new CanvasRect(bx + (borderW / 2), by + (borderW / 2), bw - borderW, Hb - borderW),
            F(Hb / 2), F(Hb / 2)))
            ds.DrawGeometry(line, border, F(borderW));
        var inner = new CanvasRect(bx + borderW, by + borderW, bw - (2 * borderW), Hb - (2 * borderW));
        // Perimeter of the inner capsule: two straight runs plus one full circle. For a 300×60
        // inner box this is 2·240 + π·60 ≈ 668.5.
        var turns = (2 * (inner.Width - inner.Height)) + (Math.PI * inner.Height);
        // The spot goes round once every 1/0.24 ≈ 4.17 s.
        var spot = (t * 0.24) % 1 * turns;
        using var innerShape = CanvasGeometry.CreateRoundedRectangle(ds, inner, F(inner.Height / 2),
            F(inner.Height / 2));
        Glow(ds, Hb * 0.22, Sky, d =>
        {
            // Three passes share one glow: a wide dim trail, a medium one and a thin bright head.
            foreach ((double width, double alpha, double mul) run in new[]
            {
                (0.2, 0.22, 1.6), (0.1, 0.55, 1.2), (0.045, 0.95, 1.0),
            })
            {
                // Each dash is a fixed fraction of the perimeter, and the dash plus its gap add up
                // to exactly one perimeter, so each pass shows one moving dash.
                var dashLen = turns * run.width;
                // Custom dash lengths are in stroke-width units, so lengths are divided by the
                // stroke width, which is max(1.5, S/560)·mul. At S = 1080 and mul 1 that is 1.93.
                // The offset subtracts spot to move the dash around.
                var dashes = new CanvasStrokeStyle
                {
                    StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round,
                    DashCap = CanvasCapStyle.Round,
                    CustomDashStyle =
                    [
                        F(dashLen / Math.Max(0.001, Math.Max(1.5, S / 560) * run.mul)),
                        F((turns - dashLen) / Math.Max(0.001, Math.Max(1.5, S / 560) * run.mul)),
                    ],
                    DashOffset = F((dashLen - spot) / Math.Max(0.001, Math.Max(1.5, S / 560) * run.mul)),
                };
                using (dashes)
                    d.DrawGeometry(innerShape, Rgba(160, 225, 255, run.alpha),
                        F(Math.Max(1.5, S / 560) * run.mul), dashes);
            }
        });
        // The transform is restored here, before the layer from the start of the method closes.
        ds.Transform = save;
    }

    // ── outro (wordmark bloom, black preserved) ────────────────────────────

    private static double LetterAt(int i) => 1.98 + (i * 0.075);

    /// <summary>
    /// Lockup placement measured once from real glyph widths and cached for every outro frame.
    /// </summary>
    private CanvasTextLayout? lockupLetter;
    private double lockupTx, lockupMx, lockupBase, lockupTop, lockupBottom, lockupMy, lockupSide, lockupFs;
    private (CanvasTextLayout Layout, double Ox, double W, CanvasGeometry Geom)[]? letters;

    /// <summary>
    /// Each letter gets its own layout, so it can be scaled and flashed independently. The
    /// positions repeat Lockup's layout with the measured width instead of the estimate.
    /// </summary>
    private void MeasureLockup(ICanvasResourceCreator creator)
    {
        if (letters is not null) return;
        var lay = lockup;
        // per-letter advances with the wordmark's tracking
        var groups = new List<(CanvasTextLayout Layout, double Ox, double W, CanvasGeometry Geom)>();
        double advance = 0;
        foreach (var ch in lay.Letters)
        {
            var layout = Text(creator, ch.ToString(), lay.Fs,
                Microsoft.UI.Text.FontWeights.SemiBold);
            float gr = Width(layout);
            groups.Add((layout, advance, gr, CanvasGeometry.CreateText(layout)));
            // Tracking (negative) is added after every letter, so the last one is removed from the
            // group width.
            advance += gr + lay.Track;
        }
        var group = advance - lay.Track;
        double side = lay.Side;
        double mx, my, tx, base_, top, bottom;
        // Landscape: the mark sits left of the text, 40 % of a side apart, and the row is centred.
        // Portrait: the mark sits above the text, each centred on its own.
        if (!lay.Vertical)
        {
            double gap = side * 0.4;
            mx = (W - (side + gap + group)) / 2;
            my = (H / 2f) - (side / 2);
            tx = mx + side + gap;
            base_ = my + (side / 2) + (0.27 * lay.Fs);
            top = my - (lay.Fs * 0.5);
            bottom = my + side + (lay.Fs * 0.62);
        }
        else
        {
            my = (H / 2f) - side;
            mx = (W - side) / 2;
            tx = (W - group) / 2;
            base_ = my + side + (lay.Fs * 0.3) + (lay.Fs * 0.74);
            top = my - (lay.Fs * 0.42);
            bottom = base_ + (lay.Fs * 0.55);
        }
        // The whole top-to-bottom span, including room for MADE WITH and the sub-line, is
        // re-centred on the frame's vertical middle; x positions are not shifted.
        double dy = (H / 2f) - ((top + bottom) / 2);
        my += dy;
        base_ += dy;
        top += dy;
        bottom += dy;
        lockupMx = mx; lockupMy = my; lockupTx = tx; lockupBase = base_;
        lockupTop = top; lockupBottom = bottom; lockupSide = side; lockupFs = lay.Fs;
        // Letter x offsets are stored as absolute positions.
        letters = groups.Select(g => (g.Layout, tx + g.Ox, g.W, g.Geom)).ToArray();
    }

    private void DrawOutro(CanvasDrawingSession ds, double u, CanvasBitmap frame)
    {
        // Measuring here, before any use of letters, is what makes the null-forgiving access
        // further down hold.
        MeasureLockup(ds);
        // out_ eases the opening change over the first 0.95 s.
        double out_ = FreeBranding.InOutCubic(FreeBranding.Seg(u, 0, 0.95));
        // deep-sky ambience
        if (out_ > 0)
        {
            // The ambience glow comes from below the frame and sways sideways by up to 6 % of S.
            var cOut = P(W / 2f + (Math.Sin(u * 0.7) * S * 0.06), H * 1.08);
            Radial(ds, cOut, Math.Max(W, H) * 0.85,
                (0, Rgba(31, 74, 255, 0.62 * out_)), (0.32, Rgba(41, 133, 255, 0.22 * out_)),
                (0.7, Rgba(20, 40, 120, 0.08 * out_)), (1, Rgba(0, 0, 0, 0)));
            Radial(ds, P(W / 2f, -H * 0.1), S * 0.9,
                (0, Rgba(92, 199, 255, 0.08 * out_)), (1, Rgba(0, 0, 0, 0)));
        }
        // the mark moves from the intro's tile to its place in the lockup
        double tSlab = FreeBranding.InOutCubic(FreeBranding.Seg(u, 1.75, 2.4));
        double tile = 0.3 * S;
        double sizeMk = FreeBranding.Lerp(tile, lockupSide, tSlab);
        double xm = FreeBranding.Lerp((W - tile) / 2, lockupMx, tSlab);
        double ym = FreeBranding.Lerp((H - tile) / 2, lockupMy, tSlab);
        var dot = P(xm + (0.62 * sizeMk), ym + (0.6 * sizeMk));
        // r is the mark's dot diameter (17 % of the side). The slab shrinks to this size and the
        // ring starts at r/2.
        double r = sizeMk * 0.17;
        double shakeX = 0;
        double shakeY = 0;
        // Only letters 0–4 shake the scene. Each shake starts 0.14 s after its landing, lasts 0.4
        // s and decays as e^(−13t); at S = 1080 its peak amplitude is about 4.9 px.
        for (int i = 0; i < 5; i++)   // letter impacts shake the scene
        {
            double at = u - (LetterAt(i) + 0.14);
            if (at <= 0 || at >= 0.4) continue;
            double amp = S * 0.0045 * Math.Exp(-at * 13);
            shakeY += amp * Math.Sin(at * 75);
            shakeX += amp * 0.4 * Math.Sin(at * 61 + i);
        }
        var save = ds.Transform;
        // The shake offset applies to the mark, slab, ring, letters and sweep; it is dropped again
        // before MADE WITH.
        ds.Transform = Matrix3x2.CreateTranslation((float)shakeX, (float)shakeY) * save;
        // The mark gathers over u = 0.85–1.55 with no dot. The later spin of 1/30 equals one ray
        // period for 30 rays.
        double markIn = FreeBranding.OutCubic(FreeBranding.Seg(u, 0.85, 1.55));
        if (markIn > 0)
            Mark(ds, xm, ym, sizeMk, markIn, FreeBranding.IoBack(FreeBranding.Seg(u, 3.05, 3.7), 1.6) / 30, 30);
        // Over u = 0.8–1.6 the slab shrinks from the frame size (reduced to 58 % by out_) to an r
        // × r square and moves from near the frame centre to the dot.
        double bfold = FreeBranding.InOutQuart(FreeBranding.Seg(u, 0.8, 1.6));
        double slabW = FreeBranding.Lerp(W * FreeBranding.Lerp(1, 0.58, out_), r, bfold);
        double slabH = FreeBranding.Lerp(H * FreeBranding.Lerp(1, 0.58, out_), r, bfold);
        var slabX = FreeBranding.Lerp(W / 2f, dot.X, bfold);
        double slabY = FreeBranding.Lerp(H / 2f - (0.015 * S * out_), dot.Y, bfold);
        // A minimum of 0.5 keeps the rectangle from reaching zero size.
        var slab = new CanvasRect(slabX - (slabW / 2), slabY - (slabH / 2), Math.Max(0.5, slabW),
            Math.Max(0.5, slabH));
        // The corner radius ends at r/2, making the slab a disc the size of the mark's dot. It is
        // capped at half the smaller side.
        double rSlab = Math.Min(FreeBranding.Lerp(0.035 * S * out_, r / 2, bfold),
            Math.Min(slabW, slabH) / 2);
        // the video folds into a rounded slab that lands on the mark's dot
        // and fades to black there
        using (CanvasGeometry shape = CanvasGeometry.CreateRoundedRectangle(ds, slab, F(Math.Max(0, rSlab)), F(Math.Max(0, rSlab))))
        {
            // The video inside the slab fades to black over u = 1.5–1.75.
            double tClip1 = FreeBranding.Seg(u, 1.5, 1.75);
            if (bfold < 1)   // soft drop shadow while the slab folds
            {
                using var cmd = new CanvasCommandList(ds);
                using (var mds = cmd.CreateDrawingSession()) mds.FillGeometry(shape, Colors.Black);
                using var drop = new ShadowEffect { Source = cmd, BlurAmount = F((S * 0.04 * (1 - bfold)) + 0.1), ShadowColor = Rgba(0, 0, 10, 0.6 * out_) };
                ds.DrawImage(drop, 0, F(S * 0.025 * (1 - bfold)));
            }
            // The black base keeps the slab solid after the video is no longer drawn.
            ds.FillGeometry(shape, Colors.Black);
            using (ds.CreateLayer(1f, shape))
            {
                if (tClip1 < 1)
                    ds.DrawImage(frame, slab, new CanvasRect(0, 0, frame.SizeInPixels.Width, frame.SizeInPixels.Height));
                if (tClip1 > 0)
                    ds.FillRectangle(slab, Rgba(0, 0, 0, tClip1));
            }
            if (out_ > 0 && bfold < 1)   // hairline rim over the slab
                ds.DrawGeometry(shape, Rgba(200, 225, 255, 0.18 * out_ * (1 - bfold)), F(Math.Max(1, S / 900)));
        }
        // a blue ring bursts from the dot
        double tRing = FreeBranding.Seg(u, 1.58, 2.25);
        if (tRing is > 0 and < 1)
        {
            double ring = r / 2 + (S * 0.2 * FreeBranding.OutCubic(tRing));
            ds.DrawEllipse(dot, F(ring), F(ring), Rgba(92, 199, 255, 0.7 * (1 - tRing)),
                F((S * 0.004 * (1 - tRing)) + 1));
        }
        // Indices of letters that have fully landed; only these get the light sweep.
        var landed = new List<int>();
        for (int i = 0; i < letters!.Length; i++)
        {
            var (layout, ox, width, _) = letters[i];
            double at = LetterAt(i);
            if (u < at) continue;
            double tLet = FreeBranding.Seg(u, at, at + 0.32);
            double z = FreeBranding.OutExpo(tLet);
            // Each letter starts at 2.35× and eases to 1× over 0.32 s. Opacity snaps in over its
            // first 0.06 s.
            double sLet = 1 + (1.35 * (1 - z));
            double flash = FreeBranding.Seg(u, at, at + 0.06);
            // A sine bump between 0.12 and 0.3 s after landing stretches x by up to 7 % and
            // squashes y by up to 9 %.
            double squash = Math.Sin(FreeBranding.Seg(u, at + 0.12, at + 0.3) * Math.PI);
            double sx = sLet * (1 + (0.07 * squash)), sy = sLet * (1 - (0.09 * squash));
            // scale about each letter's center
            var unit = Matrix3x2.CreateScale((float)sx, (float)sy)
                       * Matrix3x2.CreateTranslation((float)(ox + width / 2), (float)lockupBase);
            ds.Transform = unit * Matrix3x2.CreateTranslation((float)shakeX, (float)shakeY) * save;
            using (ds.CreateLayer((float)flash))
                DrawText(ds, layout, -width / 2, 0, Colors.White);
            if (tLet < 1)   // shockwave: the glyph expands out and fades
            {
                // A 1.3× echo of the glyph fades from 16 % opacity while the letter lands.
                ds.Transform = Matrix3x2.CreateScale(1.3f) * unit
                               * Matrix3x2.CreateTranslation((float)shakeX, (float)shakeY) * save;
                using (ds.CreateLayer((float)(flash * 0.16 * (1 - tLet))))
                    DrawText(ds, layout, -width / 2, 0, Colors.White);
            }
            // The transform is reset to the shake only, ready for the next letter.
            ds.Transform = Matrix3x2.CreateTranslation((float)shakeX, (float)shakeY) * save;
            if (tLet >= 1)
                landed.Add(i);
        }
        // light sweep across the landed letters
        double tReveal = FreeBranding.Seg(u, 3.05, 3.85);
        if (tReveal is > 0 and < 1 && landed.Count > 0)
        {
            // CreateText geometry uses the layout's own coordinates, with the top at y = 0, so
            // each outline is shifted to its x and raised by its baseline to line up with the
            // drawn letters.
            var parts = landed.Select(i => letters[i])
                .Select(l => l.Geom.Transform(Matrix3x2.CreateTranslation((float)l.Ox, (float)(lockupBase - Baseline(l.Layout)))))
                .ToArray();
            using (var clip = CanvasGeometry.CreateGroup(ds, parts, CanvasFilledRegionDetermination.Winding))
            {
                var (_, ox0, _, _) = letters[^1];
                // Text span from the first letter's start to the end of the last letter.
                double group = ox0 + letters[^1].W - lockupTx;
                // The band travels from 1.5 font sizes before the text to half a font size past
                // its end.
                double band = FreeBranding.Lerp(lockupTx - (lockupFs * 1.5), lockupTx + group + (lockupFs * 0.5), FreeBranding.InOutCubic(tReveal));
                using (ds.CreateLayer(1f, clip))
                using (CanvasLinearGradientBrush sweep = new(ds, Stops(
                    (0.0, Rgba(92, 199, 255, 0)), (0.5, Rgba(92, 199, 255, 0.95)),
                    (1.0, Rgba(92, 199, 255, 0))), CanvasEdgeBehavior.Clamp, CanvasAlphaMode.Straight)
                {
                    StartPoint = P(band, lockupBase - lockupFs), EndPoint = P(band + lockupFs, lockupBase),
                })
                {
                    ds.FillRectangle(0, 0, W, H, sweep);
                }
                foreach (var part in parts) part.Dispose();
            }
        }
        // The shake is dropped here, so MADE WITH and the sub-line stay still.
        ds.Transform = save;
        // MADE WITH above, sub-line under, no glow
        double tAbove = FreeBranding.Seg(u, 2.45, 2.9);
        if (tAbove > 0)
        {
            // Both lines start 14 % of the font size nearer the wordmark and ease outward into
            // place.
            double offAbove = (1 - FreeBranding.OutCubic(tAbove)) * lockupFs * 0.14;
            // The caption is 16 % of the wordmark size, with spacing of 34 % of its own size.
            double madeSize = lockupFs * 0.16;
            using var madeWith = Text(ds, "MADE WITH", madeSize, Microsoft.UI.Text.FontWeights.SemiBold,
                kern: madeSize * 0.34);
            double gw = Width(madeWith) - (madeSize * 0.34);   // visible width: no trailing spacing
            double madeY = lockupTop + offAbove + (madeSize * 0.35);
            using (ds.CreateLayer((float)tAbove))
            {
                DrawText(ds, madeWith, (W / 2f) - (gw / 2), madeY,
                    Rgba(255, 255, 255, 0.55));
                double sub = lockupFs * 0.2;
                // A separate single-line layout lets different character ranges take different
                // colours.
                using var subLine = new CanvasTextLayout(ds, "Your AI motion designer   ·   alletra.example",
                    new CanvasTextFormat { FontFamily = Family, FontSize = (float)sub,
                        FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                        WordWrapping = CanvasWordWrapping.NoWrap }, 10_000, 10_000);
                subLine.SetColor(0, "Your AI motion designer".Length, Rgba(255, 255, 255, 0.66));
                // The separator is exactly seven characters (three spaces, a dot, three spaces);
                // the run colours depend on that count.
                subLine.SetColor("Your AI motion designer".Length, 7, Rgba(255, 255, 255, 0.3));
                subLine.SetColor("Your AI motion designer".Length + 7, "alletra.example".Length, Sky);
                // The sub-line fades in over 2.6–3.05 s, nested inside the caption layer, so the
                // two opacities multiply.
                using (ds.CreateLayer((float)FreeBranding.Seg(u, 2.6, 3.05)))
                    DrawText(ds, subLine, (W / 2f) - (Width(subLine) / 2f), lockupBottom - offAbove + (sub * 0.35),
                        Colors.White);
            }
        }
    }

    // ── layout records ─────────────────────────────────────────────────────

    private sealed class Badge
    {
        /// <summary>
        /// Capsule height. For S = 1080 it is 75.6, and never less than 30 px.
        /// </summary>
        public readonly double H;
        public readonly double M;
        public readonly double Ms;
        public readonly double Inset;
        public readonly double MadeWidth;
        public readonly double WordWidth;
        public readonly double Full;
        public readonly double MadeSize;
        public readonly double WordSize;
        public readonly string Made = "Made with";
        public readonly string Wordmark = "alletra";

        public Badge(double s)
        {
            // Margin 3.4 % of S; the mark is 56 % of the height, centred with an inset of 22 %.
            H = Math.Max(30, 0.07 * s);
            M = 0.034 * s;
            MadeSize = H * 0.29;
            WordSize = H * 0.39;
            Ms = H * 0.56;
            Inset = (H - Ms) / 2;
            // Widths here are estimated from font size; DrawBadge computes its capsule width from
            // the measured text instead.
            MadeWidth = MadeSize * 4.9;
            WordWidth = WordSize * 2.55;
            Full = Inset + Ms + (H * 0.24) + MadeWidth + (H * 0.15) + WordWidth + (H * 0.36);
        }
    }

    private sealed class Lockup
    {
        public readonly bool Vertical;
        public readonly double Fs;
        public readonly double Side;
        public readonly double Mx;
        public readonly double My;
        public readonly double Tx;
        public readonly double Base;
        public readonly double Top;
        public readonly double Bottom;
        public readonly double Track;
        public readonly string Letters = "alletra";

        /// <summary>
        /// Portrait is any aspect ratio below 0.8; 1080×1920 (0.5625) is portrait.
        /// </summary>
        public Lockup(double w, double h, double s)
        {
            Vertical = w / h < 0.8;
            // Portrait sizes the text from the width (19 %), so the word fits across; landscape
            // uses 16 % of S.
            Fs = Vertical ? 0.19 * w : 0.16 * s;
            Track = -0.03 * Fs;
            // Rough width for "alletra". MeasureLockup replaces it with measured advances.
            double group = (Fs * 2.66) + (Track * 4);   // estimated wordmark width
            // The mark is 1.3 font sizes in portrait and 1.02 in landscape.
            Side = Vertical ? Fs * 1.3 : Fs * 1.02;
            double mx, my, tx, base_, top, bottom;
            if (!Vertical)
            {
                double gap = Side * 0.4;
                mx = (w - (Side + gap + group)) / 2;
                my = (h / 2) - (Side / 2);
                tx = mx + Side + gap;
                base_ = my + (Side / 2) + (0.27 * Fs);
                top = my - (Fs * 0.5);
                bottom = my + Side + (Fs * 0.62);
            }
            else
            {
                my = (h / 2) - Side;
                mx = (w - Side) / 2;
                tx = (w - group) / 2;
                base_ = my + Side + (Fs * 0.3) + (Fs * 0.74);
                top = my - (Fs * 0.42);
                bottom = base_ + (Fs * 0.55);
            }
            // The top-to-bottom span is centred vertically; only the y values are shifted.
            double dy = (h / 2) - ((top + bottom) / 2);
            Mx = mx;
            My = my + dy;
            Tx = tx;
            Base = base_ + dy;
            Top = top + dy;
            Bottom = bottom + dy;
        }
    }
}
