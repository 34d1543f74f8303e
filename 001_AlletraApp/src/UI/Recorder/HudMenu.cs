using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;

namespace Alletra.App.UI.Recorder;

using Control = Microsoft.UI.Xaml.Controls.Control;

// The HUD's menu, in one style: a width between 248 and 360, 4px of room top
// and bottom, a near-black dark panel with its 1px hairline, 10px corners,
// dark theme. The flyout stops growing -- an item too long for it is cut
// rather than widening the panel.
internal static class HudMenu
{
    // Labels longer than this are cut to 43 characters and an ellipsis.
    private const int LongestText = 44;

    public static MenuFlyout Create()
    {
        // The style targets the presenter, so these setters size and color the panel itself rather
        // than each item.
        Style framePresenter = new(typeof(MenuFlyoutPresenter));
        framePresenter.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 248d));
        // Capped width; what no longer fits is cut, in HudMenu.Short.
        framePresenter.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 360d));
        framePresenter.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
        framePresenter.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0, 4, 0, 4)));
        framePresenter.Setters.Add(new Setter(FrameworkElement.RequestedThemeProperty, ElementTheme.Dark));
        // Alpha 247 of 255 leaves the panel about 97% opaque.
        framePresenter.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(247, 0x24, 0x24, 0x27))));
        // Alpha 255 * 36 / 255 is 36, so the hairline is white at about 14% opacity.
        framePresenter.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(255 * 36 / 255, 0xFF, 0xFF, 0xFF))));
        framePresenter.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));

        MenuFlyout menu = new() { MenuFlyoutPresenterStyle = framePresenter, AreOpenCloseAnimationsEnabled = true };
        menu.Opening += (_, _) =>
        {
            // A submenu's theme is its own, not the menu's: stated, or it
            // follows Windows' theme.
            foreach (MenuFlyoutSubItem sub in menu.Items.OfType<MenuFlyoutSubItem>())
                sub.RequestedTheme = ElementTheme.Dark;
        };
        return menu;
    }

    public static void Header(MenuFlyout menu, string text)
    {
        // Disabled so a header can never be clicked, and not a tab stop so keyboard focus skips
        // it.
        menu.Items.Add(new MenuFlyoutItem
        { Text = text, IsEnabled = false, FontSize = 12, FontWeight = FontWeights.SemiBold,
          IsTabStop = false, Padding = new Thickness(11, 6, 11, 3) });
    }

    public static void Note(MenuFlyout menu, string text)
    {
        menu.Items.Add(new MenuFlyoutItem { Text = text, IsEnabled = false, Padding = Item });
    }

    // A checkable choice; chosen marks the value currently set.
    public static void Choice(MenuFlyout menu, string text, bool chosen, Action pick)
    {
        // The label is cut; the full text stays in a tooltip and the
        // accessible name.
        ToggleMenuFlyoutItem item = new() { Text = Short(text), IsChecked = chosen, Padding = Item };
        // The tooltip is added only when Short actually cut the label.
        if (item.Text != text) ToolTipService.SetToolTip(item, text);
        AutomationProperties.SetName(item, text);
        item.Click += (_, _) => pick();
        menu.Items.Add(item);
    }

    public static void Toggle(MenuFlyout menu, string text, bool on, Action<bool> set, bool enabled = true)
    {
        ToggleMenuFlyoutItem item = new() { Text = text, IsChecked = on, IsEnabled = enabled, Padding = Item };
        // Click runs after the item has flipped, so IsChecked already holds the new state passed
        // to set.
        item.Click += (_, _) => set(item.IsChecked);
        menu.Items.Add(item);
    }

    // A plain command that closes the menu.
    public static void Action(MenuFlyout menu, string text, Action act)
    {
        MenuFlyoutItem item = new() { Text = text, Padding = Item };
        item.Click += (_, _) => act();
        menu.Items.Add(item);
    }

    public static void Submenu(MenuFlyout menu, string title, string chosen, IEnumerable<(string Text, bool Chosen, Action Pick)> choices)
    {
        // The row shows the current value beside its title, e.g. "Quality · High", so it can be
        // read without opening the submenu.
        MenuFlyoutSubItem sub = new() { Text = title + " · " + chosen, Padding = Item };
        // A process-unique group per submenu, so opening a second one cannot
        // dim the first one's radio marks.
        string group = "g" + Guid.NewGuid().ToString("N");
        // With no choices the submenu still appears, just with nothing in it.
        foreach ((string text, bool wasChosen, Action pick) in choices)
        {
            // Only the entries whose Chosen is true start checked; the group then keeps at most
            // one checked as the user picks.
            RadioMenuFlyoutItem radio = new() { Text = text, GroupName = group, IsChecked = wasChosen, Padding = Item };
            radio.Click += (_, _) => pick();
            sub.Items.Add(radio);
        }
        menu.Items.Add(sub);
    }

    public static void Separator(MenuFlyout menu) => menu.Items.Add(new MenuFlyoutSeparator());

    // A label past LongestText keeps its first 43 characters and ends in an
    // ellipsis.
    private static string Short(string text) => text.Length <= LongestText
        ? text
        : text[..43].TrimEnd() + "…";

    // The menu's one padding, so every row shares a height.
    private static readonly Thickness Item = new(11, 6, 11, 7);
}
