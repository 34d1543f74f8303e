/*
 * Draws one clip on the timeline and handles the pointer gestures on it. The clip shows a
 * background, a strip of thumbnail tiles, a bottom shade, an audio waveform, an optional info chip
 * and a tinted border, plus trim handles. A press picks a gesture: trimming if it lands near an
 * edge, otherwise a pending click. Moving the pointer either drags the block to a new slot once
 * past a threshold, or previews the trimmed length. Release commits a split, selection, move or
 * trim through `view.Model`, and losing pointer capture reverts any gesture still running. The
 * `drag`, `pressAt`, trim and ghost fields carry the gesture state between these handlers.
 */
namespace Alletra.App.UI.Editor;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Point = Windows.Foundation.Point;
using Alletra.App.Theme;
using Alletra.App.Editor;
using Alletra.Core;

internal sealed class ClipBlock
{
    /// <summary>
    /// Tile `k` covers block-local x from `k*52` to `(k+1)*52` pixels in `UpdateTiles`.
    /// </summary>
    private const double TileWidth = 52;
    private const double Radius = 9;
    
    private readonly TimelineView view;
    private readonly TimelineClipLane lane;
    /// <summary>
    /// Slot of this block in `lane.Blocks`. It is the starting slot for reordering and decides
    /// whether the merge menu items are enabled.
    /// </summary>
    private readonly int index;
    private readonly Canvas strip = new() { IsHitTestVisible = false };
    private readonly Microsoft.UI.Xaml.Shapes.Path waveform = new()
    {
        Fill = Tokens.Fixed(TimelineTones.Waveform, 0.9),
        IsHitTestVisible = false
    };
    private readonly Dictionary<int, Image> tiles = [];
    private readonly Border leading, trailing;
    /// <summary>
    /// Width fixed when the block is built. Trimming changes `Root.Width` only while the gesture
    /// runs, and it is restored to this value on cancel or on a release that changes nothing.
    /// </summary>
    private double width;
    private Drag drag = Drag.None;
    private Point pressAt;
    /// <summary>
    /// `trimmed` is recomputed from the snapshot taken at press on every move, so `dx` is measured
    /// from the press point and never builds up.
    /// </summary>
    private Slice? trimOriginal;
    private Slice? trimmed;
    private Microsoft.UI.Xaml.Shapes.Rectangle? ghost;
    private int targetIndex;

    public TimeMap.Segment Segment { get; }
    public Grid Root { get; }
    public TimelineChrome Chrome { get; }
    /// <summary>
    /// The +1 offset and the -2 on width leave a one-pixel gap on each side between neighbouring
    /// blocks.
    /// </summary>
    private double Left => view.X(Segment.OutStart) + 1;

    public ClipBlock(TimelineView view, TimelineClipLane lane, TimeMap.Segment segment, int index)
    {
        this.view = view;
        this.lane = lane;
        Segment = segment;
        this.index = index;
        var slice = segment.Slice;
        // For example, 3 s of output at 100 pps gives 298 px, and 0.05 s gives max(12, 5) - 2 = 10
        // px, which is the smallest width a block can have.
        width = System.Math.Max(12, slice.OutputDuration * view.Pps) - 2;
        var tone = slice.IsHold ? TimelineTones.Scene : TimelineTones.Video;

        // Children are added in paint order, back to front, so the border ends up on top of the
        // waveform and the chip.
        Grid content = new();
        content.Children.Add(new Border { Background = TimelineGeometry.Vertical(Tokens.Hex(0xfaa84c, 0.35), Tokens.Hex(0xed8533, 0.35)) });
        content.Children.Add(strip);
        // The gradient runs from the vertical centre to the bottom and darkens only the lower
        // half, where the waveform sits.
        content.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0.5),
                EndPoint = new Point(0.5, 1),
                GradientStops = { new GradientStop { Color = Microsoft.UI.Colors.Transparent, Offset = 0 }, new GradientStop { Color = Tokens.WithAlpha(Microsoft.UI.Colors.Black, 0.55), Offset = 1 } }
            }
        });
        Canvas wave = new() { Height = 16, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2), IsHitTestVisible = false };
        wave.Children.Add(waveform);
        content.Children.Add(wave);
        // The chip is added only when the block is wider than 70 px.
        if (width > 70) content.Children.Add(InfoChip(slice));
        content.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(Radius),
            BorderThickness = new Thickness(2),
            BorderBrush = TimelineGeometry.Vertical(tone.Item1, tone.Item2),
            IsHitTestVisible = false
        });

        Chrome = new TimelineChrome(content, tone.Item2, Radius);
        Root = Chrome.Root;
        Root.Width = width;
        Root.Height = 50;
        Root.Background = Tokens.Clear;
        Canvas.SetLeft(Root, Left);

        leading = Handle(HorizontalAlignment.Left);
        trailing = Handle(HorizontalAlignment.Right);
        // Freeze-frame slices get no trim handles, and `OnPressed` also refuses to start a trim on
        // them.
        if (!slice.IsHold)
        {
            Root.Children.Add(leading);
            Root.Children.Add(trailing);
        }
        Root.PointerEntered += (_, _) => { Chrome.Hover = true; leading.Child.Opacity = trailing.Child.Opacity = 0.9; };
        // The cursor is left alone while a gesture runs, so the resize cursor stays during a trim
        // even if the pointer leaves the block.
        Root.PointerExited += (_, _) => { Chrome.Hover = false; leading.Child.Opacity = trailing.Child.Opacity = 0; if (drag == Drag.None) view.SetCursor(null); };
        // With `handledEventsToo` set, `OnPressed` still runs when a child has already marked the
        // press as handled.
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPressed), handledEventsToo: true);
        Root.PointerMoved += OnMoved;
        Root.PointerReleased += (_, e) => OnReleased(e);
        Root.PointerCaptureLost += (_, _) => Cancel();
        // The menu is built once here, so its check marks and toggle labels show the slice values
        // from construction.
        Root.ContextFlyout = Menu(slice);
        DrawWaveform();
    }

    private Border Handle(HorizontalAlignment side)
    {
        Border bar = new()
        {
            Width = 3, Height = 20, CornerRadius = new CornerRadius(1.5),
            Background = Tokens.White, Opacity = 0, IsHitTestVisible = false,
            OpacityTransition = new ScalarTransition { Duration = System.TimeSpan.FromSeconds(0.15) }
        };
        // The 12 px hit zone matches the 12 px edge test in `OnPressed`. Its clear background
        // keeps it hit-testable, so it can switch the cursor.
        Border hit = new()
        {
            Width = 12, HorizontalAlignment = side, Background = Tokens.Clear,
            Child = bar
        };
        hit.PointerEntered += (_, _) => view.SetCursor(Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast);
        hit.PointerExited += (_, _) => { if (drag == Drag.None) view.SetCursor(null); };
        return hit;
    }

    private static Border InfoChip(Slice s)
    {
        var row = UI.HStack(4, UI.Text(Seconds(s.OutputDuration), 10, UI.Semibold, Tokens.White, true));
        if (System.Math.Abs(s.Speed - 1) > 0.001 && !s.IsHold)
        {
            row.Children.Add(UI.Text("·", 10, UI.Semibold, Tokens.WhiteAt(0.7), false));
            row.Children.Add(UI.Icon("hare.fill", 9, Tokens.White));
            row.Children.Add(UI.Text($"{s.Speed:0.##}×", 10, UI.Semibold, Tokens.White, false));
        }
        if (s.IsHold)
        {
            row.Children.Add(UI.Text("·", 10, UI.Semibold, Tokens.WhiteAt(0.7), false));
            row.Children.Add(UI.Icon("snowflake", 9, Tokens.White));
            row.Children.Add(UI.Text("Freeze frame", 10, UI.Semibold, Tokens.White, false));
        }
        if (s.HideCursor) row.Children.Add(UI.Icon("cursorarrow.slash", 9, Tokens.White));
        if (s.RawCursor) row.Children.Add(UI.Icon("scribble", 9, Tokens.White));
        return new Border
        {
            Background = Tokens.BlackAt(0.55), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = row, IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Durations under 10 s keep one decimal (4.37 gives "4.4s"), under 60 s they are rounded (42.6
    /// gives "43s"), and anything longer is formatted by `UI.Time`.
    /// </summary>
    private static string Seconds(double d) =>
        d < 10 ? $"{d:0.#}s" : d < 60 ? $"{System.Math.Round(d)}s" : UI.Time(d, false);

    /// <param name="wanted">Source times of tiles that had no cached frame.</param>
    public void UpdateTiles(double from, double to, List<double> wanted)
    {
        // `from` and `to` are in lane coordinates and are turned into block-local pixels by
        // subtracting `Left`, then clamped to 0 and `width`.
        double z = Left;
        double x1 = System.Math.Max(0, from - z), x2 = System.Math.Min(width, to - z);
        // If nothing is visible or the slice is blank, every tile is removed; each tile's parent
        // holder is what sits in `strip`.
        if (x2 <= x1 || Segment.Slice.Blank == true)
        {
            foreach (var v in tiles.Values) strip.Children.Remove((UIElement)v.Parent);
            tiles.Clear();
            return;
        }
        // For example, a visible span from 0 to 130 px gives tiles 0 to 2, at x = 0, 52 and 104.
        int first = (int)(x1 / TileWidth), last = (int)(x2 / TileWidth);
        // The keys are copied with `ToList` so the dictionary can be changed inside the loop.
        foreach (int k in tiles.Keys.Where(k => k < first || k > last).ToList())
        {
            strip.Children.Remove((UIElement)tiles[k].Parent);
            tiles.Remove(k);
        }
        var media = view.Media;
        if (media == null) return;
        var slice = Segment.Slice;
        for (int i = first; i <= last; i++)
        {
            if (tiles.ContainsKey(i)) continue;
            // Output seconds at the tile's centre. For example, tile 1 at 100 pps is 0.78 s; at
            // speed 2 that maps to source time `Start` + 1.56, clamped to `End`.
            double x = (i + 0.5) * TileWidth / view.Pps;
            double t = slice.IsHold ? slice.Start : System.Math.Min(slice.End, slice.Start + x * slice.Speed);
            Image img = new() { Width = TileWidth, Height = 50, Stretch = Stretch.UniformToFill };
            // The callback sets the image and makes it fully opaque when a frame arrives. A null
            // result counts as no cached frame.
            var bmp = media.Get(t, b => { img.Source = b; img.Opacity = 1; });
            // The nearest available frame fills in at once. With none, the image starts
            // transparent, and the 0.12 s transition fades it in when the callback fires.
            var frame = bmp ?? media.Nearest(t);
            if (frame != null) img.Source = frame;
            else { img.Opacity = 0; img.OpacityTransition = new ScalarTransition { Duration = System.TimeSpan.FromSeconds(0.12) }; }
            Grid holder = new() { Width = TileWidth, Height = 50 };
            holder.Children.Add(img);
            holder.Children.Add(new Border { BorderBrush = Tokens.BlackAt(0.35), BorderThickness = new Thickness(0, 0, 1, 0) });
            Canvas.SetLeft(holder, i * TileWidth);
            strip.Children.Add(holder);
            tiles[i] = img;
            if (bmp == null) wanted.Add(t);
        }
    }

    public void DrawWaveform()
    {
        // The envelope is read at 50 entries per source second, so the entry index is seconds ×
        // 50.
        var env = view.Media?.Envelope;
        var c = Segment.Slice;
        if (env == null || env.Length == 0 || c.IsHold || c.Blank == true || c.Volume <= 0) { waveform.Data = null; return; }
        // The step is at least 2 px and grows for blocks wider than 3000 px, which keeps the
        // column count around 1500.
        double w = width, step = System.Math.Max(2, w / 1500);
        List<(double, double)> pts = [];
        for (double x = 0; x <= w; x += step)
        {
            // Column x maps linearly onto source time between `Start` and `End`. For example, with
            // `Start` 10, `End` 12, `w` 200 and `step` 2, x = 0 gives a = 10 and b = 10.02, so
            // entries 500 to 501 are read.
            double a = c.Start + x / w * (c.End - c.Start);
            double b = c.Start + System.Math.Min(w, x + step) / w * (c.End - c.Start);
            int i0 = (int)(a * 50);
            // Each column reads at least one entry, even when its time span is shorter than 1/50
            // s.
            int i1 = System.Math.Max(i0 + 1, (int)(b * 50));
            float peak = 0;
            for (int i = System.Math.Max(0, i0); i < System.Math.Min(env.Length, i1); i++) peak = System.Math.Max(peak, env[i]);
            // Height is the peak scaled by volume, capped at 1, times 8, drawn as half-height
            // around y = 8 in the 16 px canvas. Volumes above 1 draw no taller than volume 1.
            pts.Add((x, System.Math.Min(1, peak * System.Math.Min(1, c.Volume)) * 8));
        }
        // The outline runs along the top edge left to right, then back along the bottom edge right
        // to left, and closes into a filled shape mirrored around y = 8.
        PathFigure fig = new() { StartPoint = new Point(0, 8), IsClosed = true, IsFilled = true };
        foreach (var p in pts) fig.Segments.Add(new LineSegment { Point = new Point(p.Item1, 8 - p.Item2) });
        for (int i = pts.Count - 1; i >= 0; i--) fig.Segments.Add(new LineSegment { Point = new Point(pts[i].Item1, 8 + pts[i].Item2) });
        waveform.Data = new PathGeometry { Figures = { fig } };
    }

    /// <summary>
    /// `Pending` means the button is down but the pointer has not yet moved far enough to count as
    /// a drag.
    /// </summary>
    private enum Drag { None, Pending, Move, TrimLeading, TrimTrailing }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(Root);
        TimelineClipLane.TestRaw++;
        TimelineClipLane.TestLast = $"{e.Pointer.PointerDeviceType} left {p.Properties.IsLeftButtonPressed} kind {p.Properties.PointerUpdateKind} handled {e.Handled}";
        if (!p.Properties.IsLeftButtonPressed) return;
        TimelineClipLane.TestPresses++;
        // The press point is kept in lane coordinates because `Root` is translated while dragging,
        // which would shift block-local positions.
        pressAt = e.GetCurrentPoint(lane).Position;
        double x = p.Position.X;
        var s = Segment.Slice;
        // For example, with a width of 100, a press at x ≤ 12 trims the leading edge and x ≥ 88
        // trims the trailing edge. Any other press is pending.
        drag = (!s.IsHold && x <= 12) ? Drag.TrimLeading
             : (!s.IsHold && x >= width - 12) ? Drag.TrimTrailing : Drag.Pending;
        if (drag is Drag.TrimLeading or Drag.TrimTrailing)
        {
            view.SetCursor(Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast);
            trimOriginal = s.Copy();
            trimmed = s.Copy();
            view.Interacting = true;
            view.HideSkimmer();
        }
        // Capturing the pointer keeps move and release events coming when the pointer leaves the
        // block.
        Root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (drag == Drag.None) return;
        TimelineClipLane.TestMoves++;
        var pt = view.LanePoint(e, lane);
        double dx = pt.X - pressAt.X;
        switch (drag)
        {
            case Drag.Pending:
            case Drag.Move:
                if (drag == Drag.Pending)
                {
                    // A move starts only with |dx| ≥ 6, outside cut mode and with more than one
                    // block. Otherwise the state stays `Pending`, so release acts as a click.
                    if (!(System.Math.Abs(dx) >= 6) || view.Model.CutMode || lane.Blocks.Count <= 1) break;
                    drag = Drag.Move;
                    view.Interacting = true;
                    view.HideSkimmer();
                    // The ghost goes in at index 0, behind the blocks, to mark the original spot,
                    // and the dragged block is raised to Z 10.
                    ghost = TimelineGeometry.Ghost(TimelineTones.Video.Item2, width, 50, Radius);
                    Canvas.SetLeft(ghost, Left);
                    lane.Children.Insert(0, ghost);
                    Canvas.SetZIndex(Root, 10);
                    Chrome.Dragging = true;
                    targetIndex = index;
                }
                // The block follows the pointer horizontally and is lifted 6 px.
                Root.Translation = new System.Numerics.Vector3((float)dx, -6, 0);
                targetIndex = TargetIndex(Left + width / 2 + dx);
                break;
            case Drag.TrimLeading:
            case Drag.TrimTrailing:
                // `dx` is converted to seconds; the editor computes the trimmed slice from the
                // untouched original.
                trimmed = view.Model.Editor.Trimmed(trimOriginal!, drag == Drag.TrimLeading, dx / view.Pps);
                // Preview width is the source span divided by speed, times pps, with the same
                // minimum and gap as the constructor.
                Root.Width = System.Math.Max(12, (trimmed.End - trimmed.Start) / trimmed.Speed * view.Pps - 2);
                // The skimmer marks the edge being dragged: output start for leading, start plus
                // the new output length for trailing.
                view.ShowSkimmer(Segment.OutStart + (drag == Drag.TrimLeading ? 0 : (trimmed.End - trimmed.Start) / trimmed.Speed));
                break;
        }
    }

    /// <summary>
    /// Counts the other blocks whose midpoints lie left of `centerX`; that count is the new slot.
    /// For example, with midpoints at 150 and 250 for blocks 1 and 2, dragging block 0 with its
    /// centre at 200 returns 1.
    /// </summary>
    private int TargetIndex(double centerX)
    {
        var blocks = lane.Blocks;
        int t = 0;
        for (int i = 0; i < blocks.Count; i++)
        {
            if (i == index) continue;
            double mid = view.X(blocks[i].Segment.OutStart + blocks[i].Segment.Slice.OutputDuration / 2);
            if (centerX > mid) t++;
        }
        return t;
    }

    private void OnReleased(PointerRoutedEventArgs e)
    {
        var model = view.Model;
        // `drag` is reset before capture is released, because releasing capture raises
        // `PointerCaptureLost`, and `Cancel` must then find no gesture and leave the block alone.
        var d = drag;
        TimelineClipLane.TestReleases++;
        drag = Drag.None;
        Root.ReleasePointerCaptures();
        switch (d)
        {
            case Drag.Pending:
                if (model.CutMode)
                {
                    // In cut mode a click splits at the timeline time under the pointer instead of
                    // selecting.
                    double t = view.T(e.GetCurrentPoint(lane).Position.X);
                    model.Editor.Split(t);
                }
                else model.Select(new Selection(SelectionKind.Clip, Segment.Slice.Id));
                break;
            case Drag.Move:
                Chrome.Dragging = false;
                if (ghost != null) lane.Children.Remove(ghost);
                view.EndInteraction();
                // The clip is handed to the editor only when its slot changed; otherwise the block
                // springs back to its place.
                if (targetIndex != index) model.Editor.MoveClip(Segment.Slice.Id, targetIndex);
                else Motion.Spring(Root, "Translation", System.Numerics.Vector3.Zero);
                break;
            case Drag.TrimLeading:
            case Drag.TrimTrailing:
                view.HideSkimmer();
                view.EndInteraction();
                view.SetCursor(null);
                // The trim is committed only when the start or end actually changed; otherwise the
                // preview width is rolled back.
                if (trimmed is { } cut && (cut.Start != trimOriginal!.Start || cut.End != trimOriginal.End))
                    model.Editor.CommitTrim(cut);
                else Root.Width = width;
                break;
        }
    }

    /// <summary>
    /// Reverts whatever gesture is running without touching the model. It is reached through loss
    /// of pointer capture.
    /// </summary>
    private void Cancel()
    {
        if (drag == Drag.None) return;
        TimelineClipLane.TestCancels++;
        if (drag == Drag.Move)
        {
            Chrome.Dragging = false;
            if (ghost != null) lane.Children.Remove(ghost);
            Motion.Spring(Root, "Translation", System.Numerics.Vector3.Zero);
        }
        if (drag is Drag.TrimLeading or Drag.TrimTrailing) Root.Width = width;
        drag = Drag.None;
        view.EndInteraction();
    }

    private MenuFlyout Menu(Slice slice)
    {
        Alletra.App.Editor.EditorModel model = view.Model;
        Guid id = slice.Id;
        MenuFlyout menu = new();
        var speed = new MenuFlyoutSubItem { Text = "Speed" };
        foreach (double v in new[] { 0.5, 1.0, 1.25, 1.5, 2.0, 3.0, 4.0, 8.0 })
        {
            // A speed or volume entry is checked when the slice value is within 1e-6 of it.
            var item = new ToggleMenuFlyoutItem { Text = $"{v:0.##}×", IsChecked = System.Math.Abs(slice.Speed - v) < 0.000001 };
            item.Click += (_, _) => model.Editor.UpdateClip(id, s => s.Speed = v);
            speed.Items.Add(item);
        }
        var volume = new MenuFlyoutSubItem { Text = "Volume" };
        foreach (double v in new[] { 0, 0.25, 0.5, 1.0, 1.5, 2.0 })
        {
            var item = new ToggleMenuFlyoutItem { Text = $"{v * 100:0}%", IsChecked = System.Math.Abs(slice.Volume - v) < 0.000001 };
            item.Click += (_, _) => model.Editor.UpdateClip(id, s => s.Volume = v);
            volume.Items.Add(item);
        }
        if (!slice.IsHold)
        {
            menu.Items.Add(speed);
            menu.Items.Add(volume);
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        menu.Items.Add(Item("Split at Playhead", () => model.Editor.Split(model.Playhead), true));
        // Merging is enabled only when there is a neighbour: a previous slot for `index > 0`, a
        // next one before the last segment.
        menu.Items.Add(Item("Merge with Previous", () => model.Editor.MergeClip(id, false), index > 0));
        menu.Items.Add(Item("Merge with Next", () => model.Editor.MergeClip(id, true), index < model.Map.Segments.Count - 1));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(slice.RawCursor ? "Smooth Mouse Movement" : "Raw Mouse Movement", () => model.Editor.UpdateClip(id, s => s.RawCursor = !s.RawCursor), true));
        menu.Items.Add(Item(slice.HideCursor ? "Show Cursor" : "Hide Cursor", () => model.Editor.UpdateClip(id, s => s.HideCursor = !s.HideCursor), true));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Reset All Cuts", () => model.Editor.ResetCuts()));
        menu.Items.Add(Item("Delete", () => { model.Editor.RemoveClip(id); model.Select(model.Editor.Selection); }, true));
        // Opening the menu first selects this clip, so the actions apply to the clip under the
        // pointer.
        menu.Opening += (_, _) => model.Select(new Selection(SelectionKind.Clip, id));
        return menu;
    }

    /// <summary>
    /// Builds a menu entry that runs `act` on click. It is enabled unless told otherwise.
    /// </summary>
    internal static MenuFlyoutItem Item(string text, System.Action act, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        item.Click += (_, _) => act();
        return item;
    }
}
