/*
 * Shows a modal crop editor that keeps a working crop rectangle in fractions (0..1) of the source
 * frame, and writes it to the model only in Confirm. Pointer drags on the body or handles, the
 * pixel fields, the ratio chips and Reset all change that local rectangle. Each then calls Layout
 * to move the stage shapes and binder.Refresh to rewrite the fields that are not focused. The
 * sheet is presented first. The source frame is then decoded asynchronously, and its size replaces
 * the provisional pixel dimensions before a fresh layout.
 */
using System;
using System.Linq;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace Alletra.App.UI.Editor;

/// Crop sheet: the source frame with a draggable crop rectangle (move by the body, resize by the
/// eight handles, optional aspect lock), exact W/H/X/Y fields in pixels, and a Reset. Changes only
/// apply on Confirm — the ProjectDocument is edited only then.
internal static class CropSheet
{
    private enum Ratio
    {
        Any,
        Wide,
        Classic,
        Square,
        Vertical,
    }

    public static async void Show(OverlayHost host, EditorModel model)
    {
        // With no crop in the document the editor starts from the full frame; Confirm turns a
        // full-frame result back into null.
        var crop = model.Document.Crop ?? Rect.Unit;
        var binder = new Binder();

        var ratio = Ratio.Any;
        var area = new Grid { Height = 380 };
        // Provisional pixel size, at least 2 so the aspect division in Layout and the pixel
        // conversions never divide by zero; replaced by the decoded frame's size.
        int srcW = (int)Math.Max(2, model.Bundle.Input.AreaWidth), srcH = (int)Math.Max(2, model.Bundle.Input.AreaHeight);
        // Displayed image size and letterbox offsets in stage pixels, shared by Layout and Move.
        double iw = 1, ih = 1, ox = 0, oy = 0;
        // Stage pieces are created ONCE; geometry is updated in place (no per-frame allocation).
        var image = new Image { Stretch = Stretch.Fill };
        var dims = Enumerable.Range(0, 4).Select(_ => new Rectangle { Fill = Tokens.BlackAt(0.55) }).ToArray();
        var border = new Rectangle { Stroke = Tokens.Primary, StrokeThickness = 1.5 };
        var mover = new Rectangle { Fill = Tokens.Clear };
        var handles = Enumerable.Range(0, 8).Select(_ => new Rectangle
        {
            Width = 12, Height = 12, RadiusX = 2, RadiusY = 2,
            Fill = Tokens.White, Stroke = Tokens.BlackAt(0.2), StrokeThickness = 0.5,
        }).ToArray();
        var stage = new Canvas();
        stage.Children.Add(image);
        foreach (var d in dims) stage.Children.Add(d);
        stage.Children.Add(mover);      // pure drag-move: between the dim strips and the border
        stage.Children.Add(border);
        foreach (var h in handles) stage.Children.Add(h);
        area.Children.Add(stage);

        void Layout()
        {
            var aw = area.ActualWidth;
            if (aw <= 0) return;     // not laid out (offscreen); SizeChanged re-runs this
            var ah = area.ActualHeight;
            double ar = (double)srcW / srcH;
            // Fits the source inside the area. For example, 1920x1080 in a 680x380 area gives ih
            // 382.5, which is too tall, so ih becomes 380, iw about 675.6 and ox about 2.2.
            iw = aw; ih = aw / ar;
            if (ih > ah) { ih = ah; iw = ah * ar; }
            ox = (aw - iw) / 2; oy = (ah - ih) / 2;
            static void At(FrameworkElement e, double x, double y, double w, double h)
            {
                Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
                e.Width = Math.Max(0, w); e.Height = Math.Max(0, h);
            }
            At(image, ox, oy, iw, ih);
            double cx = ox + crop.X * iw, cy = oy + crop.Y * ih, cw = crop.Width * iw, ch = crop.Height * ih;
            // Top and bottom strips span the full image width; the left and right strips cover
            // only the crop's vertical band, so the corners are not dimmed twice.
            At(dims[0], ox, oy, iw, cy - oy);
            At(dims[1], ox, cy + ch, iw, (oy + ih) - (cy + ch));
            At(dims[2], ox, cy, cx - ox, ch);
            At(dims[3], cx + cw, cy, (ox + iw) - (cx + cw), ch);
            At(border, cx, cy, cw, ch);
            At(mover, cx, cy, cw, ch);
            // Handle order runs clockwise from the top-left: 0 corner, 1 top, 2 corner, 3 right, 4
            // bottom-right, 5 bottom, 6 corner, 7 left; Move and Constrain rely on this numbering.
            var pos = new[] { (cx, cy), (cx + cw / 2, cy), (cx + cw, cy), (cx + cw, cy + ch / 2),
                              (cx + cw, cy + ch), (cx + cw / 2, cy + ch), (cx, cy + ch), (cx, cy + ch / 2) };
            for (int i = 0; i < 8; i++) At(handles[i], pos[i].Item1 - 6, pos[i].Item2 - 6, 12, 12);
        }
        area.SizeChanged += (_, _) => Layout();

        int dragging = -2;   // 0..7 handles, -1 body, -2 none
        var start = new Windows.Foundation.Point();
        Rect startCrop = crop;

        mover.PointerPressed += (_, e) => Drag(mover, -1, e);
        mover.PointerMoved += (_, e) => Move(e);
        mover.PointerReleased += (_, e) => Release(mover);
        for (int i = 0; i < 8; i++)
        {
            // A for-loop variable is shared by all iterations, so each closure needs its own copy
            // of the index.
            int index = i;
            var h = handles[i];
            h.PointerPressed += (_, e) => Drag(h, index, e);
            h.PointerMoved += (_, e) => Move(e);
            h.PointerReleased += (_, e) => Release(h);
        }

        // Width-to-height ratio of the locked aspect, or null when any shape is allowed.
        double? Aspect() => ratio switch
        {
            Ratio.Wide => 16.0 / 9, Ratio.Classic => 4.0 / 3, Ratio.Square => 1.0,
            Ratio.Vertical => 9.0 / 16, _ => null,
        };

        /// Applies the aspect lock keeping the pixel width; when the resulting height would
        /// overflow, the height is capped and the width shrinks instead.
        /// <c>anchorHandle</c> keeps the opposite side of the dragged corner/edge fixed.
        Rect Constrain(Rect r, int anchorHandle)
        {
            double w = Math.Clamp(r.Width, 0.05, 1), h = Math.Clamp(r.Height, 0.05, 1);
            double? a = Aspect();
            if (a is double asp)
            {
                // ww is the height fraction that matches the aspect for the width w. Square on
                // 1920x1080 with w 0.5 gives h 0.889; w 0.8 gives 1.42, so h becomes 1 and w
                // becomes 0.5625.
                double ww = w * srcW / (asp * srcH);
                if (ww <= 1) h = Math.Max(0.05, ww);
                else { h = 1; w = asp * srcH / srcW; }
            }
            double x = r.X, y = r.Y;
            // Left-side handles keep the right edge and top-side handles keep the bottom edge; any
            // other index keeps X and Y, so callers pass 4 to hold the top-left corner.
            if (anchorHandle is 0 or 6 or 7) x = r.MaxX - w;
            if (anchorHandle is 0 or 1 or 2) y = r.MaxY - h;
            // Clamping after resizing pulls a rectangle that would run past the frame back inside
            // it.
            x = Math.Clamp(x, 0, 1 - w);
            y = Math.Clamp(y, 0, 1 - h);
            return new Rect(x, y, w, h);
        }

        void Drag(UIElement e, int which, PointerRoutedEventArgs args)
        {
            dragging = which;
            // Deltas are always measured from this snapshot and the starting crop, so repeated
            // moves never accumulate rounding drift.
            start = args.GetCurrentPoint(stage).Position;
            startCrop = crop;
            // Capture keeps moves arriving after the pointer leaves the 12-pixel handle or the
            // rectangle.
            e.CapturePointer(args.Pointer);
            args.Handled = true;
        }
        void Move(PointerRoutedEventArgs args)
        {
            if (dragging < -1) return;
            var p = args.GetCurrentPoint(stage).Position;
            // Pointer deltas become fractions of the displayed image; for example, 67.6 pixels
            // across a 675.6-pixel image is 0.1.
            double dx = (p.X - start.X) / iw, dy = (p.Y - start.Y) / ih;
            var c = startCrop;
            if (dragging == -1)
            {
                // A body drag keeps the size and only clamps the position to stay inside the
                // frame.
                crop = new Rect(Math.Clamp(c.X + dx, 0, 1 - c.Width), Math.Clamp(c.Y + dy, 0, 1 - c.Height), c.Width, c.Height);
            }
            else
            {
                double l = c.X, t = c.Y, r = c.MaxX, b = c.MaxY;
                // Each edge stays inside 0..1 and at least 0.05 from its opposite edge; edge
                // handles 1, 3, 5 and 7 move only one edge.
                if (dragging is 0 or 6 or 7) l = Math.Clamp(l + dx, 0, r - 0.05);
                if (dragging is 2 or 3 or 4) r = Math.Clamp(r + dx, l + 0.05, 1);
                if (dragging is 0 or 1 or 2) t = Math.Clamp(t + dy, 0, b - 0.05);
                if (dragging is 4 or 5 or 6) b = Math.Clamp(b + dy, t + 0.05, 1);
                crop = Constrain(new Rect(l, t, r - l, b - t), dragging);
            }
            Layout();
            binder.Refresh();
        }
        void Release(UIElement e)
        {
            dragging = -2;
            e.ReleasePointerCaptures();
        }

        TextBox NumField(Func<double> get, Action<double> set)
        {
            var box = new TextBox { Width = 72, FontSize = 12, FontFamily = Tokens.Font, Background = Tokens.Field, BorderThickness = new Thickness(0), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6) };
            void Commit()
            {
                // Typed pixels become fractions, then Constrain keeps the top-left fixed and
                // clamps any overflow. An unparsable entry leaves the crop unchanged.
                if (double.TryParse(box.Text, out double v)) { set(v); crop = Constrain(crop, 4); Layout(); }
                binder.Refresh();
            }
            // Focused boxes are skipped so a refresh during typing or dragging never overwrites
            // the user's text.
            binder.Add(() => { if (box.FocusState == FocusState.Unfocused) box.Text = Math.Round(get()).ToString(); });
            box.LostFocus += (_, _) => Commit();
            // Marking Enter handled commits only the field; the sheet-level handler also ignores
            // Enter that comes from a TextBox.
            box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { Commit(); e.Handled = true; } };
            return box;
        }

        // Declared before the buttons so their closures can close it; it stays null until Present
        // returns.
        Sheet? sheet = null;

        var ratios = Theme.UI.ChipPicker(binder, Enum.GetValues<Ratio>(),
            r => r switch { Ratio.Wide => "16:9", Ratio.Classic => "4:3", Ratio.Square => "1:1", Ratio.Vertical => "9:16", _ => "Any" },
            get: () => ratio,
            set: r => { ratio = r; crop = Constrain(crop, 4); Layout(); });
        ratios.Width = 260;

        var header = Theme.UI.Row(Theme.UI.Text("Crop", 18, Theme.UI.Bold), ratios);
        var fields = Theme.UI.HStack(14,
            FieldRow("W", NumField(() => crop.Width * srcW, v => crop = crop with { Width = v / srcW })),
            FieldRow("H", NumField(() => crop.Height * srcH, v => crop = crop with { Height = v / srcH })),
            FieldRow("X", NumField(() => crop.X * srcW, v => crop = crop with { X = v / srcW })),
            FieldRow("Y", NumField(() => crop.Y * srcH, v => crop = crop with { Y = v / srcH })),
            Theme.UI.SecondaryButton("Reset", () =>
            {
                // Resets both the rectangle and the ratio lock, since a leftover lock would
                // reshape the next drag.
                crop = Rect.Unit; ratio = Ratio.Any; Layout(); binder.Refresh();
            }));
        var cancel = Theme.UI.SecondaryButton("Discard changes", () => sheet?.Close());
        void Confirm()
        {
            // A tolerance of 0.0001 treats a near-full rectangle as no crop, so the document
            // stores null.
            bool full = Math.Abs(crop.X) < 0.0001 && Math.Abs(crop.Y) < 0.0001 &&
                        Math.Abs(crop.Width - 1) < 0.0001 && Math.Abs(crop.Height - 1) < 0.0001;
            model.Edit(d => d.Crop = full ? null : crop);
            sheet?.Close();
        }
        var ok = Theme.UI.AccentButton("Confirm changes", Confirm);
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        var buttons = Theme.UI.Row(cancel, ok);

        var stack = Theme.UI.VStack(16, header, area, fields, buttons);
        stack.Padding = new Thickness(24);
        stack.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { sheet?.Close(); e.Handled = true; }
            if (e.Key == Windows.System.VirtualKey.Enter && e.OriginalSource is not TextBox) { Confirm(); e.Handled = true; }
        };

        // The sheet is shown before the frame decode finishes, so the stage starts empty and the
        // layout uses the provisional size.
        sheet = host.Present(stack, 720);
        // Decode the source frame at the playhead and show it on the stage.
        try
        {
            // The playhead is mapped to source time before the frame is decoded.
            var (bgra, w, h) = await FrameGrab.SourceFrameAsync(model.Bundle.VideoPath, model.Map.ToSource(model.Playhead), 1400);
            // From here on the pixel fields, the aspect math and Layout use the decoded frame's
            // dimensions.
            srcW = w; srcH = h;
            image.Source = await FrameGrab.ToImageAsync(bgra);
            Layout();
            binder.Refresh();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Pairs a small secondary-coloured label with its numeric box.
    /// </summary>
    private static UIElement FieldRow(string label, TextBox field)
        => Theme.UI.HStack(6, Theme.UI.Text(label, 11, Theme.UI.Semibold, Tokens.SecondaryText), field);
}
