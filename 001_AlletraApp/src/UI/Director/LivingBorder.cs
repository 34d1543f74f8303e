/*
 * Draws a rounded-rectangle outline whose gradient direction turns once every period seconds, with
 * a wider, blurred copy of the stroke beneath it as a glow. On load it adds itself to
 * DirectorClock, and on unload it removes itself and drops the canvas. WantsFrame limits redraws
 * by comparing t with the time the last draw recorded.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Director;

/// <summary>The living border — a rounded stroke in the director palette whose gradient
/// turns around its centre, with a soft glow underneath.</summary>
internal sealed class LivingBorder : Grid, DirectorClock.IMoving
{
    private CanvasControl? canvas;   // null once unloaded
    private readonly double radius, line, glow, period;
    /// <summary>
    /// Written by OnDraw from DirectorClock.Now.
    /// </summary>
    private double lastDraw;        // at most a frame every 50 ms: about 20 fps

    public LivingBorder(double cornerRadius = 14, double lineWidth = 1.5, double glow = 8, double period = 4)
    {
        radius = cornerRadius; line = lineWidth; this.glow = glow; this.period = period;
        IsHitTestVisible = false;
        AddCanvas();
        Loaded += (_, _) =>
        {
            // Unloaded takes the canvas off the tree, so a reload brings a new one.
            if (canvas == null) AddCanvas();
            DirectorClock.Add(this); canvas?.Invalidate();
        };
        Unloaded += (_, _) =>
        {
            DirectorClock.Remove(this);
            if (canvas != null) { canvas.Draw -= OnDraw; canvas.RemoveFromVisualTree(); canvas = null; }
        };
    }

    private void AddCanvas()
    {
        canvas = new CanvasControl { ClearColor = Microsoft.UI.Colors.Transparent, UseSharedDevice = true, IsHitTestVisible = false };
        canvas.Draw += OnDraw;
        Children.Add(canvas);
    }

    /// <summary>
    /// E.g. with a last draw at 1.00, t = 1.03 returns false and t = 1.05 returns true.
    /// </summary>
    public bool WantsFrame(double t) => canvas != null && XamlRoot != null && t - lastDraw >= 0.05;

    public void Frame() => canvas?.Invalidate();

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs e)
    {
        // Recording the time here means any draw, including one caused by layout, restarts the 50
        // ms wait.
        double now = lastDraw = DirectorClock.Now;
        float w = (float)sender.ActualWidth, h = (float)sender.ActualHeight;
        if (w < 8 || h < 8) return;
        try
        {
            // Angle in radians, e.g. period 4 and now 5 give a quarter turn (π/2), pointing down
            // in screen space.
            double a = (now % period) / period * Math.PI * 2;
            var center = new Vector2(w / 2, h / 2);
            // Reaching 0.6 of the larger side puts the gradient ends just outside the box, so the
            // whole colour run covers it.
            var direction = new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * Math.Max(w, h) * 0.6f;
            var stops = DirectorLook.Colors.Select((col, i) => new CanvasGradientStop
            {
                Color = col,
                Position = (float)i / (DirectorLook.Colors.Length - 1),
            }).ToArray();
            using var gradient = new CanvasLinearGradientBrush(e.DrawingSession, stops)
            {
                StartPoint = center - direction,
                EndPoint = center + direction,
            };
            float half = (float)line / 2;
            // Insetting by half the line width keeps the stroke inside the canvas bounds.
            var rect = new Rect(half, half, w - 2 * half, h - 2 * half);
            if (glow > 0)
            {
                using var cmd = new CanvasCommandList(e.DrawingSession);
                using (var cds = cmd.CreateDrawingSession())
                    cds.DrawRoundedRectangle(rect, (float)radius, (float)radius, gradient, (float)line * 3);
                using var blurred = new GaussianBlurEffect { Source = cmd, BlurAmount = (float)glow };
                using var soft = new OpacityEffect { Source = blurred, Opacity = 0.55f };
                e.DrawingSession.DrawImage(soft);
            }
            // The crisp stroke is drawn last, on top of the glow.
            e.DrawingSession.DrawRoundedRectangle(rect, (float)radius, (float)radius, gradient, (float)line);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
    }
}
