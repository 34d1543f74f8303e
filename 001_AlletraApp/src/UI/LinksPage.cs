/*
 * Builds the settings page that lists a workspace's share links, with filter chips, a search box
 * and per-link actions. Three static fields hold the kind filter, the turned-off toggle and the
 * search text, so they persist across rebuilds of the page. Build wires chips and search so that
 * each change updates that state and then redraws the list through the local Rows function. Row
 * draws one link, and its ⋯ button opens LinkMenu, which sends each edit through the Cloud update
 * and revoke calls.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Alletra.App.Theme;

namespace Alletra.App.UI;

/// <summary>The <c>LinksPage</c>: one row per share link, with its numbers and a menu to
/// change it or turn it off.</summary>
internal static class LinksPage
{
    /// <summary>
    /// Null means every kind is shown; a value limits the list to links of that kind.
    /// </summary>
    private static LinkKind? filter;
    private static bool showOff;

    private static string query = "";

    public static UIElement Build(SettingsContext ctx)
    {
        var cloud = ctx.Cloud;
        // The load is started without awaiting it, so the first Rows call draws whatever
        // cloud.Links holds at that moment.
        cloud.LoadLinksAsync();

        var list = new Border();
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        // Each chip's selected look is fixed when it is created, so any click clears and recreates
        // the whole chip row before redrawing the list.
        void Chips()
        {
            chips.Children.Clear();
            chips.Children.Add(WorkspaceKit.Chip("All", null, Tokens.Accent, filter == null, () =>
            {
                filter = null;
                Chips();
                Rows();
            }));
            foreach (var kind in Enum.GetValues<LinkKind>())
            {
                chips.Children.Add(WorkspaceKit.Chip(LinkKindInfo.Title(kind), LinkKindInfo.Symbol(kind), WorkspaceKit.Tint(kind), filter == kind, () =>
                {
                    filter = kind;
                    Chips();
                    Rows();
                }));
            }
            // "Turned off" links are dimmed among the rest, so the owner can find one to switch back on.
            var off = WorkspaceKit.Chip("Turned off", "eye.slash", Tokens.Accent, showOff, () =>
            {
                showOff = !showOff;
                Chips();
                Rows();
            });
            off.Margin = new Thickness(8, 0, 0, 0);
            chips.Children.Add(off);
        }

        // A link passes only if all three tests hold: it is live or turned-off links are shown, it
        // matches the kind filter when one is set, and it matches the query. The title test
        // ignores case, while the slug test lowercases only the query, so "Promo" finds slug
        // "promo-cut". A null slug counts as empty and never matches a non-empty query.
        IEnumerable<ShareLink> Shown() => cloud.Links
            .Where(l =>
                (showOff || l.IsLive) &&
                !(filter is LinkKind k && l.Kind != k) &&
                (query.Length == 0
                    || l.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || (l.Slug ?? "").Contains(query.ToLowerInvariant())));

        void Rows()
        {
            var shown = Shown().ToList();
            // The empty message depends on whether the workspace has no links at all or only the
            // filters hide them.
            if (shown.Count == 0)
                list.Child = WorkspaceKit.Empty("link",
                    cloud.Links.Count == 0 ? "No links yet" : "Nothing matches",
                    cloud.Links.Count == 0
                        ? "Open a project and use Share to create a review, public or private link."
                        : "Try another filter.");
            else list.Child = SettingsChrome.Card(null, null, shown.Select((l, i) => Row(ctx, l, i < shown.Count - 1)).ToArray());
        }

        Chips();

        // The chips take the auto column, and the search box sits right-aligned in the star
        // column, capped at 200 wide.
        var bar = new Grid { ColumnSpacing = 12 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
        bar.Children.Add(chips);
        // The field starts from the saved query, so a rebuilt page keeps both the search text and
        // the filtering it implies.
        var search = LibraryParts.SearchField("Search links", q => { query = q; Rows(); }, query);
        search.MaxWidth = 200;
        search.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(search, 1);
        bar.Children.Add(search);

        Rows();

        return SettingsChrome.Page(
            "Links",
            "Every video shared from " + (cloud.Team?.DisplayName ?? "this workspace") +
            ". Turn one off, change who can watch, or copy an embed code.",
            bar, list);
    }

    /// <summary>
    /// Joins the team, the role and each link's shown fields into one string, so two keys are equal
    /// only when all of those values match, in the same link order.
    /// </summary>
    public static string Key(Cloud cloud) =>
        cloud.Team?.Id + "|" + cloud.Team?.Name + "|" + cloud.Role + "|" +
        string.Join(",", cloud.Links.Select(l =>
            l.Id + ":" + l.Kind + ":" + l.RevokedAt + ":" + l.ExpiresAt + ":" +
            l.AllowComments + ":" + l.AllowDownload + ":" + l.Indexable + ":" + l.Slug + ":" + l.ViewCount + ":" + l.Title));

    private static UIElement Row(SettingsContext ctx, ShareLink link, bool divider)
    {
        var cloud = ctx.Cloud;

        // An empty title shows as "Untitled" so the row never has a blank first line.
        var title = Theme.UI.Text(link.Title.Length == 0 ? "Untitled" : link.Title, 12.5, Theme.UI.Medium);
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var url = Theme.UI.Text(link.Url.ToString().Replace("https://", ""), 10.5, null, color: Tokens.SecondaryText);
        url.FontFamily = Tokens.Mono;
        url.TextTrimming = TextTrimming.CharacterEllipsis;

        // Empty parts are dropped before joining, so a missing creator name or lifetime text
        // leaves no stray " · " separator.
        var details = Theme.UI.Text(string.Join(" · ", new[]
        {
            LinkText.Stats(link), cloud.NameOf(link.CreatedBy),
            link.CreatedAt.LocalDateTime.ToString("MMM d, yyyy"),
            LinkText.Life(link),
        }.Where(x => !string.IsNullOrEmpty(x))), 10.5, color: Tokens.TertiaryText);
        details.TextTrimming = TextTrimming.CharacterEllipsis;

        var text = Theme.UI.VStack(2, title, url, details);
        text.VerticalAlignment = VerticalAlignment.Center;

        // Turned-off links are drawn at 0.55 opacity. They can only appear in the list when the
        // Turned off chip is on.
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 10, 14, 10), Opacity = link.IsLive ? 1 : 0.55 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = WorkspaceKit.Badge(link.Kind, link.IsLive, 32);
        badge.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(badge);

        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // On a link somebody else made, you can still copy it — just not change it.
        if (link.IsLive)
        {
            var actions = Theme.UI.HStack(2, WorkspaceKit.CopyButton(() => link.Url.ToString(), "Copy link", "doc.on.doc"));
            if (link.Kind == LinkKind.Public)
                actions.Children.Add(WorkspaceKit.CopyButton(() => link.EmbedCode, "Copy embed code", "chevron.left.forwardslash.chevron.right"));

            // The ⋯ button appears only for the link's creator or for a role that TeamRoleInfo
            // allows to manage.
            if (link.CreatedBy == cloud.UserId || cloud.Role is { } r && TeamRoleInfo.CanManage(r))
                actions.Children.Add(MoreButton(ctx, link));

            actions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actions, 2);
            row.Children.Add(actions);
        }

        Motion.Hover(row, () => row.Background = Tokens.PrimaryAt(0.03), () => row.Background = Tokens.Clear);
        var stack = Theme.UI.VStack(0, row);
        // The 58 left margin is 14 padding plus the 32 badge plus 12 column spacing, so the
        // hairline starts under the text column.
        if (divider) stack.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, Margin = new Thickness(58, 0, 0, 0) });
        return stack;
    }

    private static FrameworkElement MoreButton(SettingsContext ctx, ShareLink link)
    {
        var icon = Theme.UI.Icon("ellipsis.circle", 14, Tokens.Primary);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var host = new Border
        {
            Width = 26, Height = 26, Background = Tokens.Clear, Child = icon,
            CornerRadius = new CornerRadius(7),
        };
        ToolTipService.SetToolTip(host, "More");
        Motion.Hover(host, () => host.Background = Tokens.PrimaryAt(0.08), () => host.Background = Tokens.Clear);
        // The menu is built fresh on each press, so it reflects the link's values at that moment.
        Theme.UI.Press(host, () => LinkMenu(ctx, link).ShowAt(host));
        Theme.UI.Accessible(host, "More", () => { });
        return host;
    }

    /// <summary>Every row's ⋯ button opens this.</summary>
    public static MenuFlyout LinkMenu(SettingsContext ctx, ShareLink link, Action? changed = null)
    {
        var cloud = ctx.Cloud;
        // Runs an edit through WorkspaceKit.Run and, after it completes, notifies the caller
        // through changed.
        void Do(Func<Task> work)
        {
            WorkspaceKit.Run(ctx, async () => { await work(); changed?.Invoke(); });
        }

        var flyout = new MenuFlyout();
        flyout.Items.Add(WorkspaceKit.Item("Copy Link", () => WorkspaceKit.Copy(link.Url.ToString())));
        if (link.Kind == LinkKind.Public)
            flyout.Items.Add(WorkspaceKit.Item("Copy Embed Code", () => WorkspaceKit.Copy(link.EmbedCode)));
        flyout.Items.Add(WorkspaceKit.Item("Open in Browser", () => SettingsChrome.Open(link.Url.ToString())));

        // Copy and open stay available to everyone. Every editing item below them appears only
        // when cloud.CanChange allows it.
        if (!cloud.CanChange(link)) return flyout;

        flyout.Items.Add(new MenuFlyoutSeparator());

        var kind = new MenuFlyoutSubItem { Text = "Change to" };
        // The submenu offers every kind except the current one.
        foreach (var k in Enum.GetValues<LinkKind>().Where(k => k != link.Kind))
            kind.Items.Add(WorkspaceKit.Item(LinkKindInfo.Title(k), () =>
            {
                // Switching to Private needs a password first, so it goes through a prompt
                // instead of updating at once.
                if (k != LinkKind.Private)
                    Do(() => cloud.UpdateLinkAsync(link, kind: k));
                else
                    Dialogs.Prompt(ctx.Sheets, "Choose a password", "People need it to watch. At least 4 characters.", "",
                        async p => { if (p.Length >= 4) await cloud.UpdateLinkAsync(link, kind: k, password: p); changed?.Invoke(); }, "Change");
            }));
        flyout.Items.Add(kind);

        // A password shorter than 4 characters makes no update.
        if (link.Kind == LinkKind.Private)
            flyout.Items.Add(WorkspaceKit.Item("Change Password…", () =>
                Dialogs.Prompt(ctx.Sheets, "New password", "Anyone using the old password will need the new one.", "",
                    async p => { if (p.Length >= 4) { await cloud.UpdateLinkAsync(link, password: p); changed?.Invoke(); } }, "Change")));

        if (link.Kind == LinkKind.Public)
            flyout.Items.Add(WorkspaceKit.Item("Change Link Name…", () =>
                Dialogs.Prompt(ctx.Sheets, "Link name", "Lowercase letters, numbers and dashes.", link.Slug ?? "",
                    async name =>
                    {
                        // The typed name is first passed through LinkText.Slug. It is saved only
                        // if the result is valid and not empty.
                        var slug = LinkText.Slug(name);
                        if (LinkText.SlugIsValid(slug) && slug.Length > 0) { await cloud.UpdateLinkAsync(link, slug: slug); changed?.Invoke(); }
                    }, "Change")));

        // Each kind has its own little settings.
        if (link.Kind == LinkKind.Public)
            flyout.Items.Add(WorkspaceKit.Toggle("Show in Search Engines", link.Indexable,
                on => Do(() => cloud.UpdateLinkAsync(link, indexable: on))));
        else
            flyout.Items.Add(WorkspaceKit.Toggle("Allow Comments", link.AllowComments,
                on => Do(() => cloud.UpdateLinkAsync(link, allowComments: on))));

        // On the free plan, the label names the paid requirement only while downloads are off.
        // Turning them on there sets Billing.Shared.Upgrade instead of updating the link, while
        // turning them off always updates.
        var free = Billing.Shared.Plan == Plan.Free;
        flyout.Items.Add(WorkspaceKit.Toggle(free && !link.AllowDownload ? "Allow Downloads (Paid Plans)" : "Allow Downloads", link.AllowDownload,
            on => { if (on && Billing.Shared.Plan == Plan.Free) Billing.Shared.Upgrade = new UpgradeReason.ForFeature(Feature.Downloads); else Do(() => cloud.UpdateLinkAsync(link, allowDownload: on)); }));

        var expires = new MenuFlyoutSubItem { Text = "Expires" };
        // Choosing Never also sets clearExpiry, so the update removes any existing expiry rather
        // than only passing LinkExpiryInfo's date.
        foreach (var e in Enum.GetValues<LinkExpiry>())
            expires.Items.Add(WorkspaceKit.Item(LinkExpiryInfo.Title(e), () =>
                Do(() => cloud.UpdateLinkAsync(link,
                    expiresAt: LinkExpiryInfo.Date(e),
                    clearExpiry: e == LinkExpiry.Never))));
        flyout.Items.Add(expires);

        flyout.Items.Add(new MenuFlyoutSeparator());
        // The revoke runs only after the destructive confirmation, and changed fires once it
        // completes.
        flyout.Items.Add(WorkspaceKit.Item("Turn Off Link", () =>
            Dialogs.Confirm(ctx.Sheets, "Turn off this link?",
                "Anyone who opens it sees that it has expired. Its video is deleted after 30 days.",
                "Turn Off", async () => { await cloud.RevokeLinkAsync(link); changed?.Invoke(); }, destructive: true), true));

        return flyout;
    }
}
