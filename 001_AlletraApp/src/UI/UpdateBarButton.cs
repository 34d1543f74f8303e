/*
 * Shows a titlebar capsule for a waiting optional update and hides it when no version is known or
 * a required update is set. Refresh runs once in the constructor and then on each Changed while
 * the control is loaded. It picks the icon or a spinning ring, the label and the tooltip from
 * Installing, Downloading and UpdateText.Ready. Each press that finds no install running builds a
 * fresh menu from the current version. Hover only flips a flag and repaints the background tint.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using static Alletra.App.Theme.Tokens;
using static Alletra.App.Theme.UI;
using static Alletra.App.Theme.Motion;

namespace Alletra.App.UI;

/// <summary>
/// A quiet capsule in the titlebar row while an update is waiting: one click opens a menu to install it
/// or to read what's new.
/// </summary>
internal sealed class UpdateBarButton : Grid
{
    private readonly Updates updates = Updates.Shared;
    /// <summary>
    /// When true, the label is collapsed and only the 12-pixel glyph shows.
    /// </summary>
    private readonly bool compact;
    private readonly VectorIcon icon;
    private readonly ProgressRing ring;
    private readonly TextBlock label;
    /// <summary>
    /// Kept in a field so that Paint, which Refresh also calls, reapplies the tint that matches the
    /// current hover state.
    /// </summary>
    private bool hover;

    public UpdateBarButton(bool compact = false)
    {
        this.compact = compact;
        Height = 28;
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(11, 0, 11, 0);
        VerticalAlignment = VerticalAlignment.Center;

        icon = Theme.UI.Icon("arrow.down.circle.fill", 12, White);
        icon.FontWeight = Semibold;
        ring = new ProgressRing { Width = 12, Height = 12, IsActive = false, Visibility = Visibility.Collapsed, Foreground = White };
        // The icon and the ring share one 12×12 cell, and Refresh makes exactly one of them
        // visible.
        var glyph = new Grid { Width = 12, Height = 12, Children = { icon, ring } };
        label = Theme.UI.Text("Update", 12, Semibold, White);
        var content = Theme.UI.HStack(6, glyph, label);
        content.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(content);

        Hover(this, () => { hover = true; Paint(); }, () => { hover = false; Paint(); });
        Pressable(this, 0.96);
        Press(this, () =>
        {
            // No menu opens while an install runs, and every press builds a new flyout so its
            // texts match the current version.
            if (!updates.Installing) Menu().ShowAt(this, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
        });
        Accessible(this, "Update", () => { });
        Loaded += (_, _) => { updates.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => updates.Changed -= Refresh;
        // Running Refresh here sets the visibility and texts before the first Loaded event.
        Refresh();
    }

    /// <summary>The update menu: install the waiting version, or show its release notes.</summary>
    private MenuFlyout Menu()
    {
        // A null Version becomes an empty string, so Ready and the item texts get a non-null
        // value.
        var version = updates.Version ?? "";
        var ready = UpdateText.Ready(updates, version);
        var flyout = new MenuFlyout();
        var install = new MenuFlyoutItem { Text = ready ? $"Restart and Install Alletra {version}" : $"Install Alletra {version}…" };
        install.Click += (_, _) => updates.Install();
        var notes = new MenuFlyoutItem { Text = $"What's New in {version}" };
        notes.Click += (_, _) => updates.ShowReleaseNotes(version);
        flyout.Items.Add(install);
        flyout.Items.Add(notes);
        return flyout;
    }

    /// <summary>
    /// Mixes in 10% white over the accent while hovered; at 0 the background is the plain accent.
    /// </summary>
    private void Paint() => Background = new SolidColorBrush(Theme.UI.Blend(Accent, Microsoft.UI.Colors.White, hover ? 0.1 : 0));

    private void Refresh()
    {
        // The capsule stays hidden while Required holds a version, even if Version is set.
        var show = updates.Version is not null && updates.Required is null;
        Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        var version = updates.Version!;
        var ready = UpdateText.Ready(updates, version);
        // The ring spins while installing, or while downloading a version that isn't ready yet;
        // for example, Downloading true with ready true shows the icon and "Restart to Update".
        var spin = updates.Installing || (updates.Downloading && !ready);
        icon.Symbol = ready ? "arrow.clockwise.circle.fill" : "arrow.down.circle.fill";
        icon.Visibility = spin ? Visibility.Collapsed : Visibility.Visible;
        ring.Visibility = spin ? Visibility.Visible : Visibility.Collapsed;
        ring.IsActive = spin;
        // Installing is tested first, so its label wins over the downloading and ready labels.
        label.Text = updates.Installing ? (ready ? "Restarting…" : "Downloading…")
            : spin ? "Downloading…"
            : ready ? "Restart to Update"
            : "Update";
        label.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        ToolTipService.SetToolTip(this, updates.Installing
            ? $"Alletra restarts on its own as soon as {version} is downloaded."
            : spin ? $"Downloading Alletra {version}…"
            : ready ? $"Alletra {version} is downloaded. Restart to start using it."
            : $"Alletra {version} is out.");
        // Called last so the new state keeps the current hover tint.
        Paint();
    }
}
