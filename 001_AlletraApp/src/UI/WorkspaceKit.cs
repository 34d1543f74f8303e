/*
 * Builds small reusable WinUI pieces for the settings screens: tinted chips and badges keyed to a
 * link kind, an empty-state block, a copy button with brief feedback, menu items, and formatters
 * for sizes and durations. Chip and Badge take their colors from a caller-supplied tint or from
 * Tint, and CopyButton reaches the clipboard through Copy. Run wraps async work so that a thrown
 * exception is shown in a dialog rather than escaping the fire-and-forget call.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Alletra.Core;
using Alletra.App.Theme;
using ThemeUI = Alletra.App.Theme.UI;

namespace Alletra.App.UI;

/// <summary>Small building blocks shared by the settings surfaces.</summary>
internal static class WorkspaceKit
{
    /// <summary>
    /// Any kind other than Review and Public falls through to the amber tint.
    /// </summary>
    public static Color Tint(this LinkKind k) => k switch
    {
        LinkKind.Review => Tokens.Accent,
        LinkKind.Public => Tokens.Hex(0x33BD78),
        _ => Tokens.Hex(0xF7B82B),
    };

    /// <summary>
    /// Being selected changes both the ink, which is derived from the tint, and the background,
    /// which is the tint at 14% alpha. An unselected chip uses secondary text on a faint primary
    /// fill, and the tap callback fires on every tap, including when the chip is already selected.
    /// </summary>
    public static Border Chip(string title, string? symbol, Color tint, bool selected, Action tap)
    {
        var ink = selected ? (Brush)Tokens.Fixed(Tokens.InkOnSurfaces(tint)) : Tokens.SecondaryText;
        var content = ThemeUI.HStack(4);
        if (symbol != null) content.Children.Add(ThemeUI.Icon(symbol, 9.5, ink));
        content.Children.Add(ThemeUI.Text(title, 11.5, ThemeUI.Medium, ink));

        var chip = new Border
        {
            Height = 24,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(12),
            Background = selected ? new SolidColorBrush(Tokens.WithAlpha(tint, 0.14)) : Tokens.PrimaryAt(0.05),
            Child = content,
        };
        // Centering the row vertically keeps the icon and title in the middle of the fixed
        // 24-pixel height.
        content.VerticalAlignment = VerticalAlignment.Center;
        Motion.Pressable(chip, 0.96);
        chip.Tapped += (_, _) => tap();
        return chip;
    }

    public static Border Badge(LinkKind kind, bool live, double size = 26)
    {
        // When the link is not live, a fixed gray replaces the kind's tint for both the icon and
        // the background.
        var color = live ? Tint(kind) : Color.FromArgb(255, 142, 142, 147);
        // The glyph and the corner radius scale with size. At the default of 26, the glyph is
        // 11.44 and the radius is 7.8.
        var icon = ThemeUI.Icon(LinkKindInfo.Symbol(kind), size * 0.44, new SolidColorBrush(color));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.3),
            Background = new SolidColorBrush(Tokens.WithAlpha(color, 0.16)),
            Child = icon,
        };
    }

    public static UIElement Empty(string symbol, string title, string message)
    {
        var sub = ThemeUI.Text(message, 12f, null, Tokens.SecondaryText); sub.TextWrapping = TextWrapping.Wrap; sub.TextAlignment = TextAlignment.Center; sub.MaxWidth = 340;
        var head = ThemeUI.Text(title, 13.5f, ThemeUI.Semibold); head.HorizontalAlignment = HorizontalAlignment.Center;
        var icon = ThemeUI.Icon(symbol, 26, Tokens.TertiaryText);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = ThemeUI.VStack(8, icon, head, sub);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border { Padding = new Thickness(0, 44, 0, 44), Child = stack };
    }

    /// <summary>A one-tap copy control that flashes a checkmark.</summary>
    public static FrameworkElement CopyButton(Func<string> text, string label, string symbol = "doc.on.doc")
    {
        var icon = ThemeUI.Icon(symbol, 12, Tokens.Primary);
        var host = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(7), Background = Tokens.Clear, Child = icon };
        icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(host, label);
        Motion.Hover(host, () => host.Background = Tokens.PrimaryAt(0.08), () => host.Background = Tokens.Clear);
        Motion.Pressable(host, 0.96);
        // The text delegate is read at tap time, so the copy reflects the current value. A second
        // tap within the 1400 ms window copies again and starts another delay, so the earlier
        // delay restores the icon sooner.
        host.Tapped += async (_, _) =>
        {
            Copy(text());
            icon.Symbol = "checkmark";
            icon.Foreground = Alletra.App.UI.PlanViews.PlanKit.GreenBrush;
            await Task.Delay(1400);
            icon.Symbol = symbol;
            icon.Foreground = Tokens.Primary;
        };
        return host;
    }

    public static void Copy(string text)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text);
        SafeClipboard.Set(package);
    }

    /// <summary>
    /// Zero and negative counts both show "0 KB". Only positive counts go to the decimal formatter.
    /// </summary>
    public static string FileSize(long bytes) => bytes > 0 ? ByteFormat.Decimal(bytes) : "0 KB";

    public static string Time(double seconds)
    {
        // The value is rounded to whole seconds before formatting, as m:ss under an hour and as
        // h:mm:ss from 3600 on. For example, 59.6 becomes "1:00" and 3725 becomes "1:02:05".
        // Minutes under an hour are not zero-padded.
        var s = (int)Math.Round(seconds);
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}";
    }

    public static MenuFlyoutItem Item(string text, Action click, bool destructive = false)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (destructive) item.Foreground = new SolidColorBrush(Tokens.Hex(0xFF453A));
        item.Click += (_, _) => click();
        return item;
    }

    public static ToggleMenuFlyoutItem Toggle(string text, bool on, Action<bool> set)
    {
        var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = on };
        // The callback receives the IsChecked value as it reads when Click fires.
        item.Click += (_, _) => set(item.IsChecked);
        return item;
    }

    /// <summary>
    /// This method is async void so that callers can fire and forget. An exception from the work is
    /// caught and described in a dialog on ctx.Sheets, and that dialog's action does nothing
    /// further.
    /// </summary>
    public static async void Run(SettingsContext ctx, Func<Task> work)
    {
        try { await work(); }
        catch (Exception e) { Dialogs.Confirm(ctx.Sheets, "That didn't work", CloudMessages.Describe(e), "OK", () => Task.CompletedTask, false); }
    }
}
