/*
 * Builds four small WinUI controls in code: a slider, a toggle switch, a segmented picker and a
 * wrapping panel. The slider turns pointer or arrow-key input into a value clamped to its range.
 * It redraws a fill bar and a knob from that value, raising ValueChanging while dragging and
 * ValueCommitted when a change ends. The switch only raises Toggled, so its owner must call SetOn
 * to show the new state. The picker reads the current choice through a getter, writes it through a
 * setter followed by binder.Refresh, and slides its selection well to the matching column.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Alletra.App.Theme;

// Custom knob/track slider.
internal sealed class MiniSlider : Grid
{
    private readonly double min, max;
    private readonly Border fill;
    private readonly Ellipse knob;
    /// <summary>
    /// Kept inside [min, max] by the Value setter, which also redraws the fill and knob.
    /// </summary>
    private double value;
    public bool IsDragging { get; private set; }

    public MiniSlider(double min, double max)
    {
        this.min = min; this.max = max;
        Height = 22; Background = Tokens.Clear;
        var track = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Tokens.PrimaryAt(0.12), VerticalAlignment = VerticalAlignment.Center };
        fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Tokens.AccentBrush, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        knob = new Ellipse { Width = 14, Height = 14, Fill = Tokens.White, HorizontalAlignment = HorizontalAlignment.Left,
                             VerticalAlignment = VerticalAlignment.Center, Stroke = Tokens.BlackAt(0.22), StrokeThickness = 1 };
        Children.Add(track); Children.Add(fill); Children.Add(knob);
        // Knob and fill positions depend on ActualWidth, so they are recomputed after every
        // resize.
        SizeChanged += (_, _) => Layout();
        PointerPressed += (s, e) =>
        {
            // Capturing the pointer keeps move and release events arriving even if the pointer
            // leaves the control mid-drag.
            IsDragging = true; CapturePointer(e.Pointer);
            Drag(e.GetCurrentPoint(this).Position.X);
            Motion.Scale(knob, 1.15, 0.2, 0.8);
        };
        PointerMoved += (s, e) => { if (IsDragging) Drag(e.GetCurrentPoint(this).Position.X); };
        PointerReleased += (s, e) => End(e);
        // A release is usually followed by a capture loss; End checks IsDragging first, so
        // ValueCommitted fires once per drag.
        PointerCaptureLost += (s, e) => End(e);
        KeyDown += (_, e) =>
        {
            // One step is 1% of the range, for example 2 for a 0 to 200 slider. The setter clamps,
            // so pressing Left at min keeps min but still commits.
            double step = (max - min) / 100;
            if (e.Key == Windows.System.VirtualKey.Left) { Value = value - step; ValueCommitted?.Invoke(value); }
            if (e.Key == Windows.System.VirtualKey.Right) { Value = value + step; ValueCommitted?.Invoke(value); }
        };
        IsTabStop = true;
    }

    public event Action<double>? ValueChanging;
    public event Action<double>? ValueCommitted;

    private void End(PointerRoutedEventArgs e)
    {
        if (!IsDragging) return;
        IsDragging = false; ReleasePointerCaptures();
        Motion.Scale(knob, 1, 0.25, 0.7);
        ValueCommitted?.Invoke(value);
    }
    private void Drag(double x)
    {
        // The 14 is the knob diameter, so the knob centre travels from x = 7 to ActualWidth - 7.
        // With width 114 the span is 100, and a press at x = 57 gives 0.5, the midpoint. The
        // Max(1, …) avoids dividing by zero before layout.
        double span = Math.Max(1, ActualWidth - 14);
        Value = min + Math.Clamp((x - 7) / span, 0, 1) * (max - min);
        ValueChanging?.Invoke(value);
    }

    public double Value
    {
        get => value;
        set { this.value = Math.Clamp(value, min, max); Layout(); }
    }

    private void Layout()
    {
        double span = Math.Max(1, ActualWidth - 14);
        // If min equals max, the 1e-9 floor avoids division by zero and frac becomes 0.
        double frac = (value - min) / Math.Max(1e-9, max - min);
        // The fill ends at the knob centre: 7 plus the knob offset.
        fill.Width = Math.Max(0, 7 + frac * span);
        knob.Translation = new Vector3((float)(frac * span), 0, 0);
    }
}

// Compact toggle: sliding knob with a spring settle.
internal sealed class MiniSwitch : Grid
{
    private readonly Ellipse knob;
    private bool on;

    public MiniSwitch()
    {
        knob = new Ellipse { Width = 13, Height = 13, Fill = Tokens.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        Width = 26; Height = 15; CornerRadius = new CornerRadius(7.5); Padding = new Thickness(1);
        Children.Add(knob); VerticalAlignment = VerticalAlignment.Center;
        // Sets the initial off look without animation, since nothing is on screen yet.
        SetOn(false, animate: false);
        IsTabStop = true; AllowFocusOnInteraction = false;
        UI.FocusRing(this);
        KeyDown += (_, e) =>
        {
            // WasKeyDown filters out auto-repeat, so holding a key raises Toggled once. Toggled
            // does not change the state itself.
            if (e.Key is Windows.System.VirtualKey.Space or Windows.System.VirtualKey.Enter && !e.KeyStatus.WasKeyDown)
            { e.Handled = true; Toggled?.Invoke(); }
        };
    }

    public event Action? Toggled;

    public void SetOn(bool value, bool animate = true)
    {
        on = value;
        Background = on ? Tokens.AccentBrush : Tokens.PrimaryAt(0.16);
        // The offset of 11 is the width 26, minus 2 of padding, minus the 13-pixel knob.
        var target = new Vector3(on ? 11 : 0, 0, 0);
        if (animate) Motion.Spring(knob, "Translation", target, 0.25, 0.75);
        else knob.Translation = target;
    }
}

// Segmented control with a sliding selection well.
internal sealed class SegmentedPicker<T> : Grid
{
    private readonly Border selection = new()
    {
        CornerRadius = new CornerRadius(6), Background = Tokens.Raised, HorizontalAlignment = HorizontalAlignment.Left
    };
    private readonly List<(T value, Border cell, TextBlock text)> cells = new();
    private readonly Func<T> get;
    private bool placed;

    public SegmentedPicker(Binder binder, IReadOnlyList<T> options, Func<T, string> label, Func<T> get, Action<T> set)
    {
        this.get = get;
        Background = Tokens.Field; CornerRadius = new CornerRadius(8); Padding = new Thickness(2); ColumnSpacing = 2;
        selection.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        selection.Translation = new Vector3(0, 0, 2);
        Children.Add(selection);

        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            // Column widths are star-sized in proportion to label length plus 5. For example,
            // "Low" and "Medium" get 8* and 11*, so short labels still get a usable cell.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(label(option).Length + 5, GridUnitType.Star) });
            var text = UI.Text(label(option), 11.5); text.TextTrimming = TextTrimming.CharacterEllipsis; text.HorizontalAlignment = HorizontalAlignment.Center;
            var cell = new Border { MinHeight = 24, Padding = new Thickness(4, 0, 4, 0), Background = Tokens.Clear, Child = text };
            Grid.SetColumn(cell, i);
            cell.Tapped += (_, _) => { set(option); binder.Refresh(); };
            UI.Accessible(cell, label(option), () => { set(option); binder.Refresh(); });
            cells.Add((option, cell, text));
            Children.Add(cell);
        }
        Grid.SetColumnSpan(selection, options.Count);
        SizeChanged += (_, _) => Place(animate: false);
        // Animates only after a placement has succeeded, so the first positioning jumps instead of
        // sliding in from x = 0.
        binder.Add(() => Place(animate: placed));
    }

    private void Place(bool animate)
    {
        var current = get();
        // A current value that matches no option gives -1 from FindIndex; this is raised to 0,
        // which highlights the first cell.
        int index = Math.Max(0, cells.FindIndex(c => EqualityComparer<T>.Default.Equals(c.value, current)));
        for (int i = 0; i < cells.Count; i++)
        {
            cells[i].text.FontWeight = i == index ? UI.Semibold : FontWeights.Normal;
            cells[i].text.Foreground = i == index ? Tokens.Primary : Tokens.SecondaryText;
        }
        // Before layout only the text styling is applied; the geometry is set later when
        // SizeChanged calls Place.
        if (ActualWidth <= 0) return;
        double x = 0;
        // The well's left edge is the sum of the earlier column widths plus one ColumnSpacing
        // after each.
        for (int i = 0; i < index; i++) x += ColumnDefinitions[i].ActualWidth + ColumnSpacing;
        double w = ColumnDefinitions[index].ActualWidth;
        if (w <= 0) return;
        selection.Width = w;
        // Subtracting 4 allows for the 2-pixel padding at top and bottom.
        selection.Height = Math.Max(24, ActualHeight - 4);
        var target = new Vector3((float)x, 0, 2);
        if (animate) Motion.Snappy(selection, "Translation", target, 0.25);
        else selection.Translation = target;
        placed = true;
    }
}

// Wrapping panel for chip sets.
internal sealed class WrapPanel : Microsoft.UI.Xaml.Controls.Panel
{
    private readonly double hSpacing, vSpacing;
    public WrapPanel(double hSpacing, double vSpacing) { this.hSpacing = hSpacing; this.vSpacing = vSpacing; }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        double x = 0, y = 0, lineHeight = 0, width = 0;
        foreach (UIElement child in Children)
        {
            // Each child gets the full width and unlimited height, so its DesiredSize is its
            // natural size.
            child.Measure(new Windows.Foundation.Size(available.Width, double.PositiveInfinity));
            var size = child.DesiredSize;
            // The x > 0 check means a child wider than the line starts a new line only if
            // something is already on the current one, which avoids empty lines.
            if (x > 0 && x + size.Width > available.Width) { y += lineHeight + vSpacing; x = 0; lineHeight = 0; }
            x += size.Width + hSpacing;
            lineHeight = Math.Max(lineHeight, size.Height);
            // The trailing spacing added after the last child is excluded from the reported width.
            width = Math.Max(width, x - hSpacing);
        }
        // The panel asks for the full width when one is given, and for its widest line only when
        // the width is unbounded.
        return new Windows.Foundation.Size(double.IsInfinity(available.Width) ? width : available.Width, y + lineHeight);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        double x = 0, y = 0, lineHeight = 0;
        foreach (UIElement child in Children)
        {
            var size = child.DesiredSize;
            // Applies the same wrapping rule as the measure pass, using the sizes measured there.
            if (x > 0 && x + size.Width > final.Width) { y += lineHeight + vSpacing; x = 0; lineHeight = 0; }
            child.Arrange(new Windows.Foundation.Rect(x, y, size.Width, size.Height));
            x += size.Width + hSpacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return final;
    }
}
