/*
 * Shows a still frame of the recording with a rectangle marking the zoomed area, and lets the user
 * drag to aim the zoom. Each drag turns the pointer position into a point from 0 to 1 on each
 * axis, passes it out through setPoint, and redraws. Layout reads the current zoom through the
 * zoom callback on every call, and Layout is also handed to the binder. The frame is decoded and
 * scaled on a background task, and its pixels are handed back to the UI thread for display.
 */
using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using static Alletra.App.Interop.Graphics;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Alletra.App.UI.Editor;

// ============================================================ Focus picker

/// <summary>A frame with the zoom viewport drawn over it, dragged to aim the focus.</summary>
internal sealed class FocusPicker : Grid
{
    /// <summary>
    /// Width in pixels of the decoded thumbnail; its height follows the video's own proportions.
    /// </summary>
    private const int FrameWidth = 480;
    private readonly Image image = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
    private readonly Path dim = new() { Fill = Tokens.BlackAt(0.5) };
    private readonly Border viewport = new()
    {
        BorderBrush = Tokens.White, BorderThickness = new(2), CornerRadius = new(4),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
    };
    private readonly Ellipse dot = new()
    {
        Width = 12, Height = 12, Fill = Tokens.AccentBrush,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
    };
    private readonly Func<ZoomRange> zoom;
    private readonly Action<Point> setPoint;
    /// <summary>
    /// Width over height of the recorded area, e.g. 1920 by 1080 gives about 1.78; Max guards
    /// against a zero height.
    /// </summary>
    private readonly double aspect;
    private bool dragging;

    public FocusPicker(EditorModel model, Binder b, Func<ZoomRange> zoom, Action<Point> setPoint)
    {
        this.zoom = zoom;
        this.setPoint = setPoint;
        var input = model.Bundle.Input;
        aspect = (double)input.AreaWidth / Math.Max(input.AreaHeight, 1);

        CornerRadius = new(10);
        Background = Tokens.PrimaryAt(0.05);
        Children.Add(image);
        Children.Add(dim);
        Children.Add(viewport);
        Children.Add(dot);
        dot.Shadow = new ThemeShadow();

        // Deriving height from width keeps the picker in the recorded area's proportions, e.g. 480
        // wide becomes 270 tall.
        SizeChanged += (_, e) => { Height = e.NewSize.Width / aspect; Layout(); };
        b.Add(Layout);

        // Capturing the pointer keeps move events coming while the drag strays outside the
        // control.
        PointerPressed += (_, e) => { dragging = true; CapturePointer(e.Pointer); Drag(e.GetCurrentPoint(this).Position); };
        PointerMoved += (_, e) => { if (dragging) Drag(e.GetCurrentPoint(this).Position); };
        PointerReleased += (_, _) => { dragging = false; ReleasePointerCaptures(); };
        // Losing capture ends the drag, so later moves no longer change the point.
        PointerCaptureLost += (_, _) => dragging = false;

        // The frame is chosen from the zoom range as it stands when the picker is built.
        LoadFrame(model, zoom());
    }

    private void Drag(Windows.Foundation.Point p)
    {
        // Before the first layout the size is zero, and dividing by it would give non-finite
        // points.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // Position becomes a 0 to 1 fraction, e.g. x 240 on a 480-wide frame gives 0.5.
        setPoint(new Point(
            Math.Clamp(p.X / ActualWidth, 0, 1),
            Math.Clamp(p.Y / ActualHeight, 0, 1)));
        Layout();
    }

    private void Layout()
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        var z = zoom();
        // The viewport is the frame shrunk by the zoom scale, e.g. 480 at scale 2 gives 240.
        double vw = w / z.Scale, vh = h / z.Scale;
        // Keep the whole viewport on the frame, not just its centre.
        double cx = Math.Clamp(z.Point.X * w, vw / 2, w - vw / 2);
        // With w 480, vw 240 and Point.X 0.9, cx would be 432 but clamps to 360, so the right edge
        // lands at 480; the stored point is left as it was.
        double cy = Math.Clamp(z.Point.Y * h, vh / 2, h - vh / 2);
        viewport.Width = vw;
        viewport.Height = vh;
        viewport.Translation = new System.Numerics.Vector3((float)(cx - vw / 2), (float)(cy - vh / 2), 0);
        // The dot is 12 across, so subtracting 6 centres it on the viewport centre.
        dot.Translation = new System.Numerics.Vector3((float)(cx - 6), (float)(cy - 6), 0);

        // Dim everything outside the viewport.
        dim.Data = new GeometryGroup
        {
            FillRule = FillRule.EvenOdd,
            Children = { new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, w, h) },
                         new RectangleGeometry { Rect = new Windows.Foundation.Rect(cx - vw / 2, cy - vh / 2, vw, vh) } },
        };
    }

    private void LoadFrame(EditorModel model, ZoomRange z)
    {
        // The dispatcher is taken here on the UI thread, because the background task has to post
        // its result back to it.
        var ui = DispatcherQueue.GetForCurrentThread();
        var path = model.Bundle.VideoPath;
        // Samples 0.3 s into the range, or its midpoint if shorter, e.g. a range from 10 to 10.4
        // samples at 10.2.
        var time = z.Start + Math.Min(0.3, (z.End - z.Start) / 2);
        Task.Run(() => {
            try
            {
                using var reader = new VideoReader(path);
                reader.Seek(time);
                var dev = Shared.Canvas;
                int w = FrameWidth;
                // Keeps the video's proportions, e.g. 1920 by 1080 gives 270, never below 2.
                int h = Math.Max(2, FrameWidth * reader.Height / Math.Max(1, reader.Width));
                using var source = WrapBitmap(dev, SurfaceFrom(reader.Frame));
                using var rt = new CanvasRenderTarget(dev, w, h, 96);
                using (var ds = rt.CreateDrawingSession())
                    ds.DrawImage(source, new Windows.Foundation.Rect(0, 0, w, h), source.Bounds,
                        1, CanvasImageInterpolation.HighQualityCubic);
                var px = rt.GetPixelBytes();
                // The bitmap is built on the UI thread, since it is a UI object; only the raw
                // bytes cross over.
                ui.TryEnqueue(() => {
                    var wb = new WriteableBitmap(w, h);
                    using (var s = wb.PixelBuffer.AsStream()) s.Write(px, 0, px.Length);
                    wb.Invalidate();
                    image.Source = wb;
                });
            }
            catch (Exception) { }
        });
    }
}
