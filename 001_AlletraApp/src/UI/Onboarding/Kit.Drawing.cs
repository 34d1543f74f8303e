/*
 * Stateless Win2D drawing helpers shared by the canvas-drawn onboarding scenes. They cover easing
 * curves and a segment mapper that turn a clock into 0–1 progress, plus colour builders and
 * rounded fills that skip empty rectangles. There is also a blurred drop shadow, gradient brushes
 * with evenly spaced stops, text formats and a pointer glyph. The usual chain runs Seg to map a
 * time window to a fraction, an easing to reshape it, and the result to drive a size, offset or
 * alpha built with C or A.
 */
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.DirectX;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Colors = Microsoft.UI.Colors;

namespace Alletra.App.UI.Onboarding;

internal static partial class Kit
{
    // ----- colours -----

    /// <summary>Brand blue.</summary>
    public static readonly Color Blue = C(0.16, 0.52, 1);

    // ----- drawing helpers -----

    public static float Clamp01(double v) => (float)Math.Clamp(v, 0, 1);

    /// <summary>
    /// Smoothstep: the input is clamped to 0–1 and the curve is flat at both ends; 0.25 gives
    /// 0.0625 × 2.5 = 0.15625.
    /// </summary>
    public static double Ease(double x)
    {
        double t = Math.Clamp(x, 0, 1);
        return t * t * (3 - 2 * t);
    }

    public static double OutCubic(double x) => 1 - Math.Pow(1 - Math.Clamp(x, 0, 1), 3);

    /// <summary>Exponential ease‑out.</summary>
    public static double OutExpo(double f)
    {
        // Returns exactly 1 at the end, since the formula alone would stop at 1 − 2⁻¹⁰ ≈ 0.999.
        if (f >= 1)
        {
            return 1;
        }
        return 1 - Math.Pow(2, -10 * Math.Clamp(f, 0, 1));
    }

    public static double InOut(double f)
    {
        f = Math.Clamp(f, 0, 1);
        // Cubic ease-in-out; both halves meet at 0.5 when f is 0.5.
        return f < 0.5 ? 4 * f * f * f : 1 - Math.Pow(-2 * f + 2, 3) / 2;
    }

    /// <summary>
    /// Gives how far t is through [a, b], clamped to 0–1: Seg(1.65, 1.35, 1.95) is 0.5, and any t
    /// before a gives 0.
    /// </summary>
    public static double Seg(double t, double a, double b) =>
        Math.Clamp((t - a) / (b - a), 0, 1);

    /// <summary>
    /// Takes components in 0–1 and rounds each to a byte; Blue above becomes 41, 133, 255.
    /// </summary>
    public static Color C(double r, double g, double b, double a = 1) => Color.FromArgb(
        (byte)Math.Round(a * 255), (byte)Math.Round(r * 255),
        (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    public static Color Gray(double w, double a = 1) => C(w, w, w, a);

    /// <summary>
    /// Scales the colour's existing alpha rather than replacing it: opaque white at 0.4 gives 102,
    /// and a colour already translucent ends lower still.
    /// </summary>
    public static Color A(Color c, double alpha) => Color.FromArgb(
        (byte)Math.Round(Math.Clamp(alpha, 0, 1) * c.A), c.R, c.G, c.B);

    public static void Round(CanvasDrawingSession ds, Rect r, double radius, Color color)
    {
        // Zero or negative sizes draw nothing.
        if (r.Width <= 0 || r.Height <= 0)
        {
            return;
        }

        ds.FillRoundedRectangle(r, (float)radius, (float)radius, color);
    }

    public static void Round(CanvasDrawingSession ds, Rect r, double radius, ICanvasBrush brush)
    {
        if (r.Width <= 0 || r.Height <= 0)
        {
            return;
        }

        ds.FillRoundedRectangle(r, (float)radius, (float)radius, brush);
    }

    public static void Stroke(CanvasDrawingSession ds, Rect r, double radius,
        Color color, double width = 1) =>
        ds.DrawRoundedRectangle(r, (float)radius, (float)radius, color, (float)width);

    /// <summary>
    /// A soft shadow: a command list of the shape, blurred, drawn offset by dy.
    /// </summary>
    public static void Shadow(CanvasDrawingSession ds, Rect r, double radius,
        double blur, double dy, double alpha, Color? tint = null)
    {
        // Nearly transparent shadows and empty rectangles return before any resources are created.
        if (alpha <= 0.001 || r.Width <= 0 || r.Height <= 0)
        {
            return;
        }

        // The shape is recorded in black only as the blur's source; only its shadow is drawn,
        // never the shape itself.
        using var list = new CanvasCommandList(ds);
        using (var inner = list.CreateDrawingSession())
        {
            inner.FillRoundedRectangle(r, (float)radius, (float)radius, Colors.Black);
        }

        // The blur amount is half the requested blur, with a floor of 0.1. The tint carries the
        // requested alpha, and the result is drawn shifted down by dy.
        using var effect = new ShadowEffect
        {
            Source = list,
            BlurAmount = (float)Math.Max(0.1, blur / 2),
            ShadowColor = A(tint ?? Colors.Black, alpha),
            Optimization = EffectOptimization.Speed,
        };
        ds.DrawImage(effect, 0, (float)dy);
    }

    public static CanvasLinearGradientBrush Diagonal(ICanvasResourceCreator ds,
        Rect r, params Color[] colors) => Gradient(ds, r.Left, r.Top, r.Right, r.Bottom, colors);

    public static CanvasLinearGradientBrush Gradient(ICanvasResourceCreator ds,
        double x0, double y0, double x1, double y1, params Color[] colors)
    {
        // Stops are spread evenly: three colours sit at 0, 0.5 and 1, and a single colour sits at
        // 0.
        var stops = colors.Select((c, i) => new CanvasGradientStop
        {
            Color = c,
            Position = colors.Length == 1 ? 0 : (float)i / (colors.Length - 1),
        }).ToArray();
        return new CanvasLinearGradientBrush(ds, stops)
        {
            StartPoint = new Vector2((float)x0, (float)y0),
            EndPoint = new Vector2((float)x1, (float)y1),
        };
    }

    /// <summary>A diagonal blue backdrop for demo scenes.</summary>
    public static CanvasLinearGradientBrush DemoBackdrop(ICanvasResourceCreator ds, Rect r)
    {
        return Diagonal(ds, r, C(0.36, 0.62, 1), C(0.12, 0.34, 0.95), C(0.05, 0.14, 0.55));
    }

    /// <summary>
    /// The weight name goes through Weight, so unknown names fall back to normal; text is centred
    /// vertically and never wraps.
    /// </summary>
    public static CanvasTextFormat Font(double size, string weight = "regular",
        bool center = false, string family = null) => new()
        {
            FontFamily = family ?? "Segoe UI Variable Display",
            FontSize = (float)size,
            FontWeight = Weight(weight),
            HorizontalAlignment = center ? CanvasHorizontalAlignment.Center : CanvasHorizontalAlignment.Left,
            VerticalAlignment = CanvasVerticalAlignment.Center,
            WordWrapping = CanvasWordWrapping.NoWrap,
        };

    public static void CenterText(CanvasDrawingSession ds, string text, double x, double y,
        double size, string weight, Color color, double width = 600)
    {
        using var format = Font(size, weight, true);
        // The box is width wide and twice size tall, centred on (x, y), so one line of text has
        // its middle at y.
        ds.DrawText(text, new Rect(x - width / 2, y - size, width, size * 2), color, format);
    }

    /// <summary>A pointer arrow glyph, filled white with a dark edge over a soft drop shadow.</summary>
    public static void Cursor(CanvasDrawingSession ds, Vector2 p, double scale)
    {
        float s = (float)scale;
        // Arrow outline in unscaled units with the tip at the origin; each point is scaled by s
        // and moved so the tip lands on p.
        var points = new (float Px, float Py)[]
        {
            (0, 0), (0, 15), (3.6f, 11.6f), (6.2f, 17.4f),
            (8.6f, 16.4f), (6.1f, 10.8f), (11, 10.8f),
        }.Select(q => new Vector2(p.X + q.Px * s, p.Y + q.Py * s)).ToArray();
        using var shape = CanvasGeometry.CreatePolygon(ds, points);
        // The shadow copy is shifted 1.2 px down whatever the scale. Drawing order is shadow, then
        // fill, then outline, and the outline is at least 0.8 wide.
        using var shadow = CanvasGeometry.CreatePolygon(ds, points.Select(v => v + new Vector2(0, 1.2f)).ToArray());
        ds.FillGeometry(shadow, A(Colors.Black, 0.30));
        ds.FillGeometry(shape, Colors.White);
        ds.DrawGeometry(shape, A(Colors.Black, 0.85), (float)Math.Max(0.8, s * 0.9),
            new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round });
    }
}
