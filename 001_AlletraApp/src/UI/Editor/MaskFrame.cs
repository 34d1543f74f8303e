using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Point = Windows.Foundation.Point;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The hidden area drawn over the picture, and the handles to move it.
///
/// It lines up with the screen inside the frame, not with the whole preview, so the box and the area that
/// will be cut agree — the same geometry the renderer uses. Dragged in the middle it moves, dragged on a
/// handle it resizes.
/// </summary>
internal sealed class MaskFrame : Grid
{
    private readonly EditorModel model;
    private readonly Rectangle rect;
    private readonly Microsoft.UI.Xaml.Controls.Border label;
    private readonly TextBlock labelText;
    private readonly VectorIcon labelIcon;
    private readonly List<Ellipse> handles = new();
    /// <summary>
    /// Each pair is a handle's position as (x, y) in −1, 0, 1: −1 left or top, 0 middle, 1 right or
    /// bottom. The order here is the order of the handle dots and of the indexes PointOf takes.
    /// </summary>
    private static readonly (int, int)[] Handles = { (-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1) };

    private double width, height;
    public static int Presses, Moves;
    /// <summary>
    /// Null means the body was grabbed and the drag moves the mask; a pair means that handle
    /// resizes it.
    /// </summary>
    private (int, int)? grabbed;
    private bool dragging;
    private Point pressed;
    /// <summary>
    /// The mask rectangle at press time; every move is measured from it and the press point, so
    /// small moves never add up rounding errors.
    /// </summary>
    private Core.Rect origin;

    public MaskFrame(EditorModel model)
    {
        this.model = model;
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        rect = new Rectangle
        {
            Stroke = Tokens.White,
            StrokeThickness = 2,
            StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 3, 2 },
            RadiusX = 8, RadiusY = 8,
            Fill = Tokens.WhiteAt(0.06),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
        };

        label = new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Background = Tokens.AccentBrush,
            Padding = new Microsoft.UI.Xaml.Thickness(8, 4, 8, 4),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            IsHitTestVisible = false,
        };
        labelText = UI.Text("", 11, UI.Semibold, Tokens.White);
        labelIcon = UI.Icon("eye.slash", 11, Tokens.White);
        label.Child = UI.HStack(5, labelIcon, labelText);

        Children.Add(rect);
        Children.Add(label);
        foreach (var h in Handles)
        {
            // A dot on each corner and edge, so the mask can be resized as well as moved.
            var dot = new Ellipse
            {
                Width = 11, Height = 11,
                Fill = Tokens.White,
                Stroke = Tokens.AccentBrush,
                StrokeThickness = 2,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            };
            Wire(dot, h);
            handles.Add(dot);
            Children.Add(dot);
        }

        // Wired last so the body uses null, which moves rather than resizes.
        Wire(rect, null);
        model.Binder.Add(Refresh);
    }

    private void Wire(UIElement element, (int, int)? handle)
    {
        element.PointerPressed += (_, e) =>
        {
            Presses++;
            // With no mask selected a press is left unhandled and no drag starts.
            if (model.SelectedMask is not { } mask) return;
            grabbed = handle;
            dragging = true;
            pressed = e.GetCurrentPoint(this).Position;
            origin = mask.Rect;
            // Capturing keeps the move events coming when the pointer leaves the small dot or the
            // frame mid-drag.
            element.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        element.PointerMoved += (_, e) =>
        {
            Moves++;
            if (!dragging || model.SelectedMask is not { } mask) return;
            var now = e.GetCurrentPoint(this).Position;
            // The drag is measured against the screen area, so it is in the same fractions the mask is stored in.
            var area = ContentRect();
            // A zero-sized screen area would divide by zero, so the move is skipped.
            if (area.Width <= 0 || area.Height <= 0) return;
            var next = MaskRange.Dragged(origin,
                (now.X - pressed.X) / area.Width,
                (now.Y - pressed.Y) / area.Height,
                grabbed);
            // The model is updated only when the rectangle really changes, which avoids a redraw
            // on every pixel that changes nothing.
            if (next != mask.Rect) model.Editor.UpdateMask(mask.Id, m => m.Rect = next);
            e.Handled = true;
        };
        element.PointerReleased += (_, e) => { dragging = false; element.ReleasePointerCaptures(); e.Handled = true; };
        // Losing capture, for example to another window, ends the drag without a release.
        element.PointerCaptureLost += (_, _) => dragging = false;
    }

    /// <summary>Where one of this frame's own handles ended up, for the driver that aims at them.</summary>
    public Point PointOf(int handle, UIElement relativeTo)
    {
        // An index below 8 names a handle dot; any other value names the body.
        FrameworkElement element = handle < 8 ? handles[handle] : rect;
        return element.TransformToVisual(relativeTo).TransformPoint(new Point(element.ActualWidth / 2, element.ActualHeight / 2));
    }

    /// <summary>
    /// The size is kept so the fractions in the model can be turned into pixels; until it is set
    /// above zero the frame stays hidden.
    /// </summary>
    public void Resize(double w, double h)
    {
        width = w;
        height = h;
        Width = w;
        Height = h;
        Refresh();
    }

    private Core.Rect ContentRect()
    {
        // The area follows the crop and the render style, so the box moves with them.
        var size = model.Bundle.Input.Cropped(model.Document.Crop).AreaSize;
        var layout = new CanvasLayout(model.RenderStyle, size);
        double fx = layout.Frame.X * width, fy = layout.Frame.Y * height;
        double fw = layout.Frame.Width * width, fh = layout.Frame.Height * height;
        // The inset takes the same share of the shorter frame side on every edge. With Inset 0.1
        // and a 400×300 frame, 15 is cut from each side, leaving 370×270.
        double inset = model.RenderStyle.Inset * Math.Min(fw, fh) * 0.5;
        return new Core.Rect(fx + inset, fy + inset, fw - 2 * inset, fh - 2 * inset);
    }

    private void Refresh()
    {
        if (model.SelectedMask is not { } mask || width <= 0)
        {
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }
        Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // Lined up with the same screen rectangle the renderer cuts, so the box and what gets removed agree.
        var content = ContentRect();
        double x = content.X + mask.Rect.X * content.Width;
        double y = content.Y + mask.Rect.Y * content.Height;
        double w = mask.Rect.Width * content.Width;
        double h = mask.Rect.Height * content.Height;

        rect.Width = w;
        rect.Height = h;
        rect.Margin = new Microsoft.UI.Xaml.Thickness(x, y, 0, 0);

        labelText.Text = MaskKindInfo.Title(mask.Kind);
        labelIcon.Symbol = MaskKindInfo.Symbol(mask.Kind);
        // The label sits 26 above the box, held at zero so it never leaves the top of the frame.
        label.Margin = new Microsoft.UI.Xaml.Thickness(x, Math.Max(0, y - 26), 0, 0);

        for (int i = 0; i < Handles.Length; i++)
        {
            var (hx, hy) = Handles[i];
            // Anchored on each dot's centre, so a handle always sits on the corner or edge it names.
            handles[i].Margin = new Microsoft.UI.Xaml.Thickness(
                x + w * (hx + 1) / 2 - 5.5,
                y + h * (hy + 1) / 2 - 5.5, 0, 0);
        }
    }
}
