/*
 * Renders a 30-pixel round swatch of the colour read through the get delegate and, on tap, builds
 * a fresh flyout with a sixteen-colour preset grid, a hex text field and a ColorPicker created on
 * demand. Preset taps, hex entry and picker changes all go through one local Commit, which writes
 * through the set delegate, re-marks the matching preset and repaints the well. The open and hover
 * flags are shared between the flyout events and the pointer handlers, and Paint shows the accent
 * ring while either is true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;
using Control = Microsoft.UI.Xaml.Controls.Control;

/// <summary>
/// A compact colour swatch that, on tap, opens a small popover with preset swatches, a hex field and
/// an optional colour picker — the "color well" pattern, rather than a combo box stuffed into the inspector.
/// </summary>
internal sealed class ColorWell : Grid
{
    /// <summary>
    /// The well holds no colour of its own, so each repaint and each popover rebuild reads get()
    /// again.
    /// </summary>
    private readonly Func<string> get;
    private readonly Action<string> set;
    private readonly Shapes.Ellipse swatch;
    private readonly Shapes.Ellipse ring;
    /// <summary>
    /// Paint reads both flags for the ring: open follows the flyout's Opened and Closed events, and
    /// hover follows the pointer.
    /// </summary>
    private bool open;
    private bool hover;

    public ColorWell(Binder binder, Func<string> get, Action<string> set)
    {
        this.get = get;
        this.set = set;

        swatch = new Shapes.Ellipse { Width = 22, Height = 22, StrokeThickness = 1 };
        ring = new Shapes.Ellipse { Width = 30, Height = 30, StrokeThickness = 1.5, Stroke = Tokens.Clear };

        Width = 30;
        Height = 30;
        Background = Tokens.Clear;               // a full-size hit area
        swatch.Stroke = Tokens.PrimaryAt(0.18);
        swatch.HorizontalAlignment = HorizontalAlignment.Center;
        swatch.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(swatch);
        Children.Add(ring);

        Motion.Pressable(this, 0.96);
        Motion.Hover(this, () => { hover = true; Paint(); }, () => { hover = false; Paint(); });

        Tapped += (_, e) =>
        {
            e.Handled = true;
            ShowPopover();
        };

        binder.Add(Paint);
    }

    // ── colours offered in the popover ─────────────────────────────────────────
    /// <summary>A curated spread — first a confident blue, then the rest of the grid.</summary>
    private static readonly string[] Palette =
    {
        "#0A84FF", "#5E5CE6", "#BF5AF2", "#FF375F", "#FF453A", "#FF9F0A", "#FFD60A", "#30D158",
        "#64D2FF", "#40C8E0", "#AC8E68", "#8E8E93", "#1C1C1E", "#3A3A3C", "#F2F2F7", "#FFFFFF",
    };

    private void Paint()
    {
        // Reading get() on every call lets the swatch show changes made elsewhere, not only those
        // made through the popover.
        swatch.Fill = new SolidColorBrush(Tokens.Parse(get()));
        ring.Stroke = open || hover ? Tokens.AccentBrush : Tokens.Clear;
    }

    private void ShowPopover()
    {
        // The field leaves out the leading '#' because the row draws its own '#' label. MaxLength
        // 7 still lets a pasted '#RRGGBB' fit, and ApplyHex strips the '#'.
        var hexBox = new TextBox
        {
            Text = get().TrimStart('#').ToUpperInvariant(), FontFamily = Tokens.Mono, FontSize = 12,
            Width = 90, MaxLength = 7, BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Background = Tokens.Clear, PlaceholderText = "HEX", VerticalAlignment = VerticalAlignment.Center,
        };

        // A grid of preset swatches, always at hand.
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (var c = 0; c < 8; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });

        var dots = new List<(string Hex, Shapes.Ellipse Ring)>();
        // The palette is laid out row by row in eight columns, with a new row added whenever a
        // group of eight starts. Sixteen entries give two rows, and entry 9 lands at row 1, column
        // 1.
        for (var i = 0; i < Palette.Length; i++)
        {
            var hex = Palette[i];
            if (i % 8 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });

            var cell = new Grid { Width = 22, Height = 22, Background = Tokens.Clear };
            cell.Children.Add(new Shapes.Ellipse
            {
                Fill = new SolidColorBrush(Tokens.Parse(hex)),
                Stroke = Tokens.PrimaryAt(0.15), StrokeThickness = 1,
            });
            // The 28-pixel ring has a -3 margin, so it overhangs the 22-pixel cell by three pixels
            // on each side. RefreshPicker strokes it only for the entry that matches the current
            // value.
            var ringDot = new Shapes.Ellipse { Width = 28, Height = 28, StrokeThickness = 2, Stroke = Tokens.Clear, Margin = new Microsoft.UI.Xaml.Thickness(-3) };
            cell.Children.Add(ringDot);
            dots.Add((hex, ringDot));

            // Each iteration's own hex local is captured, so a tap commits that cell's colour.
            cell.Tapped += (_, _) => Commit(hex);
            Motion.Pressable(cell, 0.96);
            Grid.SetRow(cell, i / 8);
            Grid.SetColumn(cell, i % 8);
            grid.Children.Add(cell);
        }

        var panel = UI.VStack(14,
            UI.VStack(8,
                UI.Text("Colours", 11, UI.Semibold, Tokens.SecondaryText),
                grid));
        panel.MinWidth = 208;

        // Typing a hex and pressing return (or tabbing away) applies it.
        hexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) ApplyHex(hexBox.Text);
        };
        // Losing focus applies the text too, so an edit survives a click elsewhere. ApplyHex
        // ignores invalid text, and the field keeps it until RefreshPicker rewrites it while the
        // field is unfocused.
        hexBox.LostFocus += (_, _) => ApplyHex(hexBox.Text);

        var hexRow = new Border
        {
            Height = 30, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8), Background = Tokens.Field,
            Padding = new Microsoft.UI.Xaml.Thickness(10, 0, 4, 0),
            Child = UI.HStack(4,
                UI.Text("#", 12, UI.Medium, Tokens.SecondaryText),
                hexBox),
        };
        panel.Children.Add(hexRow);

        // A colour picker for anything the palette doesn't cover — kept away until asked for, so the
        // popover stays small.
        Microsoft.UI.Xaml.Controls.Border morePanel = new() { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        var more = UI.Text("More colours…", 11.5, UI.Medium, Tokens.AccentText);
        more.Tapped += (_, _) =>
        {
            // The picker is built only on the first tap, which both creates and shows it. Later
            // taps just flip its visibility.
            if (morePanel.Child is null)
            {
                var wheel = new ColorPicker
                {
                    Color = Tokens.Parse(get()), IsAlphaEnabled = false, IsMoreButtonVisible = false,
                    IsColorChannelTextInputVisible = false, IsHexInputVisible = false,
                    ColorSpectrumShape = ColorSpectrumShape.Box,
                };
                // The handler is attached after Color is set, so the initial colour does not cause
                // a Commit.
                wheel.ColorChanged += (_, e) => Commit(Tokens.ToHex(e.NewColor));
                morePanel.Child = wheel;
            }
            morePanel.Visibility = morePanel.Visibility == Microsoft.UI.Xaml.Visibility.Visible
                ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        };
        panel.Children.Add(more);
        panel.Children.Add(morePanel);

        // RefreshPicker runs before Paint, so the preset rings and the hex field match the new
        // value when the well repaints.
        void Commit(string hex, bool keepOpen = true)
        {
            set(hex.ToUpperInvariant());
            RefreshPicker();
            Paint();
        }
        void ApplyHex(string text)
        {
            // Only exactly six hex digits are accepted, after trimming spaces and leading '#'
            // characters. ' #0a84ff ' becomes '#0A84FF', while 'FFF' or 'GG0000' is ignored.
            var h = text.Trim().TrimStart('#').ToUpperInvariant();
            if (h.Length == 6 && h.All(Uri.IsHexDigit)) Commit("#" + h);
        }
        void RefreshPicker()
        {
            foreach (var (hex, dot) in dots)
                dot.Stroke = string.Equals(hex, get(), StringComparison.OrdinalIgnoreCase)
                    ? Tokens.AccentBrush : Tokens.Clear;
            // This is skipped while the field has focus, so picker drags or preset taps don't
            // overwrite text the user is typing.
            if (hexBox.FocusState == Microsoft.UI.Xaml.FocusState.Unfocused)
                hexBox.Text = get().TrimStart('#').ToUpperInvariant();
        }

        // It runs once before the flyout is shown, so the preset matching the current value is
        // ringed from the start.
        RefreshPicker();

        var flyout = new Flyout
        {
            Content = panel, Placement = FlyoutPlacementMode.Bottom,
            FlyoutPresenterStyle = PresenterStyle(),
        };
        flyout.Opened += (_, _) => { open = true; Paint(); };
        flyout.Closed += (_, _) => { open = false; Paint(); };
        flyout.ShowAt(this);
    }

    /// <summary>
    /// A new style is built for each popover, with 14-pixel padding, 12-pixel corners and a
    /// 236-pixel minimum width, wider than the panel's own 208 minimum.
    /// </summary>
    private static Microsoft.UI.Xaml.Style PresenterStyle()
    {
        var style = new Microsoft.UI.Xaml.Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Microsoft.UI.Xaml.Setter(Control.PaddingProperty, new Microsoft.UI.Xaml.Thickness(14)));
        style.Setters.Add(new Microsoft.UI.Xaml.Setter(Control.CornerRadiusProperty, new Microsoft.UI.Xaml.CornerRadius(12)));
        style.Setters.Add(new Microsoft.UI.Xaml.Setter(MinWidthProperty, 236.0));
        return style;
    }
}
