using Alletra.App.UI.Editor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.Theme;

/// <summary>The library's search box: a magnifier, the text, and a clear button while there is text.</summary>
internal sealed class SearchField : Grid
{
    public TextBox Box { get; }
    public event Action<string>? TextChanged;

    public SearchField(string prompt = "Search")
    {
        Box = LibraryParts.PlainTextBox(prompt);
        var clear = new Border
        {
            Child = UI.Icon("xmark.circle.fill", 12, Tokens.TertiaryText),
            Background = Tokens.Clear, Padding = new Thickness(2), Visibility = Visibility.Collapsed,
        };
        Width = 240; Height = 32; ColumnSpacing = 8;
        Padding = new Thickness(11, 0, 11, 0);
        CornerRadius = new CornerRadius(9);
        Background = Tokens.Field;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var magnifier = UI.Icon("magnifyingglass", 12, Tokens.SecondaryText);
        magnifier.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(magnifier);
        SetColumn(Box, 1);
        Children.Add(Box);
        SetColumn(clear, 2);
        Children.Add(clear);
        Box.TextChanged += (_, _) =>
        {
            clear.Visibility = Box.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            TextChanged?.Invoke(Box.Text);
        };
        clear.Tapped += (_, _) => Box.Text = "";
        UI.Accessible(clear, "Clear search", () => Box.Text = "");
    }

    public string Text { get => Box.Text; set => Box.Text = value; }

    public void FocusBox(FocusState state) => Box.Focus(state);
}
