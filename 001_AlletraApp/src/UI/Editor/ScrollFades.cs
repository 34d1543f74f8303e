/*
 * Overlays panel-coloured gradient strips on the top and bottom edges of a scroll viewer, each
 * shown only while content extends past that edge. Attach creates both strips with Fade, puts them
 * in the scroll viewer's grid cell, and adds them after it so they draw on top. A local Update
 * sets each strip's opacity from the scroll position on view, viewport and content size changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Tokens = Alletra.App.Theme.Tokens;

namespace Alletra.App.UI.Editor;

/// <summary>
/// Subtle top/bottom panel-fade overlays for an Editor scroll list: a panel-coloured
/// gradient over the list edges, shown only when there's content offscreen. Attach
/// once over an existing scroll surface.
/// </summary>
internal static class ScrollFades
{
    public static void Attach(Grid host, ScrollViewer scroll, double size = 22)
    {
        var top = Fade(atTop: true, size);
        var bottom = Fade(atTop: false, size);
        Grid.SetRow(top, Grid.GetRow(scroll));
        Grid.SetRow(bottom, Grid.GetRow(scroll));
        Grid.SetColumn(top, Grid.GetColumn(scroll));
        Grid.SetColumn(bottom, Grid.GetColumn(scroll));
        // Nothing calls Update here, so both fades stay hidden until one of the subscribed events
        // fires.
        host.Children.Add(top);
        host.Children.Add(bottom);

        void Update()
        {
            top.Opacity = scroll.VerticalOffset > 2 ? 1 : 0;
            // With ScrollableHeight 500 and offset 499 the gap is 1, not over 2, so the bottom
            // fade hides.
            bottom.Opacity = scroll.ScrollableHeight - scroll.VerticalOffset > 2 ? 1 : 0;
        }
        scroll.ViewChanged += (_, _) => Update();
        scroll.SizeChanged += (_, _) => Update();
        // Content growth changes ScrollableHeight without resizing the viewport; this hook exists
        // only when the content is a FrameworkElement.
        if (scroll.Content is FrameworkElement fe) fe.SizeChanged += (_, _) => Update();
    }

    private static Border Fade(bool atTop, double size)
    {
        var c = Tokens.Panel.Color;
        // The opaque end always sits on the list edge: y 0 to 1 for the top, reversed for the
        // bottom.
        var brush = new LinearGradientBrush
        {
            StartPoint = new(0, atTop ? 0 : 1),
            EndPoint = new(0, atTop ? 1 : 0),
        };
        brush.GradientStops.Add(new() { Color = c, Offset = 0 });
        // Same RGB with zero alpha, so the colour fades without shifting hue.
        brush.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb(0, c.R, c.G, c.B), Offset = 1 });
        // Hit testing is off so clicks and wheel input reach the list underneath.
        return new Border
        {
            Height = size,
            Background = brush,
            IsHitTestVisible = false,
            Opacity = 0,
            VerticalAlignment = atTop ? VerticalAlignment.Top : VerticalAlignment.Bottom,
            OpacityTransition = new ScalarTransition { Duration = System.TimeSpan.FromMilliseconds(160) },
        };
    }
}
