/*
 * Shows camera layout ranges on a timeline lane as draggable blocks and adds a new layout when
 * empty lane space is tapped. TimelineCameraLane rebuilds its children from the document's
 * layouts, maps each source range to output seconds through the model's map, and wraps each mapped
 * range in a LayoutBlock. A block moves or resizes in output time while dragging and snaps to the
 * view's targets. Only on release does it convert back to source time and write through the
 * editor. The lane's free-space test reads the blocks' live output bounds, so Rebuild must run
 * after layouts change, and UpdateSelection repaints the selection flags and handles.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.UI.Text;
using Alletra.App.Editor;
using Alletra.Core;
using Alletra.App.Theme;

namespace Alletra.App.UI.Editor;

internal sealed class TimelineCameraLane : Canvas
{
    const double LaneHeight = 32;

    readonly TimelineView view;
    readonly Border background;
    readonly TextBlock hint;
    readonly Border plus;
    /// <summary>
    /// Filled by Rebuild in document order. IsFree reads it, and Paint reads it to hide the hint
    /// once any block exists.
    /// </summary>
    readonly List<LayoutBlock> blocks;
    bool hovering;
    bool plusShown;

    public TimelineCameraLane(TimelineView view)
    {
        this.view = view;
        Height = LaneHeight;

        background = new Border { CornerRadius = new CornerRadius(7), Height = LaneHeight };
        hint = Theme.UI.Text("Click to add a camera layout", 10, color: Tokens.QuaternaryText);
        hint.IsHitTestVisible = false;

        // Hover affordance: a darker + bubble replaces the hint until you click.
        plus = TimelineGeometry.PlusBubble(20, Tokens.AccentAt(0.75), Tokens.WhiteAt(0.85));
        plus.IsHitTestVisible = false;
        plus.Opacity = 0;
        // (10, 10) is the middle of the 20-pixel bubble, so the 0.5 to 1 scale animation grows
        // from its center.
        plus.CenterPoint = new System.Numerics.Vector3(10, 10, 0);
        plus.Scale = new System.Numerics.Vector3(0.5f, 0.5f, 1);
        // A top of 6 centers the 20-pixel bubble vertically in the 32-pixel lane, since (32 - 20)
        // / 2 = 6.
        SetTop(plus, 6);

        blocks = new List<LayoutBlock>();

        background.PointerEntered += (_, _) => { hovering = true; Paint(); };
        background.PointerExited += (_, _) => { hovering = false; Paint(); ShowPlus(null); };
        // The pointer X is turned into a time, and the bubble follows it only over free time; over
        // a block it is hidden.
        background.PointerMoved += (_, e) => ShowPlus(IsFree(view.T(e.GetCurrentPoint(this).Position.X)) ? view.T(e.GetCurrentPoint(this).Position.X) : null);
        background.Tapped += (_, e) =>
        {
            var x = view.T(e.GetPosition(this).X);
            // A tap on or near an existing block does nothing here, and the event is left
            // unhandled.
            if (!IsFree(x)) return;
            view.Model.Editor.AddLayout(x, LayoutKind.Standard);
            // Copies the editor's selection after the add into the model's selection.
            view.Model.Select(view.Model.Editor.Selection);
            e.Handled = true;
        };
    }

    void Paint()
    {
        background.Background = Tokens.PrimaryAt(hovering ? 0.04 : 0.02);
        // The hint shows only when the lane is empty and not hovered.
        hint.Opacity = hovering || blocks.Count > 0 ? 0 : 1;
    }

    bool IsFree(double t)
    {
        foreach (var b in blocks)
            if (t > b.OutStart - 0.05 && t < b.OutEnd + 0.05) return false;
        return true;
    }

    void ShowPlus(double? t)
    {
        if (t is { } x)
        {
            // Subtracting 10 centers the 20-wide bubble on the time's X.
            SetLeft(plus, view.X(x) - 10);
            // Animates only on the hidden-to-shown change; further moves over free space just
            // reposition it.
            if (!plusShown)
            {
                plusShown = true;
                Motion.Fade(plus, 1, 0.08);
                Motion.ScaleTo(plus, 1f, 0.12);
            }
            return;
        }
        if (plusShown)
        {
            plusShown = false;
            Motion.Fade(plus, 0, 0.08);
            Motion.ScaleTo(plus, 0.5f, 0.10);
        }
    }

    public void Rebuild()
    {
        // Children are re-added in this order: background, hint, blocks, then the bubble last so
        // it draws above the blocks. LayoutBlock.Begin inserts its ghost at index 1, just above
        // the background.
        Children.Clear();
        blocks.Clear();
        Width = view.ContentWidth;
        background.Width = Math.Max(0, view.LaneWidth);
        SetLeft(background, 30);
        Children.Add(background);
        SetLeft(hint, 40);
        SetTop(hint, 9);
        Children.Add(hint);

        // A null Layouts list is treated as empty.
        foreach (var l in view.Model.Document.Layouts ?? new List<LayoutRange>())
        {
            var range = view.Model.Map.OutputRange(l.Start, l.End);
            // Layouts for which the map returns no output range get no block.
            if (range == null) continue;
            var block = new LayoutBlock(view, this, l, range.Value.Item1, range.Value.Item2);
            blocks.Add(block);
            Children.Add(block.Root);
        }

        Children.Add(plus);
        Paint();
        UpdateSelection();
    }

    public void UpdateSelection()
    {
        var selection = view.Model.Selection;
        foreach (var block in blocks)
            block.Chrome.Selected = selection.Kind == SelectionKind.Layout && selection.Id == block.Layout.Id;
        foreach (var block in blocks)
            block.PaintHandles();
    }
}

/// <summary>
/// One layout drawn as a chrome block. OutStart and OutEnd are in output seconds and change live
/// while dragging.
/// </summary>
internal sealed class LayoutBlock
{
    const double Radius = 8;
    /// <summary>
    /// Minimum block width in pixels; it is also reused as the capsule height.
    /// </summary>
    const double MinWidth = 14;
    const double MinLength = 0.25; // seconds

    public Alletra.Core.LayoutRange Layout { get; }
    public double OutStart { get; private set; }
    public double OutEnd { get; private set; }
    public Grid Root { get; }
    public TimelineChrome Chrome { get; }

    readonly TimelineView view;
    readonly TimelineCameraLane lane;
    readonly Border leadingCapsule;
    readonly Border trailingCapsule;
    readonly Grid labelRow = new();
    bool hover;

    /// <summary>
    /// Pending means a press in the body that has not yet moved 2 px. It becomes Move, while edge
    /// presses start as Leading or Trailing straight away.
    /// </summary>
    enum Drag { None, Pending, Move, Leading, Trailing }

    Drag drag;
    /// <summary>
    /// pressX is in lane coordinates. startA and startB are the output bounds at press, the base
    /// for every move and the values Cancel restores.
    /// </summary>
    double pressX;
    double startA;
    double startB;
    Rectangle? ghost;

    public LayoutBlock(TimelineView view, TimelineCameraLane lane, LayoutRange layout, double a, double b)
    {
        this.view = view;
        this.lane = lane;
        Layout = layout;
        OutStart = a;
        OutEnd = b;

        var amber = TimelineTones.Layout;
        var fill = new Grid
        {
            Background = layout.IsEnabled
                ? TimelineGeometry.Vertical(amber.Item1, amber.Item2)
                : Tokens.PrimaryAt(0.12),
        };
        var icon = Theme.UI.Icon(LayoutKindInfo.Symbol(layout.Kind), 10, Tokens.White);
        icon.FontWeight = Theme.UI.Semibold;
        var label = Theme.UI.HStack(4, icon,
            Theme.UI.Text(LayoutKindInfo.Title(layout.Kind), 11, Theme.UI.Semibold, Tokens.White));
        label.Margin = new Thickness(10, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.IsHitTestVisible = false;
        labelRow.Children.Add(label);
        fill.Children.Add(labelRow);

        Chrome = new TimelineChrome(fill, amber.Item2, Radius) { Enabled = layout.IsEnabled };
        Root = Chrome.Root;
        Root.Height = TimelineView.LaneHeight;
        Root.Background = Tokens.Clear;
        // Disabled layouts get a neutral fill and 0.55 opacity.
        Root.Opacity = layout.IsEnabled ? 1 : 0.55;

        leadingCapsule = Capsule();
        trailingCapsule = Capsule();
        // The 10-pixel handle zones match the 10-pixel edge test in OnPressed, so the resize
        // cursor appears exactly where an edge drag starts.
        Root.Children.Add(HandleZone(HorizontalAlignment.Left, leadingCapsule));
        Root.Children.Add(HandleZone(HorizontalAlignment.Right, trailingCapsule));

        Place(a, b);

        Root.PointerEntered += (_, _) => { hover = true; Chrome.Hover = true; PaintHandles(); };
        // The cursor is kept during a drag so the resize cursor doesn't flicker off when the
        // pointer leaves the block.
        Root.PointerExited += (_, _) => { hover = false; Chrome.Hover = false; PaintHandles(); if (drag == Drag.None) view.SetCursor(null); };
        Root.PointerPressed += OnPressed;
        Root.PointerMoved += OnMoved;
        Root.PointerReleased += (_, _) => OnReleased();
        Root.PointerCaptureLost += (_, _) => Cancel();
        Root.ContextFlyout = Menu();
    }

    static Border Capsule() => new()
    {
        Width = 3,
        Height = MinWidth,
        CornerRadius = new CornerRadius(1.5),
        Background = Tokens.White,
        Opacity = 0,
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
        var selected = view.Model.Selection.Kind == SelectionKind.Layout && view.Model.Selection.Id == Layout.Id;
        leadingCapsule.Opacity = trailingCapsule.Opacity = hover || selected ? 0.85 : 0;
    }

    void Place(double a, double b)
    {
        // Width never drops below 14 px. For example, 0.1 s at 50 pixels per second is 5 px, so it
        // is drawn at 14. The label only fits beyond 54 px.
        var width = Math.Max(MinWidth, (b - a) * view.Pps);
        Canvas.SetLeft(Root, view.X(a));
        Root.Width = width;
        labelRow.Visibility = width > 54 ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Root);
        if (!point.Properties.IsLeftButtonPressed) return;
        var x = point.Position.X;
        // On a 14-pixel block both edge tests can match. Leading is checked first, so it wins.
        drag = x <= 10 ? Drag.Leading
             : x >= Root.Width - 10 ? Drag.Trailing
             : Drag.Pending;
        pressX = e.GetCurrentPoint(lane).Position.X;
        startA = OutStart;
        startB = OutEnd;
        if (drag != Drag.Pending) Begin();
        // Capture keeps move and release events coming when the pointer leaves the block.
        Root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void Begin()
    {
        view.Interacting = true;
        view.HideSkimmer();
        ghost = TimelineGeometry.Ghost(TimelineTones.Layout.Item2, Root.Width, TimelineView.LaneHeight, Radius);
        Canvas.SetLeft(ghost, view.X(startA));
        // Index 1 puts the ghost above the background and behind the hint and blocks, marking
        // where the block started. The z-index of 10 lifts the dragged block above its neighbours.
        lane.Children.Insert(1, ghost);
        Canvas.SetZIndex(Root, 10);
        Chrome.Dragging = true;
    }

    void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (drag == Drag.None) return;
        var x = view.LanePoint(e, lane).X - pressX;
        if (drag == Drag.Pending)
        {
            // A 2-pixel dead zone lets a plain click select instead of moving.
            if (Math.Abs(x) < 2) return;
            drag = Drag.Move;
            Begin();
        }

        var delta = x / view.Pps;
        var duration = view.Model.Duration;
        var targets = view.SnapTargets(Layout.Id);
        var a = startA;
        var b = startB;
        double? indicator = null;
        switch (drag)
        {
            case Drag.Move:
                var length = startB - startA;
                // The start is clamped so the whole block stays in [0, duration]. With length 3
                // and duration 10, a start of 8.5 becomes 7.
                a = Math.Clamp(startA + delta, 0, Math.Max(0, duration - length));
                // An incremental nudge lands on the nearest of the two edges only,
                // so a warm lock can't drag one edge to the other and destroy the
                // length. The edge that didn't win keeps the field.
                if (view.Snap([a, a + length], targets) is { } n)
                {
                    // n.Item1 tells which edge snapped (0 for the start, 1 for the end). The block
                    // shifts by that edge's offset to the target. For example, a = 4 with length 3
                    // and the end snapping to 7.2 gives a = 4.2, and then it is re-clamped.
                    var edge = n.Item1 == 0 ? a : a + length;
                    a = Math.Clamp(a + (n.Item2 - edge), 0, Math.Max(0, duration - length));
                    indicator = n.Item2;
                }
                b = a + length;
                break;
            case Drag.Leading:
                // Keeps at least 0.25 s before startB. A snap target is taken only if it stays
                // strictly below that limit.
                a = Math.Clamp(startA + delta, 0, startB - MinLength);
                if (view.Snap([a], targets) is { } snap && snap.Item2 < startB - MinLength)
                {
                    a = snap.Item2;
                    indicator = a;
                }
                break;
            case Drag.Trailing:
                // The lower bound uses Math.Min with duration, so when startA + 0.25 runs past the
                // end the range stays valid.
                b = Math.Clamp(startB + delta, Math.Min(startA + MinLength, duration), duration);
                if (view.Snap([b], targets) is { } snapB && snapB.Item2 > startA + MinLength)
                {
                    b = snapB.Item2;
                    indicator = b;
                }
                break;
        }

        // Only the block's live bounds and position change here; the document is untouched until
        // release.
        OutStart = a;
        OutEnd = b;
        Place(a, b);
        view.ShowSnap(indicator);
    }

    void OnReleased()
    {
        var was = drag;
        // drag is cleared before capture is released, so a capture-lost event raised by the
        // release falls into Cancel's early return instead of reverting the drag.
        drag = Drag.None;
        Root.ReleasePointerCaptures();
        // A press that never moved is a click, which selects the layout.
        if (was == Drag.Pending)
        {
            view.Model.Select(new Selection(SelectionKind.Layout, Layout.Id));
            return;
        }
        if (was == Drag.None) return;

        Finish();
        // If neither edge moved by more than 1e-6 s, no edit is made.
        if (Math.Abs(OutStart - startA) < 0.000001 && Math.Abs(OutEnd - startB) < 0.000001) return;

        var range = view.Model.Map.SourceRange(OutStart, OutEnd);
        var start = range.Item1;
        var end = range.Item2;
        // The source range is forced to at least 0.2 s long.
        if (end - start < 0.2) end = start + 0.2;
        var id = Layout.Id;
        view.Model.Editor.UpdateLayout(id, l => { l.Start = start; l.End = end; });
        view.Model.Select(new Selection(SelectionKind.Layout, id));
    }

    void Finish()
    {
        Chrome.Dragging = false;
        if (ghost != null) lane.Children.Remove(ghost);
        ghost = null;
        view.ShowSnap(null);
        view.EndInteraction();
    }

    void Cancel()
    {
        // A pending press has nothing drawn to undo. A real drag is restored to its press bounds
        // and its ghost removed.
        if (drag is Drag.None or Drag.Pending)
        {
            drag = Drag.None;
            return;
        }
        drag = Drag.None;
        OutStart = startA;
        OutEnd = startB;
        Place(startA, startB);
        Finish();
    }

    MenuFlyout Menu()
    {
        var model = view.Model;
        var id = Layout.Id;
        var menu = new MenuFlyout();
        // The label is fixed when the menu is built from IsEnabled, so it is correct only until
        // the lane rebuilds.
        var toggle = new MenuFlyoutItem { Text = Layout.IsEnabled ? "Disable" : "Enable" };
        toggle.Click += (_, _) => model.Editor.ToggleLayout(id);
        var delete = new MenuFlyoutItem { Text = "Delete" };
        delete.Click += (_, _) => { model.Editor.RemoveLayout(id); model.Select(model.Editor.Selection); };
        menu.Items.Add(toggle);
        menu.Items.Add(delete);
        // Opening the menu selects this layout first, so the menu acts on the visible selection.
        menu.Opening += (_, _) => model.Select(new Selection(SelectionKind.Layout, id));
        return menu;
    }
}
