/*
 * Shows one of three things, chosen by Build from the billing status that Status picks. A
 * subscription the user can manage gets a storage stepper, a live price and a buy button. Someone
 * who cannot manage billing sees a message telling them to ask an admin. Anyone else gets an
 * OfferCard for the next plan up. The units field survives rebuilds, so each stepper change calls
 * Build again with the new amount.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using Alletra.Core;

namespace Alletra.App.UI.PlanViews;

/// <summary>Buys more storage for a subscription, a block at a time, prorated
/// from today. Those who may not manage billing are asked to go to someone who
/// can; those without a subscription are offered the next plan up.</summary>
internal sealed class StorageAdder : StackPanel
{
    private readonly Guid? team;

    private BillingStatus? Status
    {
        get
        {
            var b = Billing.Shared;
            if (team is { } id)
                return new[] { b.Workspace, b.Personal }.FirstOrDefault(s => s?.Team == id) ?? b.Managed;
            return b.Managed;
        }
    }

    public StorageAdder(Guid? team)
    {
        this.team = team;
        Children.Add(inner);
        Build();
    }

    private int units = 1;
    private readonly StackPanel inner = new() { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };

    private void Build()
    {
        inner.Children.Clear();
        var status = Status;
        // A null status skips both branches and shows the plan offer.
        if (status is not null && status.CanManage && status.IsSubscribed)
        {
            var yearly = status.Interval == "year";
            // Existing storage units, or 0 when the subscription has none yet.
            var have = status.Storage?.Units ?? 0;
            // Declared first so the Refresh local function can capture it; it is assigned before
            // Refresh first runs.
            TextBlock price = null!;
            void Refresh()
            {
                // For example, 3 units on a yearly plan show "$360/yr", and on a monthly plan
                // "$30/mo".
                price.Text = $"${units * (yearly ? 120 : 10)}/{(yearly ? "yr" : "mo")}, prorated today";
            }
            price = Theme.UI.Text("", 12, color: Theme.Tokens.SecondaryText);
            Refresh();
            // Limits the stepper to 1–20 units of 250 GB each. The change callback rebuilds
            // everything so the buy button's label follows too.
            var stepper = PlanKit.Stepper(() => units, v => units = v, min: 1, max: 20,
                format: n => "+" + PlanInfo.Gb(n * 250), changed: () => { Refresh(); Build(); });
            inner.Children.Add(Theme.UI.HStack(14, new UIElement[] { stepper, price }));
            var buy = new CheckoutButton("Add " + PlanInfo.Gb(units * 250) + " of storage", async () =>
            {
                var billing = Billing.Shared;
                // Sends the new total rather than the increment; with 2 existing units and 3
                // chosen, it requests 5. A personal subscription passes null instead of a team id.
                await billing.SetStorageAsync(have + units,
                    status.Personal ? null : status.Team);
                billing.Upgrade = null;
                return Billing.CheckoutResult.Changed;
            }) { MaxWidth = 320 };
            inner.Children.Add(buy);
            inner.Children.Add(PlanKit.Link("Free up space instead", () =>
            {
                Billing.Shared.Upgrade = null;
                SettingsWindow.Show(SettingsSection.Storage);
            }, 12));
        }
        else if (status is not null && !status.CanManage)
            inner.Children.Add(PlanKit.Centered("Ask the workspace's owner or an admin to add storage.", 12.5, maxWidth: 400));
        else
            inner.Children.Add(new OfferCard(Enum.GetValues<Plan>().Cast<Plan?>()
                    .FirstOrDefault(p => p > (status?.Plan ?? Plan.Free)) ?? Plan.Team));
    }
}
