/*
 * Shows the chrome's account control, which swaps a single child `Border` between nothing, a
 * sign-in button and an avatar with its credit balance. The content follows the shared `Cloud` and
 * `Billing` objects. While the control is loaded, their `Changed` events queue `Refresh`, and
 * `Refresh` rebuilds the whole subtree from readiness, profile and balance. The avatar's menu is
 * built anew on every press. `Describe` builds the same menu to report in text what the control
 * shows. `Style` picks one of two layouts: a horizontal header row, or a narrow centred rail
 * column.
 */
using System;
using System.Linq;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Alletra.App.Accounts;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI.Library;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The account control in the chrome: a Sign in button while signed out,
/// otherwise your avatar (through <see cref="SettingsChrome.Avatar"/>) with
/// the credit balance beside it and a menu for account, plan and people.
/// </summary>
internal sealed class AccountButton : Grid
{
	public enum Style { Header, Rail }

	readonly Style style;
	readonly Cloud cloud = Cloud.Shared;
	readonly Billing billing = Billing.Shared;
	readonly Border host = new();

	/// <summary>
	/// The dictionary is static, so every instance shares it, and each `Refresh` or `SignInButton`
	/// call overwrites the "menu" or "signin" entry. The hooks therefore act on whichever button
	/// rebuilt last.
	/// </summary>
	public static readonly System.Collections.Generic.Dictionary<string, Action> TestHooks = new();

	public AccountButton(Style style = Style.Header)
	{
		this.style = style;
		Children.Add(host);
		// Handlers are attached on `Loaded` and removed on `Unloaded`, so the shared objects stop
		// calling a removed control. The `Refresh` here picks up any change made while the control
		// was unloaded.
		Loaded += (_, _) => { cloud.Changed += Changed; billing.Changed += Changed; Refresh(); };
		Unloaded += (_, _) => { cloud.Changed -= Changed; billing.Changed -= Changed; };
		// Fills the host at construction, so the control has content before it is first loaded.
		Refresh();
	}

	/// <summary>What the button is showing. Read by the product tests.</summary>
	public string Describe()
	{
		// Checks readiness, then profile, in the same order as `Refresh`, so the text matches the
		// chosen branch.
		if (!cloud.IsReady) return "not ready";

		var me = cloud.Profile;
		if (me is null) return "sign in button";

		// Disabled items such as the identity line get " (label)", and anything that is not a
		// `MenuFlyoutItem` (the separator) is shown as "-".
		var menu = Menu(me, billing.Balance).Items
			.Select(i => (i as MenuFlyoutItem) is { } item ? item.Text + (item.IsEnabled ? "" : " (label)") : "-");
		return $"avatar {me.Initials} · credits {(billing.Balance?.ToString() ?? "none")} · menu [{string.Join(" | ", menu)}]";
	}

	/// <summary>
	/// Posts `Refresh` to the control's dispatcher queue instead of running it directly. If the
	/// queue is null, the change is dropped until the next `Loaded`.
	/// </summary>
	void Changed() => DispatcherQueue?.TryEnqueue(Refresh);

	void Refresh()
	{
		// Before the cloud is ready the host is emptied, so neither the sign-in button nor the
		// avatar appears.
		if (!cloud.IsReady) { host.Child = null; return; }

		// The balance is read once and captured by the closures below. The menu and chips show
		// this value until the next `Changed` rebuild.
		int? credits = billing.Balance;

		if (cloud.Profile is { } me)
		{
			// The rail avatar is 28 and the header avatar is 30, both inside a ring whose corner
			// radius is 16.
			var avatar = SettingsChrome.Avatar(me, style == Style.Rail ? 28 : 30);
			var ring = new Border
			{
				CornerRadius = new CornerRadius(16),
				BorderThickness = new Thickness(1),
				BorderBrush = Tokens.PrimaryAt(0.12),
				Child = avatar
			};
			ToolTipService.SetToolTip(ring,
				string.IsNullOrEmpty(me.Email) ? "Signed in as " + me.Name : "Signed in as " + me.Email);

			Motion.Hover(ring, () => ring.BorderBrush = Tokens.PrimaryAt(0.35),
				() => ring.BorderBrush = Tokens.PrimaryAt(0.12));
			Motion.Pressable(ring);
			// Each press builds a new flyout from the captured profile and balance. The rail opens
			// it to the right, and the header opens it below, aligned right.
			UI.Press(ring, () => Menu(me, credits).ShowAt(ring, new FlyoutShowOptions
			{
				Placement = style == Style.Rail ? FlyoutPlacementMode.RightEdgeAlignedBottom : FlyoutPlacementMode.BottomEdgeAlignedRight
			}));
			UI.Accessible(ring, "Account: " + me.Name, () => { });
			TestHooks["menu"] = () => Menu(me, credits).ShowAt(ring);

			// The rail stacks the credits above the centred avatar. The header puts the chip left
			// of the avatar in a row. Either way, no credit element appears when the balance is
			// null.
			if (style == Style.Rail)
			{
				var column = UI.VStack(6);
				column.HorizontalAlignment = HorizontalAlignment.Center;
				if (credits is { } left) column.Children.Add(RailCredits(left));
				ring.HorizontalAlignment = HorizontalAlignment.Center;
				column.Children.Add(ring);
				host.Child = column;
			}
			else
			{
				var row = UI.HStack(8);
				if (credits is { } left) row.Children.Add(CreditsChip(left));
				row.Children.Add(ring);
				host.Child = row;
			}
		}
		else
		{
			host.Child = SignInButton();
		}
	}

	/// <summary>
	/// Items, in order: a disabled identity label, a plan line only when credits are known, three
	/// settings entries, a separator, then Sign Out. The plan title is read from `billing` at build
	/// time, not captured.
	/// </summary>
	MenuFlyout Menu(Profile me, int? credits)
	{
		var menu = new MenuFlyout();
		menu.Items.Add(new MenuFlyoutItem
		{
			Text = string.IsNullOrEmpty(me.Email) ? me.Name : me.Name + " · " + me.Email,
			IsEnabled = false
		});

		if (credits is { } left)
			menu.Items.Add(Item($"{PlanInfo.Title(billing.Plan)} plan · {left:N0} credits left", () =>
				SettingsWindow.Show(SettingsSection.PlanUsage)));

		menu.Items.Add(Item("Account…", () => SettingsWindow.Show(SettingsSection.Account)));
		menu.Items.Add(Item("Plan & Usage…", () => SettingsWindow.Show(SettingsSection.PlanUsage)));
		// A personal team is labelled "Workspace…", and any other team or no team is labelled
		// "People…". Both open the same People section.
		menu.Items.Add(Item(Cloud.Shared.Team is { } t && t.Personal ? "Workspace…" : "People…",
			() => SettingsWindow.Show(SettingsSection.People)));
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(Item("Sign Out", () => _ = cloud.SignOutAsync()));
		return menu;
	}

	static MenuFlyoutItem Item(string text, Action tap)
	{
		var item = new MenuFlyoutItem { Text = text };
		item.Click += (_, _) => tap();
		return item;
	}

	FrameworkElement SignInButton()
	{
		TestHooks["signin"] = () => SignIn();

		// The rail gets an icon-only 40 by 32 pill. The header gets a rounded capsule with an icon
		// and the "Sign in" text.
		if (style == Style.Rail)
		{
			var icon = UI.Icon("person.crop.circle", 18, Tokens.SecondaryText);
			var pill = new Border
			{
				Width = 40,
				Height = 32,
				Background = Tokens.Clear,
				Child = icon,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			icon.HorizontalAlignment = HorizontalAlignment.Center;
			icon.VerticalAlignment = VerticalAlignment.Center;
			ToolTipService.SetToolTip(pill, "Sign in");
			Motion.Hover(pill, () => icon.Foreground = Tokens.Primary, () => icon.Foreground = Tokens.SecondaryText);
			Motion.Pressable(pill);
			pill.Tapped += (_, _) => SignIn();
			UI.Accessible(pill, "Sign in", () => SignIn());
			return pill;
		}

		var content = UI.HStack(6, UI.Icon("person.crop.circle", 13, Tokens.Primary), UI.Text("Sign in", size: 12.5, weight: UI.Semibold));

		var capsule = new Border
		{
			Height = 32,
			CornerRadius = new CornerRadius(16),
			Padding = new Thickness(12, 0, 12, 0),
			Background = Tokens.Clear,
			Child = content
		};
		content.VerticalAlignment = VerticalAlignment.Center;
		ToolTipService.SetToolTip(capsule, "Sign in to share projects, use your plan, and work with your team");

		Motion.Hover(capsule, () => capsule.Background = Tokens.PrimaryAt(0.07), () => capsule.Background = Tokens.Clear);
		Motion.Pressable(capsule);
		capsule.Tapped += (_, _) => SignIn();
		UI.Accessible(capsule, "Sign in", () => SignIn());
		return capsule;
	}

	static FrameworkElement CreditsChip(int credits)
	{
		// A balance of zero or less uses a fixed colour made by `Tokens.Hex` instead of the accent
		// brush.
		var colour = credits > 0 ? Tokens.AccentBrush : new SolidColorBrush(Tokens.Hex(0xFF9F0A));
		var tip = $"{credits:N0} AI credits left. Click for Plan & Usage.";

		var content = UI.HStack(5,
			UI.Icon("bolt.fill", 11, colour),
			UI.Text(credits.ToString("N0"), size: 12.5, weight: UI.Semibold, mono: true));
		content.VerticalAlignment = VerticalAlignment.Center;

		var chip = new Border
		{
			Height = 32,
			CornerRadius = new CornerRadius(16),
			Padding = new Thickness(11, 0, 11, 0),
			Background = Tokens.PrimaryAt(0.06),
			Child = content
		};
		ToolTipService.SetToolTip(chip, tip);
		Motion.Hover(chip, () => chip.Background = Tokens.PrimaryAt(0.1), () => chip.Background = Tokens.PrimaryAt(0.06));
		Motion.Pressable(chip);
		chip.Tapped += (_, _) => SettingsWindow.Show(SettingsSection.PlanUsage);
		UI.Accessible(chip, $"{credits:N0} AI credits left", () => SettingsWindow.Show(SettingsSection.PlanUsage));
		return chip;
	}

	/// <summary>
	/// The sidebar is too narrow for a capsule, so the balance sits as a small
	/// line of its own above the avatar.
	/// </summary>
	static FrameworkElement RailCredits(int credits)
	{
		var colour = credits > 0 ? Tokens.AccentBrush : new SolidColorBrush(Tokens.Hex(0xFF9F0A));

		// Balances under 10000 are shown in full. Larger ones are shown in thousands with integer
		// division: 12345 and 12999 both show "12k".
		var number = UI.Text(credits < 10000 ? credits.ToString() : $"{credits / 1000}k",
			size: 10.5, weight: UI.Semibold, mono: true, color: Tokens.SecondaryText);
		var line = UI.HStack(2, UI.Icon("bolt.fill", 9, colour), number);
		line.HorizontalAlignment = HorizontalAlignment.Center;

		var host = new Border
		{
			Width = 48,
			Height = 18,
			Background = Tokens.Clear,
			Child = line
		};
		ToolTipService.SetToolTip(host, $"{credits:N0} AI credits left. Click for Plan & Usage.");
		Motion.Hover(host, () => number.Foreground = Tokens.Primary, () => number.Foreground = Tokens.SecondaryText);
		Motion.Pressable(host);
		host.Tapped += (_, _) => SettingsWindow.Show(SettingsSection.PlanUsage);
		UI.Accessible(host, $"{credits:N0} AI credits left", () => SettingsWindow.Show(SettingsSection.PlanUsage));
		return host;
	}

	/// <summary>
	/// Static, so code without an instance can open the sign-in window; it passes `null` as the
	/// first argument and starts it on `SignIn`.
	/// </summary>
	internal static void SignIn()
	{
		SignInWindow.Show(null, SignInView.Start.SignIn);
	}
}
