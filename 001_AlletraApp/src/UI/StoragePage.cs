/*
 * Renders the Storage & Trash settings page from the current state of a Cloud object. Build starts
 * the trash and usage loads without waiting for them, so whatever Cloud holds at that moment is
 * drawn. Key folds the rendered fields into one string, so a caller can compare it between builds
 * to decide when to rebuild. The usage card turns byte totals into a proportional bar, a legend
 * and item counts. Each trash row offers Restore, and Delete Forever only for roles that can
 * manage the team; both refresh usage after they succeed.
 */
using Alletra.App.Theme;
using Alletra.App.UI.PlanViews;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;

// Settings → Storage & trash: what the cloud holds, and anything deleted in the last 30 days.
internal static class StoragePage
{
    /// <summary>
    /// Change-detection key covering every field this page renders, including the trash ids in
    /// order with who removed each; a field shown here but left out of the key would not trigger a rebuild when only it
    /// changes.
    /// </summary>
    public static string Key(Cloud cloud) => $"{cloud.Team?.Id}|{cloud.Team?.Name}|{cloud.Role}|{cloud.Usage?.MediaBytes}|{cloud.Usage?.LinkBytes}|{cloud.Usage?.Projects}|{cloud.Usage?.Library}|{cloud.Usage?.Links}|{string.Join(",", cloud.Trash.Select(t => t.Id + ":" + cloud.NameOf(t.DeletedBy)))}";

    public static UIElement Build(SettingsContext ctx)
    {
        var cloud = ctx.Cloud;
        // The combined task is discarded, so the page renders now with possibly missing usage
        // (shown as a spinner) or an empty trash, and the loads finish in the background.
        _ = Task.WhenAll(cloud.LoadTrashAsync(), cloud.LoadUsageAsync());

        return SettingsChrome.Page("Storage & Trash",
            $"What {cloud.Team?.DisplayName ?? "this workspace"} keeps in the cloud. Your projects themselves always live on your PC.",
            UsageCard(cloud), TrashCard(ctx));
    }

    // MARK: Usage

    private static UIElement UsageCard(Cloud cloud)
    {
        var usage = cloud.Usage;
        // Project bytes are media bytes minus library bytes, floored at zero: 500 media and 200
        // library give 300, and 100 media with 200 library gives 0.
        var projects = Math.Max(0, (usage?.MediaBytes ?? 0) - (usage?.LibraryBytes ?? 0));
        var library = usage?.LibraryBytes ?? 0;
        var links = usage?.LinkBytes ?? 0;
        // Floored at 1 so the fractions below never divide by zero when every size is 0.
        var denom = Math.Max(1, projects + library + links);

        var parts = new (string name, long size, Windows.UI.Color color)[]
        {
            ("Projects", projects, Tokens.Accent),
            ("Library", library, Tokens.Hex(0x30B0C7)),
            ("Shared videos", links, Tokens.Hex(0x33BD78))
        };

        var header = UI.HStack(6,
            UI.Text(WorkspaceKit.FileSize(usage?.TotalBytes ?? 0), 30, UI.Bold, null, true),
            UI.Text("in the cloud", 13, null, Tokens.SecondaryText));
        // Aligns the large total and the small caption along their bottom edge instead of
        // stretching or centring them.
        foreach (var t in header.Children.OfType<FrameworkElement>()) t.VerticalAlignment = VerticalAlignment.Bottom;

        // The spinner appears only while usage is still null, meaning the load has not produced
        // data yet.
        var note = UI.Row(header, usage is null ? new ProgressRing { Width = 14, Height = 14, IsActive = true } : null, 8);

        var bar = new Grid { Height = 10, ColumnSpacing = 2 };
        var used = 0D;
        var col = 0;
        // Each non-empty part gets a star-sized column equal to its share. For 300 project, 200
        // library and 0 link bytes, denom is 500, so the columns are 0.6 and 0.4 and links get no
        // segment.
        foreach (var (_, size, color) in parts)
        {
            if (size <= 0) continue;
            var fraction = (double)size / denom;
            used += fraction;
            // MinWidth 4 keeps a very small share visible as a sliver instead of collapsing it.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star), MinWidth = 4 });
            var seg = new Border { CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(color) };
            Grid.SetColumn(seg, col++);
            bar.Children.Add(seg);
        }
        // The trailing column takes whatever share is left. It is about 0 when parts exist, and 1
        // when all are zero, so the track then shows empty.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - used), GridUnitType.Star) });
        var track = new Border { Height = 10, CornerRadius = new CornerRadius(5), Background = Tokens.Field, Child = bar };

        var legend = UI.HStack(18);
        // Unlike the bar, the legend lists every part, including zero-sized ones.
        foreach (var (name, size, color) in parts)
            legend.Children.Add(UI.HStack(6,
                new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center },
                UI.Text(name, 11.5),
                UI.Text(WorkspaceKit.FileSize(size), 11.5, null, Tokens.SecondaryText)));

        var counts = new Grid { ColumnSpacing = 12 };
        var items = new (int? n, string label)[]
        {
            (usage?.Projects, "shared projects"),
            (usage?.Library, "library items"),
            (usage?.Links, "live links")
        };
        // Three equal star columns, one per count; a null count (usage not loaded) shows a dash.
        for (var i = 0; i < items.Length; i++)
        {
            counts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cell = UI.VStack(1, UI.Text(items[i].n?.ToString() ?? "–", 17, UI.Semibold, null, true), UI.Text(items[i].label, 11, null, Tokens.SecondaryText));
            Grid.SetColumn(cell, i);
            counts.Children.Add(cell);
        }

        var body = UI.VStack(14, note, track, legend,
            new Border { Height = 1, Background = Tokens.Hairline },
            counts);

        return new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            Background = Tokens.Panel,
            BorderBrush = Tokens.Hairline,
            BorderThickness = new Thickness(1),
            Child = body
        };
    }

    // MARK: Trash

    private static UIElement TrashCard(SettingsContext ctx)
    {
        var cloud = ctx.Cloud;

        UIElement[] rows;
        // With no trashed projects a single centred placeholder replaces the rows, so the card
        // never renders empty.
        if (cloud.Trash.Count == 0)
        {
            var empty = UI.HStack(10, UI.Icon("trash", 14, Tokens.TertiaryText), UI.Text("The trash is empty", 12.5, null, Tokens.SecondaryText));
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            rows = [
                new Border
                {
                    Padding = new Thickness(0, 22, 0, 22),
                    Child = empty
                }
            ];
        }
        else
        {
            // Every row but the last gets a divider: with three items, rows 0 and 1 draw one and
            // row 2 does not.
            rows = cloud.Trash.Select((p, i) => TrashRow(ctx, p, i < cloud.Trash.Count - 1)).ToArray();
        }

        return SettingsChrome.Card("Trash", "Projects stay in the trash for 30 days, then they're deleted for good along with their links. Copies on people's PCs aren't touched.", rows);
    }

    private static UIElement TrashRow(SettingsContext ctx, TrashedProject project, bool divider)
    {
        var cloud = ctx.Cloud;

        var thumb = new Border
        {
            Width = 46, Height = 30, CornerRadius = new CornerRadius(7), Background = Tokens.Field,
            Child = UI.Icon("film", 12, Tokens.SecondaryText)
        };
        ((FrameworkElement)thumb.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)thumb.Child).VerticalAlignment = VerticalAlignment.Center;

        // The current user sees "you"; anyone else is named through the cloud's name lookup.
        var by = project.DeletedBy == cloud.UserId ? "you" : cloud.NameOf(project.DeletedBy);
        var daysLeft = project.DaysLeft;
        // Singular "day" only at exactly 1. At 3 days or fewer the text turns orange.
        var schedule = UI.Text(
            $"Removed by {by} {LinkText.Relative(project.DeletedAt, DateTimeOffset.UtcNow)} · {daysLeft} {(daysLeft == 1 ? "day" : "days")} left",
            11, null, daysLeft <= 3 ? PlanKit.OrangeBrush : Tokens.SecondaryText);
        schedule.TextWrapping = TextWrapping.Wrap;

        var title = UI.Text(project.Name, 12.5, UI.Medium);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var meta = UI.VStack(2,
            title,
            schedule);
        meta.VerticalAlignment = VerticalAlignment.Center;

        // Declared before the actions so the local Run function can reach both buttons; purge
        // stays null for roles that can't manage.
        Border? restore = null;
        Border? purge = null;
        var actions = UI.HStack(8);
        restore = UI.SecondaryButton("Restore", () => Perform(() => cloud.RestoreProjectAsync(project.Id)));
        actions.Children.Add(restore);
        // Only roles that can manage the team get the permanent-delete button; restore is offered
        // to everyone. The purge runs in the confirm sheet, which stays open with the error if it fails.
        if (cloud.Role is { } role && TeamRoleInfo.CanManage(role))
        {
            purge = UI.SecondaryButton("Delete Forever", () => Dialogs.Confirm(ctx.Sheets, $"Delete “{project.Name}” for good?", "Its history, comments and links are deleted for everyone. Copies on people's PCs stay.", "Delete Forever", async () => { await cloud.PurgeProjectAsync(project.Id); await cloud.LoadUsageAsync(); }, true));
            ((TextBlock)purge.Child).Foreground = new SolidColorBrush(Tokens.Hex(0xFF453A));
            actions.Children.Add(purge);
        }

        // Run catches its own failures, so the task can be discarded without losing an exception.
        void Perform(Func<Task> work) { _ = Run(work); }

        async Task Run(Func<Task> work)
        {
            // OfType drops the null purge slot, so members without the delete button still dim
            // only Restore.
            var borders = new[] { restore, purge }.OfType<Border>();
            // Dims and disables the buttons for the duration so a second click can't start another
            // request while one is in flight.
            foreach (var b in borders) { b.Opacity = 0.5; b.IsHitTestVisible = false; }
            // Usage is reloaded only after the action succeeds, since restoring or purging changes
            // what the cloud holds.
            try { await work(); await cloud.LoadUsageAsync(); }
            catch (Exception ex) { Dialogs.Confirm(ctx.Sheets, "That didn't work", CloudMessages.Describe(ex), "OK", () => Task.CompletedTask); }
            // Buttons are re-enabled whether the action succeeded or the error sheet was shown.
            foreach (var b in borders) { b.Opacity = 1; b.IsHitTestVisible = true; }
        }

        // Three columns: the thumbnail and the actions take their natural width, and the title
        // block takes the remaining space between them.
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 10, 14, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(thumb);
        Grid.SetColumn(meta, 1);
        row.Children.Add(meta);
        actions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        var stack = UI.VStack(0, row);
        // The 72 left margin lines the divider up with the text: 14 padding plus the 46-wide
        // thumbnail plus 12 spacing.
        if (divider) stack.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, Margin = new Thickness(72, 0, 0, 0) });
        return stack;
    }
}
