/*
 * Draws an animated four-point sparkle on a Win2D canvas, and scales, rotates, blurs or fades it
 * according to the current mood and whether it is talking. When it is loaded, live and
 * DirectorClock.Reduced is false, it adds itself to DirectorClock. WantsFrame reports whether time
 * t needs a new picture, and Frame invalidates the canvas. OnDraw then paints at the clock time
 * plus a per-instance seed, or at the fixed At when not animating. Setting Mood or Talking redraws
 * at once, and unloading drops the canvas so that the next Loaded builds a fresh one.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Director;

/// <summary>Director's mark — four-point sparkle in a linear gradient (sky →
/// blue → deep). Minimal canvas: GPU swatch fill, mood tint, idle twinkle, listening
/// blur glow.</summary>
internal sealed class DirectorMark : Grid, DirectorClock.IMoving
{
    /// <summary>
    /// Three gradient colours that Paint spreads evenly along the sparkle's diagonal.
    /// </summary>
    private static readonly Windows.UI.Color[] Fill = [DirectorLook.Sky, DirectorLook.Blue, DirectorLook.Deep];
    /// <summary>
    /// Two-stop palette that Paint uses in place of Fill when the mood is Error.
    /// </summary>
    private static readonly Windows.UI.Color[] Grey =
    [
        Windows.UI.Color.FromArgb(255, 140, 153, 179),   // cloudySlate
        Windows.UI.Color.FromArgb(255, 102, 115, 143),   // coolSlate
    ];

    private CanvasControl? canvas;   // null once unloaded
    private CoachMood mood;
    private bool talking;
    private const double Period = 7;  // seconds between idle twinkles

    public double At { get; set; }
    public bool Live { get; set; } = true;
    public CoachMood Mood { get => mood; set { if (mood != value) { mood = value; canvas?.Invalidate(); } } }
    public bool Talking { get => talking; set { if (talking != value) { talking = value; canvas?.Invalidate(); } } }
    /// <summary>
    /// A random offset from 0 to 10 seconds, so that several marks sharing the clock twinkle at
    /// different moments.
    /// </summary>
    private readonly double seed = Random.Shared.NextDouble() * 10;   // off the others' beat

    public DirectorMark(CoachMood mood = CoachMood.Expectant, bool live = true, double size = 30)
    {
        this.mood = mood;
        Live = live; Width = size; Height = size;
        AddCanvas();
        Loaded += (_, _) =>
        {
            // Unloaded takes the canvas off the tree, so a reload brings a new one.
            if (canvas == null) AddCanvas();
            // The if guards only the Add, so a mark that is not live or is reduced still gets one
            // redraw, painted as a still frame at At.
            if (Live && !DirectorClock.Reduced) DirectorClock.Add(this); canvas?.Invalidate();
        };
        Unloaded += (_, _) =>
        {
            DirectorClock.Remove(this);
            // Setting canvas to null tells the next Loaded to build a replacement.
            if (canvas != null) { canvas.Draw -= OnDraw; canvas.RemoveFromVisualTree(); canvas = null; }
        };
    }

    private void AddCanvas()
    {
        canvas = new CanvasControl { ClearColor = Microsoft.UI.Colors.Transparent, UseSharedDevice = true, IsHitTestVisible = false };
        canvas.Draw += OnDraw;
        Children.Add(canvas);
    }

    public bool WantsFrame(double t)
    {
        // A mark that is still, unloaded or off the XAML tree never asks for frames.
        if (!Live || canvas == null || XamlRoot == null) return false;
        // The other moods animate continuously, so they want every frame.
        if (mood is not (CoachMood.Expectant or CoachMood.Asleep)) return true;
        // The check at 0.034 s earlier stays true for a moment after a swell ends, so one more
        // frame draws the sparkle back at rest.
        return talking || Twinkle(t + seed) > 0 || Twinkle(t + seed - 0.034) > 0; // the lag hands off a sparkle
    }

    public void Frame() => canvas?.Invalidate();

    /// <summary>A sparkle's life: a sine swell over the first 0.9 s of each period, then rest.</summary>
    private static double Twinkle(double t)
    {
        // Wraps t into [0, Period), e.g. t = 7.45 gives local 0.45 and sin(π/2) = 1 at the peak,
        // while t = 15.5 gives local 1.5 and rests at 0.
        double local = t - Math.Floor(t / Period) * Period;
        return local < 0.9 ? Math.Sin(local / 0.9 * Math.PI) : 0;
    }

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs e)
    {
        // Canvases narrower than 6 px draw nothing.
        if (sender.ActualWidth < 6) return;
        // COM and invalid-operation failures during drawing are swallowed, so that frame is simply
        // skipped.
        try { Paint(e.DrawingSession, (float)sender.ActualWidth, (float)sender.ActualHeight, Live && !DirectorClock.Reduced ? DirectorClock.Now + seed : At); }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
    }

    /// <summary>A four-point sparkle of circumradius r, its concave control points at 0.14 r.</summary>
    public static CanvasGeometry Sparkle(ICanvasResourceCreator creator, float r)
    {
        // Control points near the centre pull each edge inward, e.g. r = 10 bends the curves
        // towards (±1.4, ±1.4).
        float c = r * 0.14f;
        using var b = new CanvasPathBuilder(creator);
        // The tips sit at top, right, bottom and left around the origin, and callers position the
        // shape with a transform.
        b.BeginFigure(0, -r);
        b.AddQuadraticBezier(new Vector2(c, -c), new Vector2(r, 0));
        b.AddQuadraticBezier(new Vector2(c, c), new Vector2(0, r));
        b.AddQuadraticBezier(new Vector2(-c, c), new Vector2(-r, 0));
        b.AddQuadraticBezier(new Vector2(-c, -c), new Vector2(0, -r));
        b.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(b);
    }

    private void Paint(CanvasDrawingSession ds, float w, float h, double t)
    {
        float side = Math.Min(w, h);
        var center = new Vector2(w / 2, h / 2);
        // A 30 px mark starts with r = 13.2 before the mood and talking factors apply.
        double r = side * 0.44;
        double angle = 0, alpha = 1, blur = 0;
        switch (mood)
        {
            // At the swell's peak (s = 1) the sparkle grows 10%, turns 45° and glows at 0.4, and
            // at rest all three return to their base values.
            case CoachMood.Expectant:
                { double s = Twinkle(t); r *= 1 + 0.1 * s; angle = 45 * s; blur = 0.4 * s; }
                break;
            case CoachMood.Attentive: r *= 1.05; blur = 0.35; break;
            case CoachMood.Thinking:
                angle = t * 40; r *= 1 + 0.05 * Math.Sin(t * 2.6); blur = 0.3; break;
            case CoachMood.Working:
                angle = t * 170; r *= 1 + 0.07 * Math.Sin(t * 6.5); blur = 0.55; break;
            case CoachMood.Reveal: r *= 1.06 + 0.04 * Math.Sin(t * 5); blur = 0.6; break;
            case CoachMood.Error:
                // A wobble of up to ±6° that decays within each 4 s cycle: at t % 4 = 2 the
                // amplitude is about 6·e⁻³ ≈ 0.3°.
                angle = Math.Sin(t * 14) * 6 * Math.Exp(-(t % 4) * 1.5); break;
            case CoachMood.Asleep: r *= 0.9; alpha = 0.55; break;
            case CoachMood.Proud: r *= 1.14; blur = 0.45; break;
        }
        // Two weighted sines clamped at zero, so talking enlarges r by up to 10% and never shrinks
        // it.
        if (talking) r *= 1 + 0.1 * Math.Max(0, Math.Sin(t * 15) * 0.6 + Math.Sin(t * 6.7) * 0.4);

        var colors = mood == CoachMood.Error ? Grey : Fill;   // greyed out on error
        // Stops are evenly spaced, e.g. three colours sit at 0, 0.5 and 1.
        var stops = colors.Select((col, i) => new CanvasGradientStop
        {
            Color = col,
            Position = colors.Length == 1 ? 0 : (float)i / (colors.Length - 1),
        }).ToArray();
        // The gradient crosses the unrotated bounding square from top-left to bottom-right, so it
        // does not turn with the shape.
        using var grad = new CanvasLinearGradientBrush(ds, stops)
        {
            StartPoint = new Vector2(center.X - (float)r, center.Y - (float)r),
            EndPoint = new Vector2(center.X + (float)r, center.Y + (float)r),
        };
        // The rotation is applied before the translation, so the shape spins about its own tip
        // centre and not about the canvas corner.
        var xform = Matrix3x2.CreateRotation((float)(angle * Math.PI / 180)) * Matrix3x2.CreateTranslation(center);
        using var shape = Sparkle(ds, (float)r).Transform(xform);
        if (blur > 0)
        {
            // The glow is the filled shape blurred by 12% of the side and drawn beneath the crisp
            // fill at opacity blur·0.7, e.g. 0.385 for Working.
            using var cmd = new CanvasCommandList(ds);
            using (var cds = cmd.CreateDrawingSession()) cds.FillGeometry(shape, grad);
            using var blurred = new GaussianBlurEffect { Source = cmd, BlurAmount = side * 0.12f };
            using var soft = new OpacityEffect { Source = blurred, Opacity = (float)(blur * 0.7) };
            ds.DrawImage(soft);
        }
        // A layer is opened only for partial alpha (Asleep, 0.55), and a null in using is allowed.
        using (alpha < 0.999 ? ds.CreateLayer((float)alpha) : null)
        {
            ds.FillGeometry(shape, grad);
            using (ds.CreateLayer(1, shape)) // a sheen clipped to the shape
                ds.FillEllipse(new Vector2(center.X - (float)r * 0.35f, center.Y - (float)r * 0.55f), (float)r * 0.55f, (float)r * 0.55f, Windows.UI.Color.FromArgb(56, 255, 255, 255));
            if (mood == CoachMood.Reveal) // two blink sparkles at the corners' reach
            {
                // Offsets and sizes are fractions of r.
                ReadOnlySpan<(double X, double Y, double S)> satellites = [(0.78, -0.62, 0.22), (-0.7, 0.72, 0.16)];
                for (int k = 0; k < satellites.Length; k++)
                {
                    // Each satellite pulses between 0.6 and 1.0 of its size, and the k·2 phase
                    // keeps the two out of step.
                    double scale = 0.8 + 0.2 * Math.Sin(t * 6 + k * 2);
                    using var star = Sparkle(ds, (float)(r * satellites[k].S * scale))
                        .Transform(Matrix3x2.CreateTranslation(center.X + (float)(r * satellites[k].X), center.Y + (float)(r * satellites[k].Y)));
                    ds.FillGeometry(star, DirectorLook.Sky);
                }
            }
        }
    }
}
