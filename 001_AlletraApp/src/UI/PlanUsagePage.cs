/*
 * Builds the Plan & Usage settings page from the shared billing state and the cloud sign-in state.
 * Build starts a billing refresh without waiting for it, draws from whatever state is already
 * loaded, and then stacks the banner and the plan, film, credit, storage, tries, seat, usage and
 * activity cards in a fixed order. Each card is dropped when its data is missing or does not
 * apply. Key and StatusKey fold everything the page shows into one string, so a refresh that
 * changes the state can be told apart from one that changed nothing. The remaining helpers turn
 * numbers into text, build bars, legends and padded cards, and run the button actions.
 */
using System.Globalization;
using Alletra.App.Accounts;
using Alletra.App.Theme;
using Alletra.App.UI.PlanViews;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using G = Alletra.App.Theme.UI;
using static Alletra.App.UI.PlanViews.PlanKit;

namespace Alletra.App.UI;

/// <summary>
/// Plan & Usage: what's left, the plan, and exactly where the credits go, refreshed
/// when you open it. Signed out, it offers a free account; signed in, it shows the
/// plan, films, credits, storage, seats and recent activity.
/// </summary>
internal static class PlanUsagePage
{
    /// <summary>The billing state folded into what the page shows, so a refresh that
    /// changes it repaints the page and one that changed nothing doesn't.</summary>
    public static string Key(Cloud cloud) =>
        $"{cloud.IsSignedIn}|{cloud.Team?.Id}|{Billing.Shared.Plan}|{Billing.Shared.Loading}|{StatusKey(Billing.Shared.Personal)}|{StatusKey(Billing.Shared.Workspace)}|{StatusKey(Billing.Shared.SeatPool)}|{Billing.Shared.Activity?.Events.Count}|{Billing.Shared.Activity?.ByFeature.Count}";

    /// <summary>US long-form dates.</summary>
    private static string FormatDate(DateTimeOffset d, bool year = false)
    {
        // Converts to the machine's local time first, so a period end stored in UTC shows the
        // calendar day the user sees. The invariant culture keeps English month names whatever the
        // system locale.
        var local = d.LocalDateTime;
        return local.ToString(year ? "MMMM d, yyyy" : "MMMM d", CultureInfo.InvariantCulture);
    }

    public static UIElement Build(SettingsContext ctx)
    {
        // Every card reads this single shared Billing instance, so they all describe the same
        // snapshot of state.
        var billing = Billing.Shared;
        var cloud = ctx.Cloud;
        // The refresh is started but not awaited, so this build uses the state that is already
        // loaded. Results that arrive later reach the screen only when the page is built again.
        _ = billing.RefreshAsync();
        // A null status means nothing is loaded yet, and the caption falls back to generic
        // wording. Otherwise it reads as personal or names the workspace, using "This workspace"
        // when the team has no name.
        var status = billing.Status;
        var caption = status is null ? "Your plan, your credits and where they go."
            : status.Personal ? "Your own plan and credits."
            : $"{cloud.Team?.DisplayName ?? "This workspace"}'s plan, shared by everyone in it.";

        // Signed-out users get only the account offer, with none of the billing cards.
        if (!cloud.IsSignedIn)
            return SettingsChrome.Page("Plan & Usage", caption, SignedOut(ctx));

        var body = new List<UIElement>();
        // At most one banner is shown, and it always sits above the plan card.
        if (Banners(billing, status) is { } notice) body.Add(notice);
        body.Add(PlanCard(billing, status));
        body.Add(FilmsCard(billing));
        body.Add(CreditsCard(billing));
        if (StorageCard(billing, status) is { } storage) body.Add(storage);
        // The free-tries card appears only when the user's effective plan is Free.
        if (billing.Plan == Plan.Free) body.Add(TriesCard(billing));
        // The seats card needs a loaded status for a workspace; personal spaces never show it.
        if (status is { Personal: false }) body.Add(SeatsCard(billing, status));
        if (UsageCard(billing) is { } usage) body.Add(usage);
        if (ActivityCard(billing) is { } activity) body.Add(activity);

        return SettingsChrome.Page("Plan & Usage", caption, body.ToArray());
    }

    // MARK: - Signed out

    /// <summary>Signed out: explain the trial, then the way onto it.</summary>
    private static UIElement SignedOut(SettingsContext ctx)
    {
        var title = G.HStack(8,
            G.Text("Free", 28, G.Bold),
            G.Text("signed out", 13, null, Tokens.SecondaryText));
        // Bottom-aligns the large title and the small caption so they share a baseline-like edge.
        foreach (var c in title.Children.OfType<FrameworkElement>())
            c.VerticalAlignment = VerticalAlignment.Bottom;

        // A zero or negative count switches to the "sign in" wording. Otherwise the count is
        // pluralised, so 1 gives "1 more recording" and 3 gives "3 more recordings".
        var remaining = RecordingQuotaHost.Left;
        var quota = remaining <= 0 ? "Sign in to keep recording."
            : $"You can make {remaining} more recording{(remaining == 1 ? "" : "s")} before signing in.";
        var detail = $"Create a free account: unlimited videos, a Launch Film to try and " +
            $"{PlanCatalog.Numbers(Plan.Free).WelcomeCredits} AI credits. {quota} " +
            $"Free recordings stop at {PlanInfo.FreeRecordingLimit} and exports carry the " +
            $"Made with Alletra branding until you upgrade.";

        var buttons = G.HStack(8,
            G.AccentButton("Create Free Account", () =>
                SignInWindow.Show(null, SignInView.Start.Create)),
            G.SecondaryButton("Sign In", () =>
                SignInWindow.Show(null, SignInView.Start.SignIn)),
            G.SecondaryButton("Compare Plans", () =>
                Billing.Shared.Upgrade = new UpgradeReason.Plans()));

        return Pad(G.VStack(14, title, Wrapped(detail, 12.5), buttons), 16, card: true);
    }

    // MARK: - Building blocks

    private static Border Pad(UIElement content, double padding, bool card = false)
    {
        // Without the card flag this is only padding. With it, the content gets the rounded panel
        // look used by every card on the page.
        var panel = new Border { Padding = new Thickness(padding), Child = content };
        if (card)
        {
            panel.CornerRadius = new CornerRadius(12);
            panel.Background = Tokens.Panel;
            panel.BorderBrush = Tokens.Hairline;
            panel.BorderThickness = new Thickness(1);
        }
        return panel;
    }

    /// <summary>
    /// Returns a single banner, checked in order of urgency: a failed payment first, then a
    /// cancellation scheduled for the period end, then a plan that has already ended. A null status
    /// or none of these cases gives null.
    /// </summary>
    private static UIElement? Banners(Billing billing, BillingStatus? s)
    {
        if (s is null) return null;
        if (s.IsPastDue)
            return Banner("exclamationmark.triangle.fill", OrangeBrush,
                "Your last payment didn't go through",
                $"Update your card{(s.GraceEnds is { } g ? " by " + FormatDate(g) : "")} to keep " +
                $"{PlanInfo.Title(s.SubscribedPlan)}. After that " +
                $"{(s.Personal ? "you move" : "the workspace moves")} to Free.",
                s.CanManage ? "Update card" : null, () => Manage(billing, s));

        // The Free check keeps the banner away from a plan that is already on Free.
        if (s.CancelAtPeriodEnd && s.Plan != Plan.Free)
            return Banner("calendar.badge.exclamationmark", Tokens.AccentBrush,
                $"{PlanInfo.Title(s.Plan)} ends on {(s.PeriodEnd is { } e ? FormatDate(e, year: true) : "the period's end")}",
                "You keep everything until then. Bought credits stay after it ends.",
                s.CanManage ? "Keep " + PlanInfo.Title(s.Plan) : null, () => Manage(billing, s));

        // The status text is compared exactly, so only the lower-case values "canceled" and
        // "unpaid" match. The button is always shown here because it only opens the plan chooser.
        if ((s.Status == "canceled" || s.Status == "unpaid") && s.SubscribedPlan != Plan.Free)
            return Banner("arrow.uturn.backward.circle.fill", Tokens.AccentBrush,
                $"Your {PlanInfo.Title(s.SubscribedPlan)} plan has ended",
                "You're on Free now. Your projects, brands and bought credits are all still here.",
                "Upgrade again", () =>
                {
                    billing.Upgrade = new UpgradeReason.Plans();
                    return Task.CompletedTask;
                });
        return null;
    }

    private static UIElement Banner(
        string symbol, Brush tint, string title, string detail,
        string? action, Func<Task> run)
    {
        // Assumes the tint is a SolidColorBrush; any other brush type throws here. Its colour is
        // reused for the translucent fill and border below.
        var c = ((SolidColorBrush)tint).Color;
        var text = G.VStack(3,
            G.Text(title, 13, G.Semibold),
            Wrapped(detail, 12));

        // Three columns: the icon at its own width, the text filling the middle, and an optional
        // button at its own width.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = G.Icon(symbol, 18, tint);
        icon.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (action is not null)
        {
            // Declared as null first so the click handler can refer to the button it belongs to.
            // The handler runs only after the assignment has finished.
            Border? button = null;
            button = G.AccentButton(action, () =>
            {
                var label = (TextBlock)button!.Child!;
                RunBusy(button!, run);
            });
            button.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);
        }

        // Fill and border reuse the tint's RGB values, and the fill has a lower alpha than the
        // border, so each banner is a faint wash in its own colour.
        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            Child = grid,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, c.R, c.G, c.B)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x59, c.R, c.G, c.B)),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// Dims the button and blocks clicks while the action runs, so it can't be started twice. Any
    /// exception is swallowed, and the finally block always restores the button, even after a
    /// failure.
    /// </summary>
    private static async Task RunBusy(Border button, Func<Task> run)
    {
        button.Opacity = 0.5;
        button.IsHitTestVisible = false;
        try { await run(); }
        catch { }
        finally
        {
            button.Opacity = 1;
            button.IsHitTestVisible = true;
        }
    }

    private static TextBlock Wrapped(string text, double size, Brush? brush = null)
    {
        // Text defaults to the secondary colour and wraps, so long sentences fit the card's width.
        var label = G.Text(text, size, null, brush ?? Tokens.SecondaryText);
        label.TextWrapping = TextWrapping.Wrap;
        return label;
    }

    private static UIElement IconNote(
        string symbol, Brush tint, string text, double size, Brush? textBrush = null)
    {
        // The icon sits in an Auto column aligned to the top, so it stays level with the first
        // line when the text wraps.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = G.Icon(symbol, 13, tint);
        icon.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(icon);
        var label = Wrapped(text, size, textBrush);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    // MARK: - Your plan

    private static async Task Manage(Billing billing, BillingStatus s)
    {
        // Passes a null team for a personal space and the workspace's team otherwise, so the
        // billing portal opens for the account the status describes. Failures are ignored.
        try { await billing.ManageAsync(s.Personal ? null : s.Team); }
        catch { }
    }

    private static UIElement PlanCard(Billing billing, BillingStatus? status)
    {
        // With no status loaded, the card describes Free.
        var plan = status?.Plan ?? Plan.Free;
        // True when the space's own plan is Free but the user's effective plan is paid, meaning
        // the paid features come from a seat on another plan.
        var yours = plan == Plan.Free && billing.Plan != Plan.Free;

        // Starts hidden; the interval switch below fills it with the error message when the change
        // fails.
        var error = G.Text("", 11.5, null, OrangeBrush);
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;

        // The plan tag is added only for paid plans.
        var head = G.HStack(8, G.Text(PlanInfo.Title(plan), 28, G.Bold));
        if (plan != Plan.Free) head.Children.Add(ProTag(plan));
        foreach (var c in head.Children.OfType<FrameworkElement>())
            c.VerticalAlignment = VerticalAlignment.Bottom;

        var copy = G.VStack(3, head,
            G.Text(PlanLine(status, plan), 12.5, null, Tokens.SecondaryText));

        FrameworkElement? action = null;
        // Free gets an Upgrade button. A paid plan gets Manage billing only when the user may
        // manage it and a billing customer exists; otherwise the card has no button.
        if (plan == Plan.Free)
            action = G.AccentButton("Upgrade", () => billing.Upgrade = new UpgradeReason.Plans());
        else if (status is { CanManage: true, HasCustomer: true })
        {
            Border? manage = null;
            // The lambda captures manage after the assignment, which lets RunBusy dim this exact
            // button while the portal call runs.
            manage = G.SecondaryButton("Manage billing", () => RunBusy(manage!, () => Manage(billing, status)));
            action = manage;
        }

        var left = new Grid();
        left.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        left.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        left.Children.Add(copy);
        if (action is not null) { Grid.SetColumn(action, 1); action.VerticalAlignment = VerticalAlignment.Top; left.Children.Add(action); }

        var stack = G.VStack(14, left);

        if (yours) stack.Children.Add(IconNote("checkmark.seal.fill", CyanBrush,
            $"You're covered by a {PlanInfo.Title(billing.Plan)} plan you hold a seat in: its features, films and credits are yours everywhere you work.",
            12, CyanBrush));

        // Points out a personal plan that the workspace seat already covers. This depends on Plan
        // values comparing higher for bigger plans, so for example a site plan of Team greater
        // than an own plan of Pro triggers the note.
        if (plan != Plan.Free && billing.Personal?.Plan is { } own && own != Plan.Free
            && billing.Workspace?.Plan is { } site && site > own)
            stack.Children.Add(IconNote("info.circle", Tokens.SecondaryText,
                $"Your {PlanInfo.Title(site)} seat already includes everything in {PlanInfo.Title(own)}. You can cancel {PlanInfo.Title(own)} from Manage billing on your own space.",
                11.5));

        stack.Children.Add(new Border { Height = 1, Background = Tokens.Hairline });

        var numbers = new Grid { ColumnSpacing = 12 };
        var items = new List<(string, string)>();
        // Five figures, each a pair of big text and caption. For films, the allowance from the
        // status is preferred over the plan's default, and "film" is singular only when that
        // number is 1.
        items.Add((plan != Plan.Free ? $"{status?.Films?.Allowance ?? PlanInfo.Films(plan)}" : "1 to try",
            plan != Plan.Free ? ((status?.Films?.Allowance ?? PlanInfo.Films(plan)) == 1 ? "film a month" : "films a month") : "Launch Film"));
        items.Add((plan != Plan.Free ? $"{PlanInfo.Credits(plan)}" : $"{PlanInfo.Numbers(plan).WelcomeCredits}",
            plan == Plan.Free ? "credits to start" : "credits a month"));
        // The storage limit from the status wins. Otherwise the plan's catalogue size is used, and
        // a plan with no size reads "Unlimited".
        items.Add((status?.Storage?.Limit is { } limit ? ByteFormat.Decimal(limit)
            : PlanInfo.StorageGB(plan) is { } known ? PlanInfo.Gb(known) : "Unlimited", "storage"));
        items.Add((PlanInfo.Resolution(PlanInfo.ExportHeight(plan)),
            plan == Plan.Free ? "exports, branded" : "exports"));
        // The limit is divided by 60 and shown as whole minutes, so 300 reads "5 min". A null
        // limit reads "Unlimited".
        items.Add((Billing.RecordingLimit(billing) is { } limit2 ? $"{(int)limit2 / 60} min" : "Unlimited", "recording"));
        // Each figure gets an equal star column, so the five share the card's width evenly.
        for (var i = 0; i < items.Count; i++)
        {
            numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var big = G.Text(items[i].Item1, 15, G.Semibold, export: true);
            big.TextWrapping = TextWrapping.Wrap;
            var col = G.VStack(1,
                big,
                Wrapped(items[i].Item2, 11));
            Grid.SetColumn(col, i);
            numbers.Children.Add(col);
        }
        stack.Children.Add(numbers);

        var actions = G.HStack(14);
        // Team is treated as the top plan, so it gets no link to larger plans.
        if (plan != Plan.Team)
            actions.Children.Add(PlanKit.Link(plan == Plan.Free ? "Compare plans" : "See bigger plans",
                () => billing.Upgrade = new UpgradeReason.Plans()));
        if (plan != Plan.Free && status is { CanManage: true, IsSubscribed: true })
        {
            // Only the exact value "year" counts as yearly. The link offers the other interval,
            // and !yearly passes the interval being switched to.
            var yearly = status.Interval == "year";
            actions.Children.Add(PlanKit.Link(yearly ? "Switch to monthly" : "Switch to yearly, save 17%",
                async () =>
                {
                    // Clears any earlier error before trying again.
                    error.Visibility = Visibility.Collapsed;
                    // Passes this page's XamlRoot to PlanKit before the change starts.
                    if (stack.XamlRoot is { } r) PlanKit.AskRoot = r;
                    try
                    {
                        await billing.ChangeAsync(plan, !yearly,
                            status.Personal ? null : status.Team);
                    }
                    catch (Exception e) { error.Text = e.Message; error.Visibility = Visibility.Visible; }
                }));
        }
        stack.Children.Add(actions);
        stack.Children.Add(error);
        return Pad(stack, 16, card: true);
    }

    /// <summary>The label under the plan name: what's paid for, then when it resets.
    /// Seats only show on the plans that can hold more than one.</summary>
    private static string PlanLine(BillingStatus? status, Plan plan)
    {
        // Free plans and an unloaded status share one fixed line.
        if (status is null || plan == Plan.Free) return "Unlimited videos. Try Alletra's AI with a free Launch Film.";
        // A comped or unsubscribed paid plan shows who gave it. The "until" date is added only
        // when the comped date parses.
        if (status.CompedUntil is not null || !status.IsSubscribed)
            return $"Given by Alletra{(Entitlements.ParseDate(status.CompedUntil) is { } ce ? " until " + FormatDate(ce, year: true) : "")}";
        // Only seats beyond those the plan includes are charged, and Math.Max stops a negative
        // count. For example, 7 seats on a plan that includes 5 gives 2 extra. Storage units add
        // 10 a month or 120 a year each.
        var extra = Math.Max(0, status.Seats - PlanInfo.Seats(plan));
        var gb = status.Storage?.Units ?? 0;
        var price = status.Interval == "year"
            ? $"${PlanInfo.Yearly(plan) + extra * PlanInfo.SeatYearly(plan) + gb * 120:N0} a year"
            : $"${PlanInfo.Monthly(plan) + extra * PlanInfo.SeatMonthly(plan) + gb * 10:N0} a month";
        var renews = status.PeriodEnd is { } p
            ? (status.CancelAtPeriodEnd ? "Ends " : "Renews ") + FormatDate(p, year: true)
            : null;
        // Parts that are null, such as seats on single-seat plans or a missing period end, are
        // dropped before the join, so no separator is left hanging.
        return string.Join(" · ", new[]
        {
            price,
            PlanInfo.Seats(plan) > 1 ? $"{status.Seats} {(status.Seats == 1 ? "seat" : "seats")}" : null,
            renews,
        }.Where(x => x is not null));
    }

    // MARK: - The cards

    /// <summary>A rounded bar made of parts, each a share of the whole in its own tint.</summary>
    private static FrameworkElement Bar(double height, params (double, Brush)[] parts)
    {
        // Each part's share of the whole becomes a star-sized column, and a final column fills
        // whatever is left. For example, parts of 0.3 and 0.2 get 0.3* and 0.2* columns and a 0.5*
        // filler.
        var grid = new Grid { Height = height, ColumnSpacing = 2 };
        double rest = 0;
        int column = 0;
        foreach (var (fraction, tint) in parts)
        {
            // Fractions are clamped to 0–1, and empty parts are skipped so they leave no gap.
            // MinWidth keeps a tiny non-zero part visible as a short sliver.
            var width = Math.Clamp(fraction, 0, 1);
            if (width <= 0) continue;
            rest += width;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star), MinWidth = 4 });
            var part = new Border { CornerRadius = new CornerRadius(height / 2), Background = tint };
            // Each part animates its horizontal growth when shown.
            Motion.GrowX(part, 0.9, 0.1);
            Grid.SetColumn(part, column++);
            grid.Children.Add(part);
        }
        // When the parts add up to 1 or more, the filler gets zero width instead of a negative
        // one.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - rest), GridUnitType.Star) });
        return new Border
        {
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Background = Tokens.Field,
            Child = grid,
        };
    }

    private static FrameworkElement Legend(Brush color, string title, string value)
    {
        // Width and height of 7 with a corner radius of 4 make the dot a circle.
        var dot = new Border
        {
            Width = 7,
            Height = 7,
            CornerRadius = new CornerRadius(4),
            Background = color,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return G.HStack(6, dot,
            G.Text(title, 11.5),
            G.Text(value, 11.5, null, Tokens.SecondaryText, export: true));
    }

    /// <summary>The page's repeated shape: a section name, a group of cards, a footnote.</summary>
    private static UIElement Titled(string? title, string? footer, UIElement content)
    {
        var stack = G.VStack(7);
        if (title is not null)
        {
            var heading = G.Text(title, 12.5, G.Semibold);
            // The small left margin lines the heading up with the card's rounded edge.
            heading.Margin = new Thickness(2, 0, 0, 0);
            stack.Children.Add(heading);
        }
        stack.Children.Add(Pad(content, 16, card: true));
        if (footer is not null)
        {
            var note = Wrapped(footer, 11);
            note.Margin = new Thickness(2, 0, 0, 0);
            stack.Children.Add(note);
        }
        return stack;
    }

    private static readonly Windows.UI.Color Light = PlanKit.Cyan;

    private static UIElement CreditsCard(Billing billing)
    {
        var c = billing.Pool?.Credits;
        // Stored amounts are divided by 1000 to give the credits shown. Negative monthly balances
        // are clamped to zero.
        var monthly = Math.Max(0, c?.Monthly ?? 0) / 1000d;
        var bought = (c?.Topup ?? 0) / 1000d;
        // The allowance is held at 1 or more, so the bar's divisor is never zero. For example,
        // monthly 40000, top-up 10000 and allowance 100000 give 40, 10 and 100, so the bar is 0.4
        // accent and 0.1 cyan, and the figure reads 50.
        var grant = Math.Max(1, (c?.Allowance ?? 0) / 1000d);
        // When monthly plus bought credits exceed the grant, the bar is scaled to that sum
        // instead, so its parts still fit within it.
        var totalBar = Math.Max(grant, monthly + bought);

        var figure = G.HStack(6,
            G.Text($"{(int)(monthly + bought)}", 30, G.Bold, export: true),
            G.Text("credits left", 13, null, Tokens.SecondaryText));
        foreach (var child in figure.Children.OfType<FrameworkElement>())
            child.VerticalAlignment = VerticalAlignment.Bottom;

        // The Free plan sends the user to the plan chooser instead of a credit purchase.
        var buyMore = (billing.Pool?.Plan ?? Plan.Free) == Plan.Free
            ? G.SecondaryButton("Get more", () => billing.Upgrade = new UpgradeReason.Plans())
            : G.SecondaryButton("Buy credits", () => billing.Upgrade = new UpgradeReason.Credits(null));

        var top = G.Row(
            figure,
            G.HStack(8,
                billing.Loading ? new ProgressRing { Width = 14, Height = 14, IsActive = true }
                    : (FrameworkElement)new Border { Width = 0 },
                buyMore),
            8);

        var legend = G.HStack(18,
            Legend(Tokens.AccentBrush, "This month",
                c is not null && c.Allowance > 0 ? $"{(int)monthly} of {(int)grant}" : "none on Free"),
            Legend(CyanBrush, "Bought", $"{(int)bought}"));
        // The reset note appears only for plans that grant credits each month.
        if (c?.ResetsAt is { } reset && c.Allowance > 0)
            legend.Children.Add(G.Text($"{(int)grant} more on {reset.LocalDateTime:MMM d}", 11.5, null, Tokens.SecondaryText));

        return Titled("AI credits",
            "Credits pay for voiceover (3 a minute), revisions (10–30), motion graphics (~15), images (1–4) and Director edits (~2). Monthly credits are used first and up to one month's worth carries over. Bought credits never expire. Calls on your own keys (Pro and Team) use no credits.",
            G.VStack(14, top,
                Bar(10, (monthly / totalBar, Tokens.AccentBrush), (bought / totalBar, CyanBrush)),
                legend));
    }

    private static UIElement TriesCard(Billing billing)
    {
        // A feature with no free tries gives a total of 0, which draws no dots.
        var total = FeatureInfo.FreeTries(Feature.MotionGraphic) ?? 0;
        // With no personal status, every try counts as left.
        var left = billing.Personal?.TriesLeft(Feature.MotionGraphic) ?? total;
        var dots = G.HStack(4);
        for (var i = 0; i < total; i++)
            dots.Children.Add(new Border
            {
                Width = 8, Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = i < left ? CyanBrush : Tokens.Field,
            });

        return SettingsChrome.Card("Free tries",
            $"Paid plans make them with monthly AI credits (about {FeatureInfo.TypicalCredits(Feature.MotionGraphic) ?? 15} credits each).",
            SettingsChrome.Row("Motion graphics", dots,
                $"{left} of {total} left", FeatureInfo.Symbol(Feature.MotionGraphic), false));
    }

    private static UIElement SeatsCard(Billing billing, BillingStatus s)
    {
        // The seat note depends on the plan. Team's extra-seat price follows the billing interval,
        // and any plan other than Team or Pro gets the generic "work together" wording.
        var note = s.Plan switch
        {
            Plan.Team =>
                $"Owners, admins and members take a seat; viewers are free. Team includes {PlanInfo.Seats(Plan.Team)} seats, then {(s.Interval == "year" ? $"${PlanInfo.SeatYearly(Plan.Team)} a year" : $"${PlanInfo.SeatMonthly(Plan.Team)} a month")} each. Everyone shares the plan's Launch Films, credits and storage.",
            Plan.Pro =>
                $"Pro includes {PlanInfo.Seats(Plan.Pro)} seats; viewers are free. Need more people? Team includes {PlanInfo.Seats(Plan.Team)}.",
            _ =>
                $"Work together on Pro ({PlanInfo.Seats(Plan.Pro)} seats) or Team ({PlanInfo.Seats(Plan.Team)} seats, more for ${PlanInfo.SeatMonthly(Plan.Team)} each). Viewers are always free.",
        };
        FrameworkElement? action = null;
        // The button appears only for users who may manage billing. Team adds seats to this team;
        // the other plans open the plan chooser.
        if (s is { Plan: Plan.Team, CanManage: true })
            action = G.SecondaryButton("Add seats", () => billing.Upgrade = new UpgradeReason.Seats(s.Team));
        else if (s is { Plan: not Plan.Team, CanManage: true })
            action = G.AccentButton(s.Plan == Plan.Pro ? "Move to Team" : "Choose a plan",
                () => billing.Upgrade = new UpgradeReason.Plans());
        return SettingsChrome.Card("Seats",
            note,
            SettingsChrome.Row($"{s.SeatsUsed} of {s.Seats} seat{(s.Seats == 1 ? "" : "s")} in use",
                action, s.Plan is Plan.Free or Plan.Creator ? "This workspace has one seat (the owner)." : null,
                "person.2", false));
    }

    private static UIElement FilmsCard(Billing billing)
    {
        var pool = billing.Pool;
        var free = (pool?.Plan ?? Plan.Free) == Plan.Free;
        // For Free, the total comes from the free-try count, with a default of 1. Paid plans use
        // the monthly allowance, held at 1 or more so the dot row is never empty.
        var left = billing.FilmsLeft ?? 0;
        var total = free ? FeatureInfo.FreeTries(Feature.LaunchFilm) ?? 1 : Math.Max(1, pool?.Films?.Allowance ?? 0);

        var figure = G.HStack(6,
            G.Text($"{left}", 30, G.Bold, export: true),
            G.Text(left == 1 ? "film left" : "films left", 13, null, Tokens.SecondaryText));
        foreach (var child in figure.Children.OfType<FrameworkElement>())
            child.VerticalAlignment = VerticalAlignment.Bottom;

        // The dot row is capped at 12, so larger allowances don't overflow the card.
        var count = Math.Min(total, 12);
        // Free fills dots from the total films left, while paid plans fill them from this month's
        // remaining allowance only, leaving bought films out.
        var filled = free ? left : pool?.Films?.Left ?? 0;
        var dotsGrid = new Grid { ColumnSpacing = 4 };
        for (var i = 0; i < count; i++)
        {
            dotsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = i < filled ? Tokens.AccentBrush : Tokens.Field,
            };
            Grid.SetColumn(dot, i);
            dotsGrid.Children.Add(dot);
        }

        var legend = G.HStack(18);
        if (!free)
        {
            legend.Children.Add(Legend(Tokens.AccentBrush, "This month",
                $"{pool?.Films?.Left ?? 0} of {pool?.Films?.Allowance ?? 0}"));
            legend.Children.Add(Legend(CyanBrush, "Bought", $"{pool?.Films?.Bought ?? 0}"));
            legend.Children.Add(Legend(Tokens.SecondaryText, "Made", $"{pool?.Films?.Made ?? 0}"));
            // The film reset date is taken from the credit reset, so films and credits share one
            // date.
            if (pool?.Credits.ResetsAt is { } reset)
                legend.Children.Add(G.Text($"{pool?.Films?.Allowance ?? 0} more on {reset.LocalDateTime:MMM d}",
                    11.5, null, Tokens.SecondaryText));
        }
        else
            legend.Children.Add(Legend(Tokens.AccentBrush, "Free film", filled > 0 ? "ready" : "used"));

        var buyMore = free
            ? G.SecondaryButton("Get more films", () => billing.Upgrade = new UpgradeReason.Plans())
            : G.SecondaryButton("Buy a Launch Film · $19", () => billing.Upgrade = new UpgradeReason.Films());

        return Titled("Launch Films",
            free
                ? "Free includes one Launch Film to try. Creator makes 1 a month, Pro 3 and Team 5."
                : "Launch Films are counted, not paid with credits: each one includes its first voiceover, up to 2 minutes. A film that fails early doesn't count. This month's films don't roll over; bought ones never expire" +
                  (PlanInfo.OwnKeys(billing.Plan) ? ", and films made on your own Claude key aren't counted" : "") + ".",
            G.VStack(12,
                G.Row(figure, buyMore, 8),
                dotsGrid,
                legend));
    }

    /// <summary>Cloud storage: what's used against the plan's limit, beside a way to buy
    /// more. Skipped when the status carries no storage.</summary>
    private static UIElement? StorageCard(Billing billing, BillingStatus? status)
    {
        // Returns null when the status or its storage part is missing, and Build then leaves the
        // card out.
        if (status?.Storage is not { } s) return null;

        var figure = G.HStack(6,
            G.Text(ByteFormat.Decimal(s.Used), 24, G.Bold, export: true),
            G.Text(s.Limit is { } limit ? "of " + ByteFormat.Decimal(limit) : "used",
                13, null, Tokens.SecondaryText));
        foreach (var child in figure.Children.OfType<FrameworkElement>())
            child.VerticalAlignment = VerticalAlignment.Bottom;

        var buttons = G.HStack(8, G.SecondaryButton("Manage files",
            () => SettingsWindow.Show(SettingsSection.Storage)));
        // Buying storage is offered only to users who may manage billing.
        if (status.CanManage)
            buttons.Children.Add(G.SecondaryButton(status.Plan == Plan.Free ? "Get more storage" : "Add 250 GB",
                () => billing.Upgrade = new UpgradeReason.StorageFull(status.Team)));

        // The bar turns orange when full, yellow when nearly full, and uses the accent colour
        // otherwise.
        var tint = s.IsFull ? OrangeBrush
            : s.IsNearlyFull ? new SolidColorBrush(PlanKit.Yellow)
                : Tokens.AccentBrush;

        // Any non-zero use is drawn as at least one percent, so a few bytes still show as a
        // visible sliver.
        var body = G.VStack(12, G.Row(figure, buttons, 8), Bar(10, (Math.Max(s.Used > 0 ? 0.01 : 0, s.Fraction), tint)));
        // The full warning takes priority over the add-on note. Add-on storage is counted in 250
        // GB units, so 2 units read as 500 GB.
        if (s.IsFull)
            body.Children.Add(G.HStack(6,
                G.Icon("exclamationmark.triangle.fill", 11, OrangeBrush),
                G.Text("Full: new uploads and share links are waiting for room.", 11.5, null, OrangeBrush)));
        else if (s.Units > 0)
            body.Children.Add(G.Text($"Includes {PlanInfo.Gb(s.Units * 250)} of add-on storage.",
                11.5, null, Tokens.SecondaryText));

        return Titled("Cloud storage",
            "Shared projects, the media library and share-link videos live in the cloud; recordings stay on your PC. At the limit nothing is deleted: new uploads wait for room. More storage is $10 a month for 250 GB.",
            body);
    }

    /// <summary>What ran on AI in the last 30 days: the share of credits each feature used,
    /// and, when more than one person used them, who used them. Skipped when there's
    /// nothing to show.</summary>
    private static UIElement? UsageCard(Billing billing)
    {
        var a = billing.Activity;
        if (a is null || a.ByFeature.Count == 0) return null;

        // Sorted largest first, so the first entry is the maximum and each bar is drawn relative
        // to the heaviest feature.
        var by = a.ByFeature.OrderByDescending(p => p.Value).ToList();
        // Starting at 1 keeps the divisor above zero when every value is zero, and every fraction
        // stays between 0 and 1.
        long max = 1;
        max = Math.Max(max, by[0].Value);

        var stack = G.VStack(10);
        foreach (var (name, mc) in by)
        {
            var row = new Grid { ColumnSpacing = 10 };
            // Fixed label and figure columns keep the bars aligned from row to row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

            var label = G.Text(CreditActivity.Label(name), 12); row.Children.Add(label);
            var bar = Bar(8, (mc / (double)max, Tokens.AccentBrush));
            bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bar, 1); row.Children.Add(bar);
            var n = G.Text(CreditActivity.Credits(mc), 11.5, null, Tokens.SecondaryText, export: true);
            n.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(n, 2); row.Children.Add(n);
            stack.Children.Add(row);
        }
        // The per-person list appears only when more than one person used credits.
        if (a.ByPerson.Count > 1)
        {
            stack.Children.Add(new Border { Height = 1, Background = Tokens.Hairline });
            foreach (var p in a.ByPerson)
                stack.Children.Add(G.Row(G.Text(p.Name ?? "Someone", 12),
                    G.Text(CreditActivity.Credits(p.Mc), 11.5, null, Tokens.SecondaryText, export: true), 8));
        }

        return Titled("Last 30 days", null, stack);
    }

    /// <summary>The recent credit events: what each was for, who it was for, and the
    /// credits either way.</summary>
    private static UIElement? ActivityCard(Billing billing)
    {
        var events = billing.Activity?.Events;
        if (events is null || events.Count == 0) return null;

        // Only the most recent events are shown.
        var shown = events.Take(12).ToList();
        var rows = new List<UIElement>();
        for (var i = 0; i < shown.Count; i++)
        {
            var e = shown[i];
            // Joins the name and a relative time, skipping empty parts, so an event with no name
            // shows only its time.
            var trail = string.Join(" · ", new[]
                {
                    e.Name,
                    LinkText.Relative(e.CreatedAt, DateTimeOffset.UtcNow),
                }.Where(x => !string.IsNullOrEmpty(x)));
            // Zero and positive amounts count as credits added and are shown green with a plus
            // sign. Negative ones show a minus sign in front of the absolute value.
            var tint = e.Mc >= 0 ? GreenBrush : (Brush)Tokens.SecondaryText;
            rows.Add(SettingsChrome.Row(EventTitle(e),
                G.Text((e.Mc >= 0 ? "+" : "−") + CreditActivity.Credits(Math.Abs(e.Mc)),
                    12, null, tint, export: true),
                trail,
                e.Mc >= 0 ? "plus.circle" : "bolt", i < shown.Count - 1));
        }
        return SettingsChrome.Card("Activity", null, rows.ToArray());
    }

    /// <summary>
    /// Known event kinds get fixed titles. Anything else is named after the feature that used the
    /// credits.
    /// </summary>
    private static string EventTitle(CreditActivity.Event e) => e.Kind switch
    {
        "welcome" => "Welcome credits",
        "grant" => "Monthly credits",
        "topup" => "Credits bought",
        "expire" => "Unused credits expired",
        "adjust" => "Adjustment",
        "films" => "Launch Films bought",
        _ => CreditActivity.Label(e.Feature),
    };

    /// <summary>A billing status in a form that changes when anything the page shows does.</summary>
    internal static string StatusKey(BillingStatus? s) => s is null ? "-" :
        $"{s.Team}|{s.Plan}|{s.Status}|{s.Interval}|{s.PeriodEnd}|{s.CancelAtPeriodEnd}|{s.Seats}|{s.SeatsUsed}|{s.Credits.Balance}|{s.Credits.Monthly}|{s.Credits.Topup}|{s.Films?.Left}|{s.Films?.Bought}|{s.Films?.Made}|{s.Storage?.Used}|{s.Storage?.Limit}|{string.Join(",", s.Trials.Select(t => t.Key + t.Value.Used))}";
}
