/*
 * Builds the Share popover's content in code: a sign-in card when signed out, otherwise an "Edit
 * together" team section and a "Link" section above the list of live links. The whole tree is
 * rebuilt from this panel's fields (team choices, link options, expiry, password visibility, last
 * error) every time the editor model's sync state or the shared cloud state changes. Those
 * rebuilds are posted to the panel's dispatcher queue and held back while a text box inside the
 * panel has focus. User choices change a field and then call Rebuild, and async sync actions go
 * through Run, which records a failure and rebuilds when the action ends. The owner must call
 * Dispose so the two event subscriptions are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Alletra.Core;

namespace Alletra.App.UI.Share;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// What the Share popover shows. Signed out is one card with a sign-in button;
/// signed in is Edit together → Link → existing links. Built in code.
/// </summary>
sealed class SharePanel : Grid, IDisposable
{
    /// <summary>
    /// Editor model whose Sync object supplies every sync, review, share and comment value shown
    /// here; Sync may be null, and most reads allow for that.
    /// </summary>
    readonly EditorModel model;
    /// <summary>
    /// Shared Cloud instance. The constructor subscribes to its Changed event, so Dispose must
    /// unsubscribe or the panel stays reachable from it.
    /// </summary>
    readonly Cloud cloud = Cloud.Shared;
    /// <summary>
    /// Only child of this grid; each Rebuild swaps in a fresh tree as its Child.
    /// </summary>
    readonly Border host = new();
    /// <summary>
    /// Link form state kept across rebuilds, so changing kind, expiry or password visibility keeps
    /// what was typed; CreateLink copies it into a new LinkOptions.
    /// </summary>
    readonly LinkOptions options = new();
    /// <summary>
    /// Starts at the enum's default value until the user picks one; it becomes a date only when a
    /// link is created.
    /// </summary>
    LinkExpiry expiry;
    /// <summary>
    /// Team for "Edit together", drawn only from teams the user can edit; null dims the Share
    /// button, and ShareWithTeam then does nothing.
    /// </summary>
    Guid? teamChoice;
    // Where the next link is created. Separate from the edit-together choice.
    Guid? linkTeam;
    /// <summary>
    /// Decides which of the plain and masked password boxes is visible; kept across rebuilds.
    /// </summary>
    bool showPassword;
    /// <summary>
    /// Last failure text from Run, shown at the bottom while signed in; cleared before each share
    /// or link creation.
    /// </summary>
    string? error;
    /// <summary>
    /// Replaced on every Rebuild; controls built with it are bound to the current tree and read
    /// their values on Refresh.
    /// </summary>
    Binder binder = new();
    /// <summary>
    /// Checked inside queued callbacks, because dispatcher work queued before Dispose can still run
    /// after it.
    /// </summary>
    bool disposed;
    /// <summary>
    /// The create button from the latest form, so RefreshCreate can enable or dim it on each
    /// keystroke without a rebuild that would drop focus; null until a form is built.
    /// </summary>
    Border? createButton;

    public SharePanel(EditorModel model)
    {
        this.model = model;
        Width = 360;
        Children.Add(host);
        // Keep the cloud's current team if the user can edit it, else take the first editable
        // team, else null. Example: if TeamId names a view-only team, the first editable team is
        // chosen.
        var editable = EditableTeams();
        teamChoice = cloud.TeamId is { } chosen && editable.Any(x => x.Id == chosen)
            ? chosen : editable.FirstOrDefault()?.Id;
        // A link's team defaults to where the project already lives, else the
        // chosen workspace, else the user's personal team.
        linkTeam = model.Sync?.Link.TeamId ?? cloud.TeamId ?? cloud.PersonalTeam?.Id;
        // Both subscriptions must be in place before the first Rebuild, so no change can slip in
        // between building and listening.
        model.SyncChanged += Changed;
        cloud.Changed += Changed;
        Rebuild();
        // Not awaited; the constructor returns at once.
        model.Sync?.RefreshSharesAsync();
    }

    public void Dispose()
    {
        // Makes Dispose safe to call twice.
        if (disposed) return;
        disposed = true;
        model.SyncChanged -= Changed;
        cloud.Changed -= Changed;
        // Releases the bindings held by the tree currently shown.
        binder.Clear();
    }

    /// <summary>
    /// Filters cloud.Teams by edit rights and keeps its order, so "first editable team" depends on
    /// that order.
    /// </summary>
    List<Team> EditableTeams() => cloud.Teams.Where(t => cloud.CanEdit(t.Id)).ToList();

    /// <summary>
    /// Every change event lands here; the rebuild is posted to the panel's dispatcher queue instead
    /// of running in the raiser's call.
    /// </summary>
    void Changed()
    {
        if (disposed) return;
        DispatcherQueue?.TryEnqueue(() =>
        {
            // Rebuilding under a focused text field here would drop a half-typed
            // slug or password, so wait until focus has left it.
            // A link that starts rendering replaces the form anyway, so that update is not held back.
            if (!disposed && XamlRoot is not null
                && model.Sync?.Review is not (ReviewProgress.Rendering or ReviewProgress.Uploading
                    or ReviewProgress.Done or ReviewProgress.Failed)
                && FocusManager.GetFocusedElement(XamlRoot) is TextBox f && IsInside(f))
            {
                // Removing before adding means repeated change events while the field keeps focus
                // attach the handler only once, so one focus loss triggers one rebuild.
                f.LostFocus -= FocusLeft;
                f.LostFocus += FocusLeft;
                return;
            }
            // Rechecked because Dispose may run between the enqueue and this callback.
            if (!disposed) Rebuild();
        });
    }

    // Runs the held-back rebuild once the text field loses focus.
    void FocusLeft(object sender, RoutedEventArgs e)
    {
        ((TextBox)sender).LostFocus -= FocusLeft;
        // Goes through Changed rather than Rebuild, so if focus moved to another text box in the
        // panel the rebuild is held again, and disposal is rechecked.
        Changed();
    }

    // Whether the element sits inside this panel: walk its visual ancestors.
    bool IsInside(DependencyObject? element)
    {
        // Climbs the visual tree to the root; the element itself counts as inside when it is this
        // panel.
        for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, this)) return true;
        }
        return false;
    }

    /// <summary>
    /// Order matters: the old binder is cleared before the new tree is built, and the new binder
    /// refreshes only after the tree is placed in host, so bound chips and toggles show current
    /// values.
    /// </summary>
    void Rebuild()
    {
        binder.Clear();
        binder = new Binder();
        var stack = UI.VStack(0);
        if (!cloud.IsSignedIn)
        {
            // Signed out shows only the sign-in card; team and link sections need an account.
            stack.Children.Add(SignedOut());
        }
        else
        {
            stack.Children.Add(TeamSection());
            // One-pixel hairline between the team and link sections.
            stack.Children.Add(new Border { Height = 1, Background = Tokens.Hairline });
            stack.Children.Add(LinkSection());
            // The error line only appears in the signed-in layout.
            if (error is not null)
            {
                var line = SettingsChrome.ErrorLine(error);
                line.Margin = new(16, 0, 16, 12);
                stack.Children.Add(line);
            }
        }
        host.Child = stack;
        binder.Refresh();
    }

    UIElement SignedOut()
    {
        var icon = UI.Icon("person.2", 24, Tokens.AccentBrush);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var title = UI.Text("Share with Alletra Teams", 14, weight: UI.Semibold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var blurb = UI.Text("Edit together, or send a link anyone can watch and comment on.", 12,
            color: Tokens.SecondaryText);
        blurb.TextWrapping = TextWrapping.Wrap;
        blurb.TextAlignment = TextAlignment.Center;
        var signIn = UI.AccentButton("Sign In…", () =>
        {
            // The popover closes first so the settings window is not covered by it.
            CloseFlyout();
            SettingsWindow.Show(SettingsSection.Account);
        });
        signIn.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border
        {
            Padding = new(20),
            Child = UI.VStack(10, icon, title, blurb, signIn),
        };
    }

    static UIElement SectionTitle(string title, string symbol) => UI.HStack(6,
        UI.Icon(symbol, 11, Tokens.SecondaryText),
        UI.Text(title, 12, weight: UI.Semibold, color: Tokens.SecondaryText));

    // MARK: Team

    UIElement TeamSection()
    {
        // Read once per build; the two branches below are the shared project and the
        // not-yet-shared project.
        var sync = model.Sync;
        var stack = UI.VStack(10, SectionTitle("Edit together", "person.2"));

        if (sync is { IsShared: true })
        {
            var team = sync.Team;
            var state = UI.Text(StateText(sync), 11,
                color: sync.State is SyncState.Failed ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Tokens.Hex(0xFF9F0A)) : Tokens.SecondaryText);
            state.TextWrapping = TextWrapping.Wrap;
            var names = UI.VStack(1, UI.Text(team?.DisplayName ?? "Team", 12.5, weight: UI.Semibold), state);
            names.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(names, 1);
            var more = MoreButton(MoreMenu);
            Grid.SetColumn(more, 2);
            stack.Children.Add(new Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new() { Width = GridLength.Auto },
                    new() { Width = new(1, GridUnitType.Star) },
                    new() { Width = GridLength.Auto },
                },
                Children =
                {
                    SettingsChrome.TeamBadge(team?.DisplayName ?? "?", team?.Personal ?? false, 28),
                    names,
                    more,
                }
            });
            // The status chips appear only when the cloud project is known; the getter falls back
            // to the captured project's status if CloudProject later becomes null.
            if (sync.CloudProject is { } project)
            {
                var picker = UI.ChipPicker(binder, Enum.GetValues<ProjectStatus>(),
                    s => ProjectStatusInfo.Title(s), () => sync.CloudProject?.Status ?? project.Status,
                    s => sync.SetStatusAsync(s));
                // Users who cannot edit the project's team see the chips at half opacity and
                // cannot tap them.
                picker.IsHitTestVisible = cloud.CanEdit(project.TeamId);
                picker.Opacity = picker.IsHitTestVisible ? 1 : 0.5;
                stack.Children.Add(picker);
            }
            if (sync.Collaborators.Count > 0)
            {
                // Names of collaborators are joined with commas, e.g. "Here now: A, B".
                stack.Children.Add(Small($"Here now: {string.Join(", ", sync.Collaborators.Select(c => c.Name))}"));
            }
        }
        else
        {
            stack.Children.Add(Small("Teammates open it from their library and every edit syncs live. Media uploads once."));
            // While unshared, an upload or preparation in progress replaces the picker; the cast
            // truncates, so Progress 0.426 shows "Uploading 42%".
            switch (sync?.State)
            {
                case SyncState.Uploading u:
                    stack.Children.Add(Progress($"Uploading {(int)(u.Progress * 100)}%", u.Progress, Tokens.Accent));
                    break;
                case SyncState.Preparing p:
                    stack.Children.Add(Progress(p.Message, null, Tokens.Accent));
                    break;
                default:
                    var editable = EditableTeams();
                    var picker = TeamPicker(editable);
                    var share = UI.AccentButton("Share", ShareWithTeam);
                    // Dimmed but still tappable when no team is chosen; ShareWithTeam then returns
                    // without doing anything.
                    share.Opacity = teamChoice is null ? 0.5 : 1;
                    Grid.SetColumn(share, 1);
                    stack.Children.Add(new Grid
                    {
                        ColumnSpacing = 8,
                        ColumnDefinitions =
                        {
                            new() { Width = new(1, GridUnitType.Star) },
                            new() { Width = GridLength.Auto },
                        },
                        Children = { picker, share }
                    });
                    // All is true for an empty list too, so the create-team link also shows when
                    // the user has no editable team.
                    if (editable.All(t => t.Personal))
                    {
                        stack.Children.Add(TextLink("Create a team…", () =>
                        {
                            CloseFlyout();
                            SettingsWindow.Show(SettingsSection.People);
                        }));
                    }
                    break;
            }
        }
        return new Border { Padding = new(16), Child = stack };
    }

    /// <summary>
    /// Any state not matched here yields empty text.
    /// </summary>
    static string StateText(ProjectSync sync) => sync.State switch
    {
        SyncState.Local => "Only on this PC",
        SyncState.Preparing p => p.Message,
        SyncState.Uploading u => $"Uploading {(int)(u.Progress * 100)}%",
        SyncState.Syncing => "Syncing…",
        SyncState.Synced => $"Synced · version {sync.Link.Version}",
        SyncState.ViewOnly => "View only — your changes stay on this PC",
        SyncState.Failed f => f.Message,
        _ => "",
    };

    FrameworkElement TeamPicker(List<Team> editable)
    {
        // The label shows the chosen team's name, or the placeholder when teamChoice is null or
        // not in the list.
        var label = UI.Text(editable.FirstOrDefault(t => t.Id == teamChoice)?.DisplayName
            ?? "Choose a team", 12.5, weight: UI.Medium);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var chevron = UI.Icon("chevron.down", 8, Tokens.SecondaryText);
        Grid.SetColumn(chevron, 1);
        var host = new Border
        {
            Height = 28,
            Padding = new(10, 0, 10, 0),
            CornerRadius = new(8),
            Background = Tokens.Field,
            Child = new Grid
            {
                ColumnSpacing = 6,
                ColumnDefinitions =
                {
                    new() { Width = new(1, GridUnitType.Star) },
                    new() { Width = GridLength.Auto },
                },
                Children = { label, chevron }
            },
        };
        Motion.Hover(host, () => host.Background = Tokens.PrimaryAt(0.08), () => host.Background = Tokens.Field);
        Motion.Pressable(host, 0.96);
        // The menu is rebuilt on each tap from the team list captured when the picker was built.
        host.Tapped += (_, _) =>
        {
            var flyout = new MenuFlyout();
            foreach (var team in editable)
            {
                var item = new MenuFlyoutItem { Text = team.DisplayName };
                item.Click += (_, _) =>
                {
                    // Changing the choice rebuilds so the label and the Share button's opacity
                    // update.
                    teamChoice = team.Id;
                    Rebuild();
                };
                flyout.Items.Add(item);
            }
            flyout.ShowAt(host);
        };
        return host;
    }

    void ShareWithTeam()
    {
        // The team is looked up again in cloud.Teams, so a team removed since the picker was built
        // ends the call silently.
        if (teamChoice is not { } id || cloud.Teams.FirstOrDefault(t => t.Id == id) is not { } team)
        {
            return;
        }
        error = null;
        // The task is discarded; Run catches its failures and rebuilds when it ends.
        _ = Run(() => model.ShareWithTeamAsync(team));
    }

    // Runs a sync action, keeps its failure for the error line and rebuilds once
    // it ends.
    async Task Run(Func<Task> work)
    {
        // Cancellation is not shown as an error, but the finally block still rebuilds after it.
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            error = CloudMessages.Describe(ex);
        }
        finally
        {
            // Posted through the dispatcher queue and skipped after Dispose, so the rebuild never
            // touches a disposed panel.
            if (!disposed) DispatcherQueue?.TryEnqueue(Rebuild);
        }
    }

    MenuFlyout MoreMenu()
    {
        // MoreMenu is used only in the shared branch, which is built only when Sync is non-null.
        var sync = model.Sync!;
        var flyout = new MenuFlyout();

        var history = new MenuFlyoutItem { Text = "Version History…" };
        history.Click += (_, _) =>
        {
            CloseFlyout();
            model.RequestHistory();
        };
        flyout.Items.Add(history);

        var copy = new MenuFlyoutItem { Text = "Copy Project Link" };
        copy.Click += (_, _) => WorkspaceKit.Copy(
            $"alletra://project/{sync.ProjectId.ToString().ToLowerInvariant()}");
        flyout.Items.Add(copy);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var stop = new MenuFlyoutItem { Text = "Stop Syncing on This PC" };
        stop.Click += (_, _) =>
        {
            CloseFlyout();
            // Confirmation needs the editor window's sheets; without them the menu item only
            // closes the popover.
            if (EditorWindow.SheetsOf(model) is { } sheets)
            {
                Dialogs.Confirm(sheets, "Stop syncing this project?",
                    "Your copy stays on this PC. The team copy stays for everyone else.",
                    "Stop Syncing", () => { sync.StopSyncing(); return Task.CompletedTask; }, true);
            }
        };
        flyout.Items.Add(stop);
        return flyout;
    }

    // MARK: Link

    UIElement LinkSection()
    {
        // The review progress replaces the form: bars while rendering or uploading, the result
        // when done, the message and a retry when failed; with no Sync or no review the form
        // shows.
        var sync = model.Sync;
        var stack = UI.VStack(12, SectionTitle("Link", "link"));

        switch (sync?.Review)
        {
            case ReviewProgress.Rendering r:
                stack.Children.Add(Progress("Rendering", r.Progress, WorkspaceKit.Tint(options.Kind)));
                break;
            case ReviewProgress.Uploading u:
                stack.Children.Add(Progress("Uploading", u.Progress, WorkspaceKit.Tint(options.Kind)));
                break;
            case ReviewProgress.Done d:
                stack.Children.Add(LinkReady(d.Url));
                break;
            case ReviewProgress.Failed f:
                stack.Children.Add(SettingsChrome.ErrorLine(f.Message));
                // Try Again only dismisses the review, which brings the form back on the next
                // rebuild.
                stack.Children.Add(UI.SecondaryButton("Try Again", () => sync.DismissReview()));
                break;
            default:
                stack.Children.Add(LinkForm());
                break;
        }

        // Only live links are listed; a null Shares list counts as empty.
        var shares = (sync?.Shares ?? Array.Empty<ShareLink>()).Where(s => s.IsLive).ToList();
        if (shares.Count > 0)
        {
            var rows = UI.VStack(0);
            for (var i = 0; i < shares.Count; i++)
            {
                rows.Children.Add(LinkRow(shares[i]));
                // Separators go between rows, never after the last one.
                if (i < shares.Count - 1)
                {
                    rows.Children.Add(new Border
                    {
                        Height = 1,
                        Background = Tokens.Hairline,
                        Margin = new(44, 0, 0, 0),
                    });
                }
            }
            stack.Children.Add(new Border
            {
                CornerRadius = new(10),
                Background = Tokens.Field,
                Child = rows,
            });
        }
        return new Border { Padding = new(16), Child = stack };
    }

    UIElement LinkForm()
    {
        var sync = model.Sync;
        var stack = UI.VStack(12);
        stack.Children.Add(UI.ChipPicker(binder, Enum.GetValues<LinkKind>(),
            k => LinkKindInfo.Title(k), () => options.Kind, k =>
            {
                options.Kind = k;
                Rebuild();     // the fields below depend on the kind
            }));
        stack.Children.Add(Small(LinkKindInfo.Blurb(options.Kind)));

        // The workspace chip shows only for a project that is not yet shared and a user with more
        // than one team; a shared project's links always use its own team.
        if (sync is { IsShared: false } && cloud.Teams.Count > 1)
        {
            var label = UI.Text("Workspace", 12, color: Tokens.SecondaryText);
            var chip = new Border
            {
                Padding = new(10, 4, 10, 4),
                CornerRadius = new(7),
                Background = Tokens.Field,
                Child = UI.HStack(6,
                    UI.Text(cloud.Teams.FirstOrDefault(t => t.Id == linkTeam)?.DisplayName ?? "", 12, weight: UI.Medium),
                    UI.Icon("chevron.down", 8, Tokens.SecondaryText)),
            };
            Motion.Hover(chip, () => chip.Background = Tokens.PrimaryAt(0.08), () => chip.Background = Tokens.Field);
            chip.Tapped += (_, _) =>
            {
                var flyout = new MenuFlyout();
                // The menu offers every team, not only editable ones.
                foreach (var team in cloud.Teams)
                {
                    var item = new MenuFlyoutItem { Text = team.DisplayName };
                    item.Click += (_, _) =>
                    {
                        linkTeam = team.Id;
                        Rebuild();
                    };
                    flyout.Items.Add(item);
                }
                flyout.ShowAt(chip);
            };
            stack.Children.Add(UI.Row(label, chip, spacing: 8));
        }

        // Public links ask for a slug and search indexing, Private links for a password and
        // comments, any other kind for comments only.
        switch (options.Kind)
        {
            case LinkKind.Public:
                stack.Children.Add(SlugField());
                stack.Children.Add(UI.ToggleRow(binder, "Show in search engines",
                    () => options.Indexable, v => options.Indexable = v));
                break;
            case LinkKind.Private:
                stack.Children.Add(PasswordField());
                stack.Children.Add(UI.ToggleRow(binder, "Comments", () => options.AllowComments,
                    v => options.AllowComments = v));
                break;
            default:
                stack.Children.Add(UI.ToggleRow(binder, "Comments", () => options.AllowComments,
                    v => options.AllowComments = v));
                break;
        }
        // On the Free plan the Downloads toggle always reads off, and switching it on requests an
        // upgrade instead of changing options.
        stack.Children.Add(Billing.Shared.Plan == Plan.Free
            ? UI.ToggleRow(binder, "Downloads (any paid plan)", () => false,
                v => { if (v) Billing.Shared.Upgrade = new UpgradeReason.ForFeature(Feature.Downloads); })
            : UI.ToggleRow(binder, "Downloads", () => options.AllowDownload,
                v => options.AllowDownload = v));

        stack.Children.Add(ExpiryRow());

        var create = CreateButton();
        stack.Children.Add(create);
        return stack;
    }

    UIElement SlugField()
    {
        // Fixed prefix built from the web host, so the field reads like the final URL with the
        // slug after "/v/".
        var prefix = UI.Text(CloudConfig.WebUrl.Host + "/v/", 12, color: Tokens.TertiaryText);
        prefix.FontFamily = Tokens.Mono;
        // A TextBox has no inner border, so the outer chrome draws the field and
        // turns orange while the slug is too short to build the URL.
        var valid = LinkText.SlugIsValid(options.Slug);
        var box = LibraryParts.PlainTextBox("product-tour", 12);
        box.FontFamily = Tokens.Mono;
        box.Text = options.Slug;
        box.TextChanged += (_, _) =>
        {
            // Every edit is normalised by LinkText.Slug. Assigning Text raises TextChanged again,
            // and that pass stops at the comparison when cleaning changes nothing.
            var cleaned = LinkText.Slug(box.Text);
            if (cleaned != box.Text)
            {
                var at = box.SelectionStart;
                box.Text = cleaned;
                // The caret is clamped to the new length, e.g. caret at 10 with an 8-character
                // result lands at 8.
                box.SelectionStart = Math.Min(at, cleaned.Length);
            }
            options.Slug = cleaned;
            // Refreshes only the button rather than rebuilding, so the field keeps focus.
            RefreshCreate();
        };
        prefix.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(box, 1);
        var field = new Border
        {
            Height = 28,
            Padding = new(8, 0, 8, 0),
            CornerRadius = new(7),
            Background = Tokens.Field,
            BorderThickness = new(1),
            BorderBrush = valid
                ? Tokens.Clear
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(180, 0xFF, 0x9F, 0x0A)),
            Child = new Grid
            {
                ColumnDefinitions =
                {
                    new() { Width = GridLength.Auto },
                    new() { Width = new(1, GridUnitType.Star) },
                },
                Children = { prefix, box }
            },
        };
        var hint = UI.Text(valid ? "Optional: a readable link name." : "At least 3 characters.",
            10.5, color: valid ? Tokens.SecondaryText
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Tokens.Hex(0xFF9F0A)));
        return UI.VStack(4, field, hint);
    }

    UIElement PasswordField()
    {
        // Two boxes edit the same options.Password, and showPassword decides which one is visible;
        // both are created from the current password, so toggling keeps the text.
        var box = LibraryParts.PlainTextBox("Password", 12.5);
        var secret = new PasswordBox { PlaceholderText = "Password", FontSize = 12.5, Background = Tokens.Clear, BorderThickness = new(0), Padding = new(0), Password = options.Password };
        // Clear the state brushes so the box draws no chrome of its own.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused" })
        {
            // Each listed state brush is set to clear so hover and focus do not bring the box's
            // own background or border back.
            secret.Resources[key] = Tokens.Clear;
        }
        box.Text = options.Password;
        box.Visibility = showPassword ? Visibility.Visible : Visibility.Collapsed;
        secret.Visibility = showPassword ? Visibility.Collapsed : Visibility.Visible;
        // Both boxes write the same field and refresh the create button, whichever one is visible.
        box.TextChanged += (_, _) => { options.Password = box.Text; RefreshCreate(); };
        secret.PasswordChanged += (_, _) => { options.Password = secret.Password; RefreshCreate(); };
        var eye = new Border
        {
            Width = 24,
            Height = 24,
            Background = Tokens.Clear,
            Child = UI.Icon(showPassword ? "eye.slash" : "eye", 12, Tokens.SecondaryText),
        };
        // Toggling rebuilds the whole panel, which swaps which box is visible and the eye icon.
        eye.Tapped += (_, _) =>
        {
            showPassword = !showPassword;
            Rebuild();
        };
        Grid.SetColumn(eye, 1);
        return new Grid
        {
            ColumnSpacing = 6,
            Height = 28,
            Padding = new(8, 0, 4, 0),
            CornerRadius = new(7),
            Background = Tokens.Field,
            ColumnDefinitions =
            {
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
            Children =
            {
                // Both boxes share one vertically centred cell.
                new Grid
                {
                    // Both boxes overlap in this one cell; only the visible one takes space.
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { box, secret },
                },
                eye,
            }
        };
    }

    UIElement ExpiryRow()
    {
        // The label shows the current expiry's title; picking another value from the menu rebuilds
        // the panel.
        var label = UI.Text(LinkExpiryInfo.Title(expiry), 12, weight: UI.Medium);
        var chip = new Border
        {
            Padding = new(10, 4, 10, 4),
            CornerRadius = new(7),
            Background = Tokens.Field,
            Child = UI.HStack(6, label, UI.Icon("chevron.down", 8, Tokens.SecondaryText)),
        };
        Motion.Hover(chip, () => chip.Background = Tokens.PrimaryAt(0.08), () => chip.Background = Tokens.Field);
        chip.Tapped += (_, _) =>
        {
            var flyout = new MenuFlyout();
            // The menu offers every LinkExpiry value in declaration order.
            foreach (var option in Enum.GetValues<LinkExpiry>())
            {
                var item = new MenuFlyoutItem { Text = LinkExpiryInfo.Title(option) };
                item.Click += (_, _) =>
                {
                    expiry = option;
                    Rebuild();
                };
                flyout.Items.Add(item);
            }
            flyout.ShowAt(chip);
        };
        return UI.Row(UI.Text("Expires", 12, color: Tokens.SecondaryText), chip, spacing: 8);
    }

    /// <summary>
    /// A link needs a team (the project's own, else linkTeam) and valid kind-specific input: Public
    /// needs a valid slug, Private a password of at least 4 characters ("abc" fails, "abcd"
    /// passes), other kinds need nothing more.
    /// </summary>
    bool CanCreate => (model.Sync?.Link.TeamId ?? linkTeam) is not null && options.Kind switch
    {
        LinkKind.Public => LinkText.SlugIsValid(options.Slug),
        LinkKind.Private => options.Password.Length >= 4,
        _ => true,
    };

    Border CreateButton()
    {
        // The button's colour and icon follow the link kind, so changing kind needs a rebuild.
        var tint = WorkspaceKit.Tint(options.Kind);
        var content = UI.HStack(6,
            UI.Icon(options.Kind == LinkKind.Public ? "globe" : "link.badge.plus", 12, Tokens.White),
            UI.Text(LinkText.CreateTitle(options.Kind), 13, weight: UI.Semibold, color: Tokens.White));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        var button = UI.Button(
            content,
            CreateLink,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(tint),
            new Microsoft.UI.Xaml.Media.SolidColorBrush(UI.Blend(tint, Colors.White, 0.1)),
            9, 32, new Thickness(0), 0.97);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Stored before RefreshCreate so the first call already reaches this button.
        createButton = button;
        RefreshCreate();
        return button;
    }

    void RefreshCreate()
    {
        if (createButton is null)
        {
            return;
        }
        // Both opacity and hit testing change, so a dimmed create button cannot be tapped.
        createButton.Opacity = CanCreate ? 1 : 0.5;
        createButton.IsHitTestVisible = CanCreate;
    }

    void CreateLink()
    {
        var sync = model.Sync;
        // The project's existing team takes precedence over the chosen workspace; with no Sync or
        // no team nothing happens.
        if (sync is null || (sync.Link.TeamId ?? linkTeam) is not { } team)
        {
            return;
        }
        // A fresh copy, so later edits to the form do not alter this request; downloads are forced
        // off on the Free plan even if the option was set earlier.
        var next = new LinkOptions
        {
            Kind = options.Kind,
            Password = options.Password,
            Slug = options.Slug,
            Indexable = options.Indexable,
            AllowComments = options.AllowComments,
            AllowDownload = options.AllowDownload && Billing.Shared.Plan != Plan.Free,
            ExpiresAt = LinkExpiryInfo.Date(expiry),
        };
        error = null;
        sync.CreateLinkAsync(team, next);
    }

    // The link that just came back, with copy, embed (published only) and open
    // actions.
    UIElement LinkReady(Uri url)
    {
        var sync = model.Sync!;
        // The new link is matched by URL among the loaded shares; if it is not there yet, the
        // title says "Link copied" and no Embed button appears.
        var made = sync.Shares.FirstOrDefault(s => s.Url == url);
        var check = UI.Icon("checkmark.circle.fill", 22,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Tokens.Hex(0x30D158)));
        var title = UI.Text(made?.Kind == LinkKind.Public ? "Published · link copied" : "Link copied",
            13, weight: UI.Semibold);
        var address = UI.Text(url.ToString(), 11, color: Tokens.SecondaryText);
        address.FontFamily = Tokens.Mono;
        address.TextTrimming = TextTrimming.CharacterEllipsis;
        address.IsTextSelectionEnabled = true;
        var text = UI.VStack(1, title, address);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        var headline = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new() { Width = GridLength.Auto },
                new() { Width = new(1, GridUnitType.Star) },
            },
            Children = { check, text }
        };

        var actions = UI.HStack(6,
            UI.SecondaryButton("Copy Link", () => WorkspaceKit.Copy(url.ToString()), "doc.on.doc"));
        // Embed code is offered only for public links.
        if (made?.Kind == LinkKind.Public)
        {
            actions.Children.Add(UI.SecondaryButton("Embed", () => WorkspaceKit.Copy(made.EmbedCode),
                "chevron.left.forwardslash.chevron.right"));
        }
        actions.Children.Add(UI.SecondaryButton("Open", () => SettingsChrome.Open(url.ToString()), "safari"));
        // Done dismisses the review, so the next rebuild shows the form again.
        var done = UI.SecondaryButton("Done", sync.DismissReview);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(done, 1);
        var buttons = new Grid
        {
            ColumnDefinitions =
            {
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
            Children = { actions, done }
        };
        return UI.VStack(10, headline, buttons);
    }

    UIElement LinkRow(ShareLink share)
    {
        var sync = model.Sync!;
        // Counts comments whose ShareId matches this link.
        var comments = sync.Comments.Count(c => c.ShareId == share.Id);
        // Public links show "/v/" plus their slug, or "Public link" without one; other kinds show
        // their kind title plus " link".
        var name = UI.Text(share.Kind == LinkKind.Public
                ? (share.Slug is { Length: > 0 } s ? "/v/" + s : "Public link")
                : LinkKindInfo.Title(share.Kind) + " link", 11.5, weight: UI.Medium);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // Empty parts are dropped before joining with " · "; public links leave out the comment
        // count.
        var details = UI.Text(string.Join(" · ", new[]
            {
                LinkText.Stats(share),
                share.Kind == LinkKind.Public ? null : $"{comments} comments",
                LinkText.Life(share),
            }.Where(x => !string.IsNullOrEmpty(x))), 10.5, color: Tokens.SecondaryText);
        details.TextTrimming = TextTrimming.CharacterEllipsis;
        var info = UI.VStack(1, name, details);
        info.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(info, 1);

        var badge = WorkspaceKit.Badge(share.Kind, true, 26);
        badge.VerticalAlignment = VerticalAlignment.Center;
        var buttons = UI.HStack(2,
            WorkspaceKit.CopyButton(() => share.Url.ToString(), "Copy link", "doc.on.doc"),
            MoreButton(() => LinkMenu(share)));
        buttons.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(buttons, 2);

        var grid = new Grid
        {
            ColumnSpacing = 10,
            Padding = new(10, 7, 10, 7),
            ColumnDefinitions =
            {
                new() { Width = GridLength.Auto },
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
            Children = { badge, info, buttons }
        };
        Motion.Hover(grid, () => grid.Background = Tokens.PrimaryAt(0.04),
            () => grid.Background = Tokens.Clear);
        return grid;
    }

    MenuFlyout LinkMenu(ShareLink share)
    {
        // Link actions need the editor's sheets; without them the menu is empty.
        if (EditorWindow.SheetsOf(model) is not { } sheets)
        {
            return new MenuFlyout();
        }
        var context = new SettingsContext(cloud, sheets, () => SettingsWindow.Show(SettingsSection.Account));
        // The callback reloads the share list after an action from the menu.
        return LinksPage.LinkMenu(context, share, () => model.Sync?.RefreshSharesAsync());
    }

    // MARK: Shared bits

    static FrameworkElement MoreButton(Func<MenuFlyout> menu)
    {
        // The menu factory is called on every press, so each opening builds a fresh menu from
        // current state.
        var icon = UI.Icon("ellipsis.circle", 14, Tokens.Primary);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        var host = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new(7),
            Background = Tokens.Clear,
            Child = icon,
        };
        ToolTipService.SetToolTip(host, "More");
        Motion.Hover(host, () => host.Background = Tokens.PrimaryAt(0.08), () => host.Background = Tokens.Clear);
        UI.Press(host, () => menu().ShowAt(host));
        // Labels the button "More" for accessibility; the action passed is empty, and opening the
        // menu goes through the press handler above.
        UI.Accessible(host, "More", () => { });
        return host;
    }

    static TextBlock Small(string text)
    {
        var block = UI.Text(text, 11.5, color: Tokens.SecondaryText);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    static FrameworkElement TextLink(string text, Action tap)
    {
        var label = UI.Text(text, 11.5, weight: UI.Medium, color: Tokens.AccentText);
        var host = new Border
        {
            Background = Tokens.Clear,
            Child = label,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        host.Tapped += (_, _) => tap();
        return host;
    }

    static UIElement Progress(string title, double? value, Windows.UI.Color tint)
    {
        // A null value hides the percent label; 0.5 shows "50%".
        var labels = UI.Row(
            UI.Text(title, 12, weight: UI.Medium),
            value is { } v ? UI.Text($"{(int)(v * 100)}%", 11, color: Tokens.SecondaryText, mono: true) : null,
            8);
        return UI.VStack(6,
            labels,
            new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 6,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(tint),
                IsIndeterminate = value is null,
                Value = value ?? 0,
            });
    }

    // The panel sits in a Flyout; close it by finding the popup above it.
    void CloseFlyout()
    {
        // Stops at the first FlyoutPresenter whose parent is a Popup; if none is found, nothing
        // closes.
        for (DependencyObject? current = this; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is FlyoutPresenter { Parent: Popup popup })
            {
                popup.IsOpen = false;
                return;
            }
        }
    }
}
