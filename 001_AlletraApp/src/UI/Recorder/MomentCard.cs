/*
 * Builds a card that shows a recording moment's before and after stills side by side, its title,
 * an optional quote, and a select toggle. The constructor assembles the visual tree once and wires
 * the taps: tapping the check button calls toggle only while the interactive callback returns
 * true, and tapping anywhere else on the card calls open. Refresh restyles the card from the
 * moment's current Title and Selected values and the interactive callback. Nothing in this class
 * calls Refresh after construction, so changes to the moment appear only when the owner calls it.
 * A hover flag, set by the Motion.Hover callbacks, is read by Paint to animate the View badge and
 * the card's elevation.
 */
using System;
using System.IO;
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// A captured moment rendered like a gallery photo pair: Before → After stills,
/// the generated title under it, a select affordance, and the "what I said" quote.
/// Hover lifts the card (Translation) and fades in a View button.
internal sealed class MomentCard : Grid
{
    private readonly RecordingMoment moment;
    /// <summary>
    /// Held as a callback rather than a bool so that Refresh and the tap handler read the value
    /// current at that moment.
    /// </summary>
    private readonly Func<bool> interactive;
    private readonly TextBlock title;
    private readonly VectorIcon check = UI.Icon("circle", 20, Tokens.SecondaryText);
    private readonly Border checkButton;
    private readonly Border view;
    private bool hover;

    public MomentCard(RecordingMoment moment, Func<bool> interactive, Action toggle, Action open)
    {
        this.moment = moment;
        this.interactive = interactive;
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(12);
        Background = Tokens.Window;
        BorderThickness = new Thickness(1);
        BorderBrush = Tokens.Hairline;
        // A Z offset of 4 combined with ThemeShadow sets the resting elevation, and Paint springs
        // it between this value and the hovered one.
        Translation = new Vector3(0, 0, 4);
        Shadow = new ThemeShadow();

        var pair = new Grid { ColumnSpacing = 8 };
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pair.Children.Add(Still(moment.Before, "Before"));
        var arrow = UI.Icon("arrow.right", 11, Tokens.SecondaryText);
        arrow.FontWeight = UI.Bold;
        Grid.SetColumn(arrow, 1);
        pair.Children.Add(arrow);
        var after = Still(moment.After, "After");
        Grid.SetColumn(after, 2);
        pair.Children.Add(after);

        view = new Border
        {
            Background = Tokens.BlackAt(0.65),
            CornerRadius = new CornerRadius(14),
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            Opacity = 0,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = UI.HStack(6,
                UI.Icon("arrow.up.left.and.arrow.down.right", 11, Tokens.White),
                UI.Text("View", 11.5, UI.Semibold, Tokens.White)),
        };
        // Spanning all three columns centres the badge over the whole pair, not over one still.
        Grid.SetColumnSpan(view, 3);
        pair.Children.Add(view);

        title = UI.Text(moment.Title, 13, UI.Semibold);
        var left = UI.VStack(2, title);
        if (moment.Said.Length > 0) left.Children.Add(UI.Text($"“{moment.Said}”", 11, null, Tokens.SecondaryText));

        checkButton = new Border
        {
            Child = check,
            Background = Tokens.Clear,
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Marking the tap handled stops it bubbling to the card's own Tapped handler, so selecting
        // a moment does not also open it.
        checkButton.Tapped += (_, e) => { e.Handled = true; if (interactive()) toggle(); };
        Motion.Pressable(checkButton);

        var footer = new Grid { ColumnSpacing = 8 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(left);
        Grid.SetColumn(checkButton, 1);
        footer.Children.Add(checkButton);

        Children.Add(UI.VStack(10, pair, footer));
        Tapped += (_, _) => open();
        Motion.Hover(this, () => { hover = true; Paint(); }, () => { hover = false; Paint(); }); // translate-up + shadow lift + View fade

        Refresh();
    }

    private void Paint()
    {
        Motion.Fade(view, hover ? 1 : 0, 0.15);
        // Hovered gives (0, -2, 16), lifting the card two pixels and deepening its shadow;
        // otherwise it returns to (0, 0, 4).
        Motion.Spring(this, "Translation", new Vector3(0, hover ? -2 : 0, hover ? 16 : 4));
    }

    public void Refresh()
    {
        // The callback is read once so that every line below styles against the same value.
        var interactive = this.interactive();
        title.Text = moment.Title;
        checkButton.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;
        check.Symbol = moment.Selected ? "checkmark.circle.fill" : "circle";
        check.Foreground = moment.Selected ? Tokens.AccentText : Tokens.SecondaryText;
        ToolTipService.SetToolTip(checkButton, moment.Selected ? "Don't use this moment" : "Use this moment");
        // For example, selected and interactive gives an accent border 1.5 thick at full opacity,
        // unselected and interactive gives a hairline border at 0.55 opacity, and non-interactive
        // gives full opacity with the check button hidden.
        BorderBrush = moment.Selected && interactive ? Tokens.AccentAt(0.7) : Tokens.Hairline;
        BorderThickness = new Thickness(moment.Selected && interactive ? 1.5 : 1);
        Opacity = moment.Selected || !interactive ? 1 : 0.55;
    }

    private static FrameworkElement Still(string path, string tag)
    {
        var box = new Grid
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Tokens.Hex(0x1F1F1F)),
        };
        // For example, a width of 300 gives 300 * 10 / 16 = 187.5, which rounds to 188.
        box.SizeChanged += (_, e) => box.Height = Math.Round(e.NewSize.Width * 10 / 16); // ~16:10

        // If the file is missing, the box shows only its dark background and the tag.
        if (File.Exists(path))
            box.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = 520 },
                Stretch = Stretch.UniformToFill,
            });

        // The tag is added after the image so that it draws on top of it in the bottom-left
        // corner.
        box.Children.Add(new Border
        {
            Background = Tokens.BlackAt(0.6),
            CornerRadius = new CornerRadius(9),
            Height = 18,
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = UI.Text(tag, 9.5, UI.Semibold, Tokens.White),
        });
        return box;
    }
}
