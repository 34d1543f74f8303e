/*
 * Draws the timeline's clip lane from the model: one ClipBlock per time-map segment, plus a
 * separate BubbleLayer holding cut-restore bubbles and transition diamonds at segment joins.
 * Rebuild discards and recreates everything from the model, then calls UpdateSelection and
 * UpdateVisible, which can also run alone to refresh selection chrome or visible tiles. Positions
 * come from view.X, and taps send edits back through model.Editor. PendingSplitAt is set before a
 * rebuild and used up by it to animate the block that a split just created.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Alletra.Core;

namespace Alletra.App.UI.Editor;

internal sealed class TimelineClipLane : Canvas {
    private readonly TimelineView view;
    private readonly List<ClipBlock> blocks = new();
    /// <summary>
    /// Rebuild only clears and refills this canvas; this class never puts it in its own Children,
    /// so bubbles and diamonds are kept apart from the clip blocks.
    /// </summary>
    public Canvas BubbleLayer { get; } = new Canvas();
    /// <summary>
    /// Timeline time in seconds. The next Rebuild reads it once, clears it, flashes that time and
    /// nudges the block whose OutStart lies within 0.001 of it.
    /// </summary>
    public double? PendingSplitAt { get; set; }

    public TimelineClipLane(TimelineView view) {
        this.view = view;
        Height = 50;
    }

    public void Rebuild() {
        // Static, so the count is shared by every lane instance.
        TestRebuilds++;
        // All three collections are emptied together, so index i in blocks keeps matching segment
        // i.
        Children.Clear(); BubbleLayer.Children.Clear(); blocks.Clear();
        Width = view.ContentWidth;
        var segments = view.Model.Map.Segments;
        for (int i = 0; i < segments.Count; i++) {
            var block = new ClipBlock(view, this, segments[i], i);
            blocks.Add(block); Children.Add(block.Root);
        }
        foreach (var (cutAt, before, after) in view.Model.Editor.Cuts) BubbleLayer.Children.Add(CutBubble(cutAt, before, after));
        // Starts at 1 because each diamond marks the join before segment i. Three segments give
        // two diamonds, and fewer than two segments give none.
        for (int i = 1; i < segments.Count; i++) BubbleLayer.Children.Add(TransitionDiamond(segments[i]));
        if (PendingSplitAt is double at) {
            PendingSplitAt = null; view.Flash(at);
            var block = blocks.FirstOrDefault(b => System.Math.Abs(b.Segment.OutStart - at) < 0.001);
            // Shifts the block 6 px right, then springs it back to zero translation.
            if (block != null) { block.Root.Translation = new System.Numerics.Vector3(6, 0, 0); Theme.Motion.Spring(block.Root, "Translation", System.Numerics.Vector3.Zero, 0.4, 0.55, 0.12); }
        }
        // Runs after the blocks exist, because both steps walk the new blocks list.
        UpdateSelection();
        UpdateVisible();
    }

    public void UpdateSelection() {
        var selection = view.Model.Selection;
        // A block is selected only when the selection kind is Clip and the selection's id equals
        // its slice id.
        foreach (var block in blocks) block.Chrome.Selected = selection.Kind == Core.SelectionKind.Clip && selection.Id == block.Segment.Slice.Id;
    }

    public void UpdateVisible() {
        // Adds a 104 px margin on each side. With ScrollX 500 and viewport 800, tiles between 396
        // and 1404 count as visible.
        double left = view.ScrollX - 104, right = view.ScrollX + view.ViewportWidth + 104;
        var visible = new List<double>();
        foreach (var block in blocks) block.UpdateTiles(left, right, visible);
        // Each block appends the times it needs. If Media is null, no request is made.
        view.Media?.Request(visible);
    }

    public void RedrawWaveforms() { foreach (var block in blocks) block.DrawWaveform(); }
    public IReadOnlyList<ClipBlock> Blocks => blocks;

    private FrameworkElement TransitionDiamond(Core.TimeMap.Segment segment) {
        var model = view.Model; var slice = segment.Slice;
        var kind = Core.CutTransitionInfo.Parse(slice.Transition);
        bool on = kind is not null;
        double length = slice.TransitionLength ?? 0.5;
        Canvas holder = new() { Width = 0, Height = 0 };
        double x = view.X(segment.OutStart);
        if (on) {
            Border rail = new() {
                Height = 6, Width = System.Math.Max(14, length * view.Pps), CornerRadius = new(3), IsHitTestVisible = false,
                Background = new LinearGradientBrush {
                    StartPoint = new(0, 0.5), EndPoint = new(1, 0.5),
                    GradientStops = { new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(0, 41, 133, 255), Offset = 0 },
                                      new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(140, 41, 133, 255), Offset = 0.5 },
                                      new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(0, 41, 133, 255), Offset = 1 } }
                }
            };
            // The rail is length × Pps wide, but at least 14 px. At 0.5 s and 20 Pps that is 10
            // px, which is raised to 14. It is centred on the cut by subtracting half its width.
            Canvas.SetLeft(rail, x - rail.Width / 2); Canvas.SetTop(rail, 47); holder.Children.Add(rail);
        }
        var icon = Theme.UI.Icon(on ? CutTransitionInfo.Symbol(kind!.Value) : "diamond.fill", on ? 9 : 8,
            on ? Theme.Tokens.White : Theme.Tokens.WhiteAt(0.55));
        icon.FontWeight = Theme.UI.Bold;
        Border button = new() {
            Width = 22, Height = 22, CornerRadius = new(11), Child = icon,
            Background = on ? Theme.Tokens.AccentBrush : Theme.Tokens.BlackAt(0.45),
            BorderThickness = new(1), BorderBrush = on ? Theme.Tokens.WhiteAt(0.5) : Theme.Tokens.WhiteAt(0.25)
        };
        ToolTipService.SetToolTip(button, on ? $"{CutTransitionInfo.Title(kind!.Value)} · {length:0.0}s" : "Add a transition on this cut");
        Canvas.SetLeft(button, x - 11); Canvas.SetTop(button, 39);
        // In the on state hovering only scales the button. In the off state it also darkens the
        // background and brightens the icon, and leaving restores both.
        Theme.Motion.Hover(button, () => { Theme.Motion.Scale(button, 1.15, 0.25, 0.7); if (!on) { button.Background = Theme.Tokens.BlackAt(0.75); icon.Foreground = Theme.Tokens.WhiteAt(0.95); } },
            () => { Theme.Motion.Scale(button, 1, 0.25, 0.8); if (!on) { button.Background = Theme.Tokens.BlackAt(0.45); icon.Foreground = Theme.Tokens.WhiteAt(0.55); } });
        button.Tapped += (_, e) => {
            // Marked handled so the tap does not also reach the elements beneath.
            e.Handled = true;
            MenuFlyout flyout = new();
            foreach (var item in Enum.GetValues<CutTransition>()) {
                ToggleMenuFlyoutItem toggle = new() { Text = CutTransitionInfo.Title(item), IsChecked = kind == item };
                // Picking a kind passes null as the length, leaving the length choice to Editor.
                toggle.Click += (_, _) => model.Editor.SetTransition(slice.Id, item, null);
                flyout.Items.Add(toggle);
            }
            if (on) {
                flyout.Items.Add(new MenuFlyoutSeparator());
                MenuFlyoutSubItem lengths = new() { Text = "Length" };
                foreach (var option in CutTransitionInfo.Lengths) {
                    // Floating-point lengths are compared with a 0.01 tolerance to find the
                    // checked option.
                    ToggleMenuFlyoutItem lengthItem = new() { Text = $"{option:0.0}s", IsChecked = System.Math.Abs(option - length) < 0.01 };
                    // Keeps the current kind and changes only the length.
                    lengthItem.Click += (_, _) => model.Editor.SetTransition(slice.Id, kind, option);
                    lengths.Items.Add(lengthItem);
                }
                flyout.Items.Add(lengths);
                // Applies this cut's kind and length, including the 0.5 s default, to all cuts.
                flyout.Items.Add(TopBar.Item("Use on Every Cut", null, () => model.Editor.SetTransitionOnAllCuts(kind, length)));
                flyout.Items.Add(new MenuFlyoutSeparator());
                flyout.Items.Add(TopBar.Item("Remove Transition", null, () => model.Editor.SetTransition(slice.Id, null, null)));
            }
            flyout.ShowAt(button);
        };
        holder.Children.Add(button);
        return holder;
    }

    private Border CutBubble(double t, int? before, int? after) {
        var icon = Theme.UI.Icon("scissors", 8, Theme.Tokens.Black); icon.FontWeight = Theme.UI.Bold;
        Border bubble = new() { Width = 18, Height = 18, CornerRadius = new(9), Background = Theme.Tokens.Fixed(Theme.TimelineTones.CutBubble, 1), BorderBrush = Theme.Tokens.BlackAt(0.3), BorderThickness = new(1), Child = icon };
        ToolTipService.SetToolTip(bubble, "Restore what was cut here");
        // Centres the 18 px bubble on the cut time and raises it 15 px above the lane's top edge.
        Canvas.SetLeft(bubble, view.X(t) - 9); Canvas.SetTop(bubble, -15);
        bubble.PointerEntered += (_, _) => Theme.Motion.Scale(bubble, 1.18, 0.25, 0.7);
        bubble.PointerExited += (_, _) => Theme.Motion.Scale(bubble, 1, 0.25, 0.8);
        // Passes the before and after values taken from the Cuts entry back to RestoreCut.
        bubble.Tapped += (_, e) => { e.Handled = true; view.Model.Editor.RestoreCut(before, after); };
        return bubble;
    }

    public static int TestRebuilds, TestPresses, TestCancels, TestMoves, TestReleases, TestRaw;
    public static string TestLast = "-";
}
