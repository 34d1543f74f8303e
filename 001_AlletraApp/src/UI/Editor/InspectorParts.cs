/*
 * Builds inspector UI pieces that update through Binder refresh callbacks, plus a keyframe editor
 * canvas. ScopedBinder and ChildBinder attach a new Binder to a model's or parent's refresh list
 * and detach it when an element unloads. Region rebuilds a subtree only when its key changes, and
 * EnabledWhen dims an element and blocks its input. KeyframeLine draws keyframes as a polyline
 * with draggable dots. It edits a separate live copy during a drag and passes sorted lists to its
 * commit callback. Show sizes and fills it, and is ignored while a drag is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using MUTextAlignment = Microsoft.UI.Xaml.TextAlignment;

namespace Alletra.App.UI.Editor;

using Alletra.App.Theme;

internal static class InspectorParts
{
    /// <summary>
    /// Refreshes the returned binder whenever model.Binder refreshes, until root unloads. The alive
    /// flag stops late refreshes. Clearing and disposing on unload lets the model drop the binder,
    /// so the caller must actually place root in the tree.
    /// </summary>
    public static Binder ScopedBinder(EditorModel model, out Grid root)
    {
        var binder = new Binder();
        var alive = true;
        root = new Grid();
        var registration = model.Binder.Add(() => { if (alive) binder.Refresh(); });
        root.Unloaded += (_, _) =>
        {
            alive = false;
            binder.Clear();
            registration.Dispose();
        };
        return binder;
    }

    /// <summary>
    /// Same lifetime scheme as ScopedBinder, but chained to a parent Binder and tied to owner's
    /// Unloaded event.
    /// </summary>
    public static Binder ChildBinder(Binder parent, FrameworkElement owner)
    {
        var child = new Binder();
        var alive = true;
        var registration = parent.Add(() => { if (alive) child.Refresh(); });
        owner.Unloaded += (_, _) =>
        {
            alive = false;
            child.Clear();
            registration.Dispose();
        };
        return child;
    }

    /// <summary>
    /// On every parent refresh, key() is compared with the last key using Equals, and build runs
    /// only when it differs; the first refresh always builds. Each rebuild marks the old inner
    /// binder dead, clears it, and registers a fresh one on parent. Earlier registrations stay on
    /// parent but do nothing once their flag is false.
    /// </summary>
    public static FrameworkElement Region(Binder parent, Func<object?> key, Func<Binder, UIElement?> build)
    {
        var host = new Border();
        var current = new object();
        var first = true;
        Binder? inner = null;
        // Single-element arrays act as shared boxes, so flipping a flag reaches the closure
        // registered for that inner binder.
        var innerAlive = new[] { false };
        parent.Add(() =>
        {
            var next = key();
            if (!first && Equals(next, current)) return;
            current = next;
            if (inner != null)
            {
                innerAlive[0] = false;
                inner.Clear();
            }
            var alive = new[] { true };
            innerAlive = alive;
            var b = new Binder();
            inner = b;
            parent.Add(() => { if (alive[0]) b.Refresh(); });
            var child = build(b);
            host.Child = child;
            // A null build result collapses the host, so a region can disappear entirely for some
            // keys.
            host.Visibility = child == null ? Visibility.Collapsed : Visibility.Visible;
            // The entry animation starts 6 pixels above and plays only on rebuilds, not on the
            // initial build.
            if (!first && child != null) Motion.Enter(child, new Vector3(0, -6, 0));
            first = false;
        });
        return host;
    }

    /// <summary>
    /// Reapplied on each refresh: enabled gives full opacity and input, disabled gives 0.4 opacity
    /// and no hit testing. The element is returned so calls can be nested.
    /// </summary>
    public static T EnabledWhen<T>(Binder b, T element, Func<bool> enabled) where T : UIElement
    {
        b.Add(() =>
        {
            var value = enabled();
            element.Opacity = value ? 1 : 0.4;
            element.IsHitTestVisible = value;
        });
        return element;
    }

    /// <summary>
    /// A 64-pixel circular icon with a small badge repeating the symbol at its bottom right, then a
    /// centred title and message. A button is added only when an action is supplied.
    /// </summary>
    public static FrameworkElement EmptyState(string symbol, string title, string message, (string title, Action action)? action = null)
    {
        var icon = new Grid { Width = 64, Height = 64, Margin = new Thickness(0, 0, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
        icon.Children.Add(new Border { CornerRadius = new CornerRadius(32), Background = Tokens.PrimaryAt(0.05), Child = UI.Icon(symbol, 24, Tokens.TertiaryText) });
        var badge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Tokens.Field, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -4, -2), Child = UI.Icon(symbol, 10, Tokens.SecondaryText) };
        icon.Children.Add(badge);
        var heading = UI.Text(title, 14, UI.Semibold, null, false);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        var body = UI.Wrap(UI.Text(message, 12, null, Tokens.SecondaryText, false));
        body.TextAlignment = MUTextAlignment.Center;
        body.MaxWidth = 250;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = UI.VStack(12, icon, heading, body);
        if (action.HasValue)
        {
            var (buttonTitle, buttonAction) = action.Value;
            var button = UI.SecondaryButton(buttonTitle, buttonAction);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(button);
        }
        stack.Padding = new Thickness(0, 72, 0, 24);
        return stack;
    }

    public static FrameworkElement ItemActions(Binder b, Func<bool> enabled, Action toggle, Action remove)
    {
        var row = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 14, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Keyed on enabled(), so the button is rebuilt only when the state flips, swapping between
        // the Disable/eye.slash and Enable/eye label and icon.
        var enable = Region(b, () => enabled(), _ => UI.WideButton(enabled() ? "Disable" : "Enable", toggle, enabled() ? "eye.slash" : "eye"));
        row.Children.Add(enable);
        var del = UI.WideButton("Delete", remove, "trash");
        Grid.SetColumn(del, 1);
        row.Children.Add(del);
        return row;
    }

    /// <summary>
    /// Each item gets its own star column, so all items share the width equally in the order given.
    /// </summary>
    public static Grid EqualRow(double spacing, params FrameworkElement[] items)
    {
        var row = new Grid { ColumnSpacing = spacing };
        for (var i = 0; i < items.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(items[i], i);
            row.Children.Add(items[i]);
        }
        return row;
    }

    public static Border WideButton(Binder b, string title, Action onTap, string symbol, Func<bool> enabled)
    {
        // The tap checks enabled() itself as well, so the action is skipped if the state changed
        // before the next refresh updated hit testing.
        var button = UI.WideButton(title, () => { if (enabled()) onTap(); }, symbol);
        return EnabledWhen(b, button, enabled);
    }

    /// <summary>
    /// Formats with the current culture; for example 1.5 gives "1.5×" and 2 gives "2.0×".
    /// </summary>
    public static string Times(double v) => v.ToString("0.0") + "×";
    /// <summary>
    /// Takes a fraction, so 0.456 becomes Math.Round(45.6) = 46, giving "46%".
    /// </summary>
    public static string Percent(double v) => Math.Round(v * 100) + "%";
}

internal sealed class KeyframeLine : Canvas
{
    private readonly double maxValue;
    private readonly Color color;
    private readonly Func<double, string> label;
    private readonly Action<List<Keyframe>?> commit;
    private readonly Polyline line = new() { StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
    private const double Dot = 9;
    /// <summary>
    /// Committed keyframes sorted by time, as last passed to Show.
    /// </summary>
    private List<Keyframe> keys = [];
    private double length = 1, width = 1, height = 1;
    /// <summary>
    /// Working copy edited during a drag; Points prefers it over keys.
    /// </summary>
    private List<Keyframe>? live;
    /// <summary>
    /// Index of the point being dragged within the list Redraw built from.
    /// </summary>
    private int? dragging;
    /// <summary>
    /// Hit target holding pointer capture; Redraw keeps it in Children so capture survives the
    /// rebuild.
    /// </summary>
    private UIElement? held;

    public KeyframeLine(double maxValue, Color color, Func<double, string> label, Action<List<Keyframe>?> commit)
    {
        this.maxValue = maxValue;
        this.color = color;
        this.label = label;
        this.commit = commit;
        Background = null;
        Children.Add(line);
        Visibility = Visibility.Collapsed;
    }

    public bool IsDragging => dragging != null;

    public void Show(IReadOnlyList<Keyframe>? current, double length, double width, double height)
    {
        // Outside updates are ignored mid-drag so they cannot replace the live copy under the
        // pointer. Length is floored at 0.01 so X and TimeAt never divide by zero.
        if (dragging != null) return;
        keys = current?.OrderBy(k => k.T).ToList() ?? [];
        this.length = Math.Max(0.01, length);
        this.width = width;
        this.height = height;
        Width = width;
        Height = height;
        Redraw();
    }

    private double X(double t) => Math.Clamp(t, 0, length) / length * width;
    /// <summary>
    /// Keeps 4 pixels of margin at top and bottom. For example, with height 40 and maxValue 2, the
    /// value 1 maps to 40 - 4 - 0.5 × 32 = 20.
    /// </summary>
    private double Y(double v) => height - 4 - v / maxValue * (height - 8);
    private double TimeAt(double x) => Math.Clamp(x / width * length, 0, length);
    /// <summary>
    /// Inverse of Y, clamped to 0..maxValue, so drags and adds cannot leave the value range.
    /// </summary>
    private double ValueAt(double y) => Math.Clamp((height - 4 - y) / (height - 8) * maxValue, 0, maxValue);

    private List<Keyframe> Points => live ?? keys;

    private void Redraw()
    {
        var points = Points.OrderBy(k => k.T).ToList();
        // With keyframes the line holds the first and last values out to both edges; without any
        // it shows a dashed flat line.
        var curve = points.Count == 0
            ? new List<Keyframe> { new(0, 1), new(length, 1) }
            : new[] { new Keyframe(0, points[0].V) }.Concat(points).Append(new Keyframe(length, points[^1].V)).ToList();
        var collection = new PointCollection();
        foreach (var point in curve.Select(k => new Windows.Foundation.Point(X(k.T), Y(k.V)))) collection.Add(point);
        line.Points = collection;
        // Dashed at alpha 115 when there are no keyframes, solid at 242 otherwise; the color field
        // only tints the dot borders.
        line.Stroke = new SolidColorBrush(Color.FromArgb(points.Count == 0 ? (byte)115 : (byte)242, 255, 255, 255));
        line.StrokeDashArray = points.Count == 0 ? [2, 2] : [];
        // Child 0 is the polyline and the held point keeps pointer capture, so both are kept while
        // the other dots and the readout are rebuilt; the held point is hidden behind its copy.
        for (var i = Children.Count - 1; i >= 1; i--) if (Children[i] != held) Children.RemoveAt(i);
        if (held != null) held.Opacity = 0;
        for (var i = 0; i < points.Count; i++) AddPoint(points, i);
    }

    /// <summary>
    /// Each dot sits inside a transparent 20-pixel hit target centred on the same point, which
    /// enlarges the grab area. The handlers capture this redraw's points list and index.
    /// </summary>
    private void AddPoint(List<Keyframe> points, int index)
    {
        var value = points[index];
        var dot = new Border
        {
            Width = Dot,
            Height = Dot,
            CornerRadius = new CornerRadius(Dot / 2),
            Background = Tokens.White,
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(color)
        };
        Canvas.SetLeft(dot, X(value.T) - Dot / 2);
        Canvas.SetTop(dot, Y(value.V) - Dot / 2);
        var hit = new Border { Width = 20, Height = 20, Background = Tokens.Clear, Child = dot };
        Canvas.SetLeft(hit, X(value.T) - 10);
        Canvas.SetTop(hit, Y(value.V) - 10);
        dot.HorizontalAlignment = HorizontalAlignment.Center;
        dot.VerticalAlignment = VerticalAlignment.Center;

        // The dragged dot is enlarged to 1.35× and gets a readout above and to its left, clamped
        // so it stays within the canvas.
        if (dragging == index)
        {
            dot.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            dot.RenderTransform = new ScaleTransform { ScaleX = 1.35, ScaleY = 1.35 };
            // The live readout follows the dot while dragging.
            var readout = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Tokens.BlackAt(0.7),
                Padding = new Thickness(4, 1, 4, 1),
                Child = UI.Text(label(value.V), 9, UI.Bold, Tokens.White, true)
            };
            Canvas.SetLeft(readout, Math.Max(0, X(value.T) - 14));
            Canvas.SetTop(readout, Math.Max(0, Y(value.V) - 24));
            Children.Add(readout);
        }

        // Only the left button starts a drag. Capture keeps move and release events coming to this
        // target even when the pointer leaves it. Each keyframe is copied into live, so keys stay
        // untouched until commit.
        hit.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(hit).Properties.IsLeftButtonPressed) return;
            hit.CapturePointer(e.Pointer);
            held = hit;
            dragging = index;
            live = points.Select(p => p with { }).ToList();
            e.Handled = true;
        };
        hit.PointerMoved += (_, e) =>
        {
            if (dragging != index || live == null) return;
            var p = e.GetCurrentPoint(this).Position;
            // Positions are read in canvas coordinates, and the point is clamped to 0..length in
            // time and 0..maxValue in value.
            live[index] = new Keyframe(TimeAt(p.X), ValueAt(p.Y));
            Redraw();
            e.Handled = true;
        };
        hit.PointerReleased += (_, e) =>
        {
            if (dragging != index) return;
            hit.ReleasePointerCapture(e.Pointer);
            var result = live;
            // Drag state is cleared before commit, so a Show triggered by the commit is not
            // ignored by its dragging guard.
            dragging = null;
            live = null;
            held = null;
            if (result != null) commit(result.OrderBy(p => p.T).ToList());
            e.Handled = true;
        };
        // Losing capture any other way discards the live edits and redraws the committed keys.
        hit.PointerCaptureLost += (_, _) => { if (dragging == index) { dragging = null; live = null; held = null; Redraw(); } };
        hit.DoubleTapped += (_, e) =>
        {
            e.Handled = true;
            var next = points.Where((_, i) => i != index).ToList();
            // Removing the last keyframe commits null rather than an empty list.
            commit(next.Count == 0 ? null : next);
        };
        // Taps on a dot are marked handled so they stop at the dot instead of bubbling further up.
        hit.Tapped += (_, e) => e.Handled = true;
        Children.Add(hit);
    }

    // Adds a keyframe at the given point; false means the line is hidden or too narrow.
    public bool TryAdd(Windows.Foundation.Point local)
    {
        if (Visibility != Visibility.Visible || width < 20) return false;
        // Without keyframes the new one is added to a flat line at 1.
        var seeded = keys.Count == 0 ? new List<Keyframe> { new(0, 1), new(length, 1) } : keys.ToList();
        // The first add on an empty line yields three keyframes: the two flat endpoints at 0 and
        // length, plus the new point.
        seeded.Add(new Keyframe(TimeAt(local.X), ValueAt(local.Y)));
        commit(seeded.OrderBy(k => k.T).ToList());
        return true;
    }
}
