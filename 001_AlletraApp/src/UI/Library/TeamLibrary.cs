/*
 * Shows the selected team's shared projects as a grid of tiles, or a sign-in prompt when no one is
 * signed in. TeamLibrary throws away and rebuilds its whole content in Rebuild, swapping it into
 * one host border. Rebuild runs on construction, on Loaded, on a new search query, and while the
 * control is loaded whenever Cloud.Shared or Accounts.TeamProjectsHost raise Changed. Each
 * TeamProjectCard gets its download progress, local-copy flag and editor name from Rebuild. The
 * cards open, re-status or trash their project through those same two shared objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Alletra.App.UI.Library;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// "Team Projects" — the projects the selected team shares. Listing needs only the metadata; the bytes
/// go down on demand.
/// </summary>
sealed class TeamLibrary : Grid
{
    private readonly Cloud cloud = Cloud.Shared;
    /// <summary>
    /// Sole child of this grid; every rebuild replaces host.Child, so no earlier content needs
    /// clearing.
    /// </summary>
    private readonly Border host = new();
    /// <summary>
    /// True between Loaded and Unloaded. It stops queued rebuilds from running after the control
    /// has left the tree.
    /// </summary>
    private bool alive;

    public TeamLibrary(string query)
    {
        this.query = query;
        Children.Add(host);
        // The event subscriptions live here, paired with Unloaded, rather than in the constructor.
        // A control that is loaded and unloaded repeatedly then never holds more than one
        // subscription per event.
        Loaded += (_, _) =>
        {
            alive = true;
            cloud.Changed += OnChanged;
            Accounts.TeamProjectsHost.Changed += OnChanged;
            // The fetch runs off the UI thread and its result is not awaited. The Rebuild below
            // shows whatever projects cloud already holds, and fresher data reaches the screen
            // only through OnChanged.
            _ = Task.Run(async () => { if (cloud.IsSignedIn) await cloud.LoadProjectsAsync(); });
            Rebuild();
        };
        Unloaded += (_, _) => { alive = false; cloud.Changed -= OnChanged; Accounts.TeamProjectsHost.Changed -= OnChanged; };
        // Builds content immediately so the control is not blank before Loaded fires.
        Rebuild();
    }

    public void SetQuery(string text)
    {
        // Skips an identical query, so typing that leaves the text unchanged does not rebuild
        // every card and refetch its thumbnail.
        if (text == query) return;
        query = text;
        Rebuild();
    }
    private string query;

    /// <summary>
    /// Changed may be raised from a background task, so the rebuild is marshalled onto this
    /// control's dispatcher. If it runs after Unloaded, the alive check drops it.
    /// </summary>
    private void OnChanged() => DispatcherQueue?.TryEnqueue(() => { if (alive) Rebuild(); });

    private IEnumerable<CloudProject> Shown()
    {
        // Case-insensitive AND match of whole words as substrings. For example, "Blue  Sky"
        // becomes ["blue","sky"], so "Sky Blue Trailer" matches but "Blueprint" does not. A blank
        // or all-space query yields no words and shows every project.
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? cloud.Projects
            : cloud.Projects.Where(p => words.All(w => p.Name.ToLowerInvariant().Contains(w)));
    }

    private void Rebuild()
    {
        // Signed out: only the prompt is shown, with no header, error text or grid.
        if (!cloud.IsSignedIn)
        {
            host.Child = LibraryUI.EmptyState("person.2", "Work together",
                "Sign in to see projects your team shares, and to share yours.",
                "Sign In…", () => SettingsWindow.Show(SettingsSection.Account));
            return;
        }

        var stack = UI.VStack();
        stack.Children.Add(Header());

        // A host error is shown above the list instead of replacing it, so projects already known
        // stay visible.
        if (Accounts.TeamProjectsHost.Error is { } error)
        {
            var errorText = UI.Text(error, 12, color: new SolidColorBrush(Tokens.Hex(0xFF453A)));
            errorText.TextWrapping = TextWrapping.Wrap;
            errorText.Margin = new Thickness(28, 0, 28, 8);
            stack.Children.Add(errorText);
        }

        // Counts every project, not the filtered ones. A search with no matches therefore leaves
        // an empty grid rather than this empty-state message.
        if (cloud.Projects.Count == 0)
            stack.Children.Add(cloud.Team is { Personal: true }
                ? LibraryUI.EmptyState("square.and.arrow.up", "Nothing synced yet",
                    "Open a project and choose Share → Edit together → Personal. It shows up here on every PC you sign in to.")
                : LibraryUI.EmptyState("square.and.arrow.up", "Nothing shared yet",
                    "Open a project and choose Share → Edit together. It shows up here for everyone in " +
                    (cloud.Team?.DisplayName ?? "the workspace") + "."));
        else
        {
            // Tiles are laid out by AdaptiveGrid using the four numbers passed here.
            var grid = new AdaptiveGrid(220, 320, 20, 24) { Margin = new Thickness(28, 0, 28, 28) };
            // Read once per rebuild, so a card's progress is a snapshot and advances only when a
            // later Changed triggers another rebuild.
            var downloading = Accounts.TeamProjectsHost.Projects.Downloading;
            foreach (var project in Shown())
            {
                // A missing entry leaves progress null, which keeps the card's download overlay
                // off.
                double? fraction = downloading.TryGetValue(project.Id, out var value) ? value : null;
                var isLocal = Accounts.TeamProjectsHost.Projects.LocalCopy(project.Id) is not null;
                grid.Children.Add(new TeamProjectCard(
                    project, progress: fraction, isLocal: isLocal,
                    updatedBy: cloud.NameOf(project.UpdatedBy)));
            }

            stack.Children.Add(grid);
        }

        host.Child = stack;
    }
    private UIElement Header()
    {
        // Team switcher. When no team is chosen it reads "Choose a team".
        var label = UI.Text(cloud.Team?.DisplayName ?? "Choose a team", 12.5, UI.Medium);
        var picker = new Border
        {
            Width = 200, Height = 30, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(8),
            Background = Tokens.Field,
            Child = UI.Row(label, UI.Icon("chevron.down", 8, Tokens.SecondaryText)),
        };
        Motion.Hover(picker, () => picker.Background = Tokens.PrimaryAt(0.08), () => picker.Background = Tokens.Field);
        // The menu is rebuilt on every tap, so it lists cloud.Teams as they are at that moment.
        picker.Tapped += (_, _) =>
        {
            var flyout = new MenuFlyout();
            foreach (var team in cloud.Teams)
            {
                var item = new MenuFlyoutItem { Text = team.DisplayName };
                // Only sets the team id; the list refreshes when a Changed event leads to a
                // rebuild.
                item.Click += (_, _) => cloud.TeamId = team.Id;
                flyout.Items.Add(item);
            }
            flyout.ShowAt(picker);
        };

        // For example, one member gives "1 person" and three give "3 people". A personal team
        // shows no count.
        var count = UI.Text(cloud.Team is { Personal: true }
                ? "Only you · synced across your PCs"
                : $"{cloud.Members.Count} {(cloud.Members.Count == 1 ? "person" : "people")}",
            12, color: Tokens.SecondaryText);
        count.VerticalAlignment = VerticalAlignment.Center;

        var manage = cloud.Team is { Personal: true } ? UI.SecondaryButton("Create Team Workspace…", SettingsWindow.ShowNewWorkspace)
            : UI.SecondaryButton("Manage Workspace…", () => SettingsWindow.Show(SettingsSection.People));

        // Three columns: the picker, then a star column that lets the member count take the slack,
        // then the button pinned right.
        var grid = new Grid { ColumnSpacing = 10, Margin = new Thickness(28, 0, 28, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(picker);
        Grid.SetColumn(count, 1);
        grid.Children.Add(count);
        Grid.SetColumn(manage, 2);
        grid.Children.Add(manage);
        return grid;
    }
}

/// <summary>
/// One shared project — a tile, not a row: the thumbnail is the point, and because shared projects come
/// and go here you want twelve on a screen, not four. Name, editor and date sit under it.
/// </summary>
sealed class TeamProjectCard : StackPanel
{
    private readonly CloudProject project;
    private readonly Border thumb;
    private readonly Border ring;
    private bool hover;

    public TeamProjectCard(CloudProject project, double? progress, bool isLocal, string updatedBy)
    {
        this.project = project;
        Spacing = 8;
        Background = Tokens.Clear;

        // UniformToFill crops the thumbnail to fill the tile; the placeholder border underneath
        // stays visible until an image arrives.
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        var art = new Grid();
        art.Children.Add(new Border
        {
            Background = Tokens.PrimaryAt(0.05),
            Child = UI.Icon("film", 22, Tokens.TertiaryText),
        });
        art.Children.Add(image);
        // Started without awaiting, so a slow thumbnail does not hold up building the card.
        _ = LoadThumbnail(image);

        // Status + length ride on the thumbnail corner — info without taking a row of its own.
        var badges = UI.HStack(6);
        badges.HorizontalAlignment = HorizontalAlignment.Right;
        badges.VerticalAlignment = VerticalAlignment.Bottom;
        badges.Margin = new Thickness(8);
        // Drafts get no status badge. Approved gets one colour and every other non-draft status
        // gets the other.
        if (project.Status != ProjectStatus.Draft)
            badges.Children.Add(new Border
            {
                Padding = new Thickness(6, 3, 6, 3), CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(project.Status == ProjectStatus.Approved
                    ? Tokens.Hex(0x30D158) : Tokens.Hex(0xFF9F0A)),
                Child = UI.Text(ProjectStatusInfo.Title(project.Status), 10.5, UI.Semibold, Tokens.White),
            });
        badges.Children.Add(new Border
        {
            Padding = new Thickness(6, 3, 6, 3), CornerRadius = new CornerRadius(8), Background = Tokens.BlackAt(0.6),
            Child = UI.Text(LibraryUI.Duration(project.Duration), 10, UI.Semibold, Tokens.White, mono: true),
        });
        art.Children.Add(badges);

        // The overlay is built only when progress is non-null. Its value is fixed for this card
        // instance.
        if (progress is { } percent)
        {
            var progressRing = new ProgressRing
            {
                Width = 28, Height = 28, IsActive = true, IsIndeterminate = false,
                Minimum = 0, Maximum = 1, Value = Math.Max(0.02, percent),
            };
            var progressText = UI.Text($"Downloading {(int)(percent * 100)}%", 11, UI.Semibold, Tokens.White);
            progressText.HorizontalAlignment = HorizontalAlignment.Center;
            var progressCard = UI.VStack(6, progressRing, progressText);
            progressCard.HorizontalAlignment = HorizontalAlignment.Center;
            progressCard.VerticalAlignment = VerticalAlignment.Center;
            art.Children.Add(new Border { Background = Tokens.BlackAt(0.45), Child = progressCard });
        }

        // Drawn last over the art and not hit-testable, so the hover outline never blocks taps or
        // double-taps on the tile.
        ring = new Border { CornerRadius = new CornerRadius(10), IsHitTestVisible = false, BorderThickness = new Thickness(1) };
        art.Children.Add(ring);

        thumb = new Border { CornerRadius = new CornerRadius(10), Child = art, Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow() };
        Children.Add(thumb);

        // Local or not shows up as a small glyph.
        var sync = UI.Icon(isLocal ? "checkmark.circle.fill" : "icloud.and.arrow.down", 10,
            isLocal ? new SolidColorBrush(Tokens.Hex(0x30D158)) : Tokens.SecondaryText);
        ToolTipService.SetToolTip(sync, isLocal ? "On this PC" : "Double-click to download");

        var name = UI.Text(project.Name, 13, UI.Semibold);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Children.Add(UI.HStack(5, sync, name));
        Children.Add(UI.Text($"{updatedBy} · {LinkText.Relative(project.UpdatedAt, DateTimeOffset.UtcNow)}", 11, color: Tokens.SecondaryText));

        // Keeps the thumbnail at 16:10 of the card width; for example, a 320-wide card gets a
        // 200-high thumbnail.
        SizeChanged += (_, e) => thumb.Height = Math.Round(e.NewSize.Width * 10 / 16); // 16:10

        Motion.Hover(this, () => { hover = true; Paint(); }, () => { hover = false; Paint(); });
        // Handled stops the double-tap from bubbling up to parent controls. The open call is not
        // awaited.
        DoubleTapped += (_, e) => { e.Handled = true; _ = Accounts.TeamProjectsHost.OpenAsync(project); };
        // A fresh menu per right-click, placed at the pointer.
        RightTapped += (_, e) => { Menu(isLocal).ShowAt(this, e.GetPosition(this)); e.Handled = true; };
        Paint();
    }

    // The thumbnail lives on the server; it is fetched when the card is built and faded in once it arrives.
    private async Task LoadThumbnail(Image image)
    {
        // A null result leaves the placeholder icon showing.
        if (await Accounts.TeamProjectsHost.ThumbnailAsync(project) is { } bitmap)
        {
            image.Source = bitmap;
            // Opacity is zeroed before the fade so the image eases in instead of flashing at full
            // strength.
            image.Opacity = 0; Motion.Fade(image, 1, 0.2);
        }
    }

    private MenuFlyout Menu(bool isLocal)
    {
        var cloud = Cloud.Shared;

        var flyout = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = isLocal ? "Open" : "Download and Open" };
        open.Click += (_, _) => _ = Accounts.TeamProjectsHost.OpenAsync(project);
        flyout.Items.Add(open);

        // Disabled unless the user may edit this project's team, but every status is still listed.
        var status = new MenuFlyoutSubItem { Text = "Status", IsEnabled = cloud.CanEdit(project.TeamId) };
        foreach (var state in Enum.GetValues<ProjectStatus>())
        {
            var item = new MenuFlyoutItem { Text = ProjectStatusInfo.Title(state) };
            // Runs off the UI thread, and any exception is caught and discarded here.
            item.Click += (_, _) => _ = Task.Run(async () => { try { await cloud.SetStatusAsync(state, project.Id); } catch (Exception) { } });
            status.Items.Add(item);
        }
        flyout.Items.Add(status);

        // Trash: creator or an admin only.
        if (project.CreatedBy == cloud.UserId || cloud.Role is { } role && TeamRoleInfo.CanManage(role))
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
            var remove = new MenuFlyoutItem { Text = "Move to Trash" };
            remove.Foreground = new SolidColorBrush(Tokens.Hex(0xFF453A));
            remove.Click += (_, _) => _ = Task.Run(async () =>
            {
                try { await cloud.TrashProjectAsync(project.Id); } catch (Exception) { }
            });
            flyout.Items.Add(remove);
        }
        return flyout;
    }

    private void Paint()
    {
        ring.BorderBrush = hover ? Tokens.AccentBrush : Tokens.PrimaryAt(0.08);
        ring.BorderThickness = new Thickness(hover ? 2 : 1);
        var lift = hover ? 1.015f : 1f;
        // Scaling is centred on the tile, using its current size. While the card is still being
        // built that size is zero.
        thumb.CenterPoint = new System.Numerics.Vector3((float)thumb.ActualWidth / 2, (float)thumb.ActualHeight / 2, 0);
        Motion.Snappy(thumb, "Scale", new System.Numerics.Vector3(lift, lift, 1));
        // Raises the tile toward the viewer on hover so its ThemeShadow deepens; it drops back to
        // zero when the pointer leaves.
        Motion.Snappy(thumb, "Translation", new System.Numerics.Vector3(0, 0, hover ? 18 : 0));
    }
}
