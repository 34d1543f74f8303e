using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Windows.UI;
using Windows.UI.Text;

namespace Alletra.App.UI.Launch;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// Reusable building blocks for the field-producer window (LaunchCreator). Its steps are short,
/// real questions with the creator's stuff beside them — never walls of fields.
/// </summary>
internal static class Kit
{
    /// <summary>Vectors/styles still need a raw colour — this is its Tokens parse, kept for those
    /// call sites. Paint a brush or background through Tokens, not a literal or a call to this.</summary>
    public static Color Colour(string hex) => Tokens.Parse(hex);

    /// <summary>Raw identity-accent brush. Use only for type/strokes keyed off the user's chosen
    /// accent; brand fills go through Tokens.Fixed, surfaces through the adaptive tokens.</summary>
    public static SolidColorBrush Brush(string hex, double opacity = 1) => Tokens.Fixed(Tokens.Parse(hex), opacity);

    /// <summary>The accent under white, ready to wear (Tokens.FillUnderWhite), as an opaque solid.</summary>
    public static SolidColorBrush Fill(string hex) => Tokens.Fixed(Tokens.FillUnderWhite(Tokens.Parse(hex)));
    /// <summary>
    /// The same colour as Fill, as a raw Color for vectors and styles.
    /// </summary>
    public static Color FillColour(string hex) => Tokens.FillUnderWhite(Tokens.Parse(hex));

    /// <summary>An accent as ink on surfaces (Tokens.InkOnSurfaces). Toggle glyphs and type only.</summary>
    public static SolidColorBrush Ink(string hex) => Tokens.Fixed(Tokens.InkOnSurfaces(Tokens.Parse(hex)));

    public static TextBlock Label(string title, string? hint = null)
    {
        var t = UI.Text(title, 11.5, UI.Semibold, Tokens.SecondaryText);
        // The hint joins the title in one TextBlock, set off by " · " and tertiary ink at normal
        // weight.
        if (hint is not null)
            t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " · " + hint, FontWeight = Microsoft.UI.Text.FontWeights.Normal, Foreground = Tokens.TertiaryText });
        return t;
    }

    public static StackPanel Section(string title, string subtitle, params UIElement[] content)
    {
        var stack = UI.VStack(14,
            UI.VStack(3,
                UI.Text(title, 14, UI.Semibold),
                Wrap(UI.Text(subtitle, 11.5, foreground: Tokens.SecondaryText))));
        // Content goes under the title block, spaced 14 apart.
        foreach (var e in content) stack.Children.Add(e);
        return stack;
    }

    public static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

    /// <summary>Places the element in a grid column and hands it back.</summary>
    public static T Col<T>(this T e, int column) where T : FrameworkElement { Grid.SetColumn(e, column); return e; }

    public static Border Card(UIElement child, double radius = 12, Thickness? padding = null)
        => new() { CornerRadius = new CornerRadius(radius), Background = Tokens.Field, Padding = padding ?? new Thickness(14), Child = child };

    /// <summary>
    /// Default fill 8% and stroke 25% of the same accent, so the border reads as a darker edge of
    /// the tint.
    /// </summary>
    public static Border Outline(UIElement child, string accent, double radius, double fill = 0.08, double stroke = 0.25, Thickness? padding = null) =>
        new()
        {
            CornerRadius = new CornerRadius(radius),
            Background = Brush(accent, fill),
            BorderBrush = Brush(accent, stroke),
            BorderThickness = new Thickness(1),
            Padding = padding ?? new Thickness(16),
            Child = child,
        };

    /// <summary>A full-width hairline, in the island's own divider ink.</summary>
    public static Border Divider() => new()
    {
        Height = 1,
        // Hairline, not Border: a 1px in-set line reads exactly as the border it stands in for.
        Background = Tokens.Hairline,
    };

    /// <summary>Makes any presenter tappable: it holds under the press and springs back on release
    /// — the island's native-button grammar (Theme.Motion.Pressable). For steppers, card pickers
    /// and step tiles; real buttons and menu triggers carry their own feedback.</summary>
    public static T Tappable<T>(T element, System.Action tap) where T : FrameworkElement
    {
        Motion.Pressable(element);
        // Marked handled so a tappable inside another tappable or a list does not also fire its
        // parent.
        element.Tapped += (_, e) => { e.Handled = true; tap(); };
        return element;
    }

    /// <summary>A filled disc of the given size around a child.</summary>
    public static Border Circle(UIElement child, double size, Brush fill) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size / 2),
        Background = fill,
        Child = child,
    };
}
