using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;
using Windows.UI;
using Windows.UI.Text;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;

namespace Alletra.App.Render.Launch;

/// <summary>Launch art drawing: its methods take y upward from the bottom edge and text by baseline; Ds is the plain session.</summary>
internal sealed class ArtContext(CanvasDrawingSession ds, double width, double height)
{
    const string Family = "Segoe UI Variable Display";

    public CanvasDrawingSession Ds { get; } = ds;
    public double Width { get; } = width;
    public double Height { get; } = height;

    /// <summary>Shrinks a rect by dx and dy on each side (negative values grow it).</summary>
    public static Rect Inset(Rect r, double dx, double dy) =>
        new(r.X + dx, r.Y + dy, Math.Max(0, r.Width - 2 * dx), Math.Max(0, r.Height - 2 * dy));

    public static CanvasTextLayout Layout(ICanvasResourceCreator creator, string text, double px, FontWeight weight, string family, bool italic)
    {
        using var format = new CanvasTextFormat
        {
            FontFamily = family, FontSize = (float)px, FontWeight = weight,
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal, WordWrapping = CanvasWordWrapping.NoWrap,
        };
        return new CanvasTextLayout(creator, text, format, 0, 0);
    }

    Rect Flip(Rect r) => new(r.X, Height - r.Y - r.Height, r.Width, r.Height);

    /// <summary>A rounded rect: an optional shadow of the given blur, then the fill, then the stroke.</summary>
    public void Round(Rect r, double radius, Color? fill, Color? stroke = null, double strokeWidth = 1,
        double shadow = 0, Color? shadowColor = null)
    {
        var f = Flip(r);
        float rad = (float)Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        if (shadow > 0 && shadowColor is { } sc)
        {
            using var cmd = new CanvasCommandList(Ds);
            using (var layer = cmd.CreateDrawingSession())
                layer.FillRoundedRectangle(f, rad, rad, Cx.Gray(0));
            using var blur = new ShadowEffect { Source = cmd, BlurAmount = (float)(shadow / 3), ShadowColor = sc };
            // The shadow falls a quarter of its blur below the shape.
            Ds.DrawImage(blur, 0, (float)(shadow / 4));
        }
        if (fill is { } c) Ds.FillRoundedRectangle(f, rad, rad, c);
        if (stroke is { } s) Ds.DrawRoundedRectangle(f, rad, rad, s, (float)strokeWidth);
    }

    /// <summary>Runs draw with everything outside the rounded rect clipped away.</summary>
    public void Clipped(Rect r, double radius, Action draw)
    {
        using var clip = CanvasGeometry.CreateRoundedRectangle(Ds, Flip(r), (float)radius, (float)radius);
        using (Ds.CreateLayer(1, clip))
            draw();
    }

    public void FillRect(Rect r, Color color) => Ds.FillRectangle(Flip(r), color);

    public void FillEllipse(Rect r, Color color)
    {
        var f = Flip(r);
        Ds.FillEllipse(new((float)(f.X + f.Width / 2), (float)(f.Y + f.Height / 2)), (float)(f.Width / 2), (float)(f.Height / 2), color);
    }

    public void StrokeEllipse(Rect r, Color color, double strokeWidth)
    {
        var f = Flip(r);
        Ds.DrawEllipse(new((float)(f.X + f.Width / 2), (float)(f.Y + f.Height / 2)), (float)(f.Width / 2), (float)(f.Height / 2), color, (float)strokeWidth);
    }

    public double Measure(string text, double size, FontWeight weight)
    {
        using var layout = Layout(Ds, text, size, weight, Family, false);
        return layout.LayoutBounds.Width;
    }

    /// <summary>One line of text whose baseline starts at <paramref name="at"/>; a max width clips it.</summary>
    public void Text(string text, Point at, double size, Color color, FontWeight? weight = null, double maxWidth = 0)
    {
        using var layout = Layout(Ds, text, size, weight ?? FontWeights.Normal, Family, false);
        double baseline = layout.LineMetrics.Length > 0 ? layout.LineMetrics[0].Baseline : size * 0.95;
        float x = (float)at.X, y = (float)(Height - at.Y - baseline);
        if (maxWidth <= 0) { Ds.DrawTextLayout(layout, x, y, color); return; }
        using (Ds.CreateLayer(1, new Rect(x, y, maxWidth, layout.LayoutBounds.Height + size)))
            Ds.DrawTextLayout(layout, x, y, color);
    }

    /// <summary>Text centred on cx, its baseline at y.</summary>
    public void TextCentered(string text, double cx, double y, double size, Color color, FontWeight weight) =>
        Text(text, new Point(cx - Measure(text, size, weight) / 2, y), size, color, weight);

    /// <summary>A symbol (SF Symbol name, drawn as its Segoe Fluent glyph) filling the rect.</summary>
    public void Symbol(string name, Rect r, Color color)
    {
        using var format = new CanvasTextFormat
        {
            FontFamily = "Segoe Fluent Icons", FontSize = (float)Math.Min(r.Width, r.Height),
            HorizontalAlignment = CanvasHorizontalAlignment.Center, VerticalAlignment = CanvasVerticalAlignment.Center,
        };
        Ds.DrawText(Theme.Icons.Glyph(name), Flip(r), color, format);
    }

    /// <summary>A soft glow: the colour at the centre fading out to nothing at the radius.</summary>
    public void RadialGlow(Point center, double radius, Color color)
    {
        var c = new System.Numerics.Vector2((float)center.X, (float)(Height - center.Y));
        using var brush = new CanvasRadialGradientBrush(Ds, color, Cx.With(color, 0))
        { Center = c, RadiusX = (float)radius, RadiusY = (float)radius };
        Ds.FillCircle(c, (float)radius, brush);
    }
}
