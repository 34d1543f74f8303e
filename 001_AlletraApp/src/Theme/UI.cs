/*
 * Builds WinUI element trees in code: each factory returns a configured TextBlock, StackPanel,
 * Grid or Border and wires up its own gesture, hover and keyboard handlers. Controls that show
 * changing state take a Binder. They register a refresh closure that reads the current value
 * through a get delegate and repaints, and their tap handlers call set and then binder.Refresh.
 * Keyboard access runs through Accessible, which makes an element a tab stop with a focus ring and
 * records its invoke action in a weak table. Press records a separate press action that TryPress
 * and Enter/Space prefer. Blend and Time are small colour and duration helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Alletra.App.Theme;

/// <summary>Code-built element library: small factories for text, stacks, rows, cards, pickers
/// and buttons. Style properties are plain setters; refreshable state goes through the Binder.</summary>
internal static class UI
{
    /// <summary>
    /// Marks elements as artwork; only whether a key is present matters, and the stored value is
    /// never read. As a ConditionalWeakTable it does not keep the element alive, so entries go away
    /// with their elements.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, object> artwork = new();

    public static readonly FontWeight Medium = Microsoft.UI.Text.FontWeights.Medium;
    public static readonly FontWeight Semibold = Microsoft.UI.Text.FontWeights.SemiBold;
    public static readonly FontWeight Bold = Microsoft.UI.Text.FontWeights.Bold;

    /// <summary>
    /// Tags the element and returns it, so a construction expression can be wrapped in place;
    /// AddOrUpdate makes tagging the same element twice harmless.
    /// </summary>
    public static T Artwork<T>(T element) where T : DependencyObject
    {
        artwork.AddOrUpdate(element, true);
        return element;
    }

    /// <summary>
    /// True only for elements that have been passed through Artwork.
    /// </summary>
    public static bool IsArtwork(DependencyObject element) => artwork.TryGetValue(element, out _);

    /// <summary>Themed text; callers name the brush foreground or color, even digits tabular or mono; export makes it selectable.</summary>
    public static TextBlock Text(string text, double size = 12, FontWeight? weight = null, Brush? foreground = null, bool tabular = false,
        Brush? color = null, bool mono = false, bool center = false, bool export = false, bool alignBaseline = false)
    {
        // Foreground picks foreground first, then color, then Tokens.Primary, so foreground wins
        // when both are given. The text starts single-line with an ellipsis; Wrap undoes that.
        var t = new TextBlock
        {
            Text = text, FontSize = size, FontFamily = Tokens.Font,
            FontWeight = weight ?? Microsoft.UI.Text.FontWeights.Normal, Foreground = foreground ?? color ?? Tokens.Primary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextLineBounds = TextLineBounds.Full,
            VerticalAlignment = VerticalAlignment.Center
        };
        // mono only switches on tabular numerals here; the font family stays Tokens.Font either
        // way.
        if (tabular || mono) Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(t, Microsoft.UI.Xaml.FontNumeralAlignment.Tabular);
        if (center) t.TextAlignment = TextAlignment.Center;
        if (export) t.IsTextSelectionEnabled = true;
        // Bottom-aligned beside smaller text, the line box ends at the baseline.
        if (alignBaseline) t.TextLineBounds = TextLineBounds.TrimToBaseline;
        return t;
    }

    /// <summary>Sets something on an element inline and hands the element back.</summary>
    public static T With<T>(this T element, Action<T> set)
    {
        set(element);
        return element;
    }

    /// <summary>
    /// With no brush the icon uses Tokens.Primary.
    /// </summary>
    public static VectorIcon Icon(string sfSymbol, double size = 12, Brush? brush = null)
        => new(sfSymbol, size, brush ?? Tokens.Primary);

    /// <summary>
    /// Children are added in argument order, left to right.
    /// </summary>
    public static StackPanel HStack(double spacing, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>
    /// Because spacing comes before the params array, callers that pass children give the spacing
    /// first, as in VStack(12, a, b).
    /// </summary>
    public static StackPanel VStack(double spacing = 0, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>Label/control row: the leading side takes the remaining width, the trailing
    /// side is exactly as wide as its control.</summary>
    public static Grid Row(UIElement leading, UIElement? trailing = null, double spacing = 8)
    {
        // Leading stays in column 0, the star column; trailing goes into the Auto column. trailing
        // must be a FrameworkElement or the cast throws.
        var g = new Grid { ColumnSpacing = spacing };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(leading);
        if (trailing != null) { Grid.SetColumn((FrameworkElement)trailing, 1); g.Children.Add(trailing); }
        return g;
    }

    /// <summary>
    /// A NaN length leaves that dimension unset, so the line stretches across its parent; the other
    /// dimension is fixed at 1px.
    /// </summary>
    public static Border Divider(bool vertical = false, double length = double.NaN)
        => new() { Background = Tokens.Hairline, Width = vertical ? 1 : length, Height = vertical ? length : 1 };

    /// <summary>Panel card with hairline edge — the standard surface for grouped content.</summary>
    public static Border Card(UIElement content, double radius = 14) => new()
    {
        Background = Tokens.Panel, BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius), Child = content
    };

    /// <summary>Low-contrast white tint card for content nested inside a Panel card. Fades in.</summary>
    public static Border NestedCard(UIElement content)
    {
        // Padding 12 and radius 10 are fixed; the tint comes from Tokens.PrimaryAt(0.035).
        var card = new Border
        {
            Background = Tokens.PrimaryAt(0.035), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12), Child = content
        };
        // The centre point needs ActualWidth, which is only known after layout, so it is set in
        // Loaded to scale from the top centre. Loaded fires each time the card enters the tree, so
        // the entrance runs again on every re-entry.
        card.Loaded += (_, _) =>
        {
            card.CenterPoint = new Vector3((float)card.ActualWidth / 2f, 0, 0);
            Motion.Enter(card, Vector3.Zero, 0.28, 0.9, 0, 0.97);
        };
        return card;
    }

    /// <summary>Collapsible settings section: a tappable 44px header with chevron,
    /// optional subtitle (11pt hint), and body that fade+slides on toggle.</summary>
    public static StackPanel Section(string title, UIElement content, string? subtitle = null, bool collapsible = true, bool startCollapsed = false)
    {
        // Size 9 pairs with the 4.5,4.5 centre point below, so the chevron turns about its own
        // middle.
        var chevron = Icon("chevron.down", 9, Tokens.TertiaryText);
        chevron.FontWeight = Bold;
        // The non-null background makes the empty area of the header take taps, not just the title
        // glyphs.
        var header = new Grid { Height = 44, Background = Tokens.Clear };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Text(title, 12.5, Semibold));
        if (collapsible) { Grid.SetColumn(chevron, 1); header.Children.Add(chevron); }

        // The subtitle, when present, goes above the content inside the body, so it hides and
        // shows together with the content.
        var body = VStack(12);
        if (subtitle != null) body.Children.Add(Wrap(Text(subtitle, 11, null, Tokens.SecondaryText)));
        body.Children.Add(content);
        // The bottom padding keeps a 20px gap between the body and the trailing divider.
        body.Padding = new Thickness(0, 0, 0, 20);

        // Shared by the tap handler and the keyboard action, so both toggle the same state.
        bool collapsed = startCollapsed;
        void ApplyVisibility(bool animate)
        {
            chevron.CenterPoint = new Vector3(4.5f, 4.5f, 0);
            // -90 turns the down chevron to point right while collapsed.
            chevron.Rotation = collapsed ? -90 : 0;
            body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            // Only expanding animates; collapsing hides the body at once.
            if (animate && !collapsed) Motion.Enter(body, new Vector3(0, -6, 0), 0.28, 0.9);
        }
        if (collapsible)
        {
            // With the transition set, later Rotation changes ease over 0.2s instead of jumping.
            chevron.RotationTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.2) };
            header.Tapped += (_, _) => { collapsed = !collapsed; ApplyVisibility(true); };
            // Enter/Space repeat the tap toggle through Accessible.
            Accessible(header, title, () => { collapsed = !collapsed; ApplyVisibility(true); });
        }
        // Sets the first state without animation. With collapsible false the header gets no
        // handlers, so startCollapsed true leaves the body hidden.
        ApplyVisibility(false);

        // The divider closes every section, collapsed or not.
        return VStack(0, header, body, Divider());
    }

    /// <summary>Turns a single-line text into wrapping text without ellipsis.</summary>
    public static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.WrapWholeWords; t.TextTrimming = TextTrimming.None; return t; }

    /// <summary>Fixed-width label column with the control filling the rest.</summary>
    public static Grid PropertyRow(string label, UIElement control, double labelWidth = 70)
    {
        // The label column is fixed at labelWidth and the control takes the rest. control must be
        // a FrameworkElement or the cast throws.
        var g = new Grid { MinHeight = 32, ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(Text(label, 12, null, Tokens.SecondaryText));
        Grid.SetColumn((FrameworkElement)control, 1); g.Children.Add(control);
        return g;
    }

    /// <summary>The repeated row: label · slider · reset icon · value readout. Double-tapping the
    /// readout or tapping the reset icon restores the default; the icon fades in when the value differs.</summary>
    public static StackPanel SliderRow(Binder binder, string label, Func<double> get, Action<double> set,
        double min, double max, double @default = 0, Func<double, string>? format = null, string? subtitle = null, bool commitOnRelease = false)
    {
        // Default readout is a rounded percentage, e.g. 0.5 gives "50%" and 0.123 gives "12%".
        format ??= v => $"{Math.Round(v * 100)}%";
        var slider = new MiniSlider(min, max);
        // Names the slider for screen readers after the row label.
        AutomationProperties.SetName(slider, label);
        // Starts empty; the first binder refresh or drag fills it in.
        var value = Text("", 11, Medium, null, tabular: true);
        value.HorizontalAlignment = HorizontalAlignment.Center;
        var pill = new Border
        {
            Width = 46, Height = 26, CornerRadius = new CornerRadius(6), Background = Tokens.Field,
            Child = value
        };
        var resetIcon = Icon("arrow.counterclockwise", 9, Tokens.SecondaryText);
        resetIcon.FontWeight = Bold;
        // The 14px column is always reserved, so the pill does not shift when the icon fades in or
        // out.
        var resetButton = new Border { Width = 14, Child = resetIcon, Background = Tokens.Clear, Opacity = 0 };
        resetButton.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.2) };

        // Updates the readout and the reset icon only; it never calls set. The 0.000001 tolerance
        // absorbs float noise, so with default 0 a value of 0.0000004 still hides the icon. Hit
        // testing follows opacity, so the hidden icon cannot be tapped.
        void LiveUpdate(double v)
        {
            value.Text = format(v);
            resetButton.Opacity = Math.Abs(v - @default) > 0.000001 ? 1 : 0;
            resetButton.IsHitTestVisible = resetButton.Opacity > 0;
        }
        // While dragging, the readout always tracks the thumb, but the model is written only when
        // commitOnRelease is false.
        slider.ValueChanging += v => { LiveUpdate(v); if (!commitOnRelease) set(v); };
        // On release the final value is always written, so without commitOnRelease set receives
        // that last value twice.
        slider.ValueCommitted += v => { set(v); LiveUpdate(v); };
        // Writes the default to the model first, then moves the slider and the readout to match.
        void Reset(object s, RoutedEventArgs e) { set(@default); slider.Value = @default; LiveUpdate(@default); }
        pill.DoubleTapped += Reset;
        resetButton.Tapped += Reset;
        // The refresh skips while a drag is in progress, so an outside refresh cannot pull the
        // thumb from under the pointer.
        binder.Add(() => { if (!slider.IsDragging) { slider.Value = get(); LiveUpdate(get()); } });

        // Three columns: the slider fills the star column, then the reset icon and the pill take
        // their natural widths.
        var wrap = new Grid { ColumnSpacing = 8 };
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wrap.Children.Add(slider);
        Grid.SetColumn(resetButton, 1); wrap.Children.Add(resetButton);
        Grid.SetColumn(pill, 2); wrap.Children.Add(pill);

        var row = VStack(2, PropertyRow(label, wrap));
        // The hint's left margin indents it so it starts under the control column instead of under
        // the label.
        if (subtitle != null) { var hint = Wrap(Text(subtitle, 10.5, null, Tokens.TertiaryText)); hint.Margin = new Thickness(86, 0, 0, 0); row.Children.Add(hint); }
        return row;
    }

    /// <summary>Switch row with optional leading symbol and hint; tapping anywhere on the row
    /// flips the value.</summary>
    public static Grid ToggleRow(Binder binder, string title, Func<bool> get, Action<bool> set, string? subtitle = null, string? symbol = null)
    {
        // The switch is both the visible state and a second tap target; the model is the source of
        // truth.
        var toggle = new MiniSwitch();
        var label = VStack(1, Text(title, 12.5));
        if (subtitle != null) label.Children.Add(Wrap(Text(subtitle, 10.5, null, Tokens.TertiaryText)));
        // A symbol sits in a fixed 16px box, so titles of rows with and without symbols line up.
        var g = Row(symbol == null ? label : HStack(8, new Border { Width = 16, Child = Icon(symbol, 12, Tokens.SecondaryText) }, label), toggle, 10);
        // The clear background lets taps anywhere on the row, including empty space, reach the
        // Tapped handler.
        g.Background = Tokens.Clear; g.Padding = new Thickness(0, 2, 0, 2);
        // Flip reads the model, not the switch, inverts it, writes it back and then shows it, so
        // the switch can never drift from get().
        void Flip() { var v = !get(); set(v); toggle.SetOn(v); }
        g.Tapped += (_, _) => Flip();
        // Tapping the switch marks the event handled, so the row's own Tapped handler does not run
        // and flip the value a second time.
        toggle.Toggled += Flip; toggle.Tapped += (_, e) => { e.Handled = true; Flip(); };
        AutomationProperties.SetName(toggle, title);
        // On each binder refresh the switch is set from the model.
        binder.Add(() => toggle.SetOn(get(), false));
        return g;
    }

    /// <summary>SegmentedPicker when up to 5 short options fit; WrapPanel of exclusive chips
    /// otherwise.</summary>
    public static FrameworkElement ChipPicker<T>(Binder binder, IReadOnlyList<T> options, Func<T, string> label,
        Func<T> get, Action<T> set)
    {
        // Picks the segmented control only for at most five options whose labels total at most 34
        // characters. "Low", "Medium", "High" sum to 13 and qualify; six options always fall to
        // chips.
        if (options.Count <= 5 && options.Sum(o => label(o).Length) <= 34)
            return new SegmentedPicker<T>(binder, options, label, get, set);

        return WrapChips(binder, options, label, get, set);
    }

    private static FrameworkElement WrapChips<T>(Binder binder, IReadOnlyList<T> options, Func<T, string> label,
        Func<T> get, Action<T> set)
    {
        var wrap = new WrapPanel(6, 6);
        // Keeps each option with its chip and label, so the refresh can restyle them without
        // searching the tree.
        var chips = new List<(T opt, Border b, TextBlock t)>();
        foreach (var o in options)
        {
            var t = Text(label(o), 11.5);
            var chip = new Border
            {
                Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(7), Child = t
            };
            // Writes the choice, then refreshes, so the chip styling below updates at once.
            chip.Tapped += (_, _) => { set(o); binder.Refresh(); };
            Accessible(chip, label(o), () => { set(o); binder.Refresh(); });
            // Adds press feedback that scales the chip to 0.96.
            Motion.Pressable(chip, 0.96);
            chips.Add((o, chip, t));
            wrap.Children.Add(chip);
        }
        // Selection is decided by EqualityComparer<T>.Default. If no option equals the current
        // value, no chip is highlighted; equal duplicates are all highlighted.
        binder.Add(() =>
        {
            var cur = get();
            foreach (var (opt, b, t) in chips)
            {
                var selected = EqualityComparer<T>.Default.Equals(opt, cur);
                b.Background = selected ? Tokens.Raised : Tokens.Field;
                t.FontWeight = selected ? Semibold : Microsoft.UI.Text.FontWeights.Normal;
                t.Foreground = selected ? Tokens.Primary : Tokens.SecondaryText;
            }
        });
        return wrap;
    }

    /// <summary>Tappable text tabs with an accent underline animated to the active label's
    /// position and width.</summary>
    public static FrameworkElement TextTabs(IReadOnlyList<string> tabs, Func<int> get, Action<int> set, Binder binder)
    {
        // The labels sit 16px apart; the underline is placed by Translation on its own row, not
        // inside this stack.
        var row = HStack(16);
        var underline = new Border
        {
            Height = 2, CornerRadius = new CornerRadius(1), Background = Tokens.AccentBrush,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var texts = new List<TextBlock>();
        // The selection is clamped to a valid index, so an out-of-range get() still underlines the
        // first or last tab. tabs must not be empty, because Math.Clamp throws when max is below
        // min.
        void Layout(bool animate)
        {
            int sel = Math.Clamp(get(), 0, texts.Count - 1);
            for (int i = 0; i < texts.Count; i++)
            {
                texts[i].FontWeight = i == sel ? Semibold : Microsoft.UI.Text.FontWeights.Normal;
                texts[i].Foreground = i == sel ? Tokens.Primary : Tokens.SecondaryText;
            }
            // Underline width = selected label width, positioned under it.
            var label = texts[sel];
            // The label's left edge relative to the row becomes the underline's X offset.
            var pos = label.TransformToVisual(row).TransformPoint(new Point(0, 0)).X;
            // The 4px floor keeps the underline visible before the label has been measured, while
            // ActualWidth is still 0.
            underline.Width = Math.Max(4, label.ActualWidth);
            // Refresh-driven changes slide over 0.25s; layout-driven corrections snap into place.
            if (animate) Motion.Snappy(underline, "Translation", new Vector3((float)pos, 0, 0), 0.25);
            else underline.Translation = new Vector3((float)pos, 0, 0);
        }
        for (int i = 0; i < tabs.Count; i++)
        {
            // Copies the loop variable, so each closure keeps its own tab index.
            int index = i;
            var tab = Text(tabs[i]);
            tab.Tapped += (_, _) => { set(index); binder.Refresh(); };
            Accessible(tab, tabs[i], () => { set(index); binder.Refresh(); });
            texts.Add(tab);
            row.Children.Add(tab);
        }
        var panel = new Grid { RowSpacing = 3 };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.Children.Add(row);
        Grid.SetRow(underline, 1); panel.Children.Add(underline);
        // Whenever the row re-lays out and the underline width no longer matches the selected
        // label, the underline is placed again without animation. This covers the first layout
        // after labels get real widths.
        row.LayoutUpdated += (_, _) => { if (underline.Width != texts[Math.Clamp(get(), 0, texts.Count - 1)].ActualWidth) Layout(false); };
        // Waits until the row is loaded, because positioning needs the row and labels laid out in
        // the visual tree.
        binder.Add(() => { if (row.IsLoaded) Layout(true); });
        return panel;
    }

    /// <summary>Option card for visual selector grids: art, caption, accent stroke when selected.</summary>
    public static Border OptionCard(Binder binder, UIElement art, string caption, Func<bool> selected, Action onTap)
    {
        // The art sits in a box 22px tall above a centred caption.
        var thumb = new Border { Height = 22, Child = art };
        var captionText = Text(caption, 10.5);
        captionText.HorizontalAlignment = HorizontalAlignment.Center;
        var card = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(4, 8, 4, 8), BorderThickness = new Thickness(1.5),
            Child = VStack(5, thumb, captionText)
        };
        // Hover state is shared by the hover callbacks and the refresh.
        bool hover = false;
        void Refresh()
        {
            var sel = selected();
            // Selected wins over hover, and hover wins over the resting Field fill.
            card.Background = sel ? Tokens.Raised : hover ? Tokens.PrimaryAt(0.07) : Tokens.Field;
            // Only the selected card draws an accent stroke; the others keep the 1.5px border but
            // paint it clear, so the size never changes.
            card.BorderBrush = sel ? Tokens.AccentBrush : Tokens.Clear;
        }
        Motion.Hover(card, () => { hover = true; Refresh(); }, () => { hover = false; Refresh(); });
        card.Tapped += (_, _) => { onTap(); binder.Refresh(); };
        Accessible(card, caption, () => { onTap(); binder.Refresh(); });
        Motion.Pressable(card, 0.96);
        // Registering Refresh with the binder also repaints this card when a sibling is chosen.
        binder.Add(Refresh);
        return card;
    }

    /// <summary>Square swatch filled with the given brush. Stroke = primary when selected,
    /// faint otherwise; grows slightly on hover.</summary>
    public static Border Swatch(Binder binder, Brush fill, Func<bool> selected, Action onTap, string? tooltip = null)
    {
        // Width comes from the parent, for instance a star column from Columns.
        var s = new Border { CornerRadius = new CornerRadius(9), Background = fill };
        // Height follows width on each size change, keeping the swatch square.
        s.SizeChanged += (_, e) => s.Height = e.NewSize.Width;
        if (tooltip != null) ToolTipService.SetToolTip(s, tooltip);
        bool hover = false;
        void Refresh()
        {
            var sel = selected();
            // The stroke picks selected first, then hover, then faint; the selected stroke is also
            // 2px against 1px.
            s.BorderBrush = sel ? Tokens.Primary : hover ? Tokens.PrimaryAt(0.3) : Tokens.PrimaryAt(0.08);
            s.BorderThickness = new Thickness(sel ? 2 : 1);
        }
        // Hovering scales the swatch to 1.06 and leaving scales it back to 1, alongside the stroke
        // change.
        Motion.Hover(s, () => { hover = true; Refresh(); Motion.Scale(s, 1.06, 0.18, 0.85); }, () => { hover = false; Refresh(); Motion.Scale(s, 1, 0.18, 0.85); });
        s.Tapped += (_, _) => { onTap(); binder.Refresh(); };
        // With no tooltip the swatch gets no accessible name, though it is still focusable.
        Accessible(s, tooltip, () => { onTap(); binder.Refresh(); });
        binder.Add(Refresh);
        return s;
    }

    /// <summary>Grid of equal star columns, filled row by row with the given items.</summary>
    public static Grid Columns(int columns, double spacing, IEnumerable<UIElement> items)
    {
        // columns must be at least 1; with 0 the modulo below divides by zero as soon as there is
        // an item.
        var grid = new Grid { ColumnSpacing = spacing, RowSpacing = spacing };
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int i = 0;
        foreach (var item in items)
        {
            // A new Auto row is added at the start of each row. Five items in 2 columns make 3
            // rows, and item 4 lands at row 2, column 0.
            if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow((FrameworkElement)item, i / columns);
            Grid.SetColumn((FrameworkElement)item, i % columns);
            grid.Children.Add(item);
            i++;
        }
        return grid;
    }

    /// <summary>
    /// Press actions from Press; these take precedence.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, System.Action> pressActions = new();
    /// <summary>
    /// Invoke actions from Accessible; the fallback when an element has no press action.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, System.Action> invokeActions = new();

    /// <summary>Make a custom gesture-only element keyboard/AX-usable: tab stop, visible focus
    /// ring, name, and Enter/Space = its press action or the given action.</summary>
    public static void Accessible(FrameworkElement b, string? name, System.Action invoke)
    {
        // Makes the element reachable with Tab.
        b.IsTabStop = true;
        // Pointer taps do not move focus to it, so clicking does not leave a focus ring behind.
        b.AllowFocusOnInteraction = false;
        FocusRing(b);
        if (!string.IsNullOrWhiteSpace(name)) AutomationProperties.SetName(b, name);
        // A later call replaces the stored invoke action that TryPress uses.
        invokeActions.AddOrUpdate(b, invoke);
        b.KeyDown += (_, e) =>
        {
            // WasKeyDown filters auto-repeat, so holding Enter or Space fires the action once.
            if (e.Key is not (Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space) || e.KeyStatus.WasKeyDown) return;
            e.Handled = true;
            // A press action registered with Press wins over the invoke action given here.
            if (pressActions.TryGetValue(b, out var press)) press(); else invoke();
        };
    }

    // Keyboard focus draws a 2px ring just outside the element in the theme's foreground colour.
    internal static void FocusRing(FrameworkElement b)
    {
        // System focus visuals are turned off so they are not drawn on top of the custom ring.
        b.UseSystemFocusVisuals = false;
        b.GotFocus += (_, _) =>
        {
            // Only keyboard focus draws the ring; an element not yet measured is skipped.
            if (b.FocusState != FocusState.Keyboard || b.ActualWidth < 1) return;
            var c = Motion.Compositor;
            // Takes the top-left corner radius from a Border, Grid or Control; anything else uses
            // 6.
            double radius = b is Border bd ? bd.CornerRadius.TopLeft
                : b is Grid gd ? gd.CornerRadius.TopLeft
                : b is Microsoft.UI.Xaml.Controls.Control ctl ? ctl.CornerRadius.TopLeft
                : 6;
            // The visual reaches 3px beyond each edge. A 100×30 element gives a 106×36 visual,
            // placed at -3,-3.
            var outset = new Vector2((float)b.ActualWidth + 6, (float)b.ActualHeight + 6);
            var geom = c.CreateRoundedRectangleGeometry();
            // The geometry is 2px smaller and offset by 1, so the 2px stroke, centred on its path,
            // stays inside the visual (104×34 in the example).
            geom.Size = outset - new Vector2(2, 2);
            geom.Offset = new Vector2(1, 1); // stroke straddles the edge: keep it inside the visual
            // Adding 3 to the radius keeps the ring's corners concentric with the element's
            // corners at the 3px outset.
            geom.CornerRadius = new Vector2((float)radius + 3);
            var sprite = c.CreateSpriteShape(geom);
            // White on a dark theme, black otherwise, chosen when focus arrives.
            sprite.StrokeBrush = c.CreateColorBrush(Tokens.IsDark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black);
            sprite.StrokeThickness = 2;
            var shape = c.CreateShapeVisual();
            shape.Size = outset; shape.Offset = new Vector3(-3, -3, 0);
            shape.Shapes.Add(sprite);
            // Takes the element's single child-visual slot; LostFocus empties it again.
            ElementCompositionPreview.SetElementChildVisual(b, shape);
        };
        b.LostFocus += (_, _) => ElementCompositionPreview.SetElementChildVisual(b, null);
    }

    /// <summary>
    /// Tries the press action, then the invoke action, and returns false if the element has
    /// neither.
    /// </summary>
    public static bool TryPress(FrameworkElement b)
    {
        if (pressActions.TryGetValue(b, out var press)) { press(); return true; }
        if (invokeActions.TryGetValue(b, out var invoke)) { invoke(); return true; }
        return false;
    }

    public static bool HasPressAction(FrameworkElement b)
        => pressActions.TryGetValue(b, out _);

    /// <summary>Give a custom element a dedicated press action: run on tap, on Enter/Space and
    /// by TryPress, ahead of its plain invoke action.</summary>
    public static void Press(FrameworkElement b, System.Action action)
    {
        // Marks the tap handled, so parent Tapped handlers do not also run.
        b.Tapped += (_, e) => { e.Handled = true; action(); };
        pressActions.AddOrUpdate(b, action);
    }

    // Visible text of a content tree, used as the accessible name.
    private static string? Words(UIElement e) => e switch
    {
        TextBlock t => t.Text,
        Panel p => string.Join(" ", p.Children.Select(Words).Where(w => !string.IsNullOrWhiteSpace(w))),
        Border bd => Words(bd.Child),
        _ => null
    };

    /// <summary>Button(content, () => ..., rest, hover) — plain color setters, hover swaps the fill,
    /// press scales down. `tooltip` adds a hover hint and becomes the accessible name; otherwise
    /// the visible text is used.</summary>
    public static Border Button(UIElement content, System.Action onTap, Brush? rest = null, Brush? hover = null,
        double radius = 8, double height = double.NaN, Thickness? padding = null, double pressedScale = 0.96, string? tooltip = null)
    {
        // Without colours the button is a plain one: clear at rest, a faint fill on hover.
        rest ??= Tokens.Clear;
        // Without colours the button stays clear at rest and gets a faint fill on hover.
        hover ??= Tokens.PrimaryAt(0.06);
        var card = new Border
        {
            Background = rest, CornerRadius = new CornerRadius(radius), Height = height,
            Padding = padding ?? new Thickness(10, 5, 10, 5), Child = content
        };
        if (tooltip != null) ToolTipService.SetToolTip(card, tooltip);
        // Hover only swaps between the two brushes captured here.
        Motion.Hover(card, () => card.Background = hover, () => card.Background = rest);
        Motion.Pressable(card, pressedScale);
        // The tap is marked handled, so a button inside a tappable row does not also trigger the
        // row.
        card.Tapped += (_, e) => { e.Handled = true; onTap(); };
        // The accessible name is the tooltip, else the joined visible text. Content of two
        // TextBlocks, "Export" and "PDF", is named "Export PDF".
        Accessible(card, tooltip ?? Words(content), onTap);
        return card;
    }

    /// <summary>Small label button used by inspectors and insights.</summary>
    public static Border SecondaryButton(string title, System.Action onTap, string? symbol = null)
    {
        // The compact form uses 11pt text, radius 7 and 0.95 press scale, with a neutral 9% fill.
        UIElement content = symbol == null
            ? Text(title, 11, Medium)
            : HStack(5, Icon(symbol, 11), Text(title, 11, Medium));
        return Button(content, onTap, Tokens.PrimaryAt(0.09), Tokens.PrimaryAt(0.14), 7, double.NaN, new Thickness(10, 5, 10, 5), 0.95);
    }

    /// <summary>Secondary button sized like AccentButton, with a neutral fill.</summary>
    public static Border SecondaryButton(string title, System.Action onTap, double height, string? symbol = null)
    {
        // 34 is the cutoff for the regular size. A height of 30 gives 12.5pt text, radius 8 and
        // 14px side padding; 36 gives 13.5pt, radius 10 and 20px.
        bool regular = height >= 34;
        var label = Text(title, regular ? 13.5 : 12.5, Semibold);
        UIElement content = symbol == null ? label : HStack(6, Icon(symbol, 12), label);
        // The radius steps down with height: 34 or more gives 10, 27 to under 34 gives 8, anything
        // smaller gives 7.
        return Button(content, onTap, Tokens.PrimaryAt(0.09), Tokens.PrimaryAt(0.14),
            height >= 34 ? 10 : height >= 27 ? 8 : 7, height, new Thickness(regular ? 20 : 14, 0, regular ? 20 : 14, 0), 0.97);
    }

    /// <summary>Toolbar icon button: transparent at rest, faint tint on hover, accent tint when
    /// `active` reports true.</summary>
    public static Border BarButton(string symbol, string tooltip, System.Action onTap, Func<bool>? active = null, Binder? binder = null)
    {
        // The button is fixed at 32×30, and the icon colour is repainted along with the fill.
        var icon = Icon(symbol, 14);
        var b = new Border { Width = 32, Height = 30, CornerRadius = new CornerRadius(8), Child = icon, Background = Tokens.Clear };
        ToolTipService.SetToolTip(b, tooltip);
        bool hover = false;
        void Refresh()
        {
            // With no active delegate the button is never shown as active.
            bool on = active?.Invoke() ?? false;
            // Active wins over hover, and hover wins over clear.
            b.Background = on ? Tokens.AccentAt(0.15) : hover ? Tokens.PrimaryAt(0.08) : Tokens.Clear;
            icon.Foreground = on ? Tokens.AccentText : Tokens.Primary;
        }
        Motion.Hover(b, () => { hover = true; Refresh(); }, () => { hover = false; Refresh(); });
        Motion.Pressable(b, 0.96);
        // Repaints right after the tap, so an active state changed by onTap shows without waiting
        // for a binder refresh.
        b.Tapped += (_, e) => { e.Handled = true; onTap(); Refresh(); };
        // Only the part of the tooltip before the first double space becomes the name, e.g. "Undo
        // Ctrl+Z" gives "Undo". A tooltip without a double space is used whole.
        Accessible(b, tooltip.Split("  ")[0], () => { onTap(); Refresh(); });
        // Without a binder the button is painted once now, and afterwards only by its own hover
        // and tap.
        if (binder != null) binder.Add(Refresh); else Refresh();
        return b;
    }

    /// <summary>The suggested-action primary — white label on the accent fill.</summary>
    public static Border AccentButton(string title, System.Action onTap, double height = 28, string? symbol = null)
    {
        bool regular = height >= 34;
        var label = Text(title, regular ? 13.5 : 12.5, Semibold, Tokens.White);
        UIElement content = symbol == null ? label : HStack(6, Icon(symbol, 12, Tokens.White), label);
        // The hover fill is the accent colour moved 10% toward white.
        return Button(content, onTap, Tokens.AccentBrush,
            new SolidColorBrush(Blend(Tokens.Accent, Microsoft.UI.Colors.White, 0.1)),
            height >= 34 ? 10 : height >= 27 ? 8 : 7, height, new Thickness(regular ? 20 : 14, 0, regular ? 20 : 14, 0), 0.97);
    }

    /// <summary>
    /// Disabling blocks input through hit testing but keeps the button fully opaque, shown with a
    /// faint fill and tertiary text. Enabling always applies AccentBrush and white text, whatever
    /// colours the button was built with.
    /// </summary>
    public static void SetAccentEnabled(Border button, bool on)
    {
        button.IsHitTestVisible = on;
        button.Opacity = 1;
        button.Background = on ? Tokens.AccentBrush : Tokens.PrimaryAt(0.08);
        // Walks panels recursively, so text and icons inside an HStack are tinted too; other
        // element types are left as they are.
        static void Tint(UIElement? e, bool on)
        {
            switch (e)
            {
                case TextBlock t: t.Foreground = on ? Tokens.White : Tokens.TertiaryText; break;
                case VectorIcon i: i.Foreground = on ? Tokens.White : Tokens.TertiaryText; break;
                case Panel p: foreach (var c in p.Children) Tint(c, on); break;
            }
        }
        Tint(button.Child, on);
    }

    /// <summary>Full-width button with optional leading icon; `prominent` uses the accent fill.</summary>
    public static Border WideButton(string title, System.Action onTap, string? symbol = null, bool prominent = false)
    {
        // Text and icon are white on the prominent accent fill and primary otherwise.
        var fg = prominent ? Tokens.White : Tokens.Primary;
        var stack = HStack(6);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        if (symbol != null) stack.Children.Add(Icon(symbol, 11, fg));
        stack.Children.Add(Text(title, 12, Medium, fg));
        // The height is fixed at 31 with a press scale of 0.985, subtler than the other buttons.
        var wide = Button(stack, onTap, prominent ? Tokens.AccentBrush : Tokens.PrimaryAt(0.055),
            prominent ? new SolidColorBrush(Blend(Tokens.Accent, Microsoft.UI.Colors.White, 0.1)) : Tokens.PrimaryAt(0.1),
            8, 31, new Thickness(10, 0, 10, 0), 0.985);
        // Stretching makes the button take the full width of its container while the centred stack
        // keeps the label in the middle.
        wide.HorizontalAlignment = HorizontalAlignment.Stretch;
        return wide;
    }

    /// <summary>Disclosure: a chevron header that shows or hides its content.</summary>
    public static StackPanel Disclosure(string title, UIElement content, bool open = false)
    {
        // Points right when closed; its centre of 4.5 matches the 9px size, so it rotates in
        // place.
        var chevron = Icon("chevron.right", 9, Tokens.SecondaryText);
        chevron.CenterPoint = new Vector3(4.5f, 4.5f, 0);
        chevron.RotationTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.2) };
        var header = HStack(6, chevron, Text(title, 12, null, Tokens.SecondaryText));
        header.Background = Tokens.Clear;
        var body = new Border { Padding = new Thickness(4, 0, 0, 0), Child = content };
        var panel = VStack(10, header, body);

        // open is the captured parameter, mutated by both the tap and the keyboard toggles.
        void Refresh()
        {
            chevron.Rotation = open ? 90 : 0;
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        }
        // Only a tap that opens the body animates it in; the keyboard toggle just shows or hides.
        header.Tapped += (_, _) => { open = !open; Refresh(); if (open) Motion.Enter(body, new Vector3(0, -6, 0), 0.28, 0.9); };
        Accessible(header, title, () => { open = !open; Refresh(); });
        Refresh();
        return panel;
    }

    /// <summary>
    /// Interpolates each channel, alpha included, and rounds: f 0 returns a, f 1 returns b. Red 0
    /// toward 255 at f 0.1 is 25.5, which Math.Round takes to 26.
    /// </summary>
    public static Color Blend(Color a, Color b, double f)
        => Color.FromArgb((byte)Math.Round(a.A + (b.A - a.A) * f), (byte)Math.Round(a.R + (b.R - a.R) * f),
                          (byte)Math.Round(a.G + (b.G - a.G) * f), (byte)Math.Round(a.B + (b.B - a.B) * f));

    /// <summary>
    /// Formats seconds as minutes and seconds, with negative input treated as 0. 125.456 gives
    /// "2:05.46", or "2:05" without fraction; the decimal separator follows the current culture.
    /// </summary>
    public static string Time(double seconds, bool fraction = true)
    {
        seconds = Math.Max(0, seconds);
        int minutes = (int)(seconds / 60);
        double s = seconds - minutes * 60;
        return fraction ? $"{minutes}:{s:00.00}" : $"{minutes}:{(int)s:00}";
    }
}
