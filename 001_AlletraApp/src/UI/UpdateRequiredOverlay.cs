/*
 * Covers the window with a dim backdrop and a centred card whenever Updates.Required holds a
 * version, and stays collapsed otherwise. The card explains the update and offers an install
 * button and a release-notes link, both tied to that required version. Refresh runs on Loaded and
 * on each Changed while loaded, and fades the overlay in only when it goes from collapsed to
 * visible. Taps on the overlay are marked handled so they stop there.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using static Alletra.App.Theme.Tokens;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI;

/// <summary>
/// The full screen card for the update this build cannot run without: it swallows taps on everything
/// underneath, so the only way on is to update.
/// </summary>
internal sealed class UpdateRequiredOverlay : Grid
{
    private readonly Updates updates = Updates.Shared;
    private readonly Border card;
    private readonly Button action;
    private readonly TextBlock body;
    private readonly HyperlinkButton notes;

    public UpdateRequiredOverlay()
    {
        // The 0xCC alpha gives a mostly opaque dark backdrop, and a non-null background makes the
        // whole grid hit-testable.
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0x08, 0x09, 0x0d));
        Visibility = Visibility.Collapsed;
        // A high z-index keeps the overlay above sibling elements in the same panel.
        Canvas.SetZIndex(this, 1000);

        var mark = UpdateText.BigIcon("arrow.down.circle.fill", 48, AccentBrush);
        var bubble = new Grid { Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center, Children = { mark } };
        body = Text("", 13, null, SecondaryText);
        body.TextAlignment = TextAlignment.Center;
        body.TextWrapping = TextWrapping.Wrap;
        body.MaxWidth = 340;
        var title = Text("Update required", 22, Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;

        action = new Button
        {
            Content = "Update Now",
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(22, 8, 22, 8),
            CornerRadius = new CornerRadius(9),
            Background = AccentBrush,
            Foreground = White,
        };
        action.Click += (_, _) => updates.Install();
        notes = new HyperlinkButton { Content = "What's new", HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 };
        notes.Click += (_, _) => updates.ShowReleaseNotes(updates.Required);

        var stack = VStack(18, bubble, VStack(8, title, body), action, notes);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        // The Z translation of 32 gives the ThemeShadow a depth to cast from.
        card = new Border
        {
            Padding = new Thickness(36), CornerRadius = new CornerRadius(22),
            Background = Tokens.Panel, BorderBrush = Hairline, BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = stack, Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(), Translation = new System.Numerics.Vector3(0, 0, 32),
        };
        Children.Add(card);
        // Handling Tapped here keeps taps inside the overlay from routing on to its ancestors.
        Tapped += (_, e) => e.Handled = true;

        Loaded += (_, _) => { updates.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => updates.Changed -= Refresh;
    }

    private void Refresh()
    {
        var version = updates.Required;
        if (version is null) { Visibility = Visibility.Collapsed; return; }
        // Recorded before the change so the fade plays once when the overlay appears, not on every
        // later Changed.
        var appeared = Visibility == Visibility.Collapsed;
        Visibility = Visibility.Visible;
        body.Text = $"Alletra {version} is out, and this version can no longer work with your workspace. Updating takes a few seconds, and your projects stay as they are.";
        action.Content = UpdateText.Button(updates, version);
        // Disabling the button while installing blocks a second Install call.
        action.IsEnabled = !updates.Installing;
        notes.Content = $"What's new in {version}";
        // Fade runs only on the collapsed-to-visible transition.
        if (appeared) Motion.Fade(this, 1, 0.25);
    }
}
