/*
 * Builds the team capsule shown at rest and, on tap, a flyout menu that lists the user's teams
 * with commands to create or join one. Build reads the cloud state once to choose between a team
 * badge with a role summary and a sign-in or loading placeholder. A tap starts sign-in when signed
 * out and otherwise calls Open. Open builds a new flyout and menu from cloud.Teams on every call,
 * and picking a row writes cloud.TeamId. Action builds the two command rows at the bottom and runs
 * the callback it is given.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The workspace switcher — a capsule that shows which team is current
/// and lets you switch, create or join one. Opens as a flyout
/// anchored below the capsule.
/// </summary>
internal static class WorkspaceSwitcher
{
    // ── The capsule, at rest ─────────────────────────────

    public static UIElement Build(SettingsContext ctx)
    {
        // The capsule shows the state read at this moment; none of its text or marks are updated
        // afterwards.
        var cloud = ctx.Cloud;

        // Three columns: the mark at its natural size, labels filling the remaining width, and the
        // chevron at its natural size on the right.
        var grid = new Grid { ColumnSpacing = 9 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement mark;
        FrameworkElement labels;

        if (cloud.Team is { } team)
        {
            mark = SettingsChrome.TeamBadge(team.DisplayName, team.Personal);
            // Personal teams read "Only you". With a known role and three members it reads "<role
            // title> · 3 people"; with exactly one member the word is "person". Without a role the
            // line is empty.
            var detail = team.Personal ? "Only you"
                : cloud.Role is { } role ? $"{TeamRoleInfo.Title(role)} · {cloud.Members.Count} {(cloud.Members.Count == 1 ? "person" : "people")}"
                : "";

            labels = UI.VStack(1,
                UI.Text(team.DisplayName, 13, UI.Semibold),
                UI.Text(detail, 10.5, null, Tokens.SecondaryText));
        }
        else
        {
            // No team yet: a signed-in user sees "Loading…", a signed-out user sees "Sign in",
            // both over the same plus icon held in a fixed 30×30 box.
            var icon = UI.Icon("person.crop.circle.badge.plus", 20, Tokens.AccentBrush);
            icon.Width = 30;
            icon.Height = 30;
            mark = icon;

            labels = UI.VStack(1,
                UI.Text(cloud.IsSignedIn ? "Loading…" : "Sign in", 13, UI.Semibold),
                UI.Text("to work together", 10.5, null, Tokens.SecondaryText));
        }

        mark.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(mark);

        labels.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);

        var chevron = UI.Icon("chevron.up.chevron.down", 9.5, Tokens.SecondaryText);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);

        var button = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(11),
            Background = Tokens.PrimaryAt(0.04),
            BorderBrush = Tokens.Hairline,
            BorderThickness = new Thickness(1),
            Child = grid
        };

        // Hovering raises the tint from 0.04 to 0.07, and leaving restores the resting value used
        // in the initializer above.
        Motion.Hover(button,
            () => button.Background = Tokens.PrimaryAt(0.07),
            () => button.Background = Tokens.PrimaryAt(0.04));

        Motion.Pressable(button);

        button.Tapped += (_, _) =>
        {
            // While signed out, a tap only starts sign-in; the menu opens only for signed-in
            // users.
            if (!cloud.IsSignedIn) { ctx.StartSignIn(); return; }
            Open(ctx, button);
        };

        return button;
    }

    /// <summary>
    /// Opens the workspace menu as a flyout anchored below <paramref name="anchor"/>.
    /// </summary>
    public static void OpenFor(SettingsContext ctx, FrameworkElement anchor) => Open(ctx, anchor);

    // ── The menu ─────────────────────────────────────────

    private static void Open(SettingsContext ctx, FrameworkElement anchor)
    {
        var cloud = ctx.Cloud;
        // A fresh flyout on each open; the row and action handlers capture this instance so they
        // can hide it.
        var flyout = new Flyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom };
        var list = UI.VStack(2);

        var header = UI.Text("Workspaces", 11, UI.Semibold, Tokens.SecondaryText);
        header.Margin = new Thickness(8, 2, 0, 6);
        list.Children.Add(header);

        foreach (var team in cloud.Teams)
        {
            // The current team is found by comparing ids, and only that row gets the checkmark in
            // the third column.
            var current = team.Id == cloud.TeamId;
            var labels = UI.VStack(0, UI.Text(team.DisplayName, 12.5, UI.Medium));

            // A role subtitle is added only when a role is recorded for this team id and the team
            // is not personal, which matches the capsule's "Only you" rule.
            if (cloud.Roles.TryGetValue(team.Id, out var role) && !team.Personal)
            {
                labels.Children.Add(UI.Text(TeamRoleInfo.Title(role), 10.5, null, Tokens.SecondaryText));
            }

            labels.VerticalAlignment = VerticalAlignment.Center;

            var row = new Grid
            {
                Height = 36, Padding = new Thickness(8, 0, 8, 0), ColumnSpacing = 9,
                CornerRadius = new CornerRadius(7), Background = Tokens.Clear
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var mark = SettingsChrome.TeamBadge(team.DisplayName, team.Personal, 24);
            mark.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(mark);

            Grid.SetColumn(labels, 1);
            row.Children.Add(labels);

            if (current)
            {
                var check = UI.Icon("checkmark", 11, Tokens.AccentBrush);
                check.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(check, 2);
                row.Children.Add(check);
            }

            Motion.Hover(row,
                () => row.Background = Tokens.PrimaryAt(0.07),
                () => row.Background = Tokens.Clear);

            row.Tapped += (_, _) =>
            {
                // Assigning TeamId is the whole switch; the menu closes right after.
                cloud.TeamId = team.Id;
                flyout.Hide();
            };

            list.Children.Add(row);
        }

        list.Children.Add(new Border
        {
            Height = 1,
            Background = Tokens.Hairline,
            Margin = new Thickness(0, 5, 0, 5)
        });

        list.Children.Add(Action("New Workspace…", "plus", () =>
        {
            // The menu is hidden before the dialog opens, so the two are never shown together.
            flyout.Hide();
            Dialogs.NewTeam(ctx.Sheets, cloud);
        }));

        list.Children.Add(Action("Join with Invite Code…", "ticket", () =>
        {
            flyout.Hide();
            Dialogs.Join(ctx.Sheets, cloud);
        }));

        // A fixed width keeps rows the same size whatever the team names.
        list.Width = 252;
        flyout.Content = list;
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Builds a 28-high command row with an icon and a label; tapping anywhere on it runs tap, and
    /// hover tints it like the team rows.
    /// </summary>
    private static UIElement Action(string title, string symbol, Action tap)
    {
        var grid = new Grid
        {
            Height = 28, Padding = new Thickness(8, 0, 8, 0), ColumnSpacing = 8,
            CornerRadius = new CornerRadius(7), Background = Tokens.Clear
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = UI.Icon(symbol, 12, Tokens.Primary);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var label = UI.Text(title, 12.5);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        Motion.Hover(grid,
            () => grid.Background = Tokens.PrimaryAt(0.07),
            () => grid.Background = Tokens.Clear);

        // Each tap calls the callback directly; the callbacks passed in Open hide the flyout
        // themselves.
        grid.Tapped += (_, _) => tap();
        return grid;
    }
}
