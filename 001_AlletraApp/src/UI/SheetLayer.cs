/*
 * A full-window overlay that shows one dialog card at a time above a dimmed scrim, fading both in
 * on Show and out on Close. A scrim tap or Escape closes it. The open flag is checked by Show's
 * callers, by Close and by the delayed teardown. So a Show that arrives during the close animation
 * cancels the teardown and keeps the new content.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Numerics;
using Windows.System;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI;

/// <summary>
/// Modal surface over the whole window. The card floats in light over a veil.
/// </summary>
internal sealed class SheetLayer : Grid
{
    private readonly Border scrim = new() { Background = Theme.Tokens.WhiteAt(0) };
    private readonly Border card = new()
    {
        CornerRadius = new CornerRadius(14), Background = Theme.Tokens.Raised,
        BorderBrush = Theme.Tokens.Hairline, BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
    };
    private bool open;

    public bool IsOpen => open;
    public event Action? Closed;

    public SheetLayer()
    {
        Visibility = Visibility.Collapsed;
        scrim.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x78, 0, 0, 0));
        scrim.Tapped += (_, _) => Close();
        Children.Add(scrim);

        card.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        // Lifting the card 32 units on Z gives the ThemeShadow a depth to cast from.
        card.Translation = new Vector3(0, 0, 32);
        Children.Add(card);
        KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape && open) { e.Handled = true; Close(); } };
    }

    public void Show(FrameworkElement content, double width)
    {
        card.Width = width;
        // The background is chosen again on every Show, so a theme change between dialogs is
        // picked up.
        card.Background = new SolidColorBrush(Theme.Tokens.IsDark ? Theme.Tokens.Hex(0x262626) : Theme.Tokens.Hex(0xFFFFFF));
        card.Padding = new Thickness(22);
        card.Child = content;
        open = true;
        Visibility = Visibility.Visible;

        scrim.Opacity = 0;
        Theme.Motion.Fade(scrim, to: 1, duration: 0.18);
        card.Opacity = 0;
        Theme.Motion.Fade(card, to: 1, duration: 0.16);
        Theme.Motion.Enter(card, from: new Vector3(0, 14, 0), response: 0.4, damping: 0.85, delay: 0, fromScale: 0.97);

        // Focus waits for Loaded because the content's TextBox is not in the visual tree until
        // then.
        content.Loaded += (_, _) => FocusFirst(content);
    }

    /// <summary>Focus lands in the first field, so a sheet opened by a key is usable without the mouse.</summary>
    private static bool FocusFirst(DependencyObject root)
    {
        // Depth-first walk in child order that stops at the first TextBox and selects its text, so
        // typing replaces a prefilled value. If the tree has no TextBox, it returns false and
        // focus is left alone.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox box)
            {
                box.Focus(FocusState.Programmatic);
                box.SelectAll();
                return true;
            }

            if (FocusFirst(child)) return true;
        }

        return false;
    }

    public void Close()
    {
        // A repeat call does nothing, so a scrim tap and Escape together close only once.
        if (!open) return;
        open = false;
        Theme.Motion.Fade(card, to: 0, duration: 0.12);
        Theme.Motion.Fade(scrim, to: 0, duration: 0.14);
        // Teardown waits 160 ms, just past the 0.12 s and 0.14 s fades. If Show reopened the sheet
        // meanwhile, open is true and the new content is kept. Closed fires only after a real
        // teardown.
        Onboarding.Kit.After(DispatcherQueue, 160, () =>
        {
            if (open) return;
            Visibility = Visibility.Collapsed;
            card.Child = null;
            Closed?.Invoke();
        });
    }
}
