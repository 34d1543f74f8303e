/*
 * Builds a seat panel for one team's workspace and rebuilds its contents from the shared billing
 * status each time the stepper changes. A manager of a Team workspace picks a total seat count and
 * buys the difference, a Team member without rights is told to ask, and a Pro manager sees the
 * seat comparison plus a Team offer. Any other status, including none or another team's, gets the
 * Team offer alone.
 */
using System;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace Alletra.App.UI.PlanViews;
/// <summary>
/// Adding seats to a workspace, or offering Team to one that doesn't have it.
/// </summary>
internal sealed class SeatAdder : StackPanel {

	private readonly Guid team;
	/// <summary>
	/// Yields null when the shared workspace belongs to a different team, so this panel treats it
	/// as having no plan.
	/// </summary>
	private BillingStatus? Status => Billing.Shared.Workspace is { } w && w.Team == team ? Billing.Shared.Workspace : null;
	private int seats;
	private readonly StackPanel inner = new() { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };

	public SeatAdder(Guid team) {
		this.team = team;
		// Starts one above the current seats, or one above Team's included seats when there is no
		// status; 5 current seats start the stepper at 6.
		seats = (Status?.Seats ?? PlanInfo.Seats(Plan.Team)) + 1;
		Children.Add(inner);
		Build();
	}

	private void Build() {
		inner.Children.Clear();
		switch (Status) {
			case { Plan: Plan.Team, CanManage: true } status: {
				// extra is the chosen total minus current seats, never below 0; choosing 8 with 5
				// owned charges 3 times the per-seat price.
				var extra = Math.Max(0, seats - status.Seats);
				var yearly = status.Interval == "year";
				var cost = extra == 0 ? "Pick how many in total"
					: $"+${extra * (yearly ? PlanInfo.SeatYearly(Plan.Team) : PlanInfo.SeatMonthly(Plan.Team))}/{(yearly ? "yr" : "mo")}, prorated today";
				inner.Children.Add(Theme.UI.HStack(14,
					PlanKit.Stepper(() => seats, v => seats = v, Math.Max(PlanInfo.Seats(Plan.Team), status.SeatsUsed), 500, n => $"{n} seats", Build),
					Theme.UI.Text(cost, 12, color: Tokens.SecondaryText)));
				inner.Children.Add(new CheckoutButton(extra > 0 ? $"Add {extra} seat{(extra == 1 ? "" : "s")}" : "Add seats", async () => {
					await Billing.Shared.SetSeatsAsync(seats, team);
					Billing.Shared.Upgrade = null;
					return Billing.CheckoutResult.Changed;
				}) { MaxWidth = 320, IsHitTestVisible = extra > 0, Opacity = extra > 0 ? 1 : 0.5 });
				break;
			}
			// Case order matters: the manager case above catches Team with CanManage, so this one
			// gets the remaining Team statuses.
			case { Plan: Plan.Team }:
				inner.Children.Add(PlanKit.Centered("Ask the workspace's owner or an admin to add a seat."));
				break;
			case { Plan: Plan.Pro, CanManage: true }:
				inner.Children.Add(PlanKit.Centered($"Pro includes {PlanInfo.Seats(Plan.Pro)} seats. Team includes {PlanInfo.Seats(Plan.Team)}, and more for ${PlanInfo.SeatMonthly(Plan.Team)} each."));
				inner.Children.Add(new OfferCard(Plan.Team, workspace: team));
				break;
			default:
				inner.Children.Add(new OfferCard(Plan.Team, workspace: team));
				break;
		}
	}
}
