/*
 * Builds the Settings screen for the current workspace from the Cloud snapshot in the context. For
 * a team it shows a header, a rename card, an invite card and a member roster; for Personal it
 * shows a header, synced counts and a card for creating or joining a team. Every cloud call's
 * failure goes through one shared fail action into a single error line at the bottom of the page.
 * Static fields hold the invite, its workspace, the invite role and the last code animated, so
 * they outlive each rebuild. TestHooks is emptied at the start of every Build, and the cards
 * refill it as they are made.
 */
using System.Numerics;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;

// The team screen of Settings: the workspace you are in right now.
//
// Teams are multiplayer. Personal is the same thing with one occupant, so it
// shares this page and differs only in what the content says.

internal static class PeoplePage {
    // Indexer assignment, so a colliding key goes to the newest registration.
    public static readonly Dictionary<string, Action> TestHooks = new();

    // Which workspace an invite is for. Going to another workspace should not
    // show this one's code.
    private static Guid? invitedTeam;
    // Only a code that has not been shown before should glide in; a page rebuild
    // (the page rebuilds on every cloud change) must not replay the motion.
    private static string? lastShownCode;

    // The role to invite as, kept for the session.
    private static TeamRole inviteRole = TeamRole.Member;

    // The newest unused invite for the workspace you are on, so leaving and
    // coming back does not orphan an unused code or need a fresh server row.
    private static Invite? invite;

    // Lets a test type a new workspace name and save it.
    public static Action<string>? TestRenameTeam;

    /// <summary>
    /// Joins with '|' the team id, its name, your role, each member as userId:role:profileName
    /// joined by commas, and the project, brand kit and look counts. With no team it is "none". For
    /// example, id X, name "Design", role Owner, two members with no profile names, 3 projects, 1
    /// kit and 0 looks gives "X|Design|Owner|u1:Owner:,u2:Member:|3|1|0". Billing status and invite
    /// state are not part of it.
    /// </summary>
    public static string Key(Cloud cloud) => cloud.Team is null
        ? "none"
        : $"{cloud.Team.Id}|{cloud.Team.Name}|{cloud.Role}|{string.Join(",", cloud.Members.Select(m => $"{m.UserId}:{m.Role}:{m.Profile?.Name}"))}|{cloud.Projects.Count}|{cloud.BrandKits.Count}|{cloud.Looks.Count}";

    public static UIElement Build(SettingsContext ctx) {
        var cloud = ctx.Cloud;
        // Cleared before any card registers, so every hook refers to a control from this build and
        // not an earlier one. When the early Loading return is taken, the hooks stay empty.
        TestHooks.Clear();

        var team = cloud.Team;
        // With no team yet there is nothing to describe, so only a spinner is shown.
        if (team is null) return Loading();

        var myRole = cloud.Role;
        // Starts empty and collapsed. The fail action below fills it in and shows it, and a later
        // failure replaces the text. Nothing in this build hides it again, so it stays until the
        // page is built anew.
        var error = SettingsChrome.ErrorLine("");
        error.Visibility = Visibility.Collapsed;
        Action<Exception> fail = e => {
            error.Text = CloudMessages.Describe(e);
            error.Visibility = Visibility.Visible;
        };

        var count = cloud.Members.Count;
        // A null role reads as "a member", the same as Member. For example, 3 members with you as
        // Admin gives "3 people · you're an admin".
        var youAre = myRole is TeamRole.Owner ? "the owner" : myRole is TeamRole.Admin ? "an admin" : myRole is TeamRole.Viewer ? "a viewer" : "a member";
        var subtitle = team.Personal
            ? "Only you. Your private space for syncing projects between your PCs."
            : $"{count} {(count == 1 ? "person" : "people")} · you're {youAre}";

        var title = UI.Text(team.DisplayName, 22, UI.Bold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var subText = UI.Text(subtitle, 12.5, null, Tokens.SecondaryText);
        subText.TextWrapping = TextWrapping.Wrap;
        var titles = UI.VStack(3, title, subText);
        titles.VerticalAlignment = VerticalAlignment.Center;

        // Three columns: the badge in column 0 at its own width, the titles taking the rest, and
        // the menu button at its own width on the right.
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(SettingsChrome.TeamBadge(team.DisplayName, team.Personal, 48));
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        if (!team.Personal) {
            // The only owner cannot leave without deleting the workspace, so for
            // them the leave item is left out of the menu.
            var canLeave = myRole != TeamRole.Owner || cloud.Members.Count(m => m.Role == TeamRole.Owner) > 1;
            // The menu is rebuilt each time it opens, but canLeave, team and role were fixed when
            // the page was built. Leave removes the current user only if UserId is known; if it is
            // not, confirming does nothing. Delete is shown to owners only. Both go through a
            // destructive confirmation before calling the cloud.
            Action<Border> openMenu = anchor => {
                var menu = new MenuFlyout();
                if (canLeave) menu.Items.Add(Item("Leave Workspace…", () => Dialogs.Confirm(ctx.Sheets, $"Leave {team.Name}?", "Your local copies stay on this PC, but stop syncing.", "Leave", async () => { if (cloud.UserId is { } id) await cloud.RemoveAsync(id, team.Id); }, destructive: true)));
                if (myRole == TeamRole.Owner) menu.Items.Add(Item("Delete Workspace…", () => Dialogs.Confirm(ctx.Sheets, $"Delete {team.Name}?", "Shared projects, links, the library and comments are deleted for everyone. Local copies stay on each PC.", "Delete Workspace", () => cloud.DeleteTeamAsync(team.Id), destructive: true)));
                if (menu.Items.Count > 0) menu.ShowAt(anchor);
            };
            var more = SettingsChrome.IconButton("ellipsis.circle", "Leave or delete this workspace", openMenu);
            // Opens the same menu, anchored to the ellipsis button, without a click.
            TestHooks["teammenu"] = () => openMenu(more);
            Grid.SetColumn(more, 2);
            header.Children.Add(more);
        }

        // The order is header, then the body for the workspace kind, then the shared error line
        // last.
        var children = new List<UIElement> { header };
        if (team.Personal) children.AddRange(PersonalBody(ctx));
        else children.AddRange(TeamBody(ctx, team, myRole, fail));
        children.Add(error);

        // Personal is titled "Overview" and a team "People"; the same header and error line appear
        // in both.
        return SettingsChrome.Page(team.Personal ? "Overview" : "People", [.. children]);
    }

    // The secondary column of every card here: a count. Secondary, right-aligned,
    // one line.
    private static TextBlock Count(int n) {
        // Shared by every count row, so all counts use the same size and colour.
        var t = UI.Text(n.ToString(), 12.5, null, Tokens.SecondaryText, true);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    // A summary that sends you to the page that edits it, rather than the page
    // editing it without telling you it did.
    private static UIElement SharedCard(Cloud cloud, string title, string? footer) {
        // Only the Projects row carries the Open button. The counts are read when the card is
        // built, so they change only when the page is built again.
        var open = UI.SecondaryButton("Open", () => Library.LibraryWindow.ShowTeam());
        return SettingsChrome.Card(title, footer, [
            SettingsChrome.Row("Projects", UI.HStack(10, Count(cloud.Projects.Count), open), null, "film.stack", true),
            SettingsChrome.Row("Brand kits", Count(cloud.BrandKits.Count), null, "paintpalette", true),
            SettingsChrome.Row("Looks", Count(cloud.Looks.Count), null, "wand.and.stars", false),
        ]);
    }

    // Personal has no teammates and no roster.
    private static IEnumerable<UIElement> PersonalBody(SettingsContext ctx) {
        var cloud = ctx.Cloud;

        // The footer stresses privacy because Personal has one occupant.
        yield return SharedCard(cloud, "Synced across your PCs", "Sign in on another PC and these are there too. Nobody else can see them.");

        // Two actions, so one card.
        var create = UI.AccentButton("Create…", () => Dialogs.NewTeam(ctx.Sheets, cloud), 28);
        create.Padding = new Thickness(14, 0, 14, 0);
        // The join dialog opens with an empty code, so the user types it.
        var join = UI.SecondaryButton("Enter Code…", () => Dialogs.Join(ctx.Sheets, cloud, ""));
        // These hooks open the same dialogs as the two buttons, with the same arguments.
        TestHooks["create"] = () => Dialogs.NewTeam(ctx.Sheets, cloud);
        TestHooks["join"] = () => Dialogs.Join(ctx.Sheets, cloud, "");

        yield return SettingsChrome.Card("Work with others", "A team workspace has its own projects, links, library and API keys. Personal always stays private.", [
            SettingsChrome.Row("Create a team workspace", create, "Invite people, share projects and edit together.", "person.2", true),
            SettingsChrome.Row("Join a workspace", join, "Got an invite code from a teammate?", "ticket", false),
        ]);
    }

    private static IEnumerable<UIElement> TeamBody(SettingsContext ctx, Team team, TeamRole? myRole, Action<Exception> fail) {
        var cloud = ctx.Cloud;
        // A null role, as well as a role CanManage rejects, gives the read-only name and no invite
        // card.
        var canManage = myRole is { } role && TeamRoleInfo.CanManage(role);

        // Those who manage the workspace can rename it; everyone else sees the name.
        {
            FrameworkElement value;
            if (canManage) {
                // TextField returns the laid-out field and the TextBox inside it; events go on the
                // box, layout on the field.
                var (field, box) = SettingsChrome.TextField("Workspace name", team.Name, 13, false);
                field.Width = 220;

                // The green check fades in next to the value when it saves.
                var saved = UI.Icon("checkmark.circle.fill", 15, new SolidColorBrush(Tokens.Hex(0x34C759)));
                saved.Opacity = 0;
                // The flag is captured by Save, one per build. It drops any save that starts while
                // a rename is still in flight.
                var saving = false;
                // Leaving the field or pressing Enter saves it.
                box.LostFocus += (_, _) => Save();
                box.KeyDown += (_, e) => {
                    if (e.Key == VirtualKey.Enter) {
                        e.Handled = true;
                        Save();
                    }
                };
                TestHooks["renameteam"] = Save;
                TestRenameTeam = text => { box.Text = text; Save(); };
                // Async void, so every failure is caught inside: fail shows it, and the box goes
                // back to the name the page was built with. On success the check fades in over
                // 0.15 s, stays for 1.5 s, then fades out over 0.3 s. Comparisons use team.Name
                // from this build's snapshot.
                async void Save() {
                    // Nothing left is a mistake, not a rename: put the name back.
                    var name = box.Text.Trim();
                    // For example "   " trims to "" and the box is refilled. "Design " trims to
                    // "Design" and is skipped if that is already the name.
                    if (name.Length == 0) { box.Text = team.Name; return; }
                    if (name == team.Name || saving) return;
                    saving = true;
                    try {
                        await cloud.RenameTeamAsync(team.Id, name);
                        Motion.Fade(saved, 1, 0.15);
                        await System.Threading.Tasks.Task.Delay(1500);
                        Motion.Fade(saved, 0, 0.3);
                    }
                    catch (Exception e) { fail(e); box.Text = team.Name; }
                    finally { saving = false; }
                }
                // The check sits after the field and starts transparent, so it takes its space
                // from the start.
                value = UI.HStack(6, field, saved);
            } else {
                value = UI.Text(team.Name, 12.5, null, Tokens.SecondaryText);
            }

            var footer = canManage
                ? "Everyone in the workspace sees the new name."
                : "Only owners and admins can rename the workspace.";
            // This card has no title, only the one row and a footer that depends on the role.
            yield return SettingsChrome.Card(null, footer, [SettingsChrome.Row("Workspace name", value, null, "character.cursor.ibeam", false)]);
        }

        // Only those who manage the workspace can invite.
        if (canManage) yield return InviteCard(ctx, team, fail);

        // A hairline goes between members and not after the last. For example, 3 members give 5
        // rows: member, line, member, line, member.
        var rows = new List<UIElement>();
        for (var i = 0; i < cloud.Members.Count; i++) {
            rows.Add(MemberRow(ctx, team, cloud.Members[i], myRole, fail));
            if (i < cloud.Members.Count - 1) {
                rows.Add(new Border { Height = 1, Background = Tokens.Hairline, Margin = new Thickness(52, 0, 0, 0) });
            }
        }
        yield return SettingsChrome.Card("People", null, [.. rows]);

        // Counts only, rather than three full grids of library below; the Open
        // button is the way to the library.
        yield return SharedCard(cloud, $"Shared in {team.DisplayName}", null);
    }

    /// <summary>
    /// A small active ring, shown until a team is known.
    /// </summary>
    private static UIElement Loading() {
        var ring = new ProgressRing { Width = 22, Height = 22, IsActive = true };
        return new Grid { Children = { ring } };
    }

    /// <summary>
    /// Wraps a plain action as a menu item, so each click runs it.
    /// </summary>
    private static MenuFlyoutItem Item(string text, Action tap) {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => tap();
        return item;
    }

    // Only owners and admins change a role or remove someone. The role is a chip
    // that opens a menu, so a change is one click from here.
    private static UIElement MemberRow(SettingsContext ctx, Team team, Member m, TeamRole? myRole, Action<Exception> fail) {
        var cloud = ctx.Cloud;
        // Marks your own row. It is what keeps you from getting a role menu for yourself.
        var me = m.UserId == cloud.UserId;
        var name = (m.Profile?.Name ?? "Someone") + (me ? " (you)" : "");

        var who = UI.VStack(1,
            UI.Text(name, 12.5, UI.Medium),
            UI.Text(m.Profile?.Email ?? "", 11, null, Tokens.SecondaryText));
        who.VerticalAlignment = VerticalAlignment.Center;

        // Only an owner can make someone else an owner.
        Func<TeamRole, bool> available = r => r != TeamRole.Owner || myRole == TeamRole.Owner;

        FrameworkElement roleControl;
        // There are three cases. A manager looking at someone else gets a menu chip. If that
        // person is an owner and the manager is not, it is plain text instead. Your own row, and
        // every row for non-managers, is plain secondary text.
        if (myRole is { } role && TeamRoleInfo.CanManage(role) && !me) {
            if (m.Role == TeamRole.Owner && myRole != TeamRole.Owner) {
                roleControl = UI.Text(TeamRoleInfo.Title(m.Role), 11.5, null, Tokens.SecondaryText);
            } else {
                var chip = UI.Text(TeamRoleInfo.Title(m.Role), 11.5);
                var holder = new Border {
                    Padding = new Thickness(8, 4, 8, 4),
                    CornerRadius = new CornerRadius(7),
                    Background = Tokens.Clear,
                    Child = UI.HStack(5, chip, UI.Icon("chevron.down", 8, Tokens.SecondaryText)),
                };
                Motion.Hover(holder, () => holder.Background = Tokens.PrimaryAt(0.08), () => holder.Background = Tokens.Clear);

                Action openRoles = () => {
                    var menu = new MenuFlyout();
                    // Lists every TeamRole that available allows, so non-owners never see Owner.
                    // The member's current role is checked. Picking an item calls SetRoleAsync,
                    // and a failure goes to the page's error line.
                    foreach (var r in Enum.GetValues<TeamRole>().Where(available)) {
                        var row = new ToggleMenuFlyoutItem { Text = TeamRoleInfo.Title(r), IsChecked = r == m.Role };
                        row.Click += async (_, _) => {
                            try { await cloud.SetRoleAsync(r, m.UserId, team.Id); } catch (Exception e) { fail(e); }
                        };
                        menu.Items.Add(row);
                    }
                    menu.Items.Add(new MenuFlyoutSeparator());
                    // Removal is always the last item, below a separator, and goes through a
                    // destructive confirmation.
                    menu.Items.Add(Item("Remove from Workspace…", () => Dialogs.Confirm(ctx.Sheets, $"Remove {m.Profile?.Name ?? "this person"} from {team.Name}?", "They lose access to the workspace's projects, links and library. You can invite them again later.", "Remove", () => cloud.RemoveAsync(m.UserId, team.Id), destructive: true)));
                    menu.ShowAt(holder);
                };
                holder.Tapped += (_, _) => openRoles();
                // TestHooks was cleared in Build, so only the first member row that gets a menu
                // registers here. This is unlike the indexer writes elsewhere, where the newest
                // wins.
                if (!PeoplePage.TestHooks.ContainsKey("rolemenu")) PeoplePage.TestHooks["rolemenu"] = openRoles;
                roleControl = holder;
            }
        } else {
            roleControl = UI.Text(TeamRoleInfo.Title(m.Role), 11.5, null, Tokens.SecondaryText);
        }

        // Avatar in the first column, name and email in the second, the role control on the right,
        // all centred in a 48-high row.
        var row = new Grid { Height = 48, Padding = new Thickness(12, 0, 12, 0), ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var avatar = SettingsChrome.Avatar(m.Profile, 28);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(avatar);
        Grid.SetColumn(who, 1);
        row.Children.Add(who);
        roleControl.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(roleControl, 2);
        row.Children.Add(roleControl);
        return row;
    }

    private static UIElement InviteCard(SettingsContext ctx, Team team, Action<Exception> fail) {
        var cloud = ctx.Cloud;
        // Moving to another workspace forgets the cached invite. Since only one team id is kept,
        // going from A to B and back to A shows no code for A.
        if (invitedTeam != team.Id) { invitedTeam = team.Id; invite = null; }

        // Draw replaces host's child in place, so the element returned here stays the same across
        // redraws. busy is shared by every redraw of this card.
        var host = new Border();
        var busy = false;
        // Rebuilds all of the card's contents. It runs once below, again after a role is picked,
        // and again after an invite is made, so the label, seat check and code always match the
        // current state.
        void Draw() {
            // The role the invite is for, with what that role can do.
            var label = UI.Text(TeamRoleInfo.Title(inviteRole) + " — " + TeamRoleInfo.Blurb(inviteRole), 12);
            var picker = new Border {
                Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(8),
                Background = Tokens.Field,
                Width = 270,
                Child = UI.Row(label, UI.Icon("chevron.down", 8, Tokens.SecondaryText), 8),
            };
            Motion.Hover(picker, () => picker.Background = Tokens.PrimaryAt(0.08), () => picker.Background = Tokens.Field);
            picker.Tapped += (_, _) => {
                var menu = new MenuFlyout();
                // Invites can be made only as Admin, Member or Viewer, never as Owner.
                foreach (var r in new[] { TeamRole.Admin, TeamRole.Member, TeamRole.Viewer }) {
                    var item = new ToggleMenuFlyoutItem { Text = TeamRoleInfo.Title(r) + " — " + TeamRoleInfo.Blurb(r), IsChecked = r == inviteRole };
                    // The pick is stored in the static inviteRole, so it carries over to later
                    // builds. Redrawing rechecks seats for the new role.
                    item.Click += (_, _) => { inviteRole = r; Draw(); };
                    menu.Items.Add(item);
                }
                menu.ShowAt(picker);
            };

            // Viewers are free; members and admins take a seat of the workspace's plan.
            var billing = Billing.Shared;
            var status = billing.Workspace;
            // Billing status is used only when it belongs to this workspace. Otherwise plan is
            // null, which means no seat limit, no seat count and no notice.
            var plan = status is not null && status.Team == team.Id ? status : null;
            // Full means a non-viewer role, a known plan, and SeatsUsed at or above Seats. For
            // example, 5 of 5 is full and 4 of 5 is not; a viewer is never full.
            var seatsFull = inviteRole != TeamRole.Viewer && plan is not null && !(plan.SeatsUsed < plan.Seats);

            // Uses the seatsFull and plan from the Draw that made it. When seats are full it makes
            // no invite and sets billing.Upgrade instead: Plans when the plan is not Team, and
            // Seats for this team when it is. Otherwise it creates an invite, keeps it in the
            // static field and redraws. busy drops taps while a request is out.
            Action make = async () => {
                if (busy) return;
                if (seatsFull && plan is not null) {
                    billing.Upgrade = plan.Plan != Plan.Team
                        ? new UpgradeReason.Plans()
                        : new UpgradeReason.Seats(team.Id);
                    return;
                }
                busy = true;
                try { invite = await cloud.CreateInviteAsync(team.Id, inviteRole); Draw(); }
                catch (Exception e) { fail(e); } finally { busy = false; }
            };
            // Once a code exists the button makes another one, and that one replaces the shown
            // code.
            var button = UI.SecondaryButton(invite is null ? "Create Invite Code" : "New Code", make);
            TestHooks["invite"] = make;
            var controls = UI.HStack(10, picker, button);

            var heading = new Grid();
            heading.Children.Add(UI.Text("Invite people", 13, UI.Semibold));
            // The seat count appears only on the Team plan; for example "1 of 1 seat used", with
            // "seats" for any other total.
            if (plan is not null && plan.Plan == Plan.Team) {
                var seats = UI.Text($"{plan.SeatsUsed} of {plan.Seats} {(plan.Seats == 1 ? "seat" : "seats")} used", 11.5, null, Tokens.SecondaryText, true);
                seats.HorizontalAlignment = HorizontalAlignment.Right;
                seats.VerticalAlignment = VerticalAlignment.Center;
                heading.Children.Add(seats);
            }

            var content = UI.VStack(10, heading, controls);

            // The notice and its text depend on the plan: Team offers a paid seat, Pro offers a
            // move to Team, and any other plan lists both plans. Every version also offers
            // inviting as a viewer.
            if (seatsFull && plan is not null) {
                var message = plan.Plan == Plan.Team
                    ? $"Every seat is taken. Add one (${PlanInfo.SeatMonthly(Plan.Team)}/mo) to invite a member or admin, or invite them as a viewer (free)."
                    : plan.Plan == Plan.Pro
                        ? $"Both Pro seats are taken. Move to Team for {PlanInfo.Seats(Plan.Team)} seats, or invite them as a viewer (free)."
                        : $"Members and admins need Pro ({PlanInfo.Seats(Plan.Pro)} seats) or Team ({PlanInfo.Seats(Plan.Team)} seats). Viewers can join for free.";
                var text = UI.Text(message, 11.5, null, Tokens.SecondaryText);
                text.TextWrapping = TextWrapping.Wrap;
                // Runs the same make action, which sets billing.Upgrade because seats are full.
                var upgrade = UI.AccentButton(plan.Plan == Plan.Team ? "Add a seat" : plan.Plan == Plan.Pro ? "Move to Team" : "Choose a plan", () => make(), 28);
                var notice = new Grid { ColumnSpacing = 10, Padding = new Thickness(10), CornerRadius = new CornerRadius(10), Background = Tokens.AccentAt(0.08) };
                notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                notice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var icon = UI.Icon("person.2", 14, Tokens.AccentBrush);
                icon.VerticalAlignment = VerticalAlignment.Center;
                notice.Children.Add(icon);
                Grid.SetColumn(text, 1);
                text.VerticalAlignment = VerticalAlignment.Center;
                notice.Children.Add(text);
                Grid.SetColumn(upgrade, 2);
                notice.Children.Add(upgrade);
                content.Children.Add(notice);
            }

            // Shown whenever a cached invite exists, even if the role picked now differs. The
            // "Joins as" line reads the code's own role.
            if (invite is { } code) {
                // The code, selectable, and a button that copies it together with
                // how to use it.
                var value = UI.Text(code.Code, 22, UI.Bold);
                value.FontFamily = Tokens.Mono;
                value.IsTextSelectionEnabled = true;
                var meta = UI.VStack(2,
                    UI.Text("Joins as " + TeamRoleInfo.Title(code.Role).ToLowerInvariant(), 11.5, UI.Medium),
                    UI.Text($"Expires {code.ExpiresAt.LocalDateTime:d MMM yyyy}", 11, null, Tokens.SecondaryText));
                meta.VerticalAlignment = VerticalAlignment.Center;
                var copy = UI.SecondaryButton("Copy Invite", () => {
                    var data = new DataPackage();
                    // The copied text holds both the join link and the bare code, so either way of
                    // joining works.
                    data.SetText($"Join my workspace on Alletra: open alletra://join/{code.Code} or enter code {code.Code} in Settings: click the workspace menu at the top, then Join with Invite Code….");
                    SafeClipboard.Set(data);
                }, symbol: "doc.on.doc");
                var bar = new Grid { ColumnSpacing = 12, Padding = new Thickness(12), CornerRadius = new CornerRadius(10), Background = Tokens.AccentAt(0.08) };
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bar.Children.Add(value);
                Grid.SetColumn(meta, 1);
                bar.Children.Add(meta);
                Grid.SetColumn(copy, 2);
                bar.Children.Add(copy);
                content.Children.Add(bar);

                // A fresh code glides in once; rebuilds of the page do not replay it.
                if (lastShownCode != code.Code) {
                    // Recorded as soon as the bar is drawn, so a redraw with the same code does
                    // not animate again.
                    lastShownCode = code.Code;
                    bar.Loaded += (_, _) => Motion.Enter(bar, new Vector3(0, -8, 0), 0.4, 0.85);
                }
            }
            // The card chrome wraps the content anew on every draw.
            host.Child = new Border { Padding = new Thickness(14), CornerRadius = new CornerRadius(12), Background = Tokens.Panel, BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1), Child = content };
        }
        // The first draw happens here, so the returned host already has its contents.
        Draw();
        return host;
    }
}
