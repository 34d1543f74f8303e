/*
 * Shows the onboarding step that lists four permissions, each as a PermissionCard, with a ring
 * counting how many are allowed. The page subscribes to the Permissions object's Changed event.
 * Each notification is queued onto the page's dispatcher, and then Refresh pushes every state into
 * its card and the allowed count into the ring. A collapsible help section appears only when the
 * microphone or camera reports Unsupported. PermissionRing draws its arc on a StageView and moves
 * toward the target count with a spring, pausing its loop once the spring settles.
 */
namespace Alletra.App.UI.Onboarding;

using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Automation; using Windows.UI.Text;
using Theme; using Core;

sealed class PermissionsPage : Grid
{
    readonly Permissions permissions;
    /// <summary>
    /// Exposed read-only through the properties at the end of the class.
    /// </summary>
    readonly PermissionCard screen, microphone, camera, keys;
    readonly PermissionRing ring = new();
    readonly StackPanel help = new() { Spacing = 8, Visibility = Visibility.Collapsed };
    readonly StackPanel detail = new() { Spacing = 6, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Whether the help detail is expanded; toggled only by tapping its heading.
    /// </summary>
    bool open;

    public PermissionsPage(Permissions permissions)
    {
        this.permissions = permissions;

        var title = Kit.T("Allow a few things", 28, UI.Bold);
        var why = UI.HStack(6, UI.Icon("lock.fill", 11, Mono.Secondary),
                            Kit.T("Everything stays on your PC. Nothing is uploaded.", 13, null, Mono.Secondary));
        foreach (var e in why.Children.OfType<FrameworkElement>()) e.VerticalAlignment = VerticalAlignment.Center;

        var header = new Grid { Margin = new Thickness(0, 0, 0, 20) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(UI.VStack(6, title, why));
        Grid.SetColumn(ring, 1);
        ring.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(ring);

        // Only the screen card has different Allow and Open Settings actions. Microphone and
        // camera open their settings page in both cases, and keys calls AllowKeys in both, so for
        // those three the state changes only the button label.
        screen = new PermissionCard("rectangle.dashed.badge.record", "Screen Recording",
            "To capture your screen. Windows doesn't ask for this one.",
            required: true,
            grant: () => permissions.RequestRequired(),
            openSettings: () => PermissionProbe.Open("ms-settings:privacy"));
        microphone = new PermissionCard("mic.fill", "Microphone", "To narrate your recordings.", false,
            () => PermissionProbe.OpenSettings(PermissionProbe.Kind.Microphone),
            () => PermissionProbe.OpenSettings(PermissionProbe.Kind.Microphone));
        camera = new PermissionCard("video.fill", "Camera", "To appear next to your screen.", false,
            () => PermissionProbe.OpenSettings(PermissionProbe.Kind.Camera),
            () => PermissionProbe.OpenSettings(PermissionProbe.Kind.Camera));
        keys = new PermissionCard("keyboard", "Keyboard shortcuts", "To show the keyboard shortcuts you press.", false,
            () => permissions.AllowKeys(),
            () => permissions.AllowKeys());
        // The second Kit.Rise argument runs from 0 for the header to 4 for the last card, giving
        // each element its own place in that order.
        var list = UI.VStack(10, Kit.Rise(screen, 1), Kit.Rise(microphone, 2), Kit.Rise(camera, 3), Kit.Rise(keys, 4));

        var chevron = UI.Icon("chevron.right", 9, Mono.Secondary);
        // Half of the 9-pixel icon, so the 90-degree rotation turns the chevron in place.
        chevron.CenterPoint = new System.Numerics.Vector3(4.5f, 4.5f, 0);
        var heading = new HandBorder { Background = Tokens.Clear, Child = UI.HStack(5, chevron,
            Kit.T("Allowed it but still not working?", 12, UI.Medium, Mono.Secondary)) };
        ((FrameworkElement)((StackPanel)heading.Child).Children[0]).VerticalAlignment = VerticalAlignment.Center;
        heading.Tapped += (_, _) =>
        {
            // Opening resets opacity to 0 and fades the detail in; closing collapses it at once
            // with no fade.
            open = !open;
            detail.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Rotation = open ? 90 : 0;
            if (open) { detail.Opacity = 0; Motion.Fade(detail, 1, 0.2); }
        };
        detail.Children.Add(Kit.T("Windows keeps one switch per kind of device under Privacy & security. If it is already on, a work or school policy may be turning it off for desktop apps.", 11.5, null, Mono.Secondary, wrap: true));
        detail.Children.Add(UI.HStack(8,
            Kit.CardButton("Open Microphone Settings", false, () => PermissionProbe.OpenSettings(PermissionProbe.Kind.Microphone)),
            Kit.CardButton("Open Camera Settings", false, () => PermissionProbe.OpenSettings(PermissionProbe.Kind.Camera))));
        help.Children.Add(heading);
        help.Children.Add(detail);
        help.Margin = new Thickness(0, 14, 0, 0);

        var stack = UI.VStack(0, Kit.Rise(header, 0), list, help);
        stack.Margin = new Thickness(40, 44, 40, 0);
        stack.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(stack);

        permissions.Changed += Refresh;
        // Unsubscribing on Unloaded stops the Permissions object from calling into a page that has
        // left the tree.
        Unloaded += (_, _) => permissions.Changed -= Refresh;
        // The initial pass uses first: true, so states that are already granted appear without the
        // pulse.
        Refresh(first: true);
    }

    /// <summary>
    /// Changed handler. It queues the work onto this page's DispatcherQueue, so card and ring
    /// updates run on the UI thread whichever thread raised the event, and it passes first: false
    /// so a fresh grant pulses its card.
    /// </summary>
    void Refresh() => DispatcherQueue.TryEnqueue(() => Refresh(first: false));

    void Refresh(bool first)
    {
        screen.Set(permissions.Screen, first);
        microphone.Set(permissions.Microphone, first);
        camera.Set(permissions.Camera, first);
        keys.Set(permissions.Keys, first);
        // The total is fixed at 4 to match the four cards built above.
        ring.Set(permissions.Allowed, 4);
        // Help appears if either device reports Unsupported and collapses again once neither does.
        help.Visibility = permissions.Microphone == PermissionState.Unsupported
                       || permissions.Camera == PermissionState.Unsupported ? Visibility.Visible : Visibility.Collapsed;
    }

    public PermissionCard Screen => screen;
    public PermissionCard Microphone => microphone;
    public PermissionCard Camera => camera;
    public PermissionCard Keys => keys;
}

/// <summary>The circular progress: how many of four are allowed, with the count at its centre.</summary>
sealed class PermissionRing : Grid
{
    /// <summary>
    /// Animates the drawn count: its Target is the allowed count and its Value drives the arc
    /// sweep.
    /// </summary>
    readonly Spring value = new(0, 0.6, 0.75);
    readonly StageView stage;
    /// <summary>
    /// shown is the whole number printed in the centre; the arc follows the spring's Value
    /// separately.
    /// </summary>
    int total = 4, shown;

    public PermissionRing()
    {
        Width = Height = 46;
        // The tick steps the spring and pauses the stage once Value is within 0.001 of Target and
        // the speed is below 0.001, so a settled ring stops redrawing.
        stage = new StageView(Paint, 30) { Tick = dt =>
        {
            value.Step(dt);
            if (System.Math.Abs(value.Value - value.Target) < 0.001 && System.Math.Abs(value.Velocity) < 0.001) stage.Paused = true;
        } };
        Children.Add(stage);
    }

    /// <summary>
    /// Unpauses the stage because the tick may have paused it after an earlier settle; without this
    /// the spring would not advance toward the new target.
    /// </summary>
    public void Set(int allowed, int of)
    {
        total = of; shown = allowed;
        AutomationProperties.SetName(this, $"{allowed} of {of} permissions allowed");
        value.Target = allowed;
        // With reduced motion the spring jumps straight to the count instead of animating.
        if (Kit.ReduceMotion) value.Snap(allowed);
        stage.Paused = false;
        stage.Redraw();
    }

    void Paint(Microsoft.Graphics.Canvas.CanvasDrawingSession ds, float w, float h, double _)
    {
        // Track and arc share radius 21 around the centre of the 46-pixel control.
        var c = new System.Numerics.Vector2(w / 2, h / 2);
        ds.DrawCircle(c, 21, Kit.A(Microsoft.UI.Colors.White, 0.08), 4);
        // For example, Value 2 with total 4 gives 0.5 × 2π = π, a half circle. Max(1, total)
        // avoids dividing by zero, and the clamp keeps a spring overshoot within one full turn.
        var sweep = System.Math.Clamp(value.Value / System.Math.Max(1, total), 0, 1) * System.Math.PI * 2; // arc from the 12 o'clock tick
        // Sweeps under 0.01 radians draw no arc, leaving only the track and the count.
        if (sweep > 0.01)
        {
            using var path = new Microsoft.Graphics.Canvas.Geometry.CanvasPathBuilder(ds);
            // 72 segments per full turn, scaled to the sweep, with at least 2. A π sweep gives 36
            // segments and 37 points.
            var segments = System.Math.Max(2, (int)(sweep / (System.Math.PI * 2) * 72));
            for (var i = 0; i <= segments; i++)
            {
                // Starts at −π/2, the top. Because screen y points down, increasing angles run
                // clockwise.
                var angle = -System.Math.PI / 2 + sweep * i / segments;
                var p = new System.Numerics.Vector2(c.X + 21 * (float)System.Math.Cos(angle), c.Y + 21 * (float)System.Math.Sin(angle));
                if (i == 0) path.BeginFigure(p); else path.AddLine(p);
            }
            // Left open so the round caps mark both ends of the arc.
            path.EndFigure(Microsoft.Graphics.Canvas.Geometry.CanvasFigureLoop.Open);
            using var geometry = Microsoft.Graphics.Canvas.Geometry.CanvasGeometry.CreatePath(path);
            ds.DrawGeometry(geometry, Microsoft.UI.Colors.White, 4, new Microsoft.Graphics.Canvas.Geometry.CanvasStrokeStyle
            { StartCap = Microsoft.Graphics.Canvas.Geometry.CanvasCapStyle.Round, EndCap = Microsoft.Graphics.Canvas.Geometry.CanvasCapStyle.Round, LineJoin = Microsoft.Graphics.Canvas.Geometry.CanvasLineJoin.Round });
        }
        // The label uses the integer shown, so the text changes at once while the arc catches up.
        Kit.CenterText(ds, $"{shown}/{total}", c.X, c.Y, 12, "semibold", Microsoft.UI.Colors.White, 40);
    }
}
