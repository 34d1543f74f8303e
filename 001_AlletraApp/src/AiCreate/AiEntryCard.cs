/*
 * Builds a tappable card. A top row holds a gradient sparkle badge, the title and an arrow. Below
 * it sits a rounded field with the example prompt and a small gradient send dot. The field only
 * shows text; the card's own Tapped handler runs the action.
 */
namespace Alletra.App.AiCreate;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Theme;
using static Theme.UI;

/// <summary>A gradient card with a title and an example prompt; tapping it runs the action.</summary>
internal static class AiEntryCard
{
    public static UIElement Build(string title, string prompt, Action open)
    {
        var token = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new(9),
            Background = AiColors.Gradient(),
            Child = Icon("sparkle", 15, Tokens.White)
        };
        ((VectorIcon)token.Child).FontWeight = Bold;

        var arrow = Icon("arrow.right", 11, Tokens.SecondaryText);
        // The auto, star, auto columns give the title the leftover width and push the arrow to the
        // right edge.
        var top = new Grid { ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.Children.Add(token);
        var heading = Text(title, 13.5, Semibold);
        heading.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(heading, 1);
        top.Children.Add(heading);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(arrow, 2);
        top.Children.Add(arrow);

        var example = Text(prompt, 12, color: Tokens.SecondaryText);
        // A long prompt ends in an ellipsis instead of wrapping, so the field keeps its fixed 32
        // height.
        example.TextTrimming = TextTrimming.CharacterEllipsis;
        var send = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new(10),
            Background = AiColors.Gradient(),
            Child = Icon("arrow.up", 9, Tokens.White)
        };
        // Padding is 12 on the left and 6 on the right, so the send dot sits closer to the right
        // edge than the text does to the left.
        var input = new Grid
        {
            Height = 32,
            Padding = new(12, 0, 6, 0),
            CornerRadius = new(9),
            Background = Tokens.PrimaryAt(0.06)
        };
        input.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        input.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        example.VerticalAlignment = VerticalAlignment.Center;
        input.Children.Add(example);
        Grid.SetColumn(send, 1);
        input.Children.Add(send);

        var card = new Border { Padding = new(14), CornerRadius = new(14), BorderThickness = new(1.2), BorderBrush = AiColors.Gradient() };
        // Goes from Blue at alpha 36 to Violet at alpha 20 (out of 255), top-left to bottom-right,
        // and sits behind the gradient border.
        card.Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0),
            EndPoint = new(1, 1),
            GradientStops = { new() { Color = Windows.UI.Color.FromArgb(36, AiColors.Blue.R, AiColors.Blue.G, AiColors.Blue.B), Offset = 0 },
                              new() { Color = Windows.UI.Color.FromArgb(20, AiColors.Violet.R, AiColors.Violet.G, AiColors.Violet.B), Offset = 1 } }
        };
        card.Child = VStack(12, top, input);
        // A margin of 3 on the left and -3 on the right moves the arrow 3px right without changing
        // its measured width.
        Motion.Hover(card, () => arrow.Margin = new(3, 0, -3, 0), () => arrow.Margin = new(0));
        Motion.Pressable(card, 0.96);
        // Any tap on the card, including on the prompt field or send dot, calls open.
        card.Tapped += (_, _) => open();
        return card;
    }
}
