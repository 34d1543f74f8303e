/*
 * Builds plan offer cards and a view for buying films on their own. OfferCard redraws its body in
 * Build, which also runs when the monthly/yearly toggle changes, and it replaces Checkout each
 * time. When the card's button is clicked, the action checks in this order: is the user signed in,
 * is there a shared target, and is a workspace needed. It then hands the plan, the interval and
 * the target from SharedTarget to CheckoutAsync. FilmPacks keeps the selected film count as its
 * only state and rebuilds its tiles and button whenever a tile is picked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI.PlanViews;

/// <summary>
/// A plan card: the plan, its monthly price, what it includes, and a button
/// that buys it. Pass <paramref name="highlights"/> to describe what the card
/// buys instead of the plan's own numbers. Pass <paramref name="workspace"/>
/// to buy for a specific team; otherwise the signed-in workspace decides.
/// </summary>
internal sealed class OfferCard : Grid
{
    private readonly Plan plan;
    private readonly IReadOnlyList<string>? highlights;
    private readonly Guid? workspace;
    public CheckoutButton Checkout { get; private set; } = null!;

    public OfferCard(Plan plan, IReadOnlyList<string>? highlights = null, Guid? workspace = null)
    {
        this.plan = plan;
        this.highlights = highlights;
        this.workspace = workspace;
        Padding = new Thickness(18);
        CornerRadius = new CornerRadius(16);
        Background = Tokens.IsDark ? Tokens.PrimaryAt(0.06) : Tokens.WhiteAt(0.8);
        BorderBrush = Tokens.PrimaryAt(0.16);
        BorderThickness = new Thickness(1);
        MaxWidth = 420;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Children.Add(body);
        Build();
    }

    private readonly StackPanel body = new() { Spacing = 14 };

    /// <summary>The workspace this card buys for, or null for the signed-in account itself.</summary>
    private Guid? SharedTarget
    {
        get
        {
            // An explicit workspace passed to the constructor always wins over anything derived
            // from the signed-in team.
            if (workspace is { } w) return w;
            var team = Cloud.Shared.Team;
            // No current team, or a personal one, means the purchase goes to the account itself.
            if (team?.Personal != false) return null;
            if (plan == Plan.Team) return team.Id;
            // Pro is bought for the team only when the user's role can manage it and the workspace
            // billing belongs to this same team and is still on Free. For example, if team T is
            // already on Pro, this is false and the method returns null.
            if (plan == Plan.Pro && Cloud.Shared.Roles.TryGetValue(team.Id, out var role)
                && TeamRoleInfo.CanManage(role)
                && Billing.Shared.Workspace is { Team: var t, Plan: Plan.Free } && t == team.Id) return team.Id;
            return null;
        }
    }

    private void Build()
    {
        body.Children.Clear();
        // Reads the interval once so the big price and the billed-yearly line always agree.
        var yearly = PlanKit.Yearly;
        // The big price, per month.
        var price = Theme.UI.HStack(4, new UIElement[]
        {
            Theme.UI.Wrap(Theme.UI.Text($"${(yearly ? PlanInfo.YearlyPerMonth(plan) : PlanInfo.Monthly(plan))}",
                34, Theme.UI.Bold)),
            Theme.UI.Text(PlanInfo.Seats(plan) > 1 ? $"/ month for {PlanInfo.Seats(plan)} seats" : "/ month",
                13, color: Tokens.SecondaryText)
        });
        // Bottom-aligns both texts so the small "/ month" label sits level with the base of the
        // 34pt price.
        foreach (var item in price.Children.OfType<FrameworkElement>())
            item.VerticalAlignment = VerticalAlignment.Bottom;
        body.Children.Add(Theme.UI.Row(Theme.UI.Text("Alletra " + PlanInfo.Title(plan), 14, Theme.UI.Semibold),
            PlanKit.Interval(Build), 8));
        body.Children.Add(Theme.UI.Row(price, yearly
            ? Theme.UI.Text($"${PlanInfo.Yearly(plan):N0} billed yearly", 11.5, color: Tokens.SecondaryText)
            : null, 8));
        // Supplied highlights replace the generated lines entirely; the two are never merged.
        var lines = highlights ?? PlainLines(plan);
        // The label depends on the account's current plan: Free shows "Get Pro", any other plan
        // shows "Upgrade to Pro".
        Checkout = new CheckoutButton(Billing.Shared.Plan == Plan.Free ? "Get " + PlanInfo.Title(plan) : "Upgrade to " + PlanInfo.Title(plan),
            async () =>
            {
                var billing = Billing.Shared;
                if (!Cloud.Shared.IsSignedIn)
                {
                    // They came here to buy: take them to sign in, not back to offering one.
                    billing.Upgrade = null;
                    Accounts.SignInWindow.Show($"Sign in to get {PlanInfo.Title(plan)}. Your projects stay on your PC.",
                        Accounts.SignInView.Start.SignIn);
                    return Billing.CheckoutResult.Cancelled;
                }
                // SharedTarget is read at click time, so it reflects team and billing changes made
                // after the card was built.
                var shared = SharedTarget;
                // A Team purchase needs a shared workspace. Without one, the button switches the
                // upgrade view to plan comparison and reports a cancelled checkout.
                if (plan == Plan.Team && shared is null)
                {
                    billing.Upgrade = new UpgradeReason.Plans();
                    return Billing.CheckoutResult.Cancelled;
                }
                return await billing.CheckoutAsync(plan, PlanKit.Yearly, shared);
            });
        // At most five lines are shown, even if more highlights are given.
        body.Children.Add(PlanKit.Checkmarks(lines.Take(5), 12.5));
        body.Children.Add(Checkout);
        if (plan == Plan.Pro)
        {
            var target = SharedTarget;
            // Looks up the target's name among the user's teams. If there is no target or no
            // matching team, the personal-space note is shown.
            var shared = target is { } id ? Cloud.Shared.Teams.FirstOrDefault(t => t.Id == id) : null;
            var note = Theme.UI.Text(shared is not null
                ? $"For {shared.Name}, so both seats can work there."
                : "For your own space. To use the second seat, choose a shared workspace in Compare plans.",
                11, color: Tokens.SecondaryText);
            note.TextWrapping = TextWrapping.Wrap;
            note.TextAlignment = TextAlignment.Center;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            body.Children.Add(note);
        }
    }

    /// <summary>What a plan's numbers buy, in the card's own words.</summary>
    private static List<string> PlainLines(Plan plan)
    {
        var n = PlanInfo.Numbers(plan);
        // Films and credits are marked shared for Pro and Team, but storage is marked shared only
        // for Team.
        var shared = plan is Plan.Pro or Plan.Team ? ", shared" : "";
        var lines = new List<string>
        {
            $"{n.Films} Launch Film{(n.Films == 1 ? "" : "s")} a month{shared}",
            $"{n.Credits} AI credits a month{shared}"
        };
        // A null storage size means the plan has no storage limit.
        lines.Add(n.StorageGB is { } gb
            ? $"{PlanInfo.Gb(gb)} cloud storage" + (plan == Plan.Team ? ", shared" : "")
            : "Unlimited cloud storage");
        // The plan's own highlights follow the three number lines, so the first five shown start
        // with films, credits and storage.
        lines.AddRange(PlanInfo.Highlights(plan));
        return lines;
    }
}

/// <summary>Launch Films bought on their own, one or three at a time, with links
/// to a plan that includes more of them or to using an own Claude key. Bought
/// films never expire.</summary>
internal sealed class FilmPacks : StackPanel
{
    /// <summary>
    /// Price of one film in dollars; three films come to $57.
    /// </summary>
    private const int Price = 19;
    private readonly Plan? upgradeTo;
    public CheckoutButton Checkout { get; private set; } = null!;

    public FilmPacks(Plan? upgradeTo)
    {
        this.upgradeTo = upgradeTo;
        Spacing = 14;
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Children.Add(tiles);
        Children.Add(checkoutHost);
        Children.Add(links);
        // The plan link appears only when a plan to upgrade to is given, and it opens plan
        // comparison rather than a specific plan.
        if (upgradeTo is { } plan)
            links.Children.Add(PlanKit.Link($"{PlanInfo.Title(plan)}: {PlanInfo.Films(plan)} films a month",
                () => Billing.Shared.Upgrade = new UpgradeReason.Plans(), 12));
        // The own-key link depends on the plan at construction time and is not re-checked in
        // Build.
        if (PlanInfo.OwnKeys(Billing.Shared.Plan))
            links.Children.Add(PlanKit.Link("Use my own Claude key (no films counted)", () =>
            {
                Billing.Shared.Upgrade = null;
                SettingsWindow.Show(SettingsSection.Integrations);
            }, 12));
        Build();
    }

    private int count = 1;
    private readonly Grid tiles = new() { ColumnSpacing = 10, MaxWidth = 420 };
    private readonly Border checkoutHost = new() { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel links = new() { Orientation = Orientation.Horizontal, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center };

    private void Build()
    {
        tiles.Children.Clear();
        var column = 0;
        // Each click handler captures its own loop value n, so picking the second tile sets count
        // to 3.
        foreach (var n in new[] { 1, 3 })
        {
            var tile = PlanKit.Tile(n == 1 ? "1 Launch Film" : $"{n} Launch Films",
                $"${n * Price}", n == 1 ? "Never expires" : "For the next few launches", count == n,
                () => { count = n; Build(); });
            Grid.SetColumn(tile, column++);
            tiles.Children.Add(tile);
        }
        // With count 3 the label reads "Buy 3 Launch Films · $57".
        Checkout = new CheckoutButton($"Buy {(count == 1 ? "a Launch Film" : $"{count} Launch Films")} · ${count * Price}",
            async () => { await Billing.Shared.BuyFilmsAsync(count); return Billing.CheckoutResult.OpenedStripe; });
        checkoutHost.Child = Checkout;
    }
}
