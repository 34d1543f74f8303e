using Alletra.App.Claude;
using Alletra.App.Theme;
using Alletra.App.UI.PlanViews;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using Windows.System;

namespace Alletra.App.UI.Integrations;

using UI = Alletra.App.Theme.UI;

/// <summary>The Integrations pane: each provider is a row that opens its own setup, and every feature offers its fallback in place.</summary>
internal static class IntegrationsPage
{
    /// <summary>Which providers are expanded. Claude starts open.</summary>
    private static readonly HashSet<IntegrationProvider> open = new() { IntegrationProvider.Claude };

    /// <summary>Unsaved key text per provider, so the page can redraw without losing it.</summary>
    private static readonly Dictionary<IntegrationProvider, string> drafts = new();

    /// <summary>
    /// Providers whose saved key is being replaced: while a provider is listed here, its key field
    /// shows the editor even though a key is saved.
    /// </summary>
    private static readonly HashSet<IntegrationProvider> editing = new();
    /// <summary>A connection check's outcome to show under a key.</summary>
    private static readonly Dictionary<IntegrationProvider, (string Text, bool Good, bool Busy)> checks = new();
    /// <summary>
    /// The pasted authorization code, kept across redraws during sign-in like the key drafts above.
    /// </summary>
    private static string codeDraft = "";

    /// <summary>Open or fold one provider's setup. Test only.</summary>
    public static void TestOpen(IntegrationProvider p, bool on)
    {
        if (on) open.Add(p);
        else open.Remove(p);
    }

    /// <summary>Put the page back the way a first run leaves it, so a test sees the same thing each time.</summary>
    public static void TestReset()
    {
        // Claude goes back in after the clear, matching the initial contents of the open set.
        open.Clear();
        open.Add(IntegrationProvider.Claude);
        drafts.Clear();
        editing.Clear();
        checks.Clear();
        codeDraft = "";
    }

    public static UIElement Build()
    {
        AiServices.Ensure();
        var host = new Border();
        var scroll = new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Handlers are attached on Loaded and detached on Unloaded, so a page that leaves the tree
        // stops rebuilding itself, and showing it again doesn't stack duplicate handlers.
        scroll.Loaded += (_, _) =>
        {
            AiServices.Integrations.Changed += RedrawLater;
            AiServices.Account.Changed += RedrawLater;
            // Keys can sync in later; redraw once they arrive, but never mid-typing.
            Cloud.Shared.Changed += RedrawUnlessEditing;
            Billing.Shared.Changed += RedrawUnlessEditing;
            // The fetch isn't awaited; its result arrives later through Cloud.Shared.Changed,
            // which the handler above turns into a redraw.
            _ = Cloud.Shared.LoadWorkspaceKeysAsync();
        };
        scroll.Unloaded += (_, _) =>
        {
            AiServices.Integrations.Changed -= RedrawLater;
            AiServices.Account.Changed -= RedrawLater;
            Cloud.Shared.Changed -= RedrawUnlessEditing;
            Billing.Shared.Changed -= RedrawUnlessEditing;
        };

        void Redraw()
        {
            // Keep the reader where they are: rebuilding the page would otherwise throw the scroll back to the top.
            var at = scroll.VerticalOffset;
            host.Child = Page();
            // The offset is restored on a later dispatcher pass, after the new content has been
            // measured; restoring it straight away would clamp it against the old, unmeasured
            // extent.
            scroll.DispatcherQueue?.TryEnqueue(() => scroll.ChangeView(null, at, null, true));
        }

        void RedrawLater()
        {
            // The service's own UI queue is preferred when one is set; with neither queue present,
            // a change is dropped rather than applied off the UI thread.
            var queue = AiServices.Ui ?? scroll.DispatcherQueue;
            if (queue == null) return;
            queue.TryEnqueue(Redraw);
        }

        void RedrawUnlessEditing()
        {
            // A key arriving mid-typing would throw the box away, password and all.
            if (!WorkspaceKeys.Editing) RedrawLater();
        }

        // The first draw happens before the page is loaded, so the handlers above are not yet
        // attached for this draw.
        host.Child = Page();
        // The identity refresh isn't awaited; when it lands, Account.Changed redraws the page with
        // it.
        _ = AiServices.Account.RefreshIdentityAsync();
        return scroll;
    }

    private static UIElement Page()
    {
        var page = UI.VStack(26,
            UI.VStack(6,
                UI.Text("Integrations", 26, UI.Bold),
                Wrapped("Bring your own AI, or just use ours. Your connections go first — Alletra AI is the safety net.", 13, Tokens.SecondaryText)),
            AlletraCard());

        // The locked notice sits above the provider rows, which are still listed so connections
        // can be set up before upgrading.
        if (!PlanInfo.OwnKeys(Billing.Shared.Plan)) page.Children.Add(OwnKeysLocked());

        page.Children.Add(ProvidersSection());
        // Workspace keys belong only to a shared team; a personal team or a signed-out user gets
        // no card.
        if (Cloud.Shared is { IsSignedIn: true } cloud && cloud.Team is { Personal: false })
            page.Children.Add(WorkspaceKeys.Card(Cloud.Shared));
        page.Margin = new Thickness(34, 40, 34, 30);
        // A settings form: a comfortable measure, left-aligned in the pane rather than floating in a wide centre.
        page.MaxWidth = 820;
        page.HorizontalAlignment = HorizontalAlignment.Left;
        return page;
    }

    private static TextBlock Wrapped(string text, double size, Brush brush)
    {
        var block = UI.Text(text, size, default, brush);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>Why your own connections are shown but not in use.</summary>
    private static UIElement OwnKeysLocked()
    {
        var billing = Billing.Shared;
        var locked = UI.Icon("key.horizontal", 16, Tokens.AccentBrush);
        locked.VerticalAlignment = VerticalAlignment.Center;
        var lockedTag = PlanKit.ProTag(FeatureInfo.Unlocks(Feature.OwnKeys));
        var lockedText = UI.VStack(2,
            UI.HStack(6, UI.Text("Your own connections need Pro", 12.5, UI.Semibold), lockedTag),
            Wrapped("On " + PlanInfo.Title(billing.Plan) + ", Alletra's AI answers with your credits and Launch Films. With Pro or Team, use your connected Claude plan or your own API keys: unlimited Launch Films and AI on them, no credits used.", 11.5, Tokens.SecondaryText));
        lockedText.VerticalAlignment = VerticalAlignment.Center;
        var upgrade = UI.AccentButton("Upgrade", () => billing.Upgrade = new UpgradeReason.ForFeature(Feature.OwnKeys), 30);
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(locked);
        Grid.SetColumn(lockedText, 1);
        row.Children.Add(lockedText);
        Grid.SetColumn(upgrade, 2);
        row.Children.Add(upgrade);
        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            Background = Tokens.AccentAt(0.08),
            BorderBrush = Tokens.AccentAt(0.3),
            BorderThickness = new Thickness(1),
            Child = row,
        };
    }

    /// <summary>The single focal point: the same Alletra AI mark as Plan &amp; Usage, under its own name.</summary>
    private static UIElement AlletraCard()
    {
        // A workspace key counts as connected too.
        var signedIn = AiServices.IsSignedIn() || Cloud.Shared.WorkspaceKeyFor("anthropic") != null;

        var included = new Border
        {
            Padding = new Thickness(6, 2.5, 6, 2.5),
            CornerRadius = new CornerRadius(10),
            Background = Tokens.Fixed(Tokens.Hex(0x7C5CFF, 1), 0.9),
            Child = UI.Text("INCLUDED", 9.5, UI.Bold, Tokens.White),
        };
        var name = new Grid();
        name.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        name.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        name.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        name.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        name.ColumnSpacing = 8;
        name.Children.Add(UI.Text("Alletra AI", 17, UI.Semibold));
        Grid.SetColumn(included, 1);
        name.Children.Add(included);
        // A full sign-in card — mark, name and an enable button — dwarfed the connections section it sits above.
        FrameworkElement status = signedIn
            ? StatusDot("Connected", Tokens.Hex(0x30D158))
            : AiServices.RequestAlletraSignIn is { } sign
                ? UI.AccentButton("Sign In to Turn On", sign)
                : (FrameworkElement)UI.Text("Sign-in isn't in this build yet", 11, default, Tokens.TertiaryText);
        status.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(status, 3);
        name.Children.Add(status);

        // The four models our AI is made of, as the others are shown, so the card reads as the same kind of thing.
        var models = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -6, Margin = new Thickness(0, 2, 0, 0) };
        // The order here is the order the marks overlap, left to right.
        foreach (var m in new[] { AiBrand.Claude, AiBrand.ElevenLabs, AiBrand.Gemini, AiBrand.OpenAi })
        {
            var tile = new BrandTile(m, 24);
            models.Children.Add(new Border
            {
                // A ring that floats each mark off the one behind it, so the overlap reads as separate badges.
                CornerRadius = new CornerRadius(8),
                BorderBrush = Tokens.Panel,
                BorderThickness = new Thickness(2),
                Child = tile,
            });
        }
        var includes = UI.Text("All four, ready to go", 11, null, Tokens.TertiaryText);
        // The left margin offsets the negative spacing of the overlapping marks, so the caption
        // doesn't sit under the last one.
        includes.Margin = new Thickness(20, 0, 0, 0);
        includes.VerticalAlignment = VerticalAlignment.Center;
        models.Children.Add(includes);

        // The balance link shows only when signed in and a balance is known; a null balance hides
        // it.
        var balance = signedIn && Billing.Shared.Balance is { } bal
            ? PlanKit.Link("Uses your credits: " + bal + " left · Plan & Usage", () => SettingsWindow.Show(SettingsSection.PlanUsage), 12)
            : null;
        var body = UI.VStack(8,
            name,
            Wrapped(signedIn ? "Claude, ElevenLabs voices and image generation work out of the box. If a connection of yours fails or hits its limit, Alletra AI takes over on the spot — a film never stops halfway." : "Sign in and Claude works out of the box — and catches anything your own connections can't finish. ElevenLabs voices and image generation come with any paid plan. New accounts get " + PlanCatalog.Numbers(Plan.Free).WelcomeCredits + " free credits.", 12, Tokens.SecondaryText));
        if (balance != null) body.Children.Add(balance);
        body.Children.Add(models);

        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var brand = new BrandTile(AiBrand.Alletra, 52);
        brand.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(brand);
        Grid.SetColumn(body, 1);
        row.Children.Add(body);

        var rim = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
        rim.GradientStops.Add(new GradientStop { Color = Tokens.WithAlpha(Tokens.Hex(0x4D8DFF, 1), 0.4), Offset = 0 });
        rim.GradientStops.Add(new GradientStop { Color = Tokens.WithAlpha(Tokens.Hex(0xB467FF, 1), 0.4), Offset = 1 });
        return new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            Background = Tokens.Panel,
            BorderBrush = rim,
            BorderThickness = new Thickness(1),
            Child = row,
        };
    }

    private static FrameworkElement StatusDot(string text, Windows.UI.Color color)
    {
        var dot = new Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(color) };
        return UI.HStack(6, dot, UI.Text(text, 11.5, UI.Medium, new SolidColorBrush(color)));
    }

    // MARK: Rows, and each provider's own setup

    /// <summary>One row per integration. Clicking the header folds the setup open — there's no button ladder to read first.</summary>
    private static UIElement ProvidersSection()
    {
        var head = UI.Row(
            UI.Text("AI providers", 13, UI.Semibold),
            UI.Text("Click one to set it up", 11, null, Tokens.TertiaryText),
            8);
        head.Margin = new Thickness(2, 0, 2, 0);

        var rows = UI.VStack(10, head);
        foreach (var provider in Enum.GetValues<IntegrationProvider>()) rows.Children.Add(ProviderCard(provider));
        return rows;
    }

    /// <summary>
    /// Any provider not listed maps to OpenAI, so a new provider needs its own case here.
    /// </summary>
    private static AiBrand BrandOf(IntegrationProvider provider) => provider switch
    {
        IntegrationProvider.Claude => AiBrand.Claude,
        IntegrationProvider.ElevenLabs => AiBrand.ElevenLabs,
        IntegrationProvider.Gemini => AiBrand.Gemini,
        _ => AiBrand.OpenAi,
    };

    /// <summary>What handles this provider's requests now, for the pill on the header.</summary>
    private static string Using(IntegrationProvider provider)
    {
        // The router's first route is the one actually answering; an empty route list falls to the
        // default case and reads as Alletra AI.
        if (provider == IntegrationProvider.Claude)
            return AiServices.Router.Routes().FirstOrDefault() switch
            {
                ClaudeRoute.Api => "Your API key",
                ClaudeRoute.Subscription => "Your Claude plan",
                _ => "Alletra AI",
            };
        return AiServices.Integrations.HasPersonalKey(provider) ? "Your key" : "Alletra AI";
    }

    /// <summary>A provider's row, which expands into its setup. Each provider owns its full setup; the ladder here is only the order.</summary>
    private static UIElement ProviderCard(IntegrationProvider provider)
    {
        var expanded = open.Contains(provider);
        // Which path is answering this provider right now, so the ladder is readable without opening anything.
        // Alletra AI is the fallback of every provider, so anything else means your own connection is in use.
        var using_ = Using(provider);
        // This compares against the exact label returned by Using, so the fallback wording in both
        // places must stay the same.
        var usingYours = using_ != "Alletra AI";

        var headerGrid = new Grid { Padding = new Thickness(16, 14, 16, 14), ColumnSpacing = 14, Background = Tokens.Clear };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        headerGrid.Children.Add(new BrandTile(BrandOf(provider), 40));
        var header = UI.VStack(3,
            UI.HStack(6, UI.Text(IntegrationProviders.Title(provider), 14, UI.Semibold), UI.Text(IntegrationProviders.Maker(provider), 11, null, Tokens.TertiaryText)),
            UI.Text(IntegrationProviders.Detail(provider), 11.5, null, Tokens.SecondaryText));
        header.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(header, 1);
        headerGrid.Children.Add(header);

        // What handles this provider right now — your own connection or Alletra AI.
        var usingPill = new Border
        {
            Padding = new Thickness(9, 4, 9, 4),
            CornerRadius = new CornerRadius(12),
            Background = Tokens.PrimaryAt(0.06),
            VerticalAlignment = VerticalAlignment.Center,
            Child = UI.HStack(5, new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = usingYours ? new SolidColorBrush(Tokens.Hex(0x30D158)) : Tokens.AccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
            }, UI.Text(using_, 11, UI.Medium)),
        };
        Grid.SetColumn(usingPill, 2);
        headerGrid.Children.Add(usingPill);

        var chevron = UI.Icon("chevron.right", 11, Tokens.TertiaryText);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        chevron.RenderTransform = new RotateTransform { Angle = expanded ? 90 : 0 };
        Grid.SetColumn(chevron, 3);
        headerGrid.Children.Add(chevron);

        var card = new Border { CornerRadius = new CornerRadius(13), Background = Tokens.Panel, BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1) };
        var content = UI.VStack(0, headerGrid);
        if (expanded)
        {
            content.Children.Add(new Border { Height = 1, Background = Tokens.Hairline });
            // Every provider other than Claude and ElevenLabs gets the image setup, so a new
            // provider must be added here too.
            FrameworkElement setup = provider switch
            {
                IntegrationProvider.Claude => ClaudeSetup(),
                IntegrationProvider.ElevenLabs => KeySetup(provider),
                _ => ImageSetup(provider),
            };
            setup.Margin = new Thickness(16);
            content.Children.Add(setup);
        }
        card.Child = content;

        // The hover-out colour depends on whether the row is open, so an open card keeps its
        // highlighted border after the pointer leaves.
        Motion.Hover(headerGrid, () => card.BorderBrush = Tokens.PrimaryAt(0.14), () => card.BorderBrush = expanded ? Tokens.PrimaryAt(0.14) : Tokens.Hairline);
        if (expanded) card.BorderBrush = Tokens.PrimaryAt(0.14);
        headerGrid.Tapped += (_, _) =>
        {
            // Remove returns false when the row was closed, so a single call toggles the row
            // either way.
            if (!open.Remove(provider)) open.Add(provider);
            Redraw();
        };
        return card;
    }

    /// <summary>
    /// Touching the model raises Integrations.Changed, which the page hears and turns into a queued
    /// rebuild; this is how local state such as open rows and edits reaches the screen.
    /// </summary>
    private static void Redraw() => AiServices.Integrations.Touch();

    /// <summary>Claude's setup: which route to prefer, how to connect it, and what happens when one fails.</summary>
    private static FrameworkElement ClaudeSetup()
    {
        var integrations = AiServices.Integrations;
        var preferred = integrations.Preferred;
        var account = AiServices.Account;
        var hasKey = integrations.HasPersonalKey(IntegrationProvider.Claude);

        Border Option(ClaudeRoute route, string title, string? symbol, string status, bool ok)
        {
            var selected = preferred == route;
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            FrameworkElement mark = symbol != null
                ? new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(7), Background = Tokens.PrimaryAt(0.07), Child = UI.Icon(symbol, 13, Tokens.Primary) }
                : new BrandTile(AiBrand.Alletra, 26);
            top.Children.Add(mark);
            FrameworkElement tick = selected
                ? UI.Icon("checkmark.circle.fill", 15, Tokens.AccentBrush)
                : new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    StrokeThickness = 1.5,
                    Stroke = Tokens.PrimaryAt(0.3),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            Grid.SetColumn(tick, 2);
            top.Children.Add(tick);
            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(ok ? Tokens.Hex(0x30D158) : Tokens.WithAlpha(Tokens.Hex(0xFF9F0A), 0.8)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var body = UI.VStack(8,
                top,
                UI.Text(title, 12.5, UI.Semibold),
                UI.HStack(4, dot, UI.Text(status, 11, null, Tokens.SecondaryText)));
            var option = new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(11), Child = body };
            option.Background = selected ? Tokens.AccentAt(0.1) : Tokens.PrimaryAt(0.03);
            option.BorderBrush = selected ? Tokens.AccentBrush : Tokens.Hairline;
            option.BorderThickness = new Thickness(selected ? 1.5 : 1);
            Motion.Pressable(option, 0.96);
            option.Tapped += (_, _) =>
            {
                // Choosing the plan route also turns subscription use on, so picking it takes
                // effect without a second switch.
                integrations.Preferred = route;
                if (route == ClaudeRoute.Subscription) integrations.SubscriptionEnabled = true;
            };
            return option;
        }

        var options = UI.Columns(3, 10, new UIElement[] {
            Option(ClaudeRoute.Subscription, "My Claude plan", "person.crop.circle", account.Connected == null ? "Connect account" : "Connected", account.Connected != null),
            Option(ClaudeRoute.Api, "My API key", "key.fill", hasKey ? "Key saved" : "Add a key", hasKey),
            Option(ClaudeRoute.Alletra, "Alletra AI", null, "Included", true) });

        // The detail follows the stored preference, not the route answering now; the chain below
        // shows the real order.
        UIElement detail = preferred switch
        {
            ClaudeRoute.Subscription => PlanDetail(),
            ClaudeRoute.Api => KeyField(IntegrationProvider.Claude, "https://console.anthropic.com/settings/keys", followsAccount: false),
            _ => Wrapped("Every Claude request runs on Alletra AI. Nothing to set up.", 12, Tokens.SecondaryText),
        };

        // The chain is built from the router's live routes, so a preferred route that can't answer
        // yet drops out of it.
        var chain = FallbackChain(AiServices.Router.Routes().Select(r => r switch
        {
            ClaudeRoute.Api => (AiBrand.Claude, "Your API key"),
            ClaudeRoute.Subscription => (AiBrand.Claude, "Your Claude plan"),
            _ => (AiBrand.Alletra, "Alletra AI"),
        }).ToList());

        var page = UI.VStack(14,
            UI.Text("Use first", 11.5, UI.Semibold, Tokens.SecondaryText),
            options,
            detail,
            chain,
            UI.Divider(),
            CreditPreference());

        // A workspace never runs on a personal plan, so saying where a saved plan fits would be wrong.
        if (integrations.ForTeam)
            page.Children.Add(Wrapped("In this workspace's projects your personal plan isn't used — your API key, then Alletra AI.", 11, Tokens.SecondaryText));
        return page;
    }

    private static UIElement PlanDetail() => UI.VStack(10,
        AccountRow(),
                    Wrapped("Sign in through your browser. Your connected account is saved privately in Alletra on this PC, in the Windows Credential Manager.", 11, Tokens.SecondaryText),
        KeyField(IntegrationProvider.Claude, "https://console.anthropic.com/settings/keys", followsAccount: true),
        Wrapped("Teams require an API key. Personal subscriptions aren't used for team projects.", 11, Tokens.SecondaryText));

    /// <summary>Sign in or out of your Claude account.</summary>
    private static UIElement AccountRow()
    {
        var account = AiServices.Account;
        var rows = UI.VStack(10);

        if (account.SigningIn)
        {
            rows.Children.Add(Wrapped("Approve in your browser, then paste the authorization code shown by Claude.", 11.5, Tokens.SecondaryText));
            if (account.LoginUrl is { } url)
            {
                var open = UI.Text("Open approval page", 11.5, UI.Medium, Tokens.AccentText);
                var openButton = new Border { Background = Tokens.Clear, HorizontalAlignment = HorizontalAlignment.Left, Child = open };
                Motion.Pressable(openButton, 0.96);
                openButton.Tapped += (_, _) => ClaudeAccountService.Open(url);
                rows.Children.Add(openButton);
            }
            // The code field is seeded from codeDraft, so a redraw during sign-in keeps what was
            // pasted.
            var (chrome, box) = Secret("Paste authorization code", codeDraft);
            box.PasswordChanged += (_, _) => codeDraft = box.Password;
            // Enter submits the box's current text, and the Connect button submits codeDraft;
            // PasswordChanged keeps the two equal.
            box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; _ = account.CompleteSignInAsync(box.Password); } };
            box.IsEnabled = !account.ExchangingCode;
            var connect = UI.SecondaryButton("Connect", () => _ = account.CompleteSignInAsync(codeDraft));
            var cancel = UI.SecondaryButton("Cancel", () => { codeDraft = ""; account.CancelSignIn(); });
            // Connect is only dimmed for an empty code, and stays clickable; it stops taking
            // clicks only while a code is being exchanged.
            if (account.ExchangingCode || string.IsNullOrWhiteSpace(codeDraft)) connect.Opacity = 0.45;
            if (account.ExchangingCode) { connect.IsHitTestVisible = false; cancel.Opacity = 0.45; cancel.IsHitTestVisible = false; }
            var entry = new Grid { ColumnSpacing = 8 };
            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            entry.Children.Add(chrome);
            Grid.SetColumn(connect, 1);
            entry.Children.Add(connect);
            Grid.SetColumn(cancel, 2);
            entry.Children.Add(cancel);
            if (account.ExchangingCode)
            {
                var ring = new ProgressRing { Width = 16, Height = 16, IsActive = true, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(ring, 3);
                entry.Children.Add(ring);
            }
            rows.Children.Add(entry);
        }
        else if (account.Connected is { } email)
        {
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var good = new SolidColorBrush(Tokens.Hex(0x30D158));
            var status = UI.HStack(6, UI.Icon("checkmark.circle.fill", 13, good), UI.Text("Connected · " + email, 11.5, UI.Medium, good));
            status.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(status);
            var switchAccount = UI.SecondaryButton("Switch account", () => account.SignIn());
            Grid.SetColumn(switchAccount, 1);
            line.Children.Add(switchAccount);
            var signOut = UI.SecondaryButton("Sign out", () => account.SignOut());
            Grid.SetColumn(signOut, 2);
            line.Children.Add(signOut);
            rows.Children.Add(line);
        }
        else
        {
            // A plain outline button, like every other secondary action here.
            var signIn = UI.SecondaryButton("Sign in with Claude", () => account.SignIn(), "person.crop.circle");
            signIn.HorizontalAlignment = HorizontalAlignment.Left;
            rows.Children.Add(signIn);
        }

        if (account.Error is { } error)
            rows.Children.Add(Wrapped(error, 11.5, new SolidColorBrush(Tokens.Hex(0xFF9F0A))));
        return rows;
    }

    /// <summary>What happens first with credits — our rule, followed whichever provider is preferred.</summary>
    private static UIElement CreditPreference()
    {
        var integrations = AiServices.Integrations;
        var names = new (ClaudeCreditChoice Value, string Name)[]
        {
            (ClaudeCreditChoice.NotAnswered, "Ask me each time"),
            (ClaudeCreditChoice.Credits, "Use Alletra credits"),
            (ClaudeCreditChoice.Connect, "Connect my own first"),
        };
        // First throws if CreditChoice holds a value missing from the names table, so each choice
        // needs an entry there.
        var value = UI.Text(names.First(n => n.Value == integrations.CreditChoice).Name, 12, UI.Medium);
        var button = new Border { Padding = new Thickness(10, 5, 10, 5), CornerRadius = new CornerRadius(7), Background = Tokens.PrimaryAt(0.06), Child = UI.HStack(8, value, UI.Icon("chevron.down", 8, Tokens.SecondaryText)) };
        Motion.Hover(button, () => button.Background = Tokens.PrimaryAt(0.10), () => button.Background = Tokens.PrimaryAt(0.06));
        Motion.Pressable(button, 0.96);
        button.Tapped += (_, _) =>
        {
            // A new flyout is built on each tap, so each item captures the current integrations
            // object.
            var menu = new MenuFlyout();
            foreach (var (choice, name) in names)
            {
                var item = new MenuFlyoutItem { Text = name };
                item.Click += (_, _) => integrations.CreditChoice = choice;
                menu.Items.Add(item);
            }
            menu.ShowAt(button);
        };

        var label = UI.HStack(8, UI.Icon("checkmark.shield", 13, Tokens.Primary), UI.Text("Before using Alletra credits", 12, UI.Semibold));
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = UI.Row(label, button, 8);
        return UI.VStack(7, row, Wrapped("Applies to Claude actions and fallback in this workspace. Your own connection is always tried first when selected above.", 11, Tokens.SecondaryText));
    }

    /// <summary>ElevenLabs: a key on top of Alletra AI's included service, and a
    /// fallback chain that makes your connection the first choice with Alletra AI as the backstop.</summary>
    private static FrameworkElement KeySetup(IntegrationProvider provider)
        => UI.VStack(14,
            KeyField(provider, "https://elevenlabs.io/app/settings/api-keys", followsAccount: false),
            FallbackChain(OwnThenAlletra(provider)));

    /// <summary>Your connection is tried first when there is one; Alletra AI is always reached.</summary>
    private static List<(AiBrand Brand, string Title)> OwnThenAlletra(IntegrationProvider provider)
    {
        var steps = new List<(AiBrand, string)>();
        // Example: with an ElevenLabs key saved, the chain reads "Your key → Alletra AI"; without
        // one, it is Alletra AI alone.
        if (AiServices.Integrations.HasPersonalKey(provider)) steps.Add((BrandOf(provider), "Your key"));
        steps.Add((AiBrand.Alletra, "Alletra AI"));
        return steps;
    }

    /// <summary>Image models pick one as preferred for generating, and your connections for the two image
    /// models are tried in that order, then Alletra AI.</summary>
    private static FrameworkElement ImageSetup(IntegrationProvider provider)
    {
        var integrations = AiServices.Integrations;
        var image = provider == IntegrationProvider.Gemini ? ImageProvider.Gemini : ImageProvider.OpenAi;
        var preferred = integrations.PreferredImage == image;

        var star = UI.Icon(preferred ? "star.fill" : "star", 14, preferred ? Tokens.AccentBrush : Tokens.SecondaryText);
        star.VerticalAlignment = VerticalAlignment.Center;
        var info = UI.VStack(2,
            UI.Text(preferred ? "Preferred for images" : "Not your preferred image model", 12.5, UI.Medium),
            UI.Text("The other image model takes over if this one can't finish.", 11, null, Tokens.SecondaryText));
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(star);
        Grid.SetColumn(info, 1);
        row.Children.Add(info);
        if (!preferred)
        {
            var make = UI.SecondaryButton("Make Preferred", () => integrations.PreferredImage = image);
            make.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(make, 2);
            row.Children.Add(make);
        }

        var steps = new List<(AiBrand, string)>();
        // Both image keys are listed in the order set by the preferred model, so a Gemini page can
        // show the OpenAI key as a step too. With no image keys saved, only Alletra AI remains.
        foreach (var p in ImageProviders.Order(integrations.PreferredImage))
            if (integrations.HasPersonalKey(ImageProviders.Integration(p)))
                steps.Add((p == ImageProvider.Gemini ? AiBrand.Gemini : AiBrand.OpenAi, "Your key"));
        steps.Add((AiBrand.Alletra, "Alletra AI"));

        return UI.VStack(14,
            row,
            KeyField(provider, provider == IntegrationProvider.Gemini ? "https://aistudio.google.com/apikey" : "https://platform.openai.com/api-keys", followsAccount: false),
            FallbackChain(steps));
    }

    /// <summary>A provider's key: saved as a masked chip with replace and remove, or an editor until one is saved.</summary>
    private static UIElement KeyField(IntegrationProvider provider, string getKey, bool followsAccount)
    {
        var integrations = AiServices.Integrations;
        var saved = integrations.PersonalKey(provider);

        var container = UI.VStack(7);

        // The editor also shows when no key is saved, so Cancel is offered only while a saved key
        // is being replaced.
        if (saved != null && !editing.Contains(provider))
        {
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dot = UI.Icon("key.fill", 11, new SolidColorBrush(Tokens.Hex(0x30D158)));
            dot.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(dot);
            // Standard text, monospaced for a key.
            var chip = UI.Text("Your key  " + IntegrationsModel.Masked(saved), 12);
            chip.FontFamily = Tokens.Mono;
            chip.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chip, 1);
            line.Children.Add(chip);
            var replace = UI.SecondaryButton("Replace", () => { editing.Add(provider); Redraw(); });
            Grid.SetColumn(replace, 2);
            line.Children.Add(replace);
            // The old check result goes first, so a later key saved for this provider doesn't show
            // the removed key's outcome.
            var remove = UI.SecondaryButton("Remove", () => { checks.Remove(provider); integrations.RemoveKey(provider); });
            Grid.SetColumn(remove, 3);
            line.Children.Add(remove);
            container.Children.Add(line);
            if (checks.TryGetValue(provider, out var check)) container.Children.Add(CheckLine(check));
        }
        else
        {
            // The draft survives redraws, so a key half pasted before an unrelated change is still
            // in the box.
            var draft = drafts.GetValueOrDefault(provider, "");
            var (chrome, box) = Secret("Paste your " + IntegrationProviders.Title(provider) + " API key", draft);
            var save = UI.AccentButton("Save", SaveKey);
            box.PasswordChanged += (_, _) => { drafts[provider] = box.Password; UpdateSave(); };
            box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; SaveKey(); } };
            // The Save state is set once at build time, so a restored draft long enough to save is
            // enabled without any typing.
            UpdateSave();

            void SaveKey()
            {
                var key = box.Password.Trim();
                // Twelve characters is the shortest key this field accepts; shorter text is
                // ignored here and the Save button stays disabled to match, so the two checks must
                // change together.
                if (key.Length < 12) return;
                // The draft and edit mark are cleared before saving, because SaveKey triggers a
                // redraw that reads both.
                drafts.Remove(provider);
                editing.Remove(provider);
                integrations.SaveKey(provider, key);
                // Only a Claude key is checked against a live service; other providers' keys are
                // saved without a check, so no check line appears for them.
                if (provider == IntegrationProvider.Claude) _ = CheckAsync(provider, key);
            }

            void UpdateSave()
            {
                var sufficient = box.Password.Trim().Length >= 12;
                UI.SetAccentEnabled(save, sufficient);
            }

            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(chrome);
            Grid.SetColumn(save, 1);
            line.Children.Add(save);
            if (editing.Contains(provider))
            {
                // The only way out of replacing a key with nothing typed.
                var cancel = UI.SecondaryButton("Cancel", () => { editing.Remove(provider); drafts.Remove(provider); Redraw(); });
                Grid.SetColumn(cancel, 2);
                line.Children.Add(cancel);
            }
            container.Children.Add(line);

            var maker = IntegrationProviders.Maker(provider);
            var link = new WrapPanel(4, 2);
            link.Children.Add(Wrapped(
                followsAccount
                    ? "Optional. If your Claude account fails, this key is tried next, then Alletra AI. Uses your Anthropic API credits."
                    : "Optional. Uses your " + maker + " API credits when selected. If your key fails, Alletra AI takes over. Saved privately on this PC.",
                11, Tokens.SecondaryText));
            var getButton = new Border { Background = Tokens.Clear, Child = UI.Text("Get a key ↗", 11, UI.Medium, Tokens.AccentText) };
            Motion.Pressable(getButton, 0.96);
            getButton.Tapped += (_, _) => ClaudeAccountService.Open(new Uri(getKey));
            link.Children.Add(getButton);
            container.Children.Add(link);
        }
        return container;
    }

    /// <summary>A one-line result of the key check, so a bad key is caught where it's typed rather than on the first request.</summary>
    private static UIElement CheckLine((string Text, bool Good, bool Busy) check)
    {
        var good = new SolidColorBrush(Tokens.Hex(0x30D158));
        var bad = new SolidColorBrush(Tokens.Hex(0xFF9F0A));
        var icon = check.Busy
            ? (FrameworkElement)new ProgressRing { Width = 12, Height = 12, IsActive = true }
            : UI.Icon(check.Good ? "checkmark.circle.fill" : "exclamationmark.triangle.fill", 12, check.Good ? good : bad);
        return UI.HStack(6, icon, Wrapped(check.Text, 11, check.Busy ? Tokens.SecondaryText : check.Good ? good : bad));
    }

    private static async Task CheckAsync(IntegrationProvider provider, string key)
    {
        // Busy is set first, and the page is redrawn at once, so the spinner shows while the
        // request is in flight.
        checks[provider] = ("Checking the key with Anthropic…", false, true);
        Redraw();
        var (result, reason) = await ApiKeyCheck.ValidateAsync(AiServices.Http, key, CancellationToken.None).ConfigureAwait(false);
        // They may have replaced or removed it while this ran.
        if (AiServices.Integrations.PersonalKey(provider) != key) return;
        checks[provider] = (reason, result == ApiKeyCheck.Result.Valid, false);
        Redraw();
    }

    /// <summary>A masked password field in our own chrome.</summary>
    private static (Border Chrome, PasswordBox Box) Secret(string placeholder, string text)
    {
        var box = new PasswordBox
        {
            PlaceholderText = placeholder,
            FontSize = 12.5,
            FontFamily = Tokens.Font,
            BorderThickness = new Thickness(0),
            Background = Tokens.Clear,
            Padding = new Thickness(0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The text is set before the PasswordChanged handlers are attached by callers, so seeding
        // the box doesn't write the draft back or refresh Save.
        box.Password = text;
        box.PasswordRevealMode = PasswordRevealMode.Hidden;
        // Our own chrome, not transparency over the filled page: a control sinks greys over white,
        // so its state work has to live inside the control. The theme exposes a background,
        // border-brush and padding per state, and that plus a couple of geometry resources is the
        // whole set. The outer border stays as the rule that says where the field is.
        foreach (var state in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
                                      "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" })
            box.Resources[state] = Tokens.Clear;
        // The theme's focus matrix is for controls that own a border, so their geometry resources
        // would grow the box the moment it's tapped.
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        // A zero minimum height lets the outer chrome's MinHeight of 32 decide the field's height.
        box.Resources["TextControlThemeMinHeight"] = 0.0;

        var chrome = new Border
        {
            CornerRadius = new CornerRadius(8),
            MinHeight = 32,
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(1.25),
            Background = Tokens.Field,
            BorderBrush = Tokens.Clear,
            Child = box,
        };
        // Focus only. No hover: the field is not a button, and a highlight before you click read as
        // saying it was one.
        box.GotFocus += (_, _) => { chrome.Background = Tokens.Raised; chrome.BorderBrush = Tokens.AccentAt(0.9); };
        box.LostFocus += (_, _) => { chrome.Background = Tokens.Field; chrome.BorderBrush = Tokens.Clear; };
        return (chrome, box);
    }

    /// <summary>What happens when a request can't be finished, e.g. "Your API key → Alletra AI".</summary>
    private static UIElement FallbackChain(List<(AiBrand Brand, string Title)> steps)
    {
        var chain = new WrapPanel(6, 6);
        for (var i = 0; i < steps.Count; i++)
        {
            if (i > 0) chain.Children.Add(UI.Icon("arrow.right", 9, Tokens.TertiaryText));
            chain.Children.Add(new Border
            {
                Padding = new Thickness(4, 4, 9, 4),
                CornerRadius = new CornerRadius(14),
                Background = Tokens.PrimaryAt(0.06),
                Child = UI.HStack(6, new BrandTile(steps[i].Brand, 18), UI.Text(steps[i].Title, 11.5, UI.Medium)),
            });
        }
        // The summary names only the first two steps. With one step, the fixed wording assumes
        // that step is Alletra AI, which holds because every caller ends its list with it.
        var summary = steps.Count > 1
            ? "If " + steps[0].Title + " fails or hits a limit, " + steps[1].Title + " takes over automatically."
            : "Alletra AI handles every request, with automatic retries.";
        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = Tokens.PrimaryAt(0.03),
            BorderBrush = Tokens.Hairline,
            BorderThickness = new Thickness(1),
            Child = UI.VStack(7, chain, Wrapped(summary, 11, Tokens.SecondaryText)),
        };
    }
}
