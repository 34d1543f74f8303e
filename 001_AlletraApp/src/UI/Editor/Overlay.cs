/*
 * Draws a selection frame for the selected overlay over an editor stage and turns pointer drags on
 * its parts into overlay edits. Overlay centres are fractions of the stage, so Resize must supply
 * the stage size before the frame can show or the drag maths can work. Refresh rebuilds the
 * frame's placement from the model whenever the model reports a change. A press records the
 * pointer, the grabbed part and the overlay's starting centre, scale and rotation. Each move
 * derives a new value from that snapshot and writes it through the editor, and release or capture
 * loss ends the drag.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.Text;
using Point = Windows.Foundation.Point;

namespace Alletra.App.UI.Editor;

/// Selection frame over the editor stage: dragging the body moves the selected overlay,
/// a corner scales it and the knob rotates it.
/// The body is added first, so corners and knob sit above it and receive their own drags.
internal sealed class OverlayFrame : Canvas
{
    private readonly EditorModel model;
    private static readonly Windows.UI.Color GuideColor = Windows.UI.Color.FromArgb(255, 255, 77, 153);
    /// <summary>
    /// These are the snap guides: guideX is a 1-pixel vertical line and guideY a horizontal one.
    /// Resize stretches them across the stage, and Move shows them only while snapped.
    /// </summary>
    private readonly Rectangle guideX = new() { Width = 1, Fill = new SolidColorBrush(GuideColor), Visibility = Visibility.Collapsed, IsHitTestVisible = false },
                               guideY = new() { Height = 1, Fill = new SolidColorBrush(GuideColor), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    /// <summary>
    /// Holds the outline, corners, knob and label, so one rotation transform about the host's
    /// centre turns them all together.
    /// </summary>
    private readonly Grid host = new();
    private readonly Border outline, knob, label;
    private readonly CornerHandle[] corners = new CornerHandle[4];
    private readonly TextBlock labelText;
    private readonly RotateTransform rotation = new();
    /// <summary>
    /// Stage size in pixels, used to turn the overlay's fractional centre into frame coordinates;
    /// it stays zero until Resize is called.
    /// </summary>
    private double width, height;
    /// <summary>
    /// Records which part the current drag began on, so move events reaching other parts' handlers
    /// are ignored.
    /// </summary>
    private Part grabbed;
    private Point pressed;
    /// <summary>
    /// Overlay values at press time; drags compute from this snapshot plus the total pointer delta
    /// rather than step by step.
    /// </summary>
    private (Core.Point center, double scale, double rotation) origin;
    private bool dragging;

    private enum Part { None, Body, Corner, Knob }

    public OverlayFrame(EditorModel model)
    {
        this.model = model;
        Visibility = Visibility.Collapsed;
        Background = null;
        // The near-transparent fill keeps the body hit-testable across its interior, which a null
        // background would not.
        outline = new Border { CornerRadius = new CornerRadius(3), BorderBrush = Tokens.AccentBrush, BorderThickness = new Thickness(1.5),
                               Background = Tokens.WhiteAt(0.001) };
        host.Children.Add(outline);
        // Corners by index are 0 top-left, 1 top-right, 2 bottom-left and 3 bottom-right; a
        // negative margin of half the 11-pixel size centres each handle on the outline's corner.
        for (var i = 0; i < 4; i++)
        {
            var handle = new CornerHandle { Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5), Background = Tokens.White,
                BorderBrush = Tokens.AccentBrush, BorderThickness = new Thickness(1.5),
                HorizontalAlignment = i % 2 == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = i < 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                Margin = new Thickness(i % 2 == 0 ? -5.5 : 0, i < 2 ? -5.5 : 0, i % 2 == 0 ? 0 : -5.5, i < 2 ? 0 : -5.5) };
            corners[i] = handle;
            host.Children.Add(handle);
            // All four corners share Part.Corner, so any of them scales uniformly about the
            // overlay centre.
            Wire(handle, Part.Corner);
        }
        var hook = Theme.UI.Icon("arrow.triangle.2.circlepath", 9, Tokens.AccentBrush);
        hook.FontWeight = Theme.UI.Bold;
        knob = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Tokens.White, Child = hook,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        ToolTipService.SetToolTip(knob, "Drag to rotate · double-click to straighten");
        host.Children.Add(knob);
        // A double-tap straightens the selected overlay by setting its rotation to 0.
        knob.DoubleTapped += (_, e) => { e.Handled = true; var o = model.SelectedOverlay; if (o != null) model.Editor.UpdateOverlay(o.Id, x => x.Rotation = 0); };
        label = new Border { CornerRadius = new CornerRadius(12), Background = Tokens.AccentBrush, Padding = new Thickness(7, 3, 7, 3),
            IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Child = labelText = Theme.UI.Text("", 10.5, Theme.UI.Semibold, Tokens.White) };
        host.Children.Add(label);
        host.RenderTransform = rotation;
        host.RenderTransformOrigin = new Point(0.5, 0.5);
        // The guides are added before the host, so they draw beneath the frame.
        Children.Add(guideX);
        Children.Add(guideY);
        Children.Add(host);
        Wire(outline, Part.Body);
        Wire(knob, Part.Knob);
        // Refresh re-runs on binder updates, play-state changes and selection changes.
        model.Binder.Add(Refresh);
        model.PlayStateChanged += Refresh;
        model.SelectionChanged += Refresh;
    }

    public void Resize(double w, double h)
    {
        // Resize must run before the frame can appear, because Refresh keeps it collapsed while
        // width is 0.
        width = w;
        height = h;
        Width = w;
        Height = h;
        guideX.Height = h;
        guideY.Width = w;
        Refresh();
    }

    public Core.Rect Box
    {
        get
        {
            var current = model.SelectedOverlay;
            // With no selection the box is the default rect.
            return current is null ? default : OverlayGeometry.Box(current, width, height, model.ScreenFrame);
        }
    }

    private void Refresh()
    {
        var current = model.SelectedOverlay;
        // The frame hides when nothing is selected, when the selection is a scene, during
        // playback, or before a positive stage width is known.
        if (current is null || current.IsScene || model.IsPlaying || width <= 0) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        var box = OverlayGeometry.Box(current, width, height, model.ScreenFrame);
        host.Width = box.Width;
        host.Height = box.Height;
        Canvas.SetLeft(host, box.X);
        Canvas.SetTop(host, box.Y);
        rotation.Angle = current.Rotation;
        // The knob hangs below the selection, the label sits above it.
        knob.Margin = new Thickness(0, 0, 0, -33);
        label.Margin = new Thickness(0, -28, 0, 0);
        labelText.Text = current.Title;
        // Outside its time range the frame dims; the label stays opaque.
        var active = model.Playhead >= current.Start && model.Playhead < current.End;
        // Everything except the label dims to 0.45 outside the range.
        foreach (UIElement child in host.Children) child.Opacity = ReferenceEquals(child, label) ? 1 : active ? 1 : 0.45;
        label.Background = active ? Tokens.AccentBrush : Tokens.Fixed(Tokens.Hex(0x48_4A_4A), 0.92);
        // The body fill brightens slightly while a drag is in progress.
        outline.Background = Tokens.WhiteAt(dragging ? 0.04 : 0.001);
    }

    private void Wire(UIElement element, Part part)
    {
        // A press snapshots the overlay and captures the pointer, so moves outside the element
        // still arrive here.
        element.PointerPressed += (_, e) =>
        {
            var current = model.SelectedOverlay;
            if (current is null) return;
            grabbed = part;
            dragging = true;
            pressed = e.GetCurrentPoint(this).Position;
            origin = (current.Center, current.Scale, current.Rotation);
            element.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        element.PointerMoved += (_, e) =>
        {
            // A move acts only for the part that was pressed, and only while a selection still
            // exists.
            if (!dragging || grabbed != part || model.SelectedOverlay is not { } current) return;
            var now = e.GetCurrentPoint(this).Position;
            switch (part)
            {
                case Part.Body: Move(current.Id, now); break;
                case Part.Corner: Scale(current.Id, now); break;
                case Part.Knob: Rotate(current.Id, now); break;
            }
            e.Handled = true;
        };
        // End runs before the capture is released, so a capture-lost event that follows finds
        // dragging already false and returns.
        element.PointerReleased += (_, e) => { End(); element.ReleasePointerCaptures(); e.Handled = true; };
        element.PointerCaptureLost += (_, _) => End();
    }

    private void Move(Guid id, Point p)
    {
        // The pixel delta since the press, divided by the stage size, gives the new fractional
        // centre. Pressing at (300,200) and moving to (330,200) on a 600-wide stage, from a centre
        // x of 0.4, gives 0.4 + 30/600 = 0.45.
        var cx = origin.center.X + (p.X - pressed.X) / width;
        var cy = origin.center.Y + (p.Y - pressed.Y) / height;
        // The centre snaps to the stage middle within 6 pixels: on a 600-wide stage the threshold
        // is 0.01, so 0.505 becomes 0.5.
        var snapX = Math.Abs(cx - 0.5) < 6.0 / width;
        var snapY = Math.Abs(cy - 0.5) < 6.0 / height;
        if (snapX) cx = 0.5;
        if (snapY) cy = 0.5;
        guideX.Visibility = snapX ? Visibility.Visible : Visibility.Collapsed;
        guideY.Visibility = snapY ? Visibility.Visible : Visibility.Collapsed;
        Canvas.SetLeft(guideX, width / 2);
        Canvas.SetTop(guideY, height / 2);
        // Clamping keeps the centre on the stage.
        var center = new Core.Point(Math.Clamp(cx, 0, 1), Math.Clamp(cy, 0, 1));
        model.Editor.UpdateOverlay(id, o => {
            o.Center = center;
            // A moved centre is no longer a preset placement: Custom keeps the exact box the drag produced.
            if (o.Media is { Placement: not MediaPlacement.Custom } m) { m = m.Copy(); m.Placement = MediaPlacement.Custom; o.Content = Core.OverlayContent.Of(m); }
        });
    }

    private void Scale(Guid id, Point p)
    {
        // Scale follows the ratio of the pointer's distance from the overlay centre at press and
        // now. An origin scale of 1, a press 100 pixels away and a pointer now 150 away give 1.5,
        // which is then clamped to 0.2–4.
        var center = new Point(origin.center.X * width, origin.center.Y * height);
        var start = Math.Sqrt(Math.Pow(pressed.X - center.X, 2) + Math.Pow(pressed.Y - center.Y, 2));
        var now = Math.Sqrt(Math.Pow(p.X - center.X, 2) + Math.Pow(p.Y - center.Y, 2));
        // A press within 4 pixels of the centre would make the ratio blow up, so such drags do
        // nothing.
        if (start <= 4) return;
        var scale = Math.Clamp(origin.scale * now / start, 0.2, 4.0);
        model.Editor.UpdateOverlay(id, o => o.Scale = scale);
    }

    private void Rotate(Guid id, Point p)
    {
        if (model.SelectedOverlay is not { } current) return;
        // The angle is absolute, measured from straight below the centre where the knob hangs. A
        // pointer directly below gives 0; directly right gives atan2(positive, 0) = 90°, negated
        // to -90.
        var center = new Point(current.Center.X * width, current.Center.Y * height);
        var degrees = Math.Atan2(p.X - center.X, p.Y - center.Y) * -180 / Math.PI;
        // An angle within 3° of -90, -45, 0, 45 or 90 snaps to it, so 44 becomes 45.
        foreach (var snap in new double[] { -90, -45, 0, 45, 90 })
            if (Math.Abs(degrees - snap) < 3) degrees = snap;
        model.Editor.UpdateOverlay(id, o => o.Rotation = degrees);
    }

    private void End()
    {
        // The guard means that whichever of release and capture loss arrives second returns at
        // once.
        if (!dragging) return;
        dragging = false;
        grabbed = Part.None;
        guideX.Visibility = guideY.Visibility = Visibility.Collapsed;
        Refresh();
    }

    // Real-pointer test seams, kept equivalent to each Part's interaction path.
    public void TestDrag(string part, double dx, double dy)
    {
        // Sets the press snapshot as a real press would, then feeds Move, Scale or Rotate a
        // synthetic point measured from the overlay centre.
        if (model.SelectedOverlay is not { } current) return;
        origin = (current.Center, current.Scale, current.Rotation);
        var pressedPoint = new Point(current.Center.X * width, current.Center.Y * height);
        switch (part)
        {
            case "move":
                // For move, dx and dy are fractions of the stage size, added to a press at the
                // centre.
                pressed = pressedPoint;
                Move(current.Id, new Point(pressedPoint.X + dx * width, pressedPoint.Y + dy * height));
                break;
            case "scale":
                var box = OverlayGeometry.Box(current, width, height, model.ScreenFrame);
                // For scale, the press sits at the unrotated box's bottom-right corner and the
                // pointer moves along that diagonal to dx times the distance. The new scale is
                // therefore the origin scale times the absolute value of dx, then clamped.
                pressed = new Point(pressedPoint.X + box.Width / 2, pressedPoint.Y + box.Height / 2);
                Scale(current.Id, new Point(pressedPoint.X + (pressed.X - pressedPoint.X) * dx,
                                            pressedPoint.Y + (pressed.Y - pressedPoint.Y) * dx));
                break;
            case "rotate":
                // For rotate, the point sits at radius 100, or larger on stages taller than 300,
                // at angle -dx degrees. Rotate's atan2 then yields -dx, which it negates back, so
                // the rotation lands on dx degrees before snapping.
                var radius = 100 * Math.Max(1, height / 300);
                var angle = -dx * Math.PI / 180;
                Rotate(current.Id, new Point(pressedPoint.X + Math.Sin(angle) * radius,
                                             pressedPoint.Y + Math.Cos(angle) * radius));
                break;
        }
        End();
    }

    public Point TestPoint(string part, UIElement relativeTo)
    {
        // Returns the centre of the knob, the top-left corner handle or the body, in relativeTo's
        // coordinates.
        FrameworkElement target = part switch { "knob" => knob, "corner" => corners[0], _ => outline };
        return target.TransformToVisual(relativeTo).TransformPoint(new Point(target.ActualWidth / 2, target.ActualHeight / 2));
    }
}

internal sealed class CornerHandle : Grid
{
    /// <summary>
    /// ProtectedCursor is protected on UIElement, so giving the corners a cross cursor needs this
    /// subclass.
    /// </summary>
    public CornerHandle() => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Cross);
}
