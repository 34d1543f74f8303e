/*
 * Builds the layered frame that wraps one timeline thumbnail and drives its visual states. Root
 * stacks four children in order: a composition plate with a drag-lift shadow under a coloured
 * glow, the rounded and clipped content with a hover sheen, a gradient glass rim, and a white
 * selection ring. The Hover, Selected, Dragging and Enabled setters store a flag and then call
 * Update, which recomputes every opacity and blur from all four flags together, so the order in
 * which the setters are called does not matter. Pulse plays a one-off glow animation that the next
 * Update replaces.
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

/// <summary>White edge for a thumbnail tile: glass rim, hover sheen, selection ring (opacity
/// transitions), selected glow, drag lift, enable/disable tiers.</summary>
sealed class TimelineChrome
{
    public Grid Root { get; } = new();
    private readonly Border glass;
    private readonly Border selection;
    private readonly Rectangle sheen;
    /// <summary>
    /// Empty canvas that only hosts the composition plate. As Root's first child it paints beneath
    /// the content, so the shadows appear behind the tile.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Canvas glowHost = new() { IsHitTestVisible = false };
    private readonly SpriteVisual glow;
    private readonly DropShadow glowShadow;
    private readonly SpriteVisual lift;
    private readonly DropShadow liftShadow;
    private readonly Windows.UI.Color glowColor;
    /// <summary>
    /// Input state for Update. Enabled starts true so a new tile shows the bright rim.
    /// </summary>
    private bool hover, selected, dragging, enabled = true;

    public TimelineChrome(UIElement content, Windows.UI.Color glowColor, double radius)
    {
        this.glowColor = glowColor;
        var frame = new Grid { CornerRadius = new CornerRadius(radius) };
        frame.Children.Add(content);
        sheen = new Rectangle { Fill = Tokens.WhiteAt(0.04), Opacity = 0, IsHitTestVisible = false };
        sheen.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.15) };
        frame.Children.Add(sheen);
        // Clipping the frame rounds the content and the sheen at once. The rim and the ring are
        // siblings outside this clip, so they are drawn in full.
        TimelineGeometry.RoundClip(frame, radius);

        glass = new Border
        {
            CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        selection = new Border
        {
            CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1.5),
            BorderBrush = Tokens.WhiteAt(0.95), Opacity = 0, IsHitTestVisible = false,
        };
        selection.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.12) };

        var compositor = Motion.Compositor;
        glowShadow = compositor.CreateDropShadow();
        glowShadow.Color = glowColor; glowShadow.Opacity = 0; glowShadow.BlurRadius = 14;
        // The solid white mask gives the shadow the sprite's full rectangle as its shape. Without
        // a mask the sprite, which has no brush, would cast nothing.
        glowShadow.Mask = compositor.CreateColorBrush(Microsoft.UI.Colors.White);
        glow = compositor.CreateSpriteVisual();
        glow.Shadow = glowShadow;
        liftShadow = compositor.CreateDropShadow();
        liftShadow.Color = Microsoft.UI.Colors.Black; liftShadow.Opacity = 0; liftShadow.BlurRadius = 24;
        liftShadow.Offset = new System.Numerics.Vector3(0, 8, 0);
        liftShadow.Mask = compositor.CreateColorBrush(Microsoft.UI.Colors.White);
        lift = compositor.CreateSpriteVisual();
        lift.Shadow = liftShadow;
        var plate = compositor.CreateContainerVisual();
        // Lift goes at the bottom of the plate and glow on top, so the coloured glow reads over
        // the black drop shadow.
        plate.Children.InsertAtBottom(lift);
        plate.Children.InsertAtTop(glow);
        ElementCompositionPreview.SetElementChildVisual(glowHost, plate);

        Root.Children.Add(glowHost);
        Root.Children.Add(frame);
        Root.Children.Add(glass);
        Root.Children.Add(selection);
        ApplyEnabled();
        // The sprites have no layout of their own. They take Root's size on every resize; until
        // the first resize they are zero-sized and cast nothing.
        Root.SizeChanged += (_, e) =>
        {
            var s = new System.Numerics.Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
            glow.Size = s; lift.Size = s;
        };
    }

    public bool Hover { set { hover = value; Update(); } }
    public bool Selected { set { selected = value; Update(); } }
    /// <summary>Disabled tiers dim the rim and drop the glow; the selection ring keeps its full strength.</summary>
    public bool Enabled { set { enabled = value; ApplyEnabled(); Update(); } }
    public bool Dragging
    {
        set
        {
            dragging = value; Update();
            // Scale pivots on CenterPoint, which is taken from the current size each time, so the
            // tile grows about its centre: a 96x60 tile at 1.025 gains about 1.2 px on each side.
            Root.CenterPoint = new System.Numerics.Vector3((float)Root.ActualWidth / 2, (float)Root.ActualHeight / 2, 0);
            var scale = value ? 1.025f : 1f;
            Motion.Spring(Root, "Scale", new System.Numerics.Vector3(scale, scale, 1), 0.25, 0.7);
        }
    }

    /// <summary>One pulse on enable: the glow blooms once and fades,
    /// then back to the tier's resting value.</summary>
    public void Pulse()
    {
        // Keyframes rise from 0 to 0.9 in the first 20% (0.1 s of 0.5 s), then settle at 0.6 if
        // selected, otherwise 0. Starting this animation replaces any Update fade on the same
        // property.
        var pulse = Motion.Compositor.CreateScalarKeyFrameAnimation();
        pulse.InsertKeyFrame(0f, 0f);
        pulse.InsertKeyFrame(0.2f, 0.9f);
        pulse.InsertKeyFrame(1f, selected ? 0.6f : 0f);
        pulse.Duration = TimeSpan.FromSeconds(0.5);
        glowShadow.BlurRadius = 12;
        glowShadow.StartAnimation("Opacity", pulse);
    }

    /// <summary>
    /// The rim is brightest along the top edge. Alpha 0.38, or 0.10 when disabled, fades to 0.04
    /// halfway down and stays at 0.04 for the lower half. A new brush is built on each call.
    /// </summary>
    private void ApplyEnabled() => glass.BorderBrush = new LinearGradientBrush
    {
        StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 0.5),
        GradientStops = { new GradientStop { Color = Tokens.WithAlpha(Microsoft.UI.Colors.White, enabled ? 0.38 : 0.10), Offset = 0 },
                 new GradientStop { Color = Tokens.WithAlpha(Microsoft.UI.Colors.White, 0.04), Offset = 1 } },
    };

    private void Update()
    {
        selection.Opacity = selected ? 1 : 0;
        sheen.Opacity = hover && !dragging ? 1 : 0;
        // Priority chain when enabled: dragging 0.75, then selected 0.6, then hover 0.35,
        // otherwise 0. Disabled forces 0 whatever the other flags say. Example: selected and
        // hovered gives 0.6.
        var glowing = enabled ? dragging ? 0.75f : selected ? 0.6f : hover ? 0.35f : 0f : 0f;
        var blur = dragging ? 28f : selected ? 20f : 14f;
        var glowAnimation = Motion.Compositor.CreateScalarKeyFrameAnimation();
        glowAnimation.InsertKeyFrame(1f, glowing);
        glowAnimation.Duration = TimeSpan.FromSeconds(0.12);
        glowShadow.StartAnimation("Opacity", glowAnimation);
        // Blur is set at once, not animated, so only the opacity fades over 0.12 s.
        glowShadow.BlurRadius = blur;
        var liftAnimation = Motion.Compositor.CreateScalarKeyFrameAnimation();
        liftAnimation.InsertKeyFrame(1f, dragging ? 0.45f : 0f);
        liftAnimation.Duration = TimeSpan.FromSeconds(0.12);
        liftShadow.StartAnimation("Opacity", liftAnimation);
    }
}
