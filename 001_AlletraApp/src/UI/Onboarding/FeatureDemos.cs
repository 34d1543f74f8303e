/*
 * Two onboarding demos drawn with Win2D, each a Demo subclass that takes pointer input (Tap, Move,
 * Leave), advances springs in Step(dt) and draws from their current values in Paint. PolishDemo
 * flips one switch, which springs in a backdrop and insets the screen preview, and sets
 * Stage.Paused once both of its springs settle. DirectorDemo runs a phase machine: a chip tap
 * types an ask out, holds a short "working" beat, then lands one of three results (stat count-up,
 * title slide-in, or zoom) and returns to idle after a delay. Hit rectangles for the switch and
 * chips are computed in Paint and read by Tap and Move, so hit-testing follows the most recent
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Input;
using Windows.Foundation;

namespace Alletra.App.UI.Onboarding;

/// Buttery audio enhancement.
sealed class PolishDemo : Demo
{
    public PolishDemo(Action tried) : base(tried, InputSystemCursorShape.Arrow) { }

    private bool on;
    /// <summary>
    /// p drives the backdrop fade and the screen inset; knob drives the switch knob and its track
    /// colour. Toggle retargets both together, to 0 or 1.
    /// </summary>
    private readonly Spring p = new(0, 0.7, 0.82), knob = new(0, 0.3, 0.7);
    public bool On => on;
    public double Amount => p.Value;
    /// <summary>
    /// Written during Paint and read by Tap and Move; until the first Paint it holds the default
    /// Rect.
    /// </summary>
    private Rect switchRect;
    public Rect SwitchRect => switchRect;

    /// <summary>
    /// Runs on every flip in either direction, clearing Stage.Paused and reporting Tried each time.
    /// </summary>
    public void Toggle()
    {
        on = !on;
        p.Target = on ? 1 : 0; knob.Target = on ? 1 : 0;
        Stage.Paused = false;
        Tried();
    }

    public override void Tap(Vector2 point)
    {
        if (switchRect.Contains(new Point(point.X, point.Y))) Toggle();
    }

    public override void Move(Vector2 point)
    {
        base.Move(point);
        SetCursor(switchRect.Contains(new Point(point.X, point.Y))
            ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
    }

    /// <summary>
    /// Pauses only when both springs sit within 1e-3 of their targets with speed under 1e-3, e.g.
    /// value 0.9995, target 1, velocity 0.0005.
    /// </summary>
    public override void Step(double dt)
    {
        p.Step(dt); knob.Step(dt);
        if (Math.Abs(p.Value - p.Target) < 1e-3 && Math.Abs(p.Velocity) < 1e-3
            && Math.Abs(knob.Value - knob.Target) < 1e-3 && Math.Abs(knob.Velocity) < 1e-3)
            Stage.Paused = true;
    }

    protected override void Paint(CanvasDrawingSession ds, float w, float h)
    {
        // The clamp keeps up to 1.2 of spring overshoot for the inset, while layer opacities clamp
        // again to 0..1.
        var a = (float)Math.Clamp(p.Value, 0, 1.2);
        var full = new Rect(0, 0, w, h);
        ds.FillRectangle(full, Kit.Gray(0.1));
        using (var backdrop = Kit.DemoBackdrop(ds, full))
        using (ds.CreateLayer(Math.Clamp(a, 0f, 1f)))
            ds.FillRectangle(full, backdrop);

        // At a = 1 on an 800x450 canvas this gives (64, 40, 672, 370); at a = 0 the screen fills
        // the canvas.
        var clean = new Rect(64 * a, 40 * a, w - 128 * a, h - 80 * a);
        if (a > 0.01)
            Kit.Shadow(ds, clean, 12 * a, 22, 12, 0.4 * Math.Clamp(a, 0f, 1f));
        // The corner radius scales with a, so corners are square when the effect is off.
        using (var cr = CanvasGeometry.CreateRoundedRectangle(ds, clean, 12 * a, 12 * a))
        using (ds.CreateLayer(1f, cr))
            DemoDrawing.Screen(ds, clean, 0);

        using (var f = Kit.Font(11, "semibold"))
        {
            var label = on ? "With Alletra" : "Raw capture";
            using var tl = new CanvasTextLayout(ds, label, f, 300, 20);
            // Pill anchored 14 px from the bottom-left, with 8 px horizontal and 4 px vertical
            // padding around the label.
            var rect = new Rect(14, h - 14 - (tl.LayoutBounds.Height + 8), tl.LayoutBounds.Width + 16, tl.LayoutBounds.Height + 8);
            Kit.Round(ds, rect, rect.Height / 2, Kit.Gray(0, 0.55));
            ds.DrawTextLayout(tl, (float)(rect.X + 8), (float)(rect.Y + 4), Microsoft.UI.Colors.White);
        }

        using (var f = Kit.Font(12, "semibold"))
        {
            using var lab = new CanvasTextLayout(ds, "Polish", f, 200, 20);
            double innerW = lab.LayoutBounds.Width;
            // For a 40 px label: 10 + 40 + 8 + 38 + 4 = 100 px, placed 14 px from the right edge.
            double pillW = 10 + innerW + 8 + 38 + 4; // pill: padding + label + gap + track + trailing pad
            switchRect = new Rect(w - 14 - pillW, 14, pillW, 30);
            Kit.Round(ds, switchRect, 15, Kit.Gray(0, 0.55));
            ds.DrawTextLayout(lab, (float)(switchRect.X + 10), (float)(switchRect.Y + (30 - lab.LayoutBounds.Height) / 2 - 1), Microsoft.UI.Colors.White);

            // The 38x22 track is right-aligned inside the 30 px pill with 4 px margins.
            var track = new Rect(switchRect.Right - 4 - 38, switchRect.Y + 4, 38, 22);
            double k = Math.Clamp(knob.Value, 0, 1);
            var trackOff = Kit.A(Microsoft.UI.Colors.White, 0.25);
            // Each channel is interpolated linearly from translucent white to the accent by k;
            // because k is clamped to 0..1, the results stay within byte range.
            var trackOn = Windows.UI.Color.FromArgb((byte)(trackOff.A + (255 - trackOff.A) * k),
                (byte)(trackOff.R + (Tokens.Accent.R - trackOff.R) * k),
                (byte)(trackOff.G + (Tokens.Accent.G - trackOff.G) * k),
                (byte)(trackOff.B + (Tokens.Accent.B - trackOff.B) * k));
            Kit.Round(ds, track, 11, trackOn);
            // Uses the unclamped knob value, so overshoot carries the knob past its stops. At 1
            // the 18 px knob spans track.X + 18 to track.X + 36, inside the 38 px track.
            double kx = track.X + 2 + 16 * knob.Value;
            // The darker circle is drawn 1 px lower as a drop shadow under the white knob.
            ds.FillCircle((float)(kx + 9), (float)(track.Y + 12), 9, Kit.A(Microsoft.UI.Colors.Black, 0.2));
            ds.FillCircle((float)(kx + 9), (float)(track.Y + 11), 9, Microsoft.UI.Colors.White);
        }
    }
}

/// Edit by instruction: the mouse walks onto a chip, clicks it (press-scale,
/// label fills the input), types out, "Director is on it", then the screen
/// *lands* — growth count-up + a title fade.
sealed class DirectorDemo : Demo
{
    public DirectorDemo(Action tried) : base(tried, InputSystemCursorShape.Arrow) { }

    private enum Phase { Idle, Typing, Working, Landed }
    /// <summary>
    /// The index chooses the landing in Retarget: 0 is the stat, 1 is the title, 2 is the zoom.
    /// </summary>
    private static readonly string[] Asks =
        { "Make the 17K stat pop", "Add a title", "Zoom into the chart" };
    /// <summary>
    /// Filled in Paint while idle with unscaled chip bounds, so hit tests ignore the hover scale.
    /// </summary>
    private readonly Rect[] chips = new Rect[3];
    public IReadOnlyList<Rect> Chips => chips;
    /// <summary>
    /// Per-chip scale factors; 1 is rest.
    /// </summary>
    private readonly Spring[] hover = { new(1, 0.3, 0.7), new(1, 0.3, 0.7), new(1, 0.3, 0.7) };
    /// <summary>
    /// hoveredChip keeps the last hit so the cursor is set only when it changes.
    /// </summary>
    private int hoveredChip = -1, pressedChip = -1;

    /// <summary>
    /// asked stays set from Ask until the idle reset; landed is set only in the Landed phase;
    /// working is true only in Working.
    /// </summary>
    private int? asked;
    private int typed;
    private bool working;
    private int? landed;
    public int? Asked => asked;
    public bool Working => working;
    public int? Landed => landed;
    public int Count => count;
    public int Typed => typed;
    private int count;
    /// <summary>
    /// Running time passed to the Director glyph for its animation.
    /// </summary>
    private double clock;
    private double phaseAt, typeTimer, countTimer;
    private Phase phase = Phase.Idle;

    private readonly Spring stat = new(0, 0.55, 0.78), title = new(0, 0.55, 0.78);
    private readonly Spring zoom = new(1, 0.55, 0.78), blur = new(0, 0.55, 0.78);

    /// <summary>
    /// Clears any earlier run and starts typing from zero. i must index Asks, because Step reads
    /// Asks[asked] while typing.
    /// </summary>
    public void Ask(int i)
    {
        landed = null; asked = i; typed = 0; count = 0; working = false;
        phase = Phase.Typing; typeTimer = 0;
        Stage.Paused = false;
        Retarget();
    }

    public override void Move(Vector2 p)
    {
        base.Move(p);
        // Matches nothing while an ask is running, so hit is -1 and every chip returns to scale 1.
        int hit = Array.FindIndex(chips, c => asked is null && c.Contains(new Point(p.X, p.Y)));
        if (hit != hoveredChip)
        {
            hoveredChip = hit;
            SetCursor(hit >= 0 ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
        }
        for (int i = 0; i < hover.Length; i++)
            hover[i].Target = (i == hit ? 1.04 : 1.0);
    }

    public override void Leave()
    {
        base.Leave();
        hoveredChip = -1;
        foreach (var s in hover) s.Target = 1;
    }

    /// <summary>
    /// Ignored while a run is active; chips come from the last idle Paint.
    /// </summary>
    public override void Tap(Vector2 p)
    {
        if (asked != null) return;
        int hit = Array.FindIndex(chips, c => c.Contains(new Point(p.X, p.Y)));
        if (hit < 0) return;
        // Snapping below rest and then targeting 1.04 makes the chip spring outward from a pressed
        // size.
        pressedChip = hit;
        hover[hit].Snap(0.95); // hand-written press-in overshoot reads
        hover[hit].Target = 1.04; // "click" — the chip label fills the input
        Ask(hit);
    }

    /// <summary>
    /// landed 0 gives the stat, a 1.03 zoom and blur 2; landed 1 gives the title; landed 2 gives a
    /// 1.9 zoom; null returns everything to rest.
    /// </summary>
    private void Retarget()
    {
        stat.Target = landed == 0 ? 1 : 0;
        title.Target = landed == 1 ? 1 : 0;
        zoom.Target = landed == 2 ? 1.9 : landed == 0 ? 1.03 : 1;
        blur.Target = landed == 0 ? 2 : 0;
    }

    public override void Step(double dt)
    {
        clock += dt;
        stat.Step(dt); title.Step(dt); zoom.Step(dt); blur.Step(dt);
        foreach (var h in hover) h.Step(dt);
        switch (phase)
        {
            case Phase.Typing:
                typeTimer += dt;
                // One character per 0.032 s. The loop catches up after long frames, e.g. dt = 0.1
                // types three characters and carries 0.004 s over.
                while (typeTimer >= 0.032 && typed < Asks[asked!.Value].Length)
                {
                    typeTimer -= 0.032;
                    typed++;
                }
                // asked is non-null here because Typing is entered only through Ask.
                if (typed >= Asks[asked!.Value].Length)
                {
                    phase = Phase.Working; working = true; phaseAt = 0;
                }
                break;
            case Phase.Working:
                phaseAt += dt;
                // After 0.9 s of Working the result lands, the springs retarget, and Tried is
                // reported.
                if (phaseAt >= 0.9)
                {
                    working = false;
                    landed = asked;
                    phase = Phase.Landed; phaseAt = 0; countTimer = 0;
                    Retarget();
                    Tried();
                }
                break;
            case Phase.Landed:
                phaseAt += dt;
                if (landed == 0 && count < 17)
                {
                    countTimer += dt;
                    // The nth step waits (16 + 3n) ms, so 19 ms for the first and 67 ms for the
                    // 17th, about 0.73 s in total; the loop catches up over long frames.
                    while (count < 17 && countTimer >= (16 + (count + 1) * 3) / 1000.0)
                    {
                        countTimer -= (16 + (count + 1) * 3) / 1000.0;
                        count++;
                    }
                }
                // After 2.4 s in Landed, every state returns to idle and the springs go back to
                // rest.
                if (phaseAt >= 2.4 + (landed == 0 ? 0 : 0))
                {
                    landed = null; asked = null;
                    phase = Phase.Idle;
                    Retarget();
                }
                break;
        }
    }

    protected override void Paint(CanvasDrawingSession ds, float w, float h)
    {
        var full = new Rect(0, 0, w, h);
        using (var backdrop = Kit.DemoBackdrop(ds, full))
            ds.FillRectangle(full, backdrop);

        // The preview is inset 54 px horizontally and 34 px vertically.
        var screen = new Rect(54, 34, w - 108, h - 68);
        var pivot = new Vector2(w * 0.68f, h * 0.42f);
        var prev = ds.Transform;
        // Zooms about a fixed point right of and above centre, composed with the incoming
        // transform and restored after the preview is drawn.
        ds.Transform = Matrix3x2.CreateScale((float)zoom.Value, (float)zoom.Value, pivot) * prev;
        if (blur.Value > 0.05)
        {
            // Real gaussian blur: take a snapshot of the screen at rest and
            // re-draw it through GaussianBlurEffect at the animated amount.
            using var cmd = new CanvasCommandList(ds);
            using (var cds = cmd.CreateDrawingSession())
            {
                Kit.Shadow(cds, screen, 8, 16, 8, 0.3);
                DemoDrawing.Screen(cds, screen, 8);
            }
            using var blurFx = new GaussianBlurEffect
            {
                Source = cmd,
                BlurAmount = (float)blur.Value,
                BorderMode = EffectBorderMode.Soft,
            };
            ds.DrawImage(blurFx);
        }
        else
        {
            // Below a blur of 0.05 the preview is drawn directly, without the command list and
            // effect.
            Kit.Shadow(ds, screen, 8, 16, 8, 0.3);
            DemoDrawing.Screen(ds, screen, 8);
        }
        ds.Transform = prev;

        // Centered stat overlay.
        float stV = (float)Math.Clamp(stat.Value, 0, 1.2);
        if (stV > 0.01)
        {
            double a = Math.Clamp(stat.Value, 0, 1);
            var box = new Rect(w / 2 - 170, h / 2 - 62, 340, 108);
            var p0 = ds.Transform;
            // Scales from 0.8 at stV 0 to 1 at stV 1 (1.04 at the 1.2 overshoot), about a point
            // just above the canvas centre.
            ds.Transform = Matrix3x2.CreateScale(0.8f + 0.2f * stV, 0.8f + 0.2f * stV,
                new Vector2(w / 2, h / 2 - 8)) * p0;
            using (ds.CreateLayer((float)a))
            {
                Kit.Shadow(ds, box, 16, 22, 10, 0.45);
                Kit.Round(ds, box, 16, Kit.Gray(0.07, 0.96));
                Kit.Stroke(ds, new Rect(box.X + 0.5, box.Y + 0.5, box.Width - 1, box.Height - 1),
                    15.5, Kit.A(Microsoft.UI.Colors.White, 0.12));
                // Shows the live count from Step, rising from 0 to 17.
                Kit.CenterText(ds, $"{count}K+", w / 2, box.Y + 42, 54, "heavy",
                    Microsoft.UI.Colors.White, 600);
                Kit.CenterText(ds, "new customers this quarter", w / 2, box.Y + 86, 13, "medium",
                    Kit.A(Microsoft.UI.Colors.White, 0.7), 600);
            }
            ds.Transform = p0;
        }

        // Title fades+slides on.
        double tt = Math.Clamp(title.Value, 0, 1.1);
        if (tt > 0.01)
        {
            var box = new Rect(30, h - 74 - 82, 330, 82);
            // At tt 0 the box is shifted left by its right edge plus 20, fully off-canvas; e.g.
            // with Right = 360 the offset is -380 at tt 0, -190 at 0.5 and 0 at 1.
            double slide = -(1 - tt) * (box.Right + 20);
            var p0 = ds.Transform;
            ds.Transform = Matrix3x2.CreateTranslation((float)slide, 0) * p0;
            using (ds.CreateLayer((float)Math.Clamp(tt, 0, 1)))
            {
                Kit.Round(ds, box, 14, Kit.Gray(0.06, 0.94));
                using var tf = Kit.Font(26, "bold");
                ds.DrawText("Q3 Growth Review", (float)(box.X + 20), (float)(box.Y + 14),
                    (float)box.Width, 34, Microsoft.UI.Colors.White, tf);
                Kit.Round(ds, new Rect(box.X + 20, box.Y + 14 + 34 + 3, 64, 3), 1.5, Tokens.Accent);
                using var sf = Kit.Font(12, "regular");
                sf.VerticalAlignment = CanvasVerticalAlignment.Top;
                ds.DrawText("Revenue, customers and what's next", (float)(box.X + 20),
                    (float)(box.Y + 14 + 34 + 3 + 3 + 3),
                    Kit.A(Microsoft.UI.Colors.White, 0.75), sf);
            }
            ds.Transform = p0;
        }

        // Instruction either the live pill or the chips, in the bottom perch.
        if (asked is int ask)
        {
            // The visible text grows with typed, giving the typing effect.
            var shown = Asks[ask].Substring(0, typed);
            using var f = Kit.Font(12.5, "medium");
            using var tl = new CanvasTextLayout(ds, shown, f, 600, 20);
            string tail = working ? "· on it" : "";
            double tailW = working ? 9 + MeasureWidth(ds, tail, 11.5, "regular") : 0;
            double sparkW = 38;
            // E.g. 150 px of text while working with a 30 px tail: tailW = 39, so 38 + 150 + 8 +
            // 39 + 12 = 247 px, centred 14 px above the bottom.
            double pillW = sparkW + Math.Max(tl.LayoutBounds.Width, 0) + (working ? 8 + tailW : 0) + 12;
            var pill = new Rect(w / 2 - pillW / 2, h - 14 - 32, pillW, 32);
            Kit.Round(ds, pill, 16, Kit.Gray(0.08, 0.96));
            ds.DrawRoundedRectangle(new Rect(pill.X + 0.5, pill.Y + 0.5, pill.Width - 1, pill.Height - 1),
                15.5f, 15.5f, working ? Kit.A(Tokens.Accent, 0.8) : Kit.A(Microsoft.UI.Colors.White, 0.12), 1f);
            // The glyph is centred 21 px in from the pill's left edge, and its mood follows
            // working.
            DemoDrawing.Director(ds, new Vector2((float)(pill.X + 12 + 9), (float)(pill.Y + pill.Height / 2)),
                18, working ? DemoDrawing.Mood.Working : DemoDrawing.Mood.Idle, clock);
            ds.DrawTextLayout(tl, (float)(pill.X + 12 + 18 + 8), (float)(pill.Y + (pill.Height - tl.LayoutBounds.Height) / 2 - 1), Microsoft.UI.Colors.White);
            if (working)
            {
                using var tf = Kit.Font(11.5, "regular");
                ds.DrawText("· on it", (float)(pill.X + 12 + 18 + 8 + tl.LayoutBounds.Width + 8),
                    (float)(pill.Y + 1), 80, 30, Kit.A(Microsoft.UI.Colors.White, 0.6), tf);
            }
        }
        else
        {
            // Each chip is 27 px of sparkle and padding, plus the text width, plus 11 px trailing;
            // the row is centred with 8 px gaps.
            var widths = Asks.Select(s => 27 + MeasureWidth(ds, s, 12.0, "medium") + 11).ToArray();
            double total = widths.Sum() + 8 * (Asks.Length - 1);
            double x = w / 2 - total / 2;
            for (int i = 0; i < Asks.Length; i++)
            {
                var chip = new Rect(x, h - 14 - 30, widths[i], 30);
                chips[i] = chip;
                // Hover grows the chip about its center (hand-written scale).
                float sx = (float)hover[i].Value;
                var saved = ds.Transform;
                ds.Transform = Matrix3x2.CreateScale(sx, sx,
                    new Vector2((float)chip.X + (float)chip.Width / 2, (float)chip.Y + 15)) * saved;
                Kit.Round(ds, chip, 15, Kit.Gray(0.08, 0.94));
                ds.DrawRoundedRectangle(new Rect(chip.X + 0.5, chip.Y + 0.5, chip.Width - 1, chip.Height - 1),
                    14.5f, 14.5f, Kit.A(Microsoft.UI.Colors.White, 0.14), 1f);
                SparkleGlyph(ds, new Vector2((float)(chip.X + 11 + 5), (float)(chip.Y + 15)), 5f);
                using var f = Kit.Font(12, "medium");
                ds.DrawText(Asks[i], (float)(chip.X + 11 + 10 + 6), (float)chip.Y, (float)chip.Width, 29,
                    Microsoft.UI.Colors.White, f);
                ds.Transform = saved;
                x += widths[i] + 8;
            }
        }
    }

    /// <summary>
    /// Builds a fresh font and layout on each call; the layout is capped at 800x40.
    /// </summary>
    private static double MeasureWidth(ICanvasResourceCreator ds, string text, double size, string weight)
    {
        using var f = Kit.Font(size, weight);
        using var tl = new CanvasTextLayout(ds, text, f, 800, 40);
        return tl.LayoutBounds.Width;
    }

    /// <summary>
    /// Four-point star: four quadratic curves join the top, right, bottom and left points, pulled
    /// in through control points 0.3r from the centre.
    /// </summary>
    private static void SparkleGlyph(CanvasDrawingSession ds, Vector2 c, float r)
    {
        using var path = new CanvasPathBuilder(ds);
        float mid = r * 0.30f;
        path.BeginFigure(new Vector2(c.X, c.Y - r));
        path.AddQuadraticBezier(new Vector2(c.X + mid, c.Y - mid), new Vector2(c.X + r, c.Y));
        path.AddQuadraticBezier(new Vector2(c.X + mid, c.Y + mid), new Vector2(c.X, c.Y + r));
        path.AddQuadraticBezier(new Vector2(c.X - mid, c.Y + mid), new Vector2(c.X - r, c.Y));
        path.AddQuadraticBezier(new Vector2(c.X - mid, c.Y - mid), new Vector2(c.X, c.Y - r));
        path.EndFigure(CanvasFigureLoop.Closed);
        using var geo = CanvasGeometry.CreatePath(path);
        ds.FillGeometry(geo, Tokens.Accent);
    }
}
