/*
 * Shows a timeline lane of zoom ranges, one draggable block per document zoom, positioned in
 * output time through the model's map. Hovering empty lane space shows a plus bubble, and tapping
 * there asks the editor to add a zoom at that time. Each ZoomBlock moves or resizes its range with
 * snapping and updates its OutStart/OutEnd live, which the lane's IsFree test reads. On release,
 * the block converts the output range back to source time and commits it through the editor.
 * Rebuild recreates every block from the document, and UpdateSelection repaints selection state
 * without rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Windows.Foundation;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using ZoomMode = Alletra.Core.ZoomMode;

/// <summary>Zoom-range lane.</summary>
internal sealed class TimelineZoomLane : Canvas
{
    const double LaneHeight = 32;
    readonly TimelineView view;
    readonly Border background;
    readonly TextBlock hint;
    readonly Border plus;
    readonly List<ZoomBlock> blocks = [];
    /// <summary>
    /// plusShown keeps the fade and scale from restarting on every pointer move while the bubble is
    /// already visible.
    /// </summary>
    bool hovering, plusShown;

    public TimelineZoomLane(TimelineView view)
    {
        this.view = view;
        Height = LaneHeight;
        background = new() { CornerRadius = new(7), Height = LaneHeight };
        hint = UI.Text("Click to add a zoom", 10.5, null, Tokens.TertiaryText, false);
        plus = TimelineGeometry.PlusBubble(20, Tokens.AccentAt(0.75), Tokens.WhiteAt(0.85));
        // Neither overlay takes hits, so pointer and tap events reach the background underneath.
        hint.IsHitTestVisible = false;
        plus.IsHitTestVisible = false;
        plus.Opacity = 0;
        // The bubble is 20 wide, so scaling about (10, 10) grows it from its centre, starting at
        // half size and invisible.
        plus.CenterPoint = new(10, 10, 0);
        plus.Scale = new(0.5f, 0.5f, 1);
        SetTop(plus, 6);

        background.PointerEntered += (_, _) => { hovering = true; Paint(); };
        background.PointerExited += (_, _) => { hovering = false; Paint(); ShowPlus(null); };
        background.PointerMoved += (_, e) =>
        {
            double t = view.T(e.GetCurrentPoint(this).Position.X);
            ShowPlus(IsFree(t) ? t : (double?)null);
        };
        background.Tapped += (_, e) =>
        {
            double t = view.T(e.GetPosition(this).X);
            // Taps on or near an existing block's range add nothing.
            if (!IsFree(t)) return;
            view.Model.Editor.AddZoom(t);
            // Selection is copied from the editor after the add, so the model follows whatever the
            // editor chose.
            view.Model.Select(view.Model.Editor.Selection);
            e.Handled = true;
        };
    }

    void Paint()
    {
        background.Background = Tokens.PrimaryAt(hovering ? 0.04 : 0.02);
        // The hint is shown only when the lane is empty and not hovered.
        hint.Opacity = hovering || blocks.Count > 0 ? 0 : 1;
    }
    bool IsFree(double t)
    {
        // Each block's range is padded by 0.05 on both sides, exclusive: a block spanning 2.0–4.0
        // makes any t in (1.95, 4.05) not free.
        foreach (var b in blocks) if (t > b.OutStart - 0.05 && t < b.OutEnd + 0.05) return false;
        return true;
    }

    void ShowPlus(double? t)
    {
        if (t is { } v)
        {
            // Shifting left by half the bubble's 20 width centres it on the time's x position.
            SetLeft(plus, view.X(v) - 10);
            if (!plusShown)
            {
                plusShown = true;
                Motion.Fade(plus, 1, 0.08);
                Motion.ScaleTo(plus, 1f, 0.12);
            }
        }
        else if (plusShown)
        {
            plusShown = false;
            Motion.Fade(plus, 0, 0.08);
            Motion.ScaleTo(plus, 0.5f, 0.1);
        }
    }

    public void Rebuild()
    {
        Children.Clear();
        blocks.Clear();
        Width = view.ContentWidth;
        background.Width = Math.Max(0, view.LaneWidth);
        // The background starts 30 px in; the hint sits 12 px inside it.
        SetLeft(background, 30);
        Children.Add(background);
        SetLeft(hint, 42);
        SetTop(hint, 9);
        // Child order matters: the background is index 0 and the hint index 1, and ZoomBlock.Begin
        // inserts its ghost at index 1, drawing it above the background but below the hint and
        // blocks.
        Children.Add(hint);
        foreach (var zoom in view.Model.Document.Zooms)
        {
            var range = view.Model.Map.OutputRange(zoom.Start, zoom.End);
            // Zooms with no output range get no block, so IsFree does not treat their time as
            // taken.
            if (range is not (var a, var b)) continue;
            var block = new ZoomBlock(view, this, zoom, a, b);
            blocks.Add(block);
            Children.Add(block.Root);
        }
        // Added last so the bubble draws over every block.
        Children.Add(plus);
        Paint();
        UpdateSelection();
    }

    public void UpdateSelection()
    {
        var selection = view.Model.Selection;
        foreach (var block in blocks)
            block.Chrome.Selected = selection.Kind == SelectionKind.Zoom && selection.Id == block.Zoom.Id;
        // Handles are repainted after all Selected flags are set, since their visibility also
        // depends on selection.
        foreach (var block in blocks) block.PaintHandles();
    }
}

/// <summary>Full zoom range block: 8pt radius, dragging whole and handle drags.</summary>
internal sealed class ZoomBlock
{
    /// <summary>
    /// Pending means pressed in the body but not yet moved 2 px; releasing from Pending selects
    /// instead of dragging.
    /// </summary>
    enum Drag { None, Pending, Move, Leading, Trailing }

    /// <summary>
    /// MinWidth is in pixels; MinLength is the smallest output-time length an edge drag may leave.
    /// </summary>
    const double Radius = 8, MinWidth = 14, MinLength = 0.25;
    readonly TimelineView view;
    readonly TimelineZoomLane lane;
    readonly Border leadingCapsule, trailingCapsule;
    readonly Grid labelRow = new();
    readonly Path curve = new() { Stroke = Tokens.WhiteAt(0.28), StrokeThickness = 1.2, IsHitTestVisible = false };
    bool hover;
    Drag drag;
    /// <summary>
    /// pressX is in lane coordinates because Root itself moves during a drag; startA/startB hold
    /// the range at press, used as the base for deltas and restored on cancel.
    /// </summary>
    double pressX, startA, startB;
    Rectangle? ghost;

    public ZoomRange Zoom { get; }
    public double OutStart { get; private set; }
    public double OutEnd { get; private set; }
    public Grid Root { get; }
    public TimelineChrome Chrome { get; }

    public ZoomBlock(TimelineView view, TimelineZoomLane lane, ZoomRange zoom, double a, double b)
    {
        this.view = view; this.lane = lane; Zoom = zoom; OutStart = a; OutEnd = b;
        var (ft, tt) = TimelineTones.Zoom;
        var content = new Grid
        {
            Background = zoom.IsEnabled
                ? TimelineGeometry.Vertical(ft, tt)
                : Tokens.PrimaryAt(0.12),
        };
        content.Children.Add(curve);
        var icon = UI.Icon("plus.magnifyingglass", 10, Tokens.White);
        icon.FontWeight = UI.Semibold;
        var words = UI.Text($"{zoom.Scale:0.0#}× · {ModeShort(zoom.Mode)}", 11, UI.Semibold, Tokens.White, false);
        var badge = UI.HStack(4, icon, words);
        badge.Margin = new(10, 0, 0, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        badge.IsHitTestVisible = false;
        labelRow.Children.Add(badge);
        labelRow.SizeChanged += (_, e) =>
        {
            labelRow.Clip = new RectangleGeometry { Rect = new(0, 0, e.NewSize.Width, e.NewSize.Height) };
            // The text is dropped below 90 px and the icon below 28 px, with the clip cutting off
            // any overflow.
            words.Visibility = e.NewSize.Width >= 90 ? Visibility.Visible : Visibility.Collapsed;
            icon.Visibility = e.NewSize.Width >= 28 ? Visibility.Visible : Visibility.Collapsed;
        };
        content.Children.Add(labelRow);

        Chrome = new(content, tt, Radius) { Enabled = zoom.IsEnabled };
        Root = Chrome.Root;
        Root.Height = TimelineView.LaneHeight;
        Root.Background = Tokens.Clear;
        // Disabled zooms are dimmed and use a flat fill instead of the gradient.
        Root.Opacity = zoom.IsEnabled ? 1 : 0.55;
        leadingCapsule = Capsule();
        trailingCapsule = Capsule();
        // The 10 px edge zones match the 10 px edge test in OnPressed.
        Root.Children.Add(HandleZone(HorizontalAlignment.Left, leadingCapsule));
        Root.Children.Add(HandleZone(HorizontalAlignment.Right, trailingCapsule));
        Place(a, b);

        Root.PointerEntered += (_, _) => { hover = true; Chrome.Hover = true; PaintHandles(); };
        Root.PointerExited += (_, _) =>
        {
            hover = false; Chrome.Hover = false; PaintHandles();
            // The cursor is left alone mid-drag so the resize cursor persists while the pointer
            // leaves the block.
            if (drag == Drag.None) view.SetCursor(null);
        };
        Root.PointerPressed += OnPressed;
        Root.PointerMoved += OnMoved;
        Root.PointerReleased += (_, _) => OnReleased();
        Root.PointerCaptureLost += (_, _) => Cancel();
        Root.ContextFlyout = Menu();
    }

    static string ModeShort(ZoomMode m) => m switch
    {
        ZoomMode.FollowClicks => "Auto",
        ZoomMode.FollowMouse => "Mouse",
        _ => "Manual",
    };

    static Border Capsule() => new()
    {
        Width = 3, Height = 14, CornerRadius = new(1.5),
        Background = Tokens.White, Opacity = 0,
        IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    Border HandleZone(HorizontalAlignment side, Border capsule)
    {
        var zone = new Border { Width = 10, HorizontalAlignment = side, Background = Tokens.Clear, Child = capsule };
        zone.PointerEntered += (_, _) => view.SetCursor(InputSystemCursorShape.SizeWestEast);
        zone.PointerExited += (_, _) => { if (drag == Drag.None) view.SetCursor(null); };
        return zone;
    }

    public void PaintHandles()
    {
        var selection = view.Model.Selection;
        // Handles show while hovered or while this zoom is selected.
        bool show = hover || (selection.Kind == SelectionKind.Zoom && selection.Id == Zoom.Id);
        leadingCapsule.Opacity = trailingCapsule.Opacity = show ? 0.85 : 0;
    }

    void Place(double a, double b)
    {
        // Width is widened to 14 px if needed: with Pps 100, a range of 1.00–1.05 gives 5 px and
        // is drawn 14 px wide.
        double w = Math.Max(MinWidth, (b - a) * view.Pps);
        Canvas.SetLeft(Root, view.X(a));
        Root.Width = w;
        labelRow.Visibility = w > 54 ? Visibility.Visible : Visibility.Collapsed;
        DrawCurve(w);
    }

    void DrawCurve(double w)
    {
        // Blocks 40 px or narrower get no curve.
        if (w <= 40) { curve.Data = null; return; }
        const double laneH = 32;
        double fastPort = Zoom.IsInstant ? 0.02 : 0.5;
        // The ramp spans 0.5 (0.02 for instant zooms) of time in pixels, capped at 45% of the
        // width: Pps 100 and w 200 give 50 px, or 2 px when instant.
        double curveW = Math.Min(0.45, fastPort * view.Pps / w) * w;
        // Screen y grows downward, so the path climbs from y 26 to y 6, holds, then drops back,
        // tracing ramp-in, hold and ramp-out.
        double top = laneH - 6, bottom = 6;
        var figure = new PathFigure { StartPoint = new(0, top), IsClosed = false, IsFilled = false };
        figure.Segments.Add(new BezierSegment
        {
            Point1 = new(curveW * 0.5, top), Point2 = new(curveW * 0.5, bottom), Point3 = new(curveW, bottom),
        });
        figure.Segments.Add(new LineSegment { Point = new(w - curveW, bottom) });
        figure.Segments.Add(new BezierSegment
        {
            Point1 = new(w - curveW * 0.5, bottom), Point2 = new(w - curveW * 0.5, top), Point3 = new(w, top),
        });
        curve.Data = new PathGeometry { Figures = { figure } };
    }

    void OnPressed(object? sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(Root);
        if (!p.Properties.IsLeftButtonPressed) return;
        double x = p.Position.X;
        // Presses within 10 px of an edge start a resize at once; body presses wait in Pending.
        drag = x <= 10 ? Drag.Leading : x >= Root.Width - 10 ? Drag.Trailing : Drag.Pending;
        pressX = e.GetCurrentPoint(lane).Position.X;
        startA = OutStart; startB = OutEnd;
        if (drag != Drag.Pending)
        {
            Begin();
            view.SetCursor(InputSystemCursorShape.SizeWestEast);
        }
        // Capture keeps moves and the release coming to this block even after the pointer leaves
        // it.
        Root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void Begin()
    {
        view.Interacting = true;
        view.HideSkimmer();
        ghost = TimelineGeometry.Ghost(TimelineTones.Zoom.Item2, Root.Width, TimelineView.LaneHeight, Radius);
        Canvas.SetLeft(ghost, view.X(startA));
        lane.Children.Insert(1, ghost);
        // Raised so the dragged block draws over its neighbours.
        Canvas.SetZIndex(Root, 10);
        Chrome.Dragging = true;
    }

    void OnMoved(object? sender, PointerRoutedEventArgs e)
    {
        if (drag == Drag.None) return;
        double dx = view.LanePoint(e, lane).X - pressX;
        if (drag == Drag.Pending)
        {
            // A 2 px dead zone separates a click from a move.
            if (Math.Abs(dx) < 2) return;
            drag = Drag.Move;
            Begin();
        }
        double dt = dx / view.Pps;
        double dur = view.Model.Duration;
        var snaps = view.SnapTargets(Zoom.Id);
        double a = startA, b = startB;
        double? marker = null;
        switch (drag)
        {
            case Drag.Move:
            {
                double len = startB - startA;
                // Moving keeps the length and clamps the start into [0, dur − len]: with dur 10,
                // len 3, start 6 and dt +2, a clamps to 7 and b becomes 10.
                a = Math.Clamp(startA + dt, 0, Math.Max(0, dur - len));
                b = a + len;
                if (view.Snap(new[] { a, b }, snaps) is (var edge, var raw))
                {
                    // Snap returns which edge matched (0 start, 1 end) and the target; the whole
                    // range shifts so that edge lands on it, then is re-clamped, so the marker
                    // shows the target even if clamping pulls the edge away.
                    a += raw - (edge == 0 ? a : b);
                    a = Math.Clamp(a, 0, Math.Max(0, dur - len));
                    b = a + len;
                    marker = raw;
                }
                break;
            }
            case Drag.Leading:
                // The start stays at least MinLength before the original end; a snap is taken only
                // if it keeps that gap.
                a = Math.Clamp(startA + dt, 0, startB - MinLength);
                if (view.Snap(new[] { a }, snaps) is (_, var lead) && lead < startB - MinLength)
                {
                    a = lead;
                    marker = a;
                }
                break;
            case Drag.Trailing:
                // The lower bound is capped at dur so the clamp range stays valid when the start
                // sits within MinLength of the end.
                b = Math.Clamp(startB + dt, Math.Min(startA + MinLength, dur), dur);
                if (view.Snap(new[] { b }, snaps) is (_, var trail) && trail > startA + MinLength)
                {
                    b = trail;
                    marker = b;
                }
                break;
        }
        // Updated live so the lane's IsFree sees the dragged range.
        OutStart = a; OutEnd = b;
        Place(a, b);
        view.ShowSnap(marker);
    }

    void OnReleased()
    {
        var was = drag;
        // drag is cleared before releasing capture, so if that release raises capture-lost, Cancel
        // finds None and does nothing.
        drag = Drag.None;
        Root.ReleasePointerCaptures();
        if (was is Drag.Leading or Drag.Trailing)
            view.SetCursor(null);
        if (was == Drag.Pending)
        {
            view.Model.Select(new(SelectionKind.Zoom, Zoom.Id));
            return;
        }
        if (was == Drag.None) return;
        Finish();
        // An unchanged range sends no update to the editor.
        if (Math.Abs(OutStart - startA) < 1e-6 && Math.Abs(OutEnd - startB) < 1e-6) return;
        // Output time → source time (speed varies across the segment).
        var (s, e) = view.Model.Map.SourceRange(OutStart, OutEnd);
        // Source ranges shorter than 0.2 are lengthened to 0.2 from their start.
        if (e - s < 0.2) e = s + 0.2;
        var id = Zoom.Id;
        view.Model.Editor.UpdateZoom(id, z => { z.Start = s; z.End = e; });
        view.Model.Select(new(SelectionKind.Zoom, id));
    }

    void Finish()
    {
        Chrome.Dragging = false;
        if (ghost is not null) lane.Children.Remove(ghost);
        ghost = null;
        view.ShowSnap(null);
        view.EndInteraction();
    }

    void Cancel()
    {
        // A lost capture during an active drag puts the block back at its starting range; a
        // pending press is just cleared.
        if (drag is Drag.None or Drag.Pending) { drag = Drag.None; return; }
        drag = Drag.None;
        OutStart = startA; OutEnd = startB;
        Place(startA, startB);
        Finish();
    }

    MenuFlyout Menu()
    {
        var model = view.Model;
        var id = Zoom.Id;
        var flyout = new MenuFlyout();
        // The label reflects the enabled state at construction; the lane's Rebuild creates a fresh
        // block and menu.
        var toggle = new MenuFlyoutItem { Text = Zoom.IsEnabled ? "Disable" : "Enable" };
        toggle.Click += (_, _) => model.Editor.ToggleZoom(id);
        var remove = new MenuFlyoutItem { Text = "Delete" };
        // After removal, selection follows the editor's selection.
        remove.Click += (_, _) => { model.Editor.RemoveZoom(id); model.Select(model.Editor.Selection); };
        flyout.Items.Add(toggle);
        flyout.Items.Add(remove);
        // Opening the menu selects this zoom so the actions visibly target it.
        flyout.Opening += (_, _) => model.Select(new(SelectionKind.Zoom, id));
        return flyout;
    }
}
