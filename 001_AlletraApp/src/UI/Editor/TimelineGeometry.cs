/*
 * Holds stateless builders for timeline shapes and effects; each call creates new objects, and the
 * caller supplies the colours. RoundClip and Glow attach composition objects to an existing
 * element and hook its SizeChanged so the clip or shadow follows the layout. Ghost, PlayheadHead
 * and PlusBubble return new XAML elements ready to add to a panel.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media.Imaging;

using Alletra.App.Theme;

using Microsoft.UI.Composition;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Alletra.App.UI.Editor;

/// <summary>Shared timeline vocabulary: gradient fills, clips, glows, the ghost well, the playhead pin
/// and the plus bubble. No hardcoded colors — callers pass palette entries.</summary>
static class TimelineGeometry
{
    public static void RoundClip(FrameworkElement e, double radius)
    {
        // The clip is applied to the element's composition visual rather than set through XAML
        // Clip, so the rounded-rectangle geometry can be resized later by the handler below.
        var visual = ElementCompositionPreview.GetElementVisual(e);
        var compositor = visual.Compositor;
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.CornerRadius = new System.Numerics.Vector2((float)radius);
        visual.Clip = compositor.CreateGeometricClip(geometry);
        e.SizeChanged += (_, _) => geometry.Size = new System.Numerics.Vector2((float)e.ActualWidth, (float)e.ActualHeight);
        // Sizing once now covers an element that is already laid out. Before the first layout
        // ActualWidth and ActualHeight are 0, and the SizeChanged handler supplies the real size.
        geometry.Size = new System.Numerics.Vector2((float)e.ActualWidth, (float)e.ActualHeight);
    }

    public static LinearGradientBrush Vertical(Windows.UI.Color top, Windows.UI.Color bottom) => new()
    {
        StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1),
        GradientStops = { new GradientStop { Color = top, Offset = 0 }, new GradientStop { Color = bottom, Offset = 1 } },
    };

    /// <summary>A 1.2 dashed border in the given tone at 70% over a translucent fill.</summary>
    public static Rectangle Ghost(Windows.UI.Color tone, double width, double height, double radius) => new()
    {
        Width = Math.Max(1, width), Height = height, RadiusX = radius, RadiusY = radius,
        Stroke = Tokens.Fixed(tone, 0.7), StrokeThickness = 1.2,
        StrokeDashArray = new DoubleCollection { 20.0 / 6, 15.0 / 6 },
        Fill = Tokens.Fixed(tone, 0.08), IsHitTestVisible = false,
    };

    public static Microsoft.UI.Xaml.Shapes.Path PlayheadHead()
    {
        // Rounded top corners (radius 3), pointed tip at the bottom center.
        var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(3, 0), IsClosed = true, IsFilled = true };
        // Local helpers append straight or 3-radius clockwise arc segments to the figure.
        void L(double x, double y) => figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(x, y) });
        void A(double x, double y) => figure.Segments.Add(new ArcSegment
        { Point = new Windows.Foundation.Point(x, y), Size = new Windows.Foundation.Size(3, 3), SweepDirection = SweepDirection.Clockwise });
        // The trace runs along the top edge to (9,0), arcs round the right corner, goes down to
        // (12,7), angles in to the tip at (6,14), back out to (0,7), up the left side and arcs
        // into the start. It fills the 12x14 box.
        L(9, 0); A(12, 3); L(12, 7); L(6, 14); L(0, 7); L(0, 3); A(3, 0);
        return new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = new PathGeometry { Figures = { figure } },
            Fill = Vertical(Microsoft.UI.Colors.White, Tokens.Hex(0xDBEBFF)),
            Width = 12, Height = 14,
        };
    }

    /// <summary>Glow: a mask-tinted DropShadow behind the host, sized along with it.</summary>
    public static void Glow(FrameworkElement host, Windows.UI.Color color, float blur, float opacity)
    {
        var compositor = Motion.Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.Color = color; shadow.BlurRadius = blur; shadow.Opacity = opacity;
        shadow.Mask = compositor.CreateColorBrush(Microsoft.UI.Colors.White);
        var sprite = compositor.CreateSpriteVisual();
        sprite.Shadow = shadow;
        // The shadow sprite becomes the host's child visual and so draws with the host.
        ElementCompositionPreview.SetElementChildVisual(host, sprite);
        host.SizeChanged += (_, e) => sprite.Size = new System.Numerics.Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
        // Same sizing as RoundClip: immediate for laid-out hosts, then on every resize.
        sprite.Size = new System.Numerics.Vector2((float)host.ActualWidth, (float)host.ActualHeight);
    }

    /// <summary>"+": a filled circle with the plus glyph (Border + VectorIcon).</summary>
    public static Border PlusBubble(double size, Brush fill, Brush glyph)
    {
        // The glyph is 45% of the bubble: a 24 px bubble gets a 10.8 px plus. A corner radius of
        // size/2 makes the square a circle.
        var icon = Theme.UI.Icon("plus", size * 0.45, glyph);
        icon.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = fill, Child = icon };
    }
}
