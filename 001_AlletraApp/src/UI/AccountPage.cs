/*
 * Builds the Settings window's Account page and a centered sign-in invitation from a
 * SettingsContext that bundles the cloud connection, the sheet overlay and a sign-in callback.
 * AccountPage.Key summarizes what the page would show, so a caller can compare keys and skip
 * rebuilding. Build shows a signed-out offer when there is no profile; otherwise it shows an
 * identity header, a name editor and a sign-out card. The name editor saves on focus loss, on
 * Enter, or through the static TestRename hook, and all three run the same Save routine.
 * SignInPrompt centers a tinted icon, a short pitch and a button that runs the context's
 * StartSignIn.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Alletra.App.Accounts;
using Alletra.App.Theme;
using Alletra.Core;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI;

/// <summary>
/// Everything the Settings window needs to know about the account and the
/// cloud. The page does not own the connection; it asks it.
/// </summary>
internal sealed class SettingsContext
{
	/// <summary>
	/// Stores the three values exactly as given, with no null checks.
	/// </summary>
	public SettingsContext(Cloud cloud, SheetLayer sheets, Action startSignIn)
	{
		Cloud = cloud;
		Sheets = sheets;
		StartSignIn = startSignIn;
	}

	public Cloud Cloud { get; }

	/// <summary>Draws the overlay inside the Settings window.</summary>
	public SheetLayer Sheets { get; }
	public Action StartSignIn { get; }
}

/// <summary>
/// The Account page, also what a brand new user sees the moment they pick
/// Sign In. Signed out, it offers to sign in or create an account.
/// </summary>
internal static class AccountPage
{
	/// <summary>Every window is built fresh, so nothing needs to be unhooked.</summary>
	public static Action<string> TestRename;

	/// <summary>What the page is actually showing, so a setting that did not change does not rebuild it.</summary>
	public static string Key(Cloud cloud)
	{
		var profile = cloud.Profile;
		if (profile is null)
		{
			// Every signed-out state collapses to the same key, so signing out and back out never
			// looks like a change.
			return "out";
		}
		// Joins every displayed profile field and the team count with "|", so any visible
		// difference changes the key; for example, joining a second team changes the ending from
		// "|1" to "|2". Null fields concatenate as empty text.
		return profile.Id + "|" + profile.Name + "|" + profile.Email + "|" + profile.Color + "|"
			+ profile.AvatarUrl + "|" + cloud.Teams.Count;
	}

	public static UIElement Build(SettingsContext ctx)
	{
		var cloud = ctx.Cloud;
		var profile = cloud.Profile;
		if (profile is null)
		{
			return SettingsChrome.Page("Account",
				"Your Alletra account follows you into every workspace.", [SignedOut(ctx)]);
		}
		var teams = cloud.Teams.Count;

		var name = Text(profile.Name, 18, Semibold);
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		var email = Text(profile.Email ?? "", 12.5, foreground: Tokens.SecondaryText);
		email.TextTrimming = TextTrimming.CharacterEllipsis;
		ToolTipService.SetToolTip(email, profile.Email);
		// The team count picks the wording, so 1 gives "In 1 workspace" and 3 gives "In 3
		// workspaces".
		var identity = VStack(3, name, email, Text($"In {teams} {(teams == 1 ? "workspace" : "workspaces")}", 11.5, foreground: Tokens.TertiaryText));
		identity.VerticalAlignment = VerticalAlignment.Center;

		// The photo you set here is the one teammates see on your comments, in
		// team projects and next to your playhead.
		var identityGrid = new Grid { ColumnSpacing = 16 };
		identityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		identityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		identityGrid.Children.Add(ProfilePhoto.Editor(cloud, profile));
		Grid.SetColumn(identity, 1);
		identityGrid.Children.Add(identity);

		var (nameField, box) = SettingsChrome.TextField("Your name", profile.Name);
		nameField.Width = 200;
		// The green checkmark starts fully transparent and becomes visible only after a successful
		// save.
		var saved = Icon("checkmark.circle.fill", 15, new SolidColorBrush(Tokens.Hex(0x34C759)));
		saved.Opacity = 0;
		var error = SettingsChrome.ErrorLine("");
		error.Visibility = Visibility.Collapsed;
		// Save's task is discarded, but Save catches its own exceptions, so a failure still
		// reaches the error line.
		box.LostFocus += (_, _) => { _ = Save(); };
		// Each Build replaces TestRename, so the hook always drives the text box of the most
		// recently built page.
		TestRename = text => { box.Text = text; _ = Save(); };
		box.KeyDown += (_, e) =>
		{
			if (e.Key == VirtualKey.Enter)
			{
				// The Enter key is marked handled before saving so the box does not process it any
				// further.
				e.Handled = true;
				_ = Save();
			}
		};
		async Task Save()
		{
			var text = box.Text.Trim();
			if (text.Length == 0)
			{
				// A name that is empty after trimming is never sent; the box reverts to the
				// current profile name, so "   " restores the old name.
				box.Text = cloud.Profile?.Name ?? "";
				return;
			}
			// This compares against the live cloud.Profile rather than the captured profile. Once
			// an update has completed, the focus-loss Save that can follow an Enter save finds the
			// same name and does nothing.
			if (text == cloud.Profile?.Name)
			{
				return;
			}
			try
			{
				// Any error from an earlier attempt is hidden before the new attempt starts.
				error.Visibility = Visibility.Collapsed;
				await cloud.UpdateProfileAsync(text);
				Motion.Fade(saved, 1, 0.15);
				// The checkmark stays visible for 1.5 s after the update finishes, then fades out
				// over 0.3 s.
				await Task.Delay(1500);
				Motion.Fade(saved, 0, 0.3);
			}
			catch (Exception exc)
			{
				// Any exception, including one from UpdateProfileAsync, is turned into a readable
				// message shown in the error line below the card.
				error.Text = CloudMessages.Describe(exc);
				error.Visibility = Visibility.Visible;
			}
		}

		var emailValue = Text(profile.Email ?? "", 12, foreground: Tokens.SecondaryText);
		emailValue.IsTextSelectionEnabled = true;
		var you = SettingsChrome.Card(null, "Teammates see your name and photo on comments, in projects and next to your playhead.", [
			SettingsChrome.Row("Name", HStack(6, nameField, saved), null, "person", true),
			SettingsChrome.Row("Email", emailValue, symbol: "envelope"),
		]);

		// The Sign Out button calls the cloud directly. Once the sign-out completes, Key returns
		// "out" for this cloud.
		var session = SettingsChrome.Card(null, null, [
			SettingsChrome.Row("Sign out of Alletra", SecondaryButton("Sign Out", () => cloud.SignOutAsync()),
				"Projects stay on this PC. Shared ones stop syncing until you sign in again.", symbol: "rectangle.portrait.and.arrow.right"),
		]);

		return SettingsChrome.Page("Account",
			"Your Alletra account follows you into every workspace.",
			[identityGrid, you, error, session]);
	}

	private static UIElement SignedOut(SettingsContext ctx)
	{
		var mark = new Border
		{
			Width = 48,
			Height = 48,
			CornerRadius = new CornerRadius(24),
			Background = Tokens.AccentAt(0.16),
			Child = Icon("person.crop.circle", 22, Tokens.AccentBrush),
			VerticalAlignment = VerticalAlignment.Center,
		};
		((VectorIcon)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
		((VectorIcon)mark.Child).VerticalAlignment = VerticalAlignment.Center;

		var prose = VStack(3, Text("You're not signed in", 15, Semibold), Text("Alletra works fully offline. An account adds the team parts.", 12, foreground: Tokens.SecondaryText));
		prose.VerticalAlignment = VerticalAlignment.Center;
		var head = HStack(14, mark, prose);
		// Each icon is fixed at 18 wide so every perk label starts at the same x position and can
		// wrap beneath itself.
		UIElement Perk(string symbol, string text)
		{
			var icon = Icon(symbol, 13, Tokens.AccentBrush);
			icon.Width = 18;
			var label = Text(text, 12.5, foreground: Tokens.Primary);
			label.TextWrapping = TextWrapping.Wrap;
			return HStack(10, icon, label);
		}
		// The credit count in the last perk is read from the Free plan's numbers, so it follows
		// PlanCatalog.
		var perks = VStack(10,
			Perk("person.2", "Edit projects together, live"),
			Perk("link", "Share links people can watch and comment on"),
			Perk("square.stack", "A shared library of media, brands and API keys"),
			Perk("sparkles", $"A Launch Film to try and {PlanCatalog.Numbers(Plan.Free).WelcomeCredits} AI credits, free"));
		// The left inset of 62 is the 48-wide mark plus the 14 spacing of the header row, so the
		// perks line up with the prose beside the mark.
		perks.Margin = new Thickness(62, 2, 0, 0);
		// Both buttons open SignInWindow and differ only in which view it starts on.
		var actions = HStack(8, AccentButton("Create Free Account", () => SignInWindow.Show(start: SignInView.Start.Create)),
			SecondaryButton("Sign In", () => SignInWindow.Show(start: SignInView.Start.SignIn)));
		actions.Margin = new Thickness(62, 4, 0, 0);

		var inner = VStack(16, head, perks, actions);
		inner.Padding = new Thickness(20, 20, 20, 22);
		return new Border
		{
			CornerRadius = new CornerRadius(12),
			Background = Tokens.Panel,
			BorderBrush = Tokens.Hairline,
			BorderThickness = new Thickness(1),
			Child = inner,
		};
	}
}

/// <summary>The full-screen sign-in invitation for apps with no connection to show on.</summary>
internal static class SignInPrompt
{
	public static UIElement Build(SettingsContext ctx, string symbol, Windows.UI.Color tint)
	{
		// The caller's tint fills the rounded square, and the icon is drawn white on top of it.
		var mark = new Border
		{
			Width = 56,
			Height = 56,
			CornerRadius = new CornerRadius(16),
			Background = new SolidColorBrush(tint),
			Child = Icon(symbol, 24, Tokens.White),
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		((VectorIcon)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
		((VectorIcon)mark.Child).VerticalAlignment = VerticalAlignment.Center;

		var body = Text("Edit projects together, share links, keep a media library and API keys for everyone in your workspace. Your projects stay on your PC.",
			12.5, foreground: Tokens.SecondaryText);
		body.TextWrapping = TextWrapping.Wrap;
		body.TextAlignment = TextAlignment.Center;
		// Capping the width at 360 keeps the centered paragraph to a few short lines in a wide
		// window.
		body.MaxWidth = 360;
		var go = AccentButton("Sign In or Create Account", ctx.StartSignIn, 34);
		go.HorizontalAlignment = HorizontalAlignment.Center;

		var stack = VStack(14, mark, new TextBlock
		{
			Text = "Sign in to use workspaces",
			FontSize = 17,
			FontWeight = Semibold,
			Foreground = Tokens.Primary,
			FontFamily = Tokens.Font,
			HorizontalAlignment = HorizontalAlignment.Center,
		}, body, go);
		// Centering the stack on both axes puts the invitation in the middle of whatever area the
		// app gives it.
		stack.HorizontalAlignment = HorizontalAlignment.Center;
		stack.VerticalAlignment = VerticalAlignment.Center;
		return stack;
	}
}
