/*
 * Builds the visual block for one overlay clip on a layer lane of the timeline and turns pointer
 * gestures on it into editor calls. The constructor assembles the chrome, label, transition marks,
 * lock badge, opacity keyframe line and two edge handle zones, then places the block from the
 * clip's start and end. A press on either 10 px edge starts a trim at once; a press elsewhere
 * stays pending until the pointer travels 3 px, then becomes a whole-block move, and Begin sets up
 * selection, snap targets and a ghost. Move only updates the live start, end and vertical offset
 * plus a drop hint; release calls Finish to clear the drag visuals and then commits one editor
 * operation, while a lost capture puts the block back where it started.
 */
namespace Alletra.App.UI.Editor;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;

internal sealed class LayerBlock
{
    public OverlayClip Clip { get; }
    public Grid Root { get; }
    public TimelineChrome Chrome { get; }

    /// <summary>
    /// Radius rounds the corners, MinWidth is the smallest pixel width of a block and the size of
    /// the lock badge, and MinLength is the shortest clip, in seconds, that a trim may leave.
    /// </summary>
    const double Radius = 8, MinWidth = 16, MinLength = 0.2;

    readonly TimelineView view;
    readonly TimelineLayerLanes lane;
    readonly Border leadingCapsule, trailingCapsule;
    readonly KeyframeLine opacityLine;
    readonly Grid labelRow = new();
    readonly (Color, Color Top) tone;
    readonly double baseY;
    bool hover;
    Drag drag;
    /// <summary>
    /// pressX and pressY are the press point in lane coordinates; liveStart, liveEnd and liveDy are
    /// the preview that release commits.
    /// </summary>
    double pressX, pressY, liveStart, liveEnd, liveDy;
    Rectangle? ghost;
    Border? hint;
    /// <summary>
    /// mainDrop, lifting and bookend hold the last hint state, so Move rebuilds the hint only when
    /// one of them changes; bookend is -1 for before the video, 1 for after, 0 for neither.
    /// </summary>
    double? mainDrop;
    bool lifting;
    int bookend;
    /// <summary>
    /// Snap times, gathered once per drag in Begin.
    /// </summary>
    List<double> targets = [];

    public LayerBlock(TimelineView view, TimelineLayerLanes lane, OverlayClip clip)
    {
        this.view = view;
        this.lane = lane;
        Clip = clip;
        tone = Tone(clip);
        // The row top of the clip's track; a move drag offsets the block from here by liveDy.
        baseY = lane.RowTop(clip.Track);
        liveStart = clip.Start;
        liveEnd = clip.End;
        var track = view.Model.Document.Track($"layer.{clip.Track}");

        // A disabled clip gets a flat primary tint instead of its tone gradient.
        var body = new Grid { Background = clip.IsEnabled ? TimelineTones.Gradient(tone, 1) : Tokens.PrimaryAt(0.12) };
        var ink = clip.IsEnabled ? TimelineTones.LabelInk(tone) : Tokens.Primary;
        var icon = UI.Icon(clip.Symbol, 10, ink); icon.FontWeight = UI.Semibold;
        var label = UI.HStack(6, icon, UI.Text(Title(clip), 11, UI.Semibold, ink));
        ((TextBlock)label.Children[1]).TextTrimming = TextTrimming.CharacterEllipsis; ((TextBlock)label.Children[1]).MaxLines = 1;
        label.Margin = new(5, 0, 14, 0); label.VerticalAlignment = VerticalAlignment.Center; label.IsHitTestVisible = false;
        labelRow.Children.Add(label);
        body.Children.Add(labelRow); Chrome = new TimelineChrome(body, tone.Top, Radius) { Enabled = clip.IsEnabled };
        // A hidden track dims the block to .32 whether or not the clip is enabled; a disabled clip
        // on a visible track shows at .55.
        Root = Chrome.Root; Root.Height = TimelineLayerLanes.LaneHeight; Root.Background = Tokens.Clear; Root.Opacity = track.Hidden ? .32 : clip.IsEnabled ? 1 : .55;

        Root.Children.Add(TransitionMark(clip.TransitionIn, leading: true));
        Root.Children.Add(TransitionMark(clip.TransitionOut, leading: false));
        if (track.Locked)
        {
            var padlock = new Border { Width = MinWidth, Height = MinWidth, CornerRadius = new(Radius), Background = Tokens.BlackAt(.45), IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 3, 2, 0),
                Child = UI.Icon("lock.fill", 8, Tokens.WhiteAt(.9)) };
            Root.Children.Add(padlock);
        }
        // Values are shown as whole percents, and edited keys are written back to the overlay
        // through the editor.
        opacityLine = new KeyframeLine(1, tone.Top, v => $"{Math.Round(v * 100)}%",
            keys => view.Model.Editor.UpdateOverlay(Clip.Id, o => o.OpacityKeys = keys))
        { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        Root.Children.Add(opacityLine);

        leadingCapsule = Capsule(); trailingCapsule = Capsule();
        Root.Children.Add(HandleZone(HorizontalAlignment.Left, leadingCapsule));
        Root.Children.Add(HandleZone(HorizontalAlignment.Right, trailingCapsule));
        Place(clip.Start, clip.End, 0);

        Root.PointerEntered += (_, _) => { hover = true; Chrome.Hover = true; PaintHandles(); };
        // The cursor is reset only when no drag runs, so the resize cursor survives while the
        // pointer leaves during a trim.
        Root.PointerExited += (_, _) => { hover = false; Chrome.Hover = false; PaintHandles(); if (drag == Drag.None) view.SetCursor(null); };
        Root.PointerPressed += OnPressed;
        Root.PointerMoved += OnMoved;
        Root.PointerReleased += (_, _) => OnReleased();
        Root.PointerCaptureLost += (_, _) => Cancel();
        // Seeks one second into the clip, or to its middle when shorter: a 1.4 s clip seeks 0.7 s
        // past its start.
        Root.DoubleTapped += (_, e) => { e.Handled = true; view.Model.SelectOverlay(Clip.Id); view.Model.Seek(Clip.Start + Math.Min(1, Clip.Duration / 2)); };
        Root.ContextFlyout = Menu();
        // A block added after the timeline drew pulses by itself, and the subscriber leaves with the block.
        view.Model.JustAddedChanged += OnJustAdded;
        Root.Unloaded += (_, _) => view.Model.JustAddedChanged -= OnJustAdded;
        // The Loaded check catches a JustAdded value set before this block existed and subscribed.
        Root.Loaded += (_, _) => { if (view.Model.JustAdded == Clip.Id) Pulse(); };
    }
    void OnJustAdded() { if (view.Model.JustAdded == Clip.Id) Pulse(); }

    public void Pulse() => Chrome.Pulse();

    /// <summary>
    /// Media decides first: the two screen prompts give Text, no AI folder gives Media, otherwise
    /// Scene; then a launch scene is Scene; a design with any video layer is Effect, full-bleed is
    /// Scene, any text layer is Text; everything else is Graphic.
    /// </summary>
    static (Color, Color) Tone(OverlayClip clip) =>
        clip.Media is { } media ? media.AiPrompt is "screen:type" or "screen:titles" ? TimelineTones.Text
            : media.AiFolder is null ? TimelineTones.Media : TimelineTones.Scene
        : clip.IsLaunchScene ? TimelineTones.Scene
        : clip.Design is { } design ? design.Layers.Any(l => l.Kind == LayerKind.Video) ? TimelineTones.Effect
            : design.FullBleed ? TimelineTones.Scene : design.Layers.Any(l => l.IsText) ? TimelineTones.Text : TimelineTones.Graphic
        : TimelineTones.Graphic;

    /// <summary>
    /// Uses the first text layer that has a role, with newlines flattened, unless the design is
    /// full-bleed with a non-empty name; otherwise the clip's own title.
    /// </summary>
    static string Title(OverlayClip clip) => clip.Design is { } design &&
        design.Layers.FirstOrDefault(l => l.IsText && l.Role is not null) is { } text &&
        (!design.FullBleed || design.Name.Length == 0) ? text.Text.Replace('\n', ' ') : clip.Title;

    /// <summary>
    /// Returns an empty zero-size border for non-scene clips or absent transitions, so the
    /// constructor can add both marks without checks; the -7 margin centres the 14 px badge on the
    /// block's edge.
    /// </summary>
    FrameworkElement TransitionMark(SceneTransition? transition, bool leading)
    {
        if (transition is null || !Clip.IsScene) return new Border { Width = 0, Height = 0 };
        var face = new Border { Width = 14, Height = 14, CornerRadius = new(7), Background = Tokens.BlackAt(.35), IsHitTestVisible = false,
            HorizontalAlignment = leading ? HorizontalAlignment.Left : HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(leading ? -7 : 0, 0, leading ? 0 : -7, 0),
            Child = UI.Icon("rhombus.fill", 8, Tokens.WhiteAt(.85)) };
        ToolTipService.SetToolTip(face, "Transition: " + SceneTransitionInfo.Title(transition.Value));
        return face;
    }
    /// <summary>
    /// The capsule starts invisible; PaintHandles sets its opacity.
    /// </summary>
    static Border Capsule() => new() { Width = 3, Height = MinWidth, CornerRadius = new(1.5), Background = Tokens.White, Opacity = 0,
        IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The 10 px zone width matches the edge test in OnPressed, so the resize cursor appears
    /// exactly where a press starts a trim.
    /// </summary>
    Border HandleZone(HorizontalAlignment side, Border capsule)
    {
        var zone = new Border { Width = 10, HorizontalAlignment = side, Background = Tokens.Clear, Child = capsule };
        zone.PointerEntered += (_, _) => view.SetCursor(InputSystemCursorShape.SizeWestEast);
        zone.PointerExited += (_, _) => { if (drag == Drag.None) view.SetCursor(null); };
        return zone;
    }

    // The capsules reveal on hover and while the block is selected.
    public void PaintHandles()
    {
        var selection = view.Model.Selection;
        // && binds tighter than ||, so handles show on hover or when this clip is the selected
        // overlay.
        bool show = hover || selection.Kind == SelectionKind.Overlay && selection.Id == Clip.Id;
        leadingCapsule.Opacity = trailingCapsule.Opacity = show ? .9 : 0; ShowOpacity();
    }

    void ShowOpacity()
    {
        var selection = view.Model.Selection;
        // The opacity line appears only for the selected clip while idle or pending, on blocks
        // wider than 60 px, and never for clips in the main track.
        bool show = selection.Kind == SelectionKind.Overlay && selection.Id == Clip.Id && (drag is Drag.None or Drag.Pending)
            && Root.Width > 60 && !(Clip.InMain ?? false);
        opacityLine.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) opacityLine.Show(Clip.OpacityKeys, Clip.Duration, Root.Width, TimelineLayerLanes.LaneHeight);
    }

    void Place(double a, double b, double dy)
    {
        // Short clips are kept clickable: 0.1 s at 100 px per second is 10 px, widened to 16.
        double width = Math.Max(MinWidth, (b - a) * view.Pps);
        Canvas.SetLeft(Root, view.X(a)); Canvas.SetTop(Root, baseY + dy);
        Root.Width = width;
        // The label hides at 64 px or less, where it would be clipped to nothing.
        labelRow.Visibility = width > 64 ? Visibility.Visible : Visibility.Collapsed;
        ShowOpacity();
    }

    bool Locked => view.Model.Editor.IsLocked(Clip.Id);

    /// <summary>
    /// Order of checks: only the left button acts; Ctrl toggles multi-selection; a locked clip is
    /// just selected; Alt tries to add an opacity keyframe; anything else starts a drag.
    /// </summary>
    void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Root);
        if (!point.Properties.IsLeftButtonPressed) return;
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control)) { view.Model.ToggleInSelection(Clip.Id); e.Handled = true; return; }
        if (Locked) { view.Model.SelectOverlay(Clip.Id); e.Handled = true; return; }
        // A keyframe added or grabbed; else the handles; else whole-block.
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Menu) && opacityLine.TryAdd(e.GetCurrentPoint(opacityLine).Position)) { e.Handled = true; return; }
        double x = point.Position.X;
        // On a 200 px block, x up to 10 trims the start, x from 190 trims the end, anything
        // between is pending.
        drag = x <= 10 ? Drag.Leading : x >= Root.Width - 10 ? Drag.Trailing : Drag.Pending;
        var laneAt = e.GetCurrentPoint(lane).Position;
        // The press is recorded in lane coordinates, so later deltas do not shift as the block
        // itself moves.
        pressX = laneAt.X; pressY = laneAt.Y;
        // Trims start at once; a body press waits for the 3 px threshold so a plain click stays a
        // select or cut.
        if (drag != Drag.Pending) Begin();
        Root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void Begin()
    {
        var model = view.Model;
        view.Interacting = true; view.HideSkimmer();
        // An existing multi-selection is kept so the other picked blocks can follow on release.
        if (!model.Multi.Contains(Clip.Id)) model.SelectOverlay(Clip.Id);
        targets = view.SnapTargets(Clip.Id);
        // Ends of main-track segments are added as snap targets.
        targets.AddRange(model.Map.Segments.Select(s => s.OutEnd));
        ghost = TimelineGeometry.Ghost(tone.Top, Math.Max(MinWidth, Clip.Duration * view.Pps), TimelineLayerLanes.LaneHeight, Radius);
        Canvas.SetLeft(ghost, view.X(Clip.Start)); Canvas.SetTop(ghost, baseY);
        // The ghost marks the original position beneath the blocks, and the dragged block is
        // lifted to z-index 10 above its neighbours.
        lane.Children.Insert(1, ghost);
        Canvas.SetZIndex(Root, 10);
        Chrome.Dragging = true;
    }

    void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (drag == Drag.None) return;
        var point = view.LanePoint(e, lane);
        Move(point.X - pressX, point.Y - pressY);
    }

    // The drag itself, without pointer geometry — Move is pure offsets.
    public void TestGesture(string kind, double seconds, double rows)
    {
        drag = kind switch { "leading" => Drag.Leading, "trailing" => Drag.Trailing, _ => Drag.Pending };
        pressX = pressY = 0;
        if (drag != Drag.Pending) Begin();
        Move(seconds * view.Pps, rows * TimelineLayerLanes.Step);
        OnReleased();
    }

    void Move(double dx, double dy)
    {
        if (drag == Drag.Pending)
        {
            // Movement under 3 px on both axes keeps the gesture pending.
            if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;
            drag = Drag.Move; Begin();
        }
        var model = view.Model;
        double duration = model.Duration;
        double? snapped = null;
        switch (drag)
        {
            case Drag.Move:
                {
                    double length = Clip.Duration;
                    double rawStart = Clip.Start + dx / view.Pps;
                    double lift = dy / TimelineLayerLanes.Step;         // a row is 38 high
                    // Dragging down lowers the track: a clip on track 1 dragged two rows down
                    // reaches -1, below -.55, and becomes a main-track drop.
                    bool drop = !(Clip.InMain ?? false) && Clip.Track - lift < -.55;
                    // A main-track clip dragged up more than .6 rows is lifted onto a layer.
                    bool pick = (Clip.InMain ?? false) && lift < -.6;
                    double? main = drop ? model.Editor.MainInsertPoint(Math.Max(0, rawStart), true) : null;
                    double skip = 28 / view.Pps;
                    // skip is 28 px in seconds; pulling the start 28 px before zero, or the end 28
                    // px past the duration, asks for a bookend; scenes in the main track never do.
                    int next = Clip.IsScene && (Clip.InMain ?? false) ? 0 : rawStart < -skip ? -1 : rawStart + length > duration + skip ? 1 : 0;
                    if (main != mainDrop || pick != lifting || next != bookend) { mainDrop = main; lifting = pick; bookend = next; ShowHint(); }
                    // Clamps the start into [0, duration − length]; the inner Max keeps a clip
                    // longer than the timeline at zero.
                    double start = Math.Min(Math.Max(0, rawStart), Math.Max(0, duration - length));
                    if (view.Snap([start, start + length], targets) is { } hit)
                    {
                        // Edge 0 means the start snapped; otherwise the end did, so a 2 s clip
                        // whose end snaps to 10 starts at 8.
                        start = hit.Edge == 0 ? hit.Time : hit.Time - length;
                        start = Math.Min(Math.Max(0, start), Math.Max(0, duration - length)); snapped = hit.Time;
                    }
                    liveStart = start; liveEnd = start + length; liveDy = dy;
                    break;
                }
            case Drag.Leading:
                {
                    double trimmed = Clip.Start + dx / view.Pps;
                    // For video, the start may not reach before the source's first frame: start 5
                    // with TrimStart 2 gives a floor of 3.
                    double floor = Clip.Media is { IsVideo: true } movie ? Clip.Start - movie.TrimStart : 0;
                    // The start is held between the floor and 0.2 s before the end.
                    double raw = Math.Min(Math.Max(Math.Max(0, floor), trimmed), Clip.End - MinLength);
                    // A snap is taken only inside the same bounds, so it cannot undo the clamp.
                    if (view.Snap([raw], targets) is { } hit && hit.Time < Clip.End - MinLength && hit.Time >= Math.Max(0, floor))
                    { raw = hit.Time; snapped = raw; }
                    liveStart = raw; liveEnd = Clip.End; liveDy = 0;
                    break;
                }
            case Drag.Trailing:
                {
                    double raw = Clip.End + dx / view.Pps;
                    // For video, the end may not pass the source's last frame: start 5, source 10,
                    // TrimStart 2 gives a ceiling of 13.
                    double ceiling = Clip.Media is { IsVideo: true } movie ? Clip.Start + (movie.SourceDuration - movie.TrimStart) : duration;
                    // Max is applied last, so the minimum length wins when the ceiling falls below
                    // start plus MinLength.
                    raw = Math.Max(Math.Min(Math.Min(duration, ceiling), raw), Clip.Start + MinLength);
                    if (view.Snap([raw], targets) is { } hit && hit.Time > Clip.Start + MinLength && hit.Time <= Math.Min(duration, ceiling))
                    { raw = hit.Time; snapped = raw; }
                    liveStart = Clip.Start; liveEnd = raw; liveDy = 0;
                    break;
                }
        }
        Place(liveStart, liveEnd, liveDy);
        // A null snap time clears the snap indicator.
        view.ShowSnap(snapped);
    }

    /// <summary>
    /// Replaces any earlier hint; bookend takes priority over lifting, and lifting over a main
    /// insert.
    /// </summary>
    void ShowHint()
    {
        if (hint is not null) { lane.Children.Remove(hint); hint = null; }
        if (mainDrop is null && !lifting && bookend == 0) return;
        var text = bookend < 0 ? "Before the video" : bookend > 0 ? "After the video" : lifting ? "Lift onto a layer" : "Insert into the main track";
        var icon = bookend < 0 ? "arrow.left.to.line" : bookend > 0 ? "arrow.right.to.line" : lifting ? "arrow.up.to.line" : "arrow.down.to.line";
        hint = new Border { Background = Tokens.AccentBrush, CornerRadius = new(12), Padding = new(8, 4, 8, 4), IsHitTestVisible = false,
            Child = UI.HStack(4, UI.Icon(icon, 10, Tokens.White), UI.Text(text, 10.5, UI.Semibold, Tokens.White))
        };
        TimelineGeometry.Glow(hint, Tokens.Accent, 8, .8f);
        Canvas.SetZIndex(hint, 20);
        // The hint sits 26 px above the row, at the main insert time or the block's live start.
        Canvas.SetLeft(hint, view.X(mainDrop ?? liveStart) - 6); Canvas.SetTop(hint, baseY - 26);
        lane.Children.Add(hint);
    }

    void OnReleased()
    {
        // drag is cleared before the capture is released, so a capture-lost event that follows
        // finds None and Cancel does nothing.
        var done = drag; drag = Drag.None;
        Root.ReleasePointerCaptures();
        var model = view.Model;
        if (done == Drag.Pending)
        {
            // A click without movement splits the clip at the pressed time in cut mode and
            // otherwise selects it.
            if (model.CutMode) { model.Editor.SplitOverlay(Clip.Id, view.T(pressX)); return; }
            model.SelectOverlay(Clip.Id); return;
        }
        if (done == Drag.None) return;
        double start = liveStart, end = liveEnd;
        // The hint state is copied first because Finish resets it before the commit.
        double? drop = mainDrop; bool pick = lifting; int next = bookend; double dy = liveDy;
        Finish();
        // A move commits exactly one of: main insert, lift, bookend, hold reorder or layer move; a
        // trim commits only when an edge moved by more than 1e-6 s.
        if (done == Drag.Move)
        {
            if (drop is { } m) { model.Editor.InsertIntoMain(Clip.Id, m, false); model.Select(model.Editor.Selection); }
            else if (pick) { model.Editor.LiftFromMain(Clip.Id); model.Select(model.Editor.Selection); }
            else if (next != 0) model.PlaceAsBookend(Clip.Id, next < 0);
            else if (Clip.InMain ?? false)
            {
                // In the main track the block's hold moves to the position its centre was dropped at.
                if (Clip.HoldId is { } hold && Math.Abs(start - Clip.Start) > .05)
                {
                    // The new index counts other segments whose midpoint lies before the dropped
                    // centre: midpoints 2, 6 and 10 with a centre of 7 give index 2.
                    double centre = start + Clip.Duration / 2;
                    int target = model.Map.Segments.Where(s => s.Slice.Id != hold)
                        .Count(s => (s.OutStart + s.OutEnd) / 2 < centre);
                    model.Editor.MoveClip(hold, target);
                }
            }
            else
            {
                // Rows are rounded and the track clamped at 0: a drop 1.6 rows down from track 1
                // rounds to 2 and lands on track 0.
                int track = Math.Max(0, Clip.Track - (int)Math.Round(dy / TimelineLayerLanes.Step));
                double delta = start - Clip.Start;
                if (Math.Abs(delta) > 1e-6 || track != Clip.Track) model.Editor.MoveOverlay(Clip.Id, start, track);
                model.MovePicked(Clip.Id, delta);           // dragging one picked block takes the rest of the picking
            }
        }
        else if (Math.Abs(start - Clip.Start) > 1e-6 || Math.Abs(end - Clip.End) > 1e-6) model.Editor.TrimOverlay(Clip.Id, start, end);
    }

    /// <summary>
    /// Clears the ghost, hint and snap indicator, resets the hint state and ends the view's
    /// interaction; it runs before any editor call.
    /// </summary>
    void Finish()
    {
        Chrome.Dragging = false;
        if (ghost is not null) lane.Children.Remove(ghost); ghost = null;
        if (hint is not null) lane.Children.Remove(hint); hint = null;
        mainDrop = null; lifting = false; bookend = 0;
        view.ShowSnap(null); view.EndInteraction();
    }

    void Cancel()
    {
        // A pending press has drawn nothing, so it only needs resetting; other drags restore the
        // live values and the block's place.
        if (drag is Drag.None or Drag.Pending) { drag = Drag.None; return; }
        drag = Drag.None;
        liveStart = Clip.Start; liveEnd = Clip.End; liveDy = 0;
        Place(Clip.Start, Clip.End, 0);
        Finish();
    }

    /// <summary>
    /// Pending is a body press before the 3 px threshold; Move, Leading and Trailing are active
    /// drags.
    /// </summary>
    enum Drag { None, Pending, Move, Leading, Trailing }

    /// <summary>
    /// The menu is built once, so which items appear and their labels are fixed at construction,
    /// while the actions read Clip when clicked.
    /// </summary>
    MenuFlyout Menu()
    {
        var model = view.Model;
        var editor = model.Editor;
        var id = Clip.Id;
        var menu = new MenuFlyout();
        void Item(string text, Action run)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        if (Clip.InMain ?? false)
        {
            // The fill is read from the hold slice and compared with each option to check the
            // current one.
            string? fill = Clip.HoldId is { } hold ? editor.Slices.FirstOrDefault(s => s.Id == hold)?.Fill : null;
            var background = new MenuFlyoutSubItem { Text = "Background" };
            void Fill(string text, string value)
            {
                var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = fill == value };
                item.Click += (_, _) => editor.SetMainFill(id, value);
                background.Items.Add(item);
            }
            // Project Background is the null fill, so it is checked when the slice has none.
            Fill("Project Background", null!);
            Fill("Black", "black");
            Fill("Freeze Frame of the Recording", "freeze");
            menu.Items.Add(background);
            Item("Lift onto a Layer", () => { editor.LiftFromMain(id); model.Select(editor.Selection); });
        }
        else Item("Move into Main Track at Playhead", () => { editor.InsertIntoMain(id, model.Playhead, true); model.Select(editor.Selection); });
        menu.Items.Add(new MenuFlyoutSeparator());
        Item("Duplicate", () => model.DuplicateOverlay(id));
        Item("Split at Playhead", () => editor.SplitOverlay(id, model.Playhead));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Bring Forward moves to whatever track FreeTrack returns for the clip's span, searching
        // from the row above; Send Backward stops at track 0.
        Item("Bring Forward", () => editor.MoveOverlay(id, Clip.Start, editor.FreeTrack(Clip.Start, Clip.End, id, Clip.Track + 1)));
        Item("Send Backward", () => { if (Clip.Track > 0) editor.MoveOverlay(id, Clip.Start, Clip.Track - 1); });
        if (Clip.IsScene)
        {
            Flow("Transition In", Clip.TransitionIn, t => editor.UpdateOverlay(id, o => o.TransitionIn = t));
            Flow("Transition Out", Clip.TransitionOut, t => editor.UpdateOverlay(id, o => o.TransitionOut = t));
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        Item(Clip.IsEnabled ? "Hide" : "Show", () => editor.ToggleOverlay(id));
        Item("Delete", () => { editor.RemoveOverlay(id); model.Select(editor.Selection); });
        // Opening the menu selects the clip, so the selection matches the clip being acted on.
        menu.Opening += (_, _) => model.SelectOverlay(id);
        // Cut stands for no transition; every SceneTransition value gets a toggle, checked when it
        // is the current one.
        void Flow(string title, SceneTransition? current, Action<SceneTransition?> set)
        {
            var sub = new MenuFlyoutSubItem { Text = title };
            var cut = new ToggleMenuFlyoutItem { Text = "Cut", IsChecked = current is null };
            cut.Click += (_, _) => set(null);
            sub.Items.Add(cut);
            foreach (var t in Enum.GetValues<SceneTransition>())
            {
                var item = new ToggleMenuFlyoutItem { Text = SceneTransitionInfo.Title(t), IsChecked = current == t };
                item.Click += (_, _) => set(t);
                sub.Items.Add(item);
            }
            menu.Items.Add(sub);
        }
        return menu;
    }
}
