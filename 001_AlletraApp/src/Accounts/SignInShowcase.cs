/*
 * Draws one frame of an animated sign-in card with Win2D, computed only from the clock and the
 * canvas size, so nothing is kept between frames. Draw picks the phases from the time: a logo
 * spins in at the canvas centre and fades out while a glowing line (DrawLight) grows from it. The
 * line then glides to the card centre and widens into a rounded shape that grows to the full card.
 * Inside that shape's clip, Scene paints drifting orbs (Orb), a scaled-in MiniEditor with Cursor
 * and Bubble overlays, and rolling captions. When reduced is set, the finished card is shown.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.UI;
using Alletra.App.UI.Onboarding;
using System;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace Alletra.App.Accounts;

// Loop timing (seconds):
// 0.00-0.10 no field; 0.10-0.66 sparkle appears at centre;
// 0.66-1.22 it flattens into the pinned line; 1.22-1.86 rises + slides left;
// 1.86-2.80 the sign-in card forms from it.
internal static class SignInShowcase
{
    private const double SparkleA = 0.1;
    private const double SparkleB = 0.66;
    private const double FlattenA = 0.66;
    private const double FlattenB = 1.22;
    private const double GlideA = 1.22;
    private const double GlideB = 1.86;
    private const double OpenA = 1.86;
    private const double OpenB = 2.8;
    public const double FormAt = 2.75; // card solidifies (ring layer fades)

    public static void Draw(CanvasDrawingSession ds, float width, float height, double clock, bool reduced)
    {
        // Reduced motion uses t = 99, past every phase window, so the final composed card is
        // drawn; the orbs, cursors and subtitle then stay at the t = 99 positions.
        double t = reduced ? 99 : clock;
        bool light = !Theme.Tokens.IsDark;

        // The card is a fixed 430-wide column inset 12 px; its height follows the canvas but never
        // drops below 10.
        var card = new Rect(12, 12, 430, Math.Max(10, height - 24));
        const double A = SparkleA, B = FlattenA, C = GlideA, D = OpenA, E = OpenB; // 2.80

        double open = Kit.InOut(Kit.Seg(t, D, E));
        // prime runs from 1.47 to 1.86, overlapping the glide, so the card's line widens before
        // the card starts to open.
        double prime = Kit.InOut(Kit.Seg(t, 1.47, D)); // starts forming the card early
        var c0 = new Vector2((float)(card.X + card.Width / 2), (float)(card.Y + card.Height / 2));

        if (t >= 1.47)
        {
            // Before opening, the shape is a 2 px line whose width grows with prime. Once open > 0
            // it is full width, and its height grows from 2 to card.Height while the corner radius
            // grows from 1 to 22.
            double h = open <= 0 ? 2 : 2 + (card.Height - 2) * open;
            double w = open <= 0 ? card.Width * prime : card.Width;
            var shape = new Rect(c0.X - w / 2, c0.Y - h / 2, w, h);
            double rr = 1 + 21 * open;
            if (open <= 0)
            {
                DrawLight(ds, shape.Left, shape.Right, shape.Y + 1, 1, light);
            }
            else
            {
                // Scene always paints the whole card; clipping to the growing rounded shape is
                // what makes the card appear to unfold.
                using var shapeGeo = CanvasGeometry.CreateRoundedRectangle(ds, shape, (float)rr, (float)rr);
                using (ds.CreateLayer(1, shapeGeo))
                {
                    Scene(ds, card, shape, t);
                }
                Kit.Stroke(ds, shape, rr, Kit.A(Colors.White, 0.08));
                // The edge lights fade out between 2.45 and 2.90 s, after the card has mostly
                // formed.
                double ringAlpha = 1 - Kit.Seg(t, OpenB - 0.35, 2.90);
                if (ringAlpha > 0.01)
                {
                    // Lights sit on the top and bottom edges, each inset by 20% of the shape width
                    // on both sides.
                    DrawLight(ds, shape.Left + shape.Width * 0.20, shape.Right - shape.Width * 0.20, shape.Top, ringAlpha, light);
                    DrawLight(ds, shape.Left + shape.Width * 0.20, shape.Right - shape.Width * 0.20, shape.Bottom, ringAlpha, light);
                }
            }
        }

        // The animated logo, then the glowing line it flattens into
        if (t < D)
        {
            // draw, fly and rise are the progress values for the sparkle (0.1 to 0.66), flatten
            // (0.66 to 1.22) and glide (1.22 to 1.86) windows.
            double draw = Kit.Seg(t, A, B);
            double fly = Kit.InOut(Kit.Seg(t, B, C));
            double rise = Kit.InOut(Kit.Seg(t, C, D));
            var mid = new Vector2(width / 2f, height / 2f);
            // The line's centre moves from the canvas centre to the card centre as rise advances.
            var target = Vector2.Lerp(mid, c0, (float)rise);
            // Line width is 58 at the start, 220 when the flatten ends, and 258 when the glide
            // ends.
            float fieldW = (float)(58 + 162 * fly + 38 * rise);
            // The logo is only drawn while fly < 0.55, which is also where its layer opacity, 1 -
            // fly / 0.55, reaches zero.
            if (draw > 0 && fly < 0.55)
            {
                // This is an ease-out cubic plus a sine bump, so it overshoots. For example, draw
                // = 0.6 gives 0.936 + 0.114 ≈ 1.05, and draw = 1 gives 1 again. The rotation below
                // therefore clamps it to 1.
                double u = 1 - Math.Pow(1 - draw, 3) + Math.Sin(draw * Math.PI) * 0.12;
                // The logo grows from 17.4 px (u = 0) to 58 px (u = 1), then shrinks by up to 60%
                // as fly advances.
                float appear = 58f * (float)(0.3 + 0.7 * u) * (float)(1f - fly * 0.6);
                var rsave = ds.Transform;
                // The logo turns about the canvas centre from -2.09 rad to 0. The rotation is
                // composed onto the caller's transform, which is restored after the layer.
                ds.Transform = Matrix3x2.CreateRotation((float)((1 - Math.Min(1, u)) * -2.09), mid) * rsave;
                // Opacity reaches full at draw = 1/3 and then falls as fly moves toward 0.55.
                using (var fade = ds.CreateLayer((float)(Math.Min(1, draw * 3) * (1 - fly / 0.55))))
                {
                    var ls = new Rect(mid.X - appear / 2, mid.Y - appear / 2, appear, appear);
                    if (light)
                    {
                        // On the light theme the logo sits on a dark tile padded by 30% of its
                        // size on each side, with corners at 24% of the tile width.
                        double pad = appear * 0.3;
                        Rect ins = new(ls.X - pad, ls.Y - pad, ls.Width + 2 * pad, ls.Height + 2 * pad);
                        ds.FillRoundedRectangle(ins, (float)(ins.Width * 0.24), (float)(ins.Width * 0.24), Kit.C(0.05, 0.05, 0.07, 1));
                        AlletraLogo.Draw(ds, ls, Colors.White, Colors.Black, 1, 1, null);
                    }
                    else
                    {
                        AlletraLogo.Draw(ds, ls, Colors.White, Colors.Black, 1, 1, null);
                    }
                }
                ds.Transform = rsave;
            }
            if (fly > 0.10)
            {
                // The line's alpha ramps from 0 at fly = 0.10 to 1 at fly = 0.40, then fades over
                // 1.76 to 1.86 s while the card's own line takes over.
                DrawLight(ds, target.X - fieldW / 2, target.X + fieldW / 2, target.Y, (float)Math.Min(1, ((fly - 0.10) / 0.30)) * (float)(1 - Kit.Seg(t, 1.76, 1.86)), light);
            }
        }
    }

    private static void DrawLight(CanvasDrawingSession ds, double x0, double x1, double y, double alpha, bool onLight = false)
    {
        // Spans under 2 px and near-invisible alpha are skipped entirely.
        if (x1 - x0 < 2 || alpha <= 0.01)
        {
            return;
        }
        // Dark: cool neon core on black. Light: deep blue core on white (no white-center fade).
        var ribbon = onLight ? Kit.C(0.12, 0.44, 0.88, 1) : Colors.White;
        var glow = onLight ? Kit.C(0.40, 0.66, 1.00, 1) : Kit.C(0.55, 0.78, 1.00, 1);
        // The stops fade to transparent at both ends and keep the ribbon colour for the middle
        // 16%, so the line tapers at its tips.
        var stops = new[] {
            new CanvasGradientStop { Position = 0f, Color = Kit.A(glow, 0) },
            new CanvasGradientStop { Position = 0.18f, Color = glow },
            new CanvasGradientStop { Position = 0.42f, Color = ribbon },
            new CanvasGradientStop { Position = 0.58f, Color = ribbon },
            new CanvasGradientStop { Position = 0.82f, Color = glow },
            new CanvasGradientStop { Position = 1f, Color = Kit.A(glow, 0) }
        };
        using var h = new CanvasLinearGradientBrush(ds, stops)
        { StartPoint = new Vector2((float)x0, 0), EndPoint = new Vector2((float)x1, 0), Opacity = (float)alpha };
        // There are three halo bands, 21, 14 and 7 px tall, centred on y at 10% alpha each. They
        // overlap, so the glow is brightest near the core.
        for (int i = 3; i >= 1; i--)
        {
            using var halo = new CanvasLinearGradientBrush(ds, stops)
            { StartPoint = new Vector2((float)x0, 0), EndPoint = new Vector2((float)x1, 0), Opacity = (float)(alpha * 0.1) };
            ds.FillRectangle(new Rect(x0, y - i * 3.5, x1 - x0, i * 7d), halo);
        }
        // A 2 px rounded core is drawn last, on top of the halos, at full alpha.
        ds.FillRoundedRectangle(new Rect(x0, y - 1, x1 - x0, 2), 1, 1, h);
    }

    private static void Orb(CanvasDrawingSession ds, double cx, double cy, double size, Color color, double alpha)
    {
        // The radial brush runs from 0.55 × alpha at the centre to transparent at the circle's
        // edge, so each orb has no hard rim.
        using var b = new CanvasRadialGradientBrush(ds, Kit.A(color, 0.55 * alpha), Kit.A(color, 0))
        { Center = new Vector2((float)cx, (float)cy), RadiusX = (float)(size / 2), RadiusY = (float)(size / 2) };
        ds.FillCircle(new Vector2((float)cx, (float)cy), (float)(size / 2), b);
    }

    // The card born from the sparkle: drifting orbs behind a mini editor,
    // with a headline and a rolling subtitle. Clipped by caller.
    private static void Scene(CanvasDrawingSession ds, Rect card, Rect shape, double t)
    {
        // The editor emerges between 2.11 and 3.15 s, so it finishes after the card outline has
        // opened.
        double emerge = Kit.OutCubic(Kit.Seg(t, OpenA + 0.25, OpenB + 0.35));
        double cx = card.X + card.Width / 2;
        double cy = card.Y + card.Height / 2;

        // Dark base, then colourful drifting orbs.
        ds.FillRectangle(card, Kit.C(0.03, 0.03, 0.045, 1));
        // The orbs keep drifting on sine and cosine paths, so the card stays in motion after the
        // opening ends.
        Orb(ds, cx + Math.Sin(t * 0.21) * 90 - 40, cy + Math.Cos(t * 0.17) * 70 - 110, 380, Kit.C(0.12, 0.40, 1.00, 1), 1);
        Orb(ds, cx + Math.Cos(t * 0.18) * 100 + 70, cy + Math.Sin(t * 0.23) * 80 + 40, 340, Kit.C(0.05, 0.20, 0.75, 1), 1);
        Orb(ds, cx + Math.Sin(t * 0.27 + 2) * 120, cy + Math.Cos(t * 0.20 + 1) * 120 + 150, 200, Kit.C(0.97, 0.72, 0.17, 1), 0.5);
        float z = (float)(0.94 + 0.06 * emerge);
        var s = ds.Transform;
        // The scale (0.94 to 1) is centred on (cx, cy - 56), the centre of the 236-tall editor
        // rect below. This makes the editor zoom in place.
        ds.Transform = Matrix3x2.CreateScale(z, z, new Vector2((float)cx, (float)(cy - 56))) * s;
        using (var form = ds.CreateLayer((float)emerge))
        {
            MiniEditor(ds, new Rect(cx - 165, cy - 56 - 118, 330, 236), t);
        }
        ds.Transform = s;

        // Captions live inside the card, bottom-left.
        double capReveal = Kit.OutCubic(Kit.Seg(t, 2.31, 3.40));
        using (var capSave = ds.CreateLayer((float)capReveal))
        {
            float tx = (float)card.X + 30f;
            float by = (float)(card.Bottom - 30);

            using (var headline = Kit.Font(30, "bold"))
            {
                headline.VerticalAlignment = Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Center;
                ds.DrawText("Make it together.", new Rect(tx, by - 70, card.Width - 60, 44), Colors.White, headline);
            }

            // Subtitle line cycles through product promises, vertical roll between lines.
            int i = (int)(t / 3.4) % Lines.Length;
            // f runs over the first 0.5 s of each 3.4 s period and drives the roll.
            double f = Kit.OutCubic(Kit.Seg(t % 3.4, 0, 0.5));
            using var sub = Kit.Font(14, "regular");
            sub.VerticalAlignment = Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Top;
            var clip = new Rect(tx, by - 24, card.Width - 60, 20);
            // This clip is 20 px tall, so lines sliding in or out are cut off at the caption band.
            using (ds.CreateLayer(1, clip))
            {
                // The incoming line rises from 7 px below; its alpha, 0.62·f², keeps it faint
                // early in the roll.
                ds.DrawText(Lines[i], new Rect(tx, by - 24 + 7 * (1 - f), clip.Width, 20), Kit.A(Colors.White, 0.62 * f * f), sub);
                // The outgoing line is fully gone at f ≈ 0.45, before the new line has settled.
                double gone = Math.Min(1, f * 2.2);
                if (gone < 1)
                {
                    // Adding Lines.Length before the modulo makes index 0 wrap to the last line.
                    ds.DrawText(Lines[(i + Lines.Length - 1) % Lines.Length], new Rect(tx, by - 24 - 6 * gone, clip.Width, 20), Kit.A(Colors.White, 0.62 * (1 - gone)), sub);
                }
            }
        }
    }

    private static readonly string[] Lines =
        ["Edit the same project, live.", "Feedback pinned to the exact frame.", "Recordings stay on your PC until you share."];

    // The mini editor: a timeline panel with live cursors, and an export
    // strip where comment pins fire and pop their bubbles.
    private static void MiniEditor(CanvasDrawingSession ds, Rect r, double t)
    {
        // The editor runs its own 8 s loop; for example, t = 10 gives play = 0.25.
        double play = (t % 8.0) / 8.0;

        Kit.Shadow(ds, r, 20, 30, 16, 0.5);
        Kit.Round(ds, r, 20, Kit.A(Colors.White, 0.06));
        Kit.Stroke(ds, r, 20, Kit.A(Colors.White, 0.10), 1);

        // Timeline panel: window dots, a side list, rows and clip blocks.
        var timeline = new Rect(r.X + 12, r.Y + 12, r.Width - 24, 158);
        using (var aurora = Kit.Diagonal(ds, timeline,
            Kit.C(0.12, 0.15, 0.27, 1), Kit.C(0.17, 0.12, 0.30, 1)))
        {
            Kit.Round(ds, timeline, 12, aurora);
        }
        using var timelineClip = Microsoft.Graphics.Canvas.Geometry.CanvasGeometry.CreateRoundedRectangle(ds, timeline, 12, 12);
        using (ds.CreateLayer(1, timelineClip))
        {
            double bx = timeline.X + 12, by = timeline.Y + 12;
            // Three coloured dots, each 9 px apart, form the window controls.
            foreach (var c in new[] { Kit.C(1, 0.3, 0.3, 1), Kit.C(1, 0.8, 0.2, 1), Kit.C(0.3, 0.85, 0.4, 1) })
            {
                ds.FillCircle((float)bx + 2.5f, (float)by + 2.5f, 2.5f, Kit.A(c, 0.8));
                bx += 9;
            }
            bx = timeline.X + 12;
            // These are five side-list bars; the second one is highlighted.
            for (int i = 0; i < 5; i++)
            {
                Kit.Round(ds, new Rect(bx, by + 16 + i * 11, 46, 6), 2,
                    Kit.A(Colors.White, i == 1 ? 0.35 : 0.12));
            }
            double rows = bx + 54;
            Kit.Round(ds, new Rect(rows, by + 16, 120, 9), 3, Kit.A(Colors.White, 0.22));
            Kit.Round(ds, new Rect(rows, by + 31, 170, 6), 2, Kit.A(Colors.White, 0.10));
            Kit.Round(ds, new Rect(rows, by + 43, 150, 6), 2, Kit.A(Colors.White, 0.10));
            Kit.Round(ds, new Rect(rows, by + 57, 76, 44), 6, Kit.A(Kit.Blue, 0.6));
            Kit.Round(ds, new Rect(rows + 82, by + 57, 76, 44), 6, Kit.A(Colors.White, 0.08));
            // Each cursor uses different sine and cosine rates on x and y, so the two paths do not
            // move in step.
            Cursor(ds, timeline.X + 150 + Math.Sin(t * 0.7) * 70, timeline.Y + 70 + Math.Cos(t * 0.9) * 34,
                "Sam", Kit.C(0.30, 0.55, 1.00, 1));
            Cursor(ds, timeline.X + 80 + Math.Cos(t * 0.55 + 1.5) * 60, timeline.Y + 95 + Math.Sin(t * 0.8 + 0.7) * 28,
                "Priya", Kit.C(1.00, 0.45, 0.40, 1));
        }

        // Export progress strip (single track).
        double px = r.X + 12, pw = r.Width - 24, ey = r.Y + 12 + 158 + 26;
        Kit.Round(ds, new Rect(px, ey - 2, pw, 4), 2, Kit.A(Colors.White, 0.12));
        // A minimum width of 4 keeps a visible stub at play = 0.
        double fillW = Math.Max(4, pw * play);
        using (var pg = Kit.Gradient(ds, px, 0, px + pw, 0,
            Kit.C(0.12, 0.44, 1.00, 1), Kit.C(0.38, 0.70, 1.00, 1)))
        {
            Kit.Round(ds, new Rect(px, ey - 2, fillW, 4), 2, pg);
        }
        foreach (var q in Pins)
        {
            // age is measured in loop fractions. A pin stays fresh for 0.16 of the loop, which is
            // 1.28 s. For example, the 0.20 pin is fresh while t % 8 is between 1.6 and 2.88.
            double age = play - q.At;
            bool fresh = age >= 0 && age < 0.16;
            // The pulse peaks at age 0.02 and is zero beyond 1/12 on either side, so the pin
            // radius peaks at 9 × 1.35 = 12.15.
            double pulse = fresh ? Math.Max(0, 1 - Math.Abs(age - 0.02) * 12) : 0;
            double x = px + pw * q.At; // pin stays where it fired
            double cyp = ey - 14 + 9;
            float rpin = (float)(9 * (1 + pulse * 0.35));
            // Pins not yet reached are drawn at full colour; pins past their fresh window drop to
            // 55% alpha.
            ds.FillCircle((float)x, (float)cyp - 9 + 9, rpin,
                age > 0.16 ? Kit.A(q.Color, 0.55) : q.Color);
            if (fresh)
            {
                ds.DrawCircle((float)x, (float)cyp, rpin,
                    Kit.A(Colors.White, 0.9), 1.5f);
            }
            using (var pf = Kit.Font(7, "bold", true))
            {
                ds.DrawText(q.Initials, new Rect(x - 12, cyp - 9, 24, 18),
                    Colors.White, pf);
            }
            if (fresh)
            {
                // the comment speech bubble drops in above its pin
                double pop = Kit.OutCubic(Math.Min(1, age / 0.03));
                // The bubble pops in over age 0 to 0.03. It starts fading once age passes 0.16 -
                // 1/14 ≈ 0.089 and reaches zero when the pin stops being fresh.
                double fade = Math.Min(1, (0.16 - age) * 14) * pop;
                // The 130 width matches the widest bubble: "Love this transition" gives 20 × 5.6 +
                // 18 = 130, so the clamp keeps every bubble inside the strip.
                Bubble(ds, Math.Clamp(x - 50, px, px + pw - 130), ey - 46,
                    q.Text, q.Color, fade);
            }
        }
        // The scrub head tracks the same play value as the fill, so pins fire as the head passes
        // them.
        ds.FillCircle((float)(px + pw * play), (float)ey,
            5.5f, Colors.White); // scrub head
    }

    private static void Cursor(CanvasDrawingSession ds, double x, double y, string name, Color color)
    {
        var l = new Vector2((float)x, (float)y);
        // These are the arrow outline points relative to the tip, which sits at (x, y).
        var pts = new (float, float)[] {
            (0, 0), (0, 15), (3.6f, 11.6f), (6.2f, 17.4f), (8.6f, 16.4f), (6.1f, 10.8f), (11, 10.8f) };
        using var body = CanvasGeometry.CreatePolygon(ds, pts.Select(p => new Vector2(l.X + p.Item1, l.Y + p.Item2)).ToArray());
        ds.FillGeometry(body, color);
        using var namef = Kit.Font(9, "semibold", true);
        // The label width is estimated from the character count; for example, "Priya" gives 5 × 6
        // + 12 = 42.
        var b = new Rect(x + 10, y + 11, name.Length * 6 + 12, 15);
        Kit.Round(ds, b, 7.5, color);
        ds.DrawText(name, b, Colors.White, namef);
    }

    // A one-line comment bubble above a pin: rounded, soft shadow,
    // dark fill with a tinted outline.
    private static void Bubble(CanvasDrawingSession ds, double x, double y, string text, Color color, double alpha)
    {
        using var f = Kit.Font(10.5, "medium");
        // Width is estimated at 5.6 px per character plus 18, not measured from the text.
        double w = text.Length * 5.6 + 18;
        var b = new Rect(x, y, w, 24);
        using (ds.CreateLayer((float)alpha))
        {
            Kit.Shadow(ds, b, 9f, 6f, 3f, 0.4);
            Kit.Round(ds, b, 9, Kit.Gray(0.12, 0.95));
            Kit.Stroke(ds, b, 9, Kit.A(color, 0.5), 1);
            ds.DrawText(text, new Rect(x + 9, y, w - 9, 24), Colors.White, f);
        }
    }

    /// <summary>
    /// At is the pin's position as a fraction of the 8 s editor loop and of the strip width.
    /// </summary>
    private sealed record Pin(double At, string Initials, Color Color, string Text);

    /// <summary>
    /// These pins fire at t % 8 = 1.6, 4.16 and 6.56 s. Their windows of 1.28 s each do not
    /// overlap, so only one bubble shows at a time.
    /// </summary>
    private static readonly Pin[] Pins =
    [
        new(0.20, "SC", Kit.C(0.30, 0.55, 1.00, 1), "Zoom in here?"),
        new(0.52, "PR", Kit.C(1.00, 0.45, 0.40, 1), "Love this transition"),
        new(0.82, "AR", Kit.C(0.25, 0.80, 0.60, 1), "Ship it")
    ];
}
