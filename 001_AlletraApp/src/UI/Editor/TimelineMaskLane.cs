/*
 * TimelineMaskLane draws the mask track and turns taps on free time into new masks, while
 * MaskBlock draws one mask and lets it be moved or resized by pointer drags. Rebuild clears the
 * lane and creates a block for each document mask, mapping its source range to output seconds
 * through Map.OutputRange. A drag changes only the block's OutStart and OutEnd, which the lane's
 * IsFree also reads. On release the block converts the span back to source time and writes it with
 * Editor.UpdateMask. Selection lives in the model, and UpdateSelection and PaintHandles read it to
 * mark the selected block.
 */
namespace Alletra.App.UI.Editor;

using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using static Alletra.App.Theme.UI;

/// The mask track: a strip across the lane with the mask blocks sitting on it. Empty, a
/// hint invites a click to add a mask; hovering a free spot shows a plus where it would go.
internal sealed class TimelineMaskLane : Canvas
{
    /// <summary>
    /// The plus bubble is 20 high and set at top 6, so it sits centred in this 32-pixel strip: (32
    /// - 20) / 2 = 6.
    /// </summary>
    private const double LaneHeight = 32;
    private readonly TimelineView view;
    private readonly Border background;
    private readonly TextBlock hint;
    private readonly Border plus;
    private readonly List<MaskBlock> blocks = [];
    private bool hovering;
    private bool plusShown;

    public TimelineMaskLane(TimelineView view)
    {
        this.view = view;
        Height = LaneHeight;
        background = new Border { CornerRadius = new(7), Height = LaneHeight };
        hint = Text("Click to add a mask", 10, color: Tokens.QuaternaryText);
        hint.IsHitTestVisible = false;
        plus = TimelineGeometry.PlusBubble(20, Tokens.AccentAt(0.75), Tokens.WhiteAt(0.85));
        plus.IsHitTestVisible = false;
        // CenterPoint (10, 10) is the middle of the 20-pixel bubble, so the scale from 0.5 grows
        // and shrinks around its centre.
        plus.Opacity = 0; plus.CenterPoint = new(10, 10, 0); plus.Scale = new(0.5f, 0.5f, 1);
        Canvas.SetTop(plus, 6);
        background.PointerEntered += (_, _) => { hovering = true; Paint(); };
        // Leaving the strip also hides the plus, because PointerMoved no longer updates it once
        // the pointer is outside.
        background.PointerExited += (_, _) => { hovering = false; Paint(); ShowPlus(default); };
        background.PointerMoved += (_, e) =>
        {
            // view.T turns the lane x into output seconds, and the plus follows the pointer only
            // while that time is free.
            var t = view.T(e.GetCurrentPoint(this).Position.X);
            ShowPlus(IsFree(t) ? t : null);
        };
        background.Tapped += (_, e) =>
        {
            var t = view.T(e.GetPosition(this).X);
            // A tap over an existing block adds nothing and leaves the event unhandled.
            if (!IsFree(t)) return;
            view.Model.Editor.AddMask(t);          // Editor.Selection is the mask now
            // Passing the editor's selection to the model lets the rest of the view show the new
            // mask as selected.
            view.Model.Select(view.Model.Editor.Selection);
            e.Handled = true;
        };
    }

    private void Paint()
    {
        background.Background = Tokens.PrimaryAt(hovering ? 0.04 : 0.02);
        // The hint is hidden while the plus can appear on hover, and whenever at least one mask
        // exists.
        hint.Opacity = hovering || blocks.Count > 0 ? 0 : 1;
    }

    private bool IsFree(double t)
    {
        // Each block plus a 0.05 s margin on both sides counts as taken. For example, a block at
        // 2.0–4.0 makes every t between 1.95 and 4.05 busy, and 4.05 itself is free.
        foreach (var b in blocks) if (t > b.OutStart - 0.05 && t < b.OutEnd + 0.05) return false;
        return true;
    }

    private void ShowPlus(double? t)
    {
        // The bubble is shifted left by half its width to centre it on the time. The fade and
        // scale run only when plusShown changes, so moving the pointer does not restart them.
        if (t is double x) { Canvas.SetLeft(plus, view.X(x) - 10); if (!plusShown) { plusShown = true; Motion.Fade(plus, 1, 0.08); Motion.ScaleTo(plus, 1, 0.12); } }
        else if (plusShown) { plusShown = false; Motion.Fade(plus, 0, 0.08); Motion.ScaleTo(plus, 0.5f, 0.1); }
    }

    /// <summary>
    /// Children are re-added in a fixed order (background, hint, blocks, plus), which sets their
    /// stacking. The background stays at index 0, which MaskBlock.Begin depends on when it inserts
    /// its ghost at index 1.
    /// </summary>
    public void Rebuild()
    {
        Children.Clear();
        blocks.Clear();
        Width = view.ContentWidth;
        background.Width = Math.Max(0, view.LaneWidth);
        Canvas.SetLeft(background, 30);
        Children.Add(background);
        Canvas.SetLeft(hint, 40);
        Canvas.SetTop(hint, 9);
        Children.Add(hint);
        // A null mask list is treated as empty.
        foreach (var mask in view.Model.Document.Masks ?? [])
        {
            var range = view.Model.Map.OutputRange(mask.Start, mask.End);
            // A mask gets no block when OutputRange gives no pair, so it cannot be seen or dragged
            // in this lane.
            if (range is (var a, var b))
            {
                var block = new MaskBlock(view, this, mask, a, b);
                blocks.Add(block);
                Children.Add(block.Root);
            }
        }
        Children.Add(plus);
        Paint();
        UpdateSelection();
    }

    public void UpdateSelection()
    {
        var sel = view.Model.Selection;
        // A block is marked selected only when the selection is of kind Mask and its id matches
        // this block's mask.
        foreach (var b in blocks) b.Chrome.Selected = sel.Kind == SelectionKind.Mask && sel.Id == b.Mask.Id;
        foreach (var b in blocks) b.PaintHandles();
    }
}

/// One mask block: the shared timeline chrome with the glyph and name of the mask's kind.
/// A tap selects the mask, dragging the body moves it and the two end handles size it;
/// the context menu enables, disables or deletes it.
internal sealed class MaskBlock
{
    /// <summary>
    /// Radius shapes both the chrome and the drag ghost. MinWidth is a pixel floor used in Place,
    /// and MinLength is the shortest span, in output seconds, that a handle drag may leave.
    /// </summary>
    private const double Radius = 8;
    private const double MinWidth = 14;
    private const double MinLength = 0.25;
    private readonly TimelineView view;
    private readonly TimelineMaskLane lane;
    private readonly Border leadingCapsule, trailingCapsule;
    private bool hover;
    /// <summary>
    /// Pending means the body was pressed but has not yet moved 2 px. Move, Leading and Trailing
    /// are active drags that have created the ghost.
    /// </summary>
    private enum Drag { None, Pending, Move, Leading, Trailing }
    private Drag drag;
    /// <summary>
    /// pressX is measured in lane coordinates, so the reference point does not shift as the block
    /// itself moves.
    /// </summary>
    private double pressX, startA, startB;
    private Rectangle? ghost;
    private readonly Grid labelRow = new();

    public Alletra.Core.MaskRange Mask { get; }
    public double OutStart { get; private set; }
    public double OutEnd { get; private set; }
    public Grid Root { get; }
    public TimelineChrome Chrome { get; }

    public MaskBlock(TimelineView view, TimelineMaskLane lane, Alletra.Core.MaskRange mask, double a, double b)
    {
        this.view = view;
        this.lane = lane;
        Mask = mask;
        OutStart = a;
        OutEnd = b;
        var tone = Alletra.App.Theme.TimelineTones.Mask;
        // A disabled mask gets a flat, faint face instead of the mask gradient.
        var face = new Grid { Background = mask.IsEnabled ? TimelineGeometry.Vertical(tone.Item1, tone.Item2) : Tokens.PrimaryAt(0.12) };
        face.Children.Add(labelRow);
        var icon = Alletra.App.Theme.UI.Icon(Alletra.Core.MaskKindInfo.Symbol(mask.Kind), 10, Tokens.White);
        icon.FontWeight = Alletra.App.Theme.UI.Semibold;
        var label = Alletra.App.Theme.UI.HStack(4, new UIElement[]
        {
            icon,
            Alletra.App.Theme.UI.Text(mask.Kind == Alletra.Core.MaskKind.Blur ? "Blur" : Alletra.Core.MaskKindInfo.Title(mask.Kind), 11, Alletra.App.Theme.UI.Semibold, Tokens.White),
        });
        label.Margin = new(10, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.IsHitTestVisible = false;
        labelRow.Children.Add(label);
        Chrome = new(face, tone.Item2, Radius) { Enabled = mask.IsEnabled };
        Root = Chrome.Root;
        Root.Height = TimelineView.LaneHeight;
        Root.Background = Tokens.Clear;
        Root.Opacity = mask.IsEnabled ? 1 : 0.55;
        leadingCapsule = Capsule();
        trailingCapsule = Capsule();
        // The 10-pixel handle zones match the x <= 10 and Root.Width - 10 tests in OnPressed.
        Root.Children.Add(HandleZone(HorizontalAlignment.Left, leadingCapsule));
        Root.Children.Add(HandleZone(HorizontalAlignment.Right, trailingCapsule));
        Place(a, b);

        Root.PointerEntered += (_, _) => { hover = true; Chrome.Hover = true; PaintHandles(); };
        Root.PointerExited += (_, _) => { hover = false; Chrome.Hover = false; PaintHandles(); if (drag == Drag.None) view.SetCursor(); };
        Root.PointerPressed += OnPressed;
        Root.PointerMoved += OnMoved;
        Root.PointerReleased += (_, _) => OnReleased();
        Root.PointerCaptureLost += (_, _) => Cancel();
        Root.ContextFlyout = Menu();
    }

    private static Border Capsule() => new()
    {
        Width = 3, Height = 14, CornerRadius = new(1.5),
        Background = Tokens.White, Opacity = 0, IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    private Border HandleZone(HorizontalAlignment side, Border capsule)
    {
        var zone = new Border { Width = 10, HorizontalAlignment = side, Background = Tokens.Clear, Child = capsule };
        zone.PointerEntered += (_, _) => view.SetCursor(InputSystemCursorShape.SizeWestEast);
        zone.PointerExited += (_, _) => { if (drag == Drag.None) view.SetCursor(); };
        return zone;
    }

    public void PaintHandles()
    {
        var sel = view.Model.Selection;
        var show = hover || (sel.Kind == SelectionKind.Mask && sel.Id == Mask.Id);
        leadingCapsule.Opacity = trailingCapsule.Opacity = show ? 0.85 : 0;
    }

    private void Place(double a, double b)
    {
        // For example, 0.1 s at 100 pixels per second is 10 px, which is raised to 14. The label
        // only shows when the block is wider than 54 px.
        var w = Math.Max(MinWidth, (b - a) * view.Pps);
        Canvas.SetLeft(Root, view.X(a));
        Root.Width = w;
        labelRow.Visibility = w > 54 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(Root);
        if (!p.Properties.IsLeftButtonPressed) return;
        double x = p.Position.X;
        // On a block narrower than 20 px the two edge zones overlap, and the leading test wins
        // because it is checked first.
        drag = x <= 10 ? Drag.Leading : x >= Root.Width - 10 ? Drag.Trailing : Drag.Pending;
        pressX = e.GetCurrentPoint(lane).Position.X;
        startA = OutStart;
        startB = OutEnd;
        // A body press stays Pending, so a plain tap can select the mask without starting a drag.
        if (drag != Drag.Pending) Begin();                         // the handles begin at once
        // Capture keeps move and release events coming to this block even when the pointer leaves
        // it.
        Root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void Begin()
    {
        view.Interacting = true;
        view.HideSkimmer();
        ghost = TimelineGeometry.Ghost(Alletra.App.Theme.TimelineTones.Mask.Item2, Root.Width, TimelineView.LaneHeight, Radius);
        Canvas.SetLeft(ghost, view.X(startA));
        // The ghost marks where the block started for the length of the drag.
        lane.Children.Insert(1, ghost);            // below the block
        // Raising the block's z-index keeps it drawn above the other blocks while it moves.
        Canvas.SetZIndex(Root, 10);
        Chrome.Dragging = true;
    }

    /// The model uses source time; everything here is output seconds.
    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (drag == Drag.None) return;
        var pt = view.LanePoint(e, lane);
        double dx = pt.X - pressX;
        if (drag == Drag.Pending)
        {
            // Movement under 2 px stays a possible tap.
            if (Math.Abs(dx) < 2) return;
            drag = Drag.Move;
            Begin();
        }
        double dt = dx / view.Pps;
        double duration = view.Model.Duration;
        var targets = view.SnapTargets(Mask.Id);
        double a = startA, b = startB;
        double? line = null;
        switch (drag)
        {
            case Drag.Move:
            {
                double len = startB - startA;
                // The block keeps its length and stays inside 0..duration. For example, with len 3
                // and duration 10, a start pushed to 8 is clamped to 7, giving b = 10.
                a = Math.Clamp(startA + dt, 0, Math.Max(0, duration - len));
                b = a + len;
                // Whichever edge snapped is shifted onto the guide g, the whole block moves with
                // it, and the result is clamped again.
                if (view.Snap([a, b], targets) is (var edge, var g)) { var d = g - (edge == 0 ? a : b); a = Math.Clamp(a + d, 0, Math.Max(0, duration - len)); b = a + len; line = g; }
                break;
            }
            case Drag.Leading:
                // The start stays at least MinLength before the fixed end, and a snap is taken
                // only if it keeps that gap.
                a = Math.Clamp(startA + dt, 0, startB - MinLength);
                if (view.Snap([a], targets) is (_, var g1) && g1 < startB - MinLength) { a = g1; line = a; }
                break;
            case Drag.Trailing:
                // The lower bound is min(startA + MinLength, duration), so the clamp range stays
                // valid when the start lies near the end.
                b = Math.Clamp(startB + dt, Math.Min(startA + MinLength, duration), duration);
                if (view.Snap([b], targets) is (_, var g2) && g2 > startA + MinLength) { b = g2; line = b; }
                break;
        }
        // The span is updated live, so the lane's IsFree sees the block's current position.
        OutStart = a; OutEnd = b;
        Place(a, b);
        view.ShowSnap(line);
    }

    private void OnReleased()
    {
        var was = drag;
        drag = Drag.None;
        Root.ReleasePointerCaptures();
        // A press that never moved counts as a tap and only selects the mask.
        if (was == Drag.Pending) { view.Model.Select(new Selection(SelectionKind.Mask, Mask.Id)); return; }
        if (was == Drag.None) return;
        Finish();
        // An unchanged span writes nothing to the model.
        if (Math.Abs(OutStart - startA) < 1e-6 && Math.Abs(OutEnd - startB) < 1e-6) return;
        var (sa, sb) = view.Model.Map.SourceRange(OutStart, OutEnd);
        // The stored source range is never shorter than 0.2 s.
        if (sb - sa < 0.2) sb = sa + 0.2;
        var id = Mask.Id;
        view.Model.Editor.UpdateMask(id, m => { m.Start = sa; m.End = sb; });
        view.Model.Select(new Selection(SelectionKind.Mask, id));
    }

    private void Finish()
    {
        Chrome.Dragging = false;
        if (ghost is not null) lane.Children.Remove(ghost);
        ghost = null;
        view.ShowSnap(default);
        view.EndInteraction();
    }

    private void Cancel()
    {
        // No drag visuals exist yet, so there is nothing to restore.
        if (drag is Drag.None or Drag.Pending) { drag = Drag.None; return; }
        drag = Drag.None;
        // When capture is lost mid-drag, the block goes back to its starting span and no model
        // update is made.
        OutStart = startA; OutEnd = startB;
        Place(startA, startB);
        Finish();
    }

    private MenuFlyout Menu()
    {
        var model = view.Model;
        var id = Mask.Id;
        var menu = new MenuFlyout();
        // The item text is chosen once, from IsEnabled, when the menu is built.
        var toggle = new MenuFlyoutItem { Text = Mask.IsEnabled ? "Disable" : "Enable" };
        toggle.Click += (_, _) => model.Editor.ToggleMask(id);
        var delete = new MenuFlyoutItem { Text = "Delete" };
        delete.Click += (_, _) => { model.Editor.RemoveMask(id); model.Select(model.Editor.Selection); };
        menu.Items.Add(toggle);
        menu.Items.Add(delete);
        // Opening the menu first selects this mask, so the menu acts on a visibly selected block.
        menu.Opening += (_, _) => model.Select(new Selection(SelectionKind.Mask, id));
        return menu;
    }
}
