/*
 * Runs the app's single Settings window: a sidebar of sections in two groups beside a page host,
 * with a sign-in overlay and a sheet layer stacked above both. Show keeps at most one live window
 * in a static field and reuses it while it is open. Cloud change and sign-in events, plus sheets
 * closing, all go through Refresh. Refresh builds a string key from what the sidebar and the
 * current page display, and rebuilds either part only when its key changes or a rebuild is forced.
 * An action queued with AfterSignIn runs once, after a sign-in that this window started completes.
 * The static Test members drive the same paths from UI tests.
 */
using Alletra.Core;
using Alletra.App.Theme;
using Alletra.App.Recording;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Onboarding;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using System.IO;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// At most one instance is reachable, through shared. Event handlers check closed, because
/// Cloud.Shared outlives the window.
/// </summary>
internal sealed class SettingsWindow
{
    /// <summary>Test only: the live window's content root.</summary>
    public static FrameworkElement? TestRoot
        => shared is { closed: false } w ? w.window.Content as FrameworkElement : null;

    /// <summary>Test only: the live window's HWND.</summary>
    public static IntPtr TestHandle => shared is { closed: false } s ? Windowing.Handle(s.window) : IntPtr.Zero;

    /// <summary>Test only: go to a section by name.</summary>
    public static void TestSection(string name) => shared?.Go(Enum.Parse<SettingsSection>(name, true));

    /// <summary>Test only: start or cancel sign-in.</summary>
    public static void TestSignIn(bool on)
    {
        // Does nothing when no window has been opened, or after the Closed handler has cleared
        // shared.
        if (shared is null) return;
        if (on) shared.StartSignIn();
        else shared.StopSignIn();
    }

    /// <summary>Test only: open a sheet, however code opens it.</summary>
    public static void TestSheet(string kind)
    {
        if (shared is null) return;
        // This is the same Cloud.Shared object that the window's cloud field holds, so the dialogs
        // act on the state the pages display.
        var cloud = Cloud.Shared;
        switch (kind)
        {
            case "newteam":
                Dialogs.NewTeam(shared.sheets, cloud);
                break;
            case "join":
                // Passes a fixed sample invite code, so the join sheet opens already filled in.
                Dialogs.Join(shared.sheets, cloud, "ABCD-1234");
                break;
            // Submitting the prompt reads cloud.TeamId!.Value, so a current team must exist when
            // the name is applied.
            case "rename":
                Dialogs.Prompt(shared.sheets, "Rename workspace", "",
                    cloud.Team?.Name ?? "", n => cloud.RenameTeamAsync(cloud.TeamId!.Value, n));
                break;
            case "delete":
                // The confirm action returns an already completed task, so confirming from here
                // closes the sheet and deletes nothing.
                Dialogs.Confirm(shared.sheets, $"Delete {cloud.Team?.Name}?",
                    "Shared projects, links, the library and comments are deleted for everyone. Local copies stay on each PC.",
                    "Delete Workspace", () => Task.CompletedTask);
                break;
            case "close":
                shared.sheets.Close();
                break;
            case "submit":
                // Runs the submit action most recently registered by Dialogs, and does nothing
                // when none is set.
                Dialogs.LastSubmit?.Invoke();
                break;
            default:
                // "rename-me " is 10 characters long, so "rename-me New" passes "New" to the
                // account page's rename hook.
                if (kind.StartsWith("rename-me "))
                {
                    AccountPage.TestRename?.Invoke(kind[10..]);
                    break;
                }
                // People page hooks are checked before the "type " prefix. A kind such as "type
                // hello" puts "hello" into the last dialog text box.
                if (PeoplePage.TestHooks.TryGetValue(kind, out var act))
                    act();
                else if (kind.StartsWith("type ") && Dialogs.LastBox is not null)
                    Dialogs.LastBox.Text = kind[5..];
                break;
        }
    }

    /// <summary>Test only: open the workspace switcher's menu.</summary>
    public static void TestSwitcher() => shared?.OpenSwitcher();

    /// <summary>Test only: close the window.</summary>
    public static void TestClose()
    {
        // Only closes a live window. The Closed handler then marks it closed and clears shared.
        if (shared is { closed: false } w) w.window.Close();
    }

    /// <summary>
    /// The window that Show reuses. It is cleared in the Closed handler only if it still points at
    /// the window being closed.
    /// </summary>
    private static SettingsWindow? shared;

    private readonly Microsoft.UI.Xaml.Window window;

    /// <summary>
    /// page holds the current section's page and sidebarHost holds the sidebar. Refresh replaces
    /// their Child rather than the hosts themselves.
    /// </summary>
    private readonly Border page = new(), sidebarHost = new();
    /// <summary>
    /// Sheets span all three columns and are added to the grid last, so they draw above the sign-in
    /// overlay and the page.
    /// </summary>
    private readonly SheetLayer sheets = new();
    /// <summary>
    /// Stays collapsed and empty except while StartSignIn has it open.
    /// </summary>
    private readonly Grid signInLayer = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Passed to every page builder and to the workspace switcher. It carries the cloud, the sheet
    /// layer and StartSignIn, so pages can open sheets or start sign-in.
    /// </summary>
    private readonly SettingsContext ctx;
    private readonly Cloud cloud = Cloud.Shared;

    private SettingsSection section;
    /// <summary>
    /// These are the last keys Refresh built. When a freshly built key matches the stored one, that
    /// part is not rebuilt.
    /// </summary>
    private string sidebarKey = "", pageKey = "";
    /// <summary>
    /// signingIn means the overlay is up. closed is set once the window closes, and stops late
    /// callbacks from touching it.
    /// </summary>
    private bool signingIn, closed;
    /// <summary>
    /// Holds one queued action. A second AfterSignIn call before sign-in completes replaces the
    /// first.
    /// </summary>
    private Action? pendingAfterSignIn;
    /// <summary>
    /// The switcher element from the most recent sidebar build. OpenSwitcher anchors its menu to
    /// it.
    /// </summary>
    private FrameworkElement? switcher;

    /// <summary>True while the sign-in form is up inside Settings, which shows what a link did itself.</summary>
    public static bool SigningIn => shared is { signingIn: true };

    public static void Show(SettingsSection? section = null)
    {
        // An open window keeps its current section unless a section is passed, and is then brought
        // to the front.
        if (shared is { closed: false } w)
        {
            if (section is { } s) w.Go(s);
            Windowing.BringToFront(w.window);
            return;
        }
        // With no section given, the window opens on default(SettingsSection), the enum's zero
        // value.
        shared = new SettingsWindow(section ?? default);
    }

    /// <summary>Open Settings on People, signing in first if needed.</summary>
    public static void ShowJoin(string code)
    {
        // After Show returns, shared refers to the live window. The lambda reads shared again when
        // it runs, so it targets whatever window is live at that time.
        Show(SettingsSection.People);
        shared?.AfterSignIn(() => Dialogs.Join(shared.sheets, Cloud.Shared, code));
    }

    public static void ShowNewWorkspace()
    {
        Show(SettingsSection.People);
        shared?.AfterSignIn(() => Dialogs.NewTeam(shared.sheets, Cloud.Shared));
    }

    private SettingsWindow(SettingsSection start)
    {
        section = start;
        // The field initializers have already created sheets, so the context can hold that layer
        // before any page is built.
        ctx = new SettingsContext(cloud, sheets, StartSignIn);

        window = Windowing.Create("Settings", 940, 640, 760, 520, fixedSize: true);

        var titleStrip = new Border { Height = 40, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        // The transparent strip becomes the window's drag area. It sits only over the page column,
        // with 140 pixels on its right kept out of it.
        window.SetTitleBar(titleStrip);

        var root = new Grid { Background = Tokens.Window };
        // Three columns: a 236-pixel sidebar, a 1-pixel divider, and the page, which takes the
        // rest of the width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        sidebarHost.Background = Tokens.Panel;
        root.Children.Add(sidebarHost);
        var divider = new Border { Background = Tokens.Hairline };
        Grid.SetColumn(divider, 1);
        root.Children.Add(divider);

        Grid.SetColumn(page, 2);
        root.Children.Add(page);

        Grid.SetColumn(titleStrip, 2);
        titleStrip.Margin = new Thickness(0, 0, 140, 0);
        root.Children.Add(titleStrip);

        // Grid children added later draw on top, so the order here is title strip, then sign-in
        // overlay, then sheets.
        Grid.SetColumnSpan(signInLayer, 3);
        root.Children.Add(signInLayer);
        Grid.SetColumnSpan(sheets, 3);
        root.Children.Add(sheets);

        window.Content = root;

        // Closing a sheet does a non-forced refresh, which picks up anything the sheet changed
        // without replaying the arrival animation.
        sheets.Closed += () => { if (!closed) Refresh(force: false); };
        // The first build is forced, so both keys are stored and the page runs its arrival
        // animation.
        Refresh(force: true);

        root.KeyDown += (_, e) =>
        {
            // While a sheet is open, Escape is left for the sheet. Otherwise Escape first cancels
            // sign-in, and closes the window only when no sign-in is showing.
            if (e.Key == Windows.System.VirtualKey.Escape && !sheets.IsOpen)
            {
                e.Handled = true;
                if (signingIn) StopSignIn(); else window.Close();
            }
        };

        // Any cloud change gives a non-forced refresh, which rebuilds only the sidebar or page
        // whose key changed.
        Action changed = () => { if (!closed) Refresh(force: false); };
        Action<bool> signedIn = now =>
        {
            if (closed) return;
            // Finishing sign-in only counts if this window started it. It then lands on People and
            // runs the queued action once, after the new page is built.
            // A reset link's new-password step stays until the password is saved.
            if (now && signingIn && signInLayer.Children[0] is not Alletra.App.Accounts.SignInView { SettingPassword: true })
            {
                StopSignIn();
                section = SettingsSection.People;
                Refresh(force: true);
                pendingAfterSignIn?.Invoke(); pendingAfterSignIn = null;
            }
            // Signing out while on People moves to Account. The other sign-in sections stay where
            // they are and their page key switches to its signed-out prompt.
            if (!now && section == SettingsSection.People)
            {
                section = SettingsSection.Account;
                Refresh(force: true);
            }
        };
        cloud.Changed += changed;
        cloud.SignInChanged += signedIn;
        // Unsubscribing here stops Cloud.Shared from calling into a window that has closed.
        window.Hooks().Closed += (_, _) =>
        {
            closed = true;
            cloud.Changed -= changed;
            cloud.SignInChanged -= signedIn;
            if (shared == this) shared = null;
        };
        // Under UI tests the window is placed offscreen at x = -4000 and shown without activation,
        // so it does not take focus.
        if (UiTest.Active) { window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(-4000, 40, 1000, 700)); window.AppWindow.Show(false); }
        else window.Activate();
    }

    /// <summary>
    /// Every navigation cancels sign-in, even one to the current section. Only a different section
    /// triggers a forced rebuild.
    /// </summary>
    private void Go(SettingsSection next)
    {
        if (signingIn) StopSignIn();
        if (section == next) return;
        section = next;
        Refresh(force: true);
    }

    private void AfterSignIn(Action then)
    {
        // When already signed in, the action runs at once and nothing is queued.
        if (cloud.IsSignedIn) { then(); return; }
        pendingAfterSignIn = then;
        StartSignIn();
    }

    private void StartSignIn()
    {
        // Does nothing when already signed in or when the overlay is already up, so repeated calls
        // never stack a second view.
        if (cloud.IsSignedIn || signingIn) return;
        signingIn = true;
        var view = new Alletra.App.Accounts.SignInView(cloud);
        // The saved-password line shows for a moment before the layer goes.
        view.Finished += () => Onboarding.Kit.After(signInLayer.DispatcherQueue, 1500, StopSignIn);
        var back = SettingsChrome.IconButton("xmark", "Back to Settings", _ => StopSignIn());
        back.HorizontalAlignment = HorizontalAlignment.Right;
        back.VerticalAlignment = VerticalAlignment.Top;
        back.Margin = new Thickness(0, 6, 150, 0);
        back.Background = Tokens.PrimaryAt(0.08);
        // Clearing first keeps the view at index 0, which the sign-in handler relies on.
        signInLayer.Children.Clear();
        signInLayer.Children.Add(view);
        signInLayer.Children.Add(back);
        signInLayer.Visibility = Visibility.Visible;
        // The overlay starts fully transparent and fades up to full opacity.
        signInLayer.Opacity = 0;
        Motion.Fade(signInLayer, 1, 0.15);
    }

    private void StopSignIn()
    {
        // Does not clear pendingAfterSignIn, so a queued action still runs after a later sign-in
        // that this window starts.
        if (!signingIn) return;
        signingIn = false;
        signInLayer.Visibility = Visibility.Collapsed;
        signInLayer.Children.Clear();
    }

    private void OpenSwitcher()
    {
        // Needs a sidebar built and a signed-in user. Otherwise nothing opens.
        if (switcher is not null && cloud.IsSignedIn) WorkspaceSwitcher.OpenFor(ctx, switcher);
    }

    /// <summary>
    /// Returns the title, icon, color and needsSignIn flag for a section. People is the fallback
    /// arm, so any value not listed maps to People.
    /// </summary>
    private static (string, string, Windows.UI.Color, bool needsSignIn) Meta(SettingsSection s) => s switch
    {
        SettingsSection.General => ("General", "gearshape.fill", Tokens.Hex(0x808080), false),
        SettingsSection.Account => ("Account", "person.crop.circle.fill", Tokens.Accent, false),

        SettingsSection.PlanUsage => ("Plan & Usage", "creditcard.fill", Tokens.Hex(0x1F4AFF), false),
        SettingsSection.Integrations => ("Integrations", "puzzlepiece.extension.fill", Tokens.Hex(0xFF9F0A), false),

        SettingsSection.Links => ("Links", "link", Tokens.Hex(0x33BD78), true),
        SettingsSection.Library => ("Library", "photo.stack.fill", Tokens.Hex(0x30B0C7), true),
        SettingsSection.Storage => ("Storage & Trash", "externaldrive.fill", Tokens.Hex(0x808080), true),
        _ => ("People", "person.2.fill", Tokens.Hex(0x4073F2), true),
    };

    private void Refresh(bool force)
    {
        // The key covers everything the sidebar displays: selection, sign-in, team, role, member
        // and team lists, and badge counts. For example, emptying one trash item changes
        // Trash.Count and rebuilds the sidebar.
        var sk = $"{section}|{cloud.IsSignedIn}|{cloud.Team?.Id}|{cloud.Team?.Name}|{cloud.Role}|{cloud.Members.Count}|{string.Join(",", cloud.Teams.Select(t => t.Id))}|{cloud.Trash.Count}|{cloud.Links.Count(l => l.IsLive)}|{Billing.Shared.Personal?.IsPastDue}|{Billing.Shared.Workspace?.IsPastDue}";
        if (force || sk != sidebarKey)
        {
            sidebarKey = sk;
            sidebarHost.Child = Sidebar();
        }

        // Signed-in pages add their own Key to this key, and signed-out ones use a fixed "-out"
        // key. These arms must stay in step with PageFor.
        var pk = section switch
        {
            SettingsSection.General => "general",
            SettingsSection.Account => "account|" + AccountPage.Key(cloud),
            SettingsSection.Integrations => "integrations",
            SettingsSection.PlanUsage => "plan|" + PlanUsagePage.Key(cloud),
            SettingsSection.Links => cloud.IsSignedIn ? "links|" + LinksPage.Key(cloud) : "links-out",
            SettingsSection.Library => cloud.IsSignedIn ? "library|" + LibraryPage.Key(cloud) : "library-out",
            SettingsSection.Storage => cloud.IsSignedIn ? "storage|" + StoragePage.Key(cloud) : "storage-out",
            _ => cloud.IsSignedIn ? "people|" + PeoplePage.Key(cloud) : "people-out",
        };
        if (!force && pk == pageKey) return;

        // While a text box inside the page has focus, a non-forced rebuild is skipped so typing is
        // not lost. pageKey is left unchanged, so the next refresh tries again.
        if (!force && page.XamlRoot is { } root
            && FocusManager.GetFocusedElement(root) is TextBox tb
            && IsInside(page, tb))
            return;

        pageKey = pk;

        var next = PageFor(section);
        page.Child = next;
        // Only forced builds, from opening or navigating, animate. Background refreshes swap the
        // page in place.
        if (force) Arrive(next);
    }

    /// <summary>Each row of a new page arrives in turn.</summary>
    private static void Arrive(UIElement next)
    {
        // With reduced motion or under tests, the whole page just fades in.
        if (global::Alletra.App.UI.Onboarding.Kit.ReduceMotion || UiTest.Active) { next.Opacity = 0; Motion.Fade(next, 1, 0.2); return; }
        // For a ScrollViewer wrapping a StackPanel, the first six rows enter in turn, 0.03 apart;
        // row 3, for example, starts after 0.09. Any other page enters as a single element.
        var rows = (next as ScrollViewer)?.Content is StackPanel p
            ? p.Children.OfType<UIElement>().Take(6).ToList()
            : [next];
        for (int i = 0; i < rows.Count; i++)
            Motion.Enter(rows[i], new System.Numerics.Vector3(0, 6, 0), 0.30, 1, i * 0.03, 1);
    }

    private static bool IsInside(DependencyObject ancestor, DependencyObject element)
    {
        // Walks the visual parents upward from element, and returns true when element is the
        // ancestor itself.
        for (DependencyObject? cur = element; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (cur == ancestor) return true;
        return false;
    }

    /// <summary>
    /// Signed-out users get a sign-in prompt for the four workspace sections, drawn in the same
    /// icon and color as their sidebar entries.
    /// </summary>
    private UIElement PageFor(SettingsSection s) => s switch
    {
        SettingsSection.General => General(),
        SettingsSection.Account => AccountPage.Build(ctx),
        SettingsSection.Integrations => global::Alletra.App.UI.Integrations.IntegrationsPage.Build(),
        SettingsSection.PlanUsage => PlanUsagePage.Build(ctx),
        SettingsSection.Links => cloud.IsSignedIn ? LinksPage.Build(ctx) : SignInPrompt.Build(ctx, "link", Tokens.Hex(0x33BD78)),
        SettingsSection.Library => cloud.IsSignedIn ? LibraryPage.Build(ctx) : SignInPrompt.Build(ctx, "photo.stack.fill", Tokens.Hex(0x30B0C7)),
        SettingsSection.Storage => cloud.IsSignedIn ? StoragePage.Build(ctx) : SignInPrompt.Build(ctx, "externaldrive.fill", Tokens.Hex(0x808080)),
        _ => cloud.IsSignedIn ? PeoplePage.Build(ctx) : SignInPrompt.Build(ctx, "person.2.fill", Tokens.Hex(0x4073F2)),
    };

    private UIElement Sidebar()
    {
        var stack = UI.VStack(0);

        // The switcher is rebuilt with each sidebar, so the field is updated to the newest
        // element.
        var sw = WorkspaceSwitcher.Build(ctx);
        switcher = sw as FrameworkElement;
        var swHost = new Border { Child = sw, Margin = new Thickness(10, 56, 10, 14) };
        stack.Children.Add(swHost);

        var list = UI.VStack(2);
        list.Margin = new Thickness(10, 0, 10, 0);

        list.Children.Add(Group("Alletra", [
            SettingsSection.General, SettingsSection.Account, SettingsSection.PlanUsage]));

        // A personal team shows "Personal workspace", any other team shows its name, and no team
        // at all shows "Workspace".
        var workspaceTitle = cloud.Team is { } t ? (t.Personal ? "Personal workspace" : t.Name) : "Workspace";
        var workspace = Group(workspaceTitle, [
            SettingsSection.People, SettingsSection.Integrations,
            SettingsSection.Links, SettingsSection.Library, SettingsSection.Storage]);
        workspace.Margin = new Thickness(0, 14, 0, 0);
        list.Children.Add(workspace);

        stack.Children.Add(list);
        return stack;
    }

    private StackPanel Group(string title, SettingsSection[] sections)
    {
        var header = UI.Text(title, 11, UI.Semibold, Tokens.SecondaryText);
        header.Margin = new Thickness(8, 0, 0, 4);
        header.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
        var group = UI.VStack(2, header);
        foreach (var s in sections) group.Children.Add(SidebarRow(s));
        return group;
    }

    /// <summary>
    /// Shows "!" when either billing account is past due, the live link count when signed in, and
    /// the trash count. For example, 3 live links gives "3", and 0 gives no badge.
    /// </summary>
    private string? BadgeFor(SettingsSection s) => s switch
    {
        SettingsSection.PlanUsage when Billing.Shared.Personal?.IsPastDue == true || Billing.Shared.Workspace?.IsPastDue == true => "!",
        SettingsSection.Links when cloud.IsSignedIn && cloud.Links.Count(l => l.IsLive) is var live && live > 0 => live.ToString(),
        SettingsSection.Storage when cloud.Trash.Count > 0 => cloud.Trash.Count.ToString(),
        _ => null,
    };

    private UIElement SidebarRow(SettingsSection s)
    {
        var (title, icon, color, needsSignIn) = Meta(s);
        // In a personal workspace, the People entry is titled "Overview".
        if (s == SettingsSection.People && cloud.Team is { Personal: true }) title = "Overview";
        bool selected = s == section;

        var glyph = UI.Icon(icon, 11, Tokens.White);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var badge = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(color),
            Child = glyph
        };

        var label = UI.Text(title, 12.5, selected ? UI.Semibold : null);
        label.VerticalAlignment = VerticalAlignment.Center;

        var row = new Grid
        {
            Height = 30,
            Padding = new Thickness(7, 0, 7, 0),
            ColumnSpacing = 9,
            CornerRadius = new CornerRadius(8),
            Background = selected ? Tokens.AccentAt(0.14) : Tokens.Clear,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(badge);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        if (BadgeFor(s) is { } badgeText)
        {
            var pill = UI.Text(badgeText, 10.5, UI.Medium, Tokens.SecondaryText, center: true);
            pill.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(pill, 2);
            row.Children.Add(pill);
        }

        // Entries that need sign-in are dimmed but stay tappable. Tapping one opens that section's
        // sign-in prompt.
        if (needsSignIn && !cloud.IsSignedIn)
        {
            label.Foreground = Tokens.SecondaryText;
            badge.Opacity = 0.5;
        }

        // Hover is wired only on unselected rows, so it never wipes the selected row's accent
        // background.
        if (!selected)
            Motion.Hover(row, () => row.Background = Tokens.PrimaryAt(0.05), () => row.Background = Tokens.Clear);

        Motion.Pressable(row, pressed: 0.98);
        row.Tapped += (_, _) => Go(s);
        // Gives assistive tools the row's label and the same navigation that a tap does.
        UI.Accessible(row, label.Text, () => Go(s));
        return row;
    }

    /// <summary>
    /// Builds an updates card that rebuilds itself whenever Updates.Shared reports a change.
    /// </summary>
    private static UIElement UpdatesCard()
    {
        var updates = Updates.Shared;
        var host = new Grid();
        string Status()
        {
            // Status checks its cases in order: a required version, then a problem while no update
            // stage is active, then downloading, then checking, then the stage.
            if (updates.Required is { } required)
                return "Alletra " + required + " is required. Update to keep using Alletra.";
            if (updates.Problem is { } problem && updates.Stage == UpdateStage.None)
                return problem;
            if (updates.Downloading)
                return $"Downloading Alletra {updates.Version}… {(int)(updates.DownloadProgress * 100)}%";
            if (updates.Checking)
                return "Checking for updates…";
            return updates.Stage switch
            {
                UpdateStage.Available => updates.Problem ?? "Alletra " + updates.Version + " is out.",
                UpdateStage.Ready => "Alletra " + updates.Version + " is downloaded. Restart to start using it.",
                _ => updates.Enabled ? "You're on the latest version." : "A local build. Updates come with the downloaded app.",
            };
        }
        void Fill()
        {
            var version = updates.Version;

            var verButtons = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            verButtons.Children.Add(UI.SecondaryButton("What's New",
                () => updates.ShowReleaseNotes(version ?? Updates.ShortVersion)));
            if (updates.Enabled)
            {
                if (version is not null)
                {
                    // While installing, the label is "Restarting…" if the update is ready and
                    // "Downloading…" if not. The button is dimmed and ignores taps until
                    // installing ends.
                    bool ready = UpdateText.Ready(updates, version);
                    var install = UI.AccentButton(updates.Installing
                            ? ready ? "Restarting…" : "Downloading…"
                            : ready ? "Restart to Update" : "Install…",
                        () => updates.Install());
                    install.Opacity = updates.Installing ? 0.6 : 1;
                    install.IsHitTestVisible = !updates.Installing;
                    verButtons.Children.Add(install);
                }
                else
                {
                    var check = UI.SecondaryButton("Check Now",
                        () => updates.CheckAsync(true));
                    // While no check is allowed, the button is half transparent and ignores taps.
                    check.Opacity = updates.CanCheck ? 1 : 0.5;
                    check.IsHitTestVisible = updates.CanCheck;
                    verButtons.Children.Add(check);
                }
            }

            var rows = new List<UIElement> { SettingsChrome.Row("Alletra " + Updates.VersionText, verButtons,
                Status(), "arrow.down.circle", updates.Enabled) };

            if (updates.Enabled)
            {
                rows.Add(SettingsChrome.Row("Check for updates automatically",
                    SettingsChrome.Switch(() => updates.AutomaticChecks, v => updates.AutomaticChecks = v),
                    null, "clock", true));
                rows.Add(SettingsChrome.Row("Download updates in the background",
                    SettingsChrome.Switch(() => updates.AutomaticDownloads, v => updates.AutomaticDownloads = v),
                    "They install when you quit Alletra, or when you click Restart to Update.", "arrow.down.to.line", false));
            }

            // Each Fill replaces the whole card, so the button states and the status line are
            // always rebuilt together.
            host.Children.Clear();
            host.Children.Add(SettingsChrome.Card("Updates", null, [.. rows]));
        }
        // Change events go through the host's dispatcher queue, so Fill runs on the UI thread.
        Action changed = () => host.DispatcherQueue?.TryEnqueue(Fill);
        // Subscribes while loaded and refills on load to catch changes missed while unloaded. The
        // direct Fill below gives the card content before it loads.
        host.Loaded += (_, _) => { updates.Changed += changed; Fill(); };
        host.Unloaded += (_, _) => updates.Changed -= changed;
        Fill();
        return host;
    }

    /// <summary>A compact switch that flips <paramref name="set"/>'s value when tapped or toggled.</summary>
    private static FrameworkElement ToggleSwitch(Binder binder, Func<bool> get, Action<bool> set)
    {
        var toggle = new MiniSwitch();
        // Flip reads the current value, stores its opposite and animates the switch to match.
        void Flip() { var on = !get(); set(on); toggle.SetOn(on, animate: true); }
        toggle.Tapped += (_, _) => Flip();
        toggle.Toggled += Flip;
        // Registers a non-animated resync from get with the binder.
        binder.Add(() => toggle.SetOn(get(), animate: false));
        return toggle;
    }

    private UIElement General()
    {
        var folder = RecordingSession.ProjectsFolder;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A folder under the user profile is shown relative to "~", compared case-insensitively.
        // For example, C:\Users\me\Videos\Alletra shows as ~\Videos\Alletra.
        var shown = folder.StartsWith(home, StringComparison.OrdinalIgnoreCase)
            ? "~" + folder[home.Length..]
            : folder;

        // The order matches the segment labels. An unrecognised appearance gives IndexOf -1, which
        // Math.Max turns into 0, so System is selected.
        string[] looks = ["system", "light", "dark"];
        var minute = SettingsChrome.Card(null, null,
            SettingsChrome.Row("Appearance",
                SettingsChrome.Segmented(["System", "Light", "Dark"],
                    () => Math.Max(0, Array.IndexOf(looks, Tokens.Appearance)),
                    i => Tokens.SetAppearance(looks[i])),
                "System follows Windows' light or dark setting.", "circle.lefthalf.filled", true),
            SettingsChrome.Row("When Alletra opens",
                SettingsChrome.Segmented(["Start window", "Recorder"],
                    () => Settings.LaunchOpensRecorder ? 1 : 0,
                    i => Settings.LaunchOpensRecorder = i == 1), null, "macwindow", true),
            SettingsChrome.Row("Projects folder",
                UI.SecondaryButton("Show in Explorer", () => { Directory.CreateDirectory(folder); SettingsChrome.Open(folder); }),
                SettingsChrome.MiddleEllipsis(shown, 46), "folder", true),
            SettingsChrome.Row("Start or stop recording",
                SettingsChrome.KeyCaps(HotKeys.RecordLabel), "Works from any app.", "record.circle", false));

        var privacy = SettingsChrome.Card("Permissions", null,
            SettingsChrome.Row("Camera",
                UI.SecondaryButton("Review…", () => SettingsChrome.Open("ms-settings:privacy-webcam")),
                "Windows asks before a camera is used.",
                "video", true),
            SettingsChrome.Row("Microphone",
                UI.SecondaryButton("Review…", () => SettingsChrome.Open("ms-settings:privacy-microphone")),
                "Needed for voice-over and the microphone track.", "mic", true),
            SettingsChrome.Row("Everything Alletra can use",
                UI.SecondaryButton("Review…", () => OnboardingWindow.Show(OnboardingStep.Permissions, withIdent: false)),
                "See what is allowed, and change it.", "lock.shield", false));

        var prefs = new global::Alletra.App.Claude.SettingsPreferences();
        var director = new Binder();
        var ai = SettingsChrome.Card("Director",
            "Director points out things worth fixing while you edit — dead air, a slow start, clicks without a zoom. Never while you play or scrub, and at most one every few minutes.",
            SettingsChrome.Row("Director's tips", ToggleSwitch(director,
                () => !global::Alletra.Core.CoDirectorCoach.IsQuiet(prefs),
                on => global::Alletra.Core.CoDirectorCoach.SetQuiet(prefs, !on)), null, "lightbulb", false));

        var updatesCard = UpdatesCard();

        // The report count is read once, when the page is built. It reads "None saved." for 0, "1
        // report saved." for 1, and "N reports saved." otherwise.
        var crashes = CrashLog.Store.All().Count;
        var crashCard = SettingsChrome.Card(null,
            "When Alletra quits unexpectedly it saves a short report here: the error, the version and the last few things you did, with no project content. Nothing is sent anywhere.",
            SettingsChrome.Row("Crash reports",
                UI.SecondaryButton("Open Folder", () => { Directory.CreateDirectory(CrashLog.Folder); SettingsChrome.Open(CrashLog.Folder); }),
                crashes == 1 ? "1 report saved." : crashes == 0 ? "None saved." : $"{crashes} reports saved.",
                "exclamationmark.circle", false));

        // Declared first so the button's own handler can reach it. A click clears both intro flags
        // and disables the button until the page is rebuilt.
        Border replay = null!;
        replay = UI.SecondaryButton("Play Again", () =>
        {
            Settings.Set("ident.launch", false);
            Settings.Set("ident.teams", false);
            if (replay.Child is TextBlock lbl) lbl.Text = "Plays next time";
            replay.Opacity = 0.5;
            replay.IsHitTestVisible = false;
        });
        var intros = SettingsChrome.Card("Intro", "The Alletra intro plays once, the first time you open Alletra and the first time you join a workspace.",
            SettingsChrome.Row("Welcome tour", UI.SecondaryButton("Play Again",
                () => OnboardingWindow.Show(OnboardingStep.Welcome, withIdent: false)),
                "The first-run setup: what you make, your brand, a quick try-out.", "sparkles", true),
            SettingsChrome.Row("Alletra intro", replay, null, "sparkles", false));

        // The optional cards, when present, go between the Director card and the crash and intro
        // cards.
        var rows = new System.Collections.Generic.List<UIElement> { minute, updatesCard, privacy, ai };
        if (global::Alletra.Core.Film.DirectorFlags.ShowsInternalSettings)
            rows.Add(ShowcaseSettings.Build());
        if (global::Alletra.Core.Film.BrandLock.On)
            rows.Add(BrandLooks.SettingsCard());
        rows.Add(crashCard);
        rows.Add(intros);
        return SettingsChrome.Page("General", rows.ToArray());
    }
}
