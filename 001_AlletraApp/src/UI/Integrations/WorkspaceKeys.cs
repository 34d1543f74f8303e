/*
 * Builds the workspace's AI-service key card, one row per IntegrationProvider value, where only
 * roles accepted by TeamRoleInfo.CanManage can add, replace or remove keys. Each row keeps its
 * state in locals captured by closures and redraws itself completely through Render, which swaps
 * the child of a single host Border. Saving, removing and moving a personal key into the workspace
 * all pass through RunAsync, which drops overlapping calls, shows a checkmark for 1.6 seconds on
 * success and an error line on failure. The static typing set and Editing flag report whether any
 * row has its key entry open.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Claude;
using Alletra.App.Theme;
using Alletra.Core;
using WinUI = Microsoft.UI.Xaml;

namespace Alletra.App.UI.Integrations;

using UI = Alletra.App.Theme.UI;

/// <summary>The AI-service keys a workspace has — bring your own, Alletra's included AI otherwise.</summary>
internal static class WorkspaceKeys
{
    /// <summary>
    /// True while at least one row is in key entry; recomputed from typing on every row Render.
    /// </summary>
    public static bool Editing { get; private set; }
    /// <summary>
    /// Holds, per provider, a callback that opens that row's key entry; cleared by each Card call
    /// and refilled as manageable rows render outside editing.
    /// </summary>
    public static readonly Dictionary<IntegrationProvider, Action> TestHooks = [];
    /// <summary>
    /// Static, so it spans every row and every card built; Render adds or removes its own provider.
    /// </summary>
    private static readonly HashSet<IntegrationProvider> typing = [];

    /// <summary>The icon shown beside a provider's row.</summary>
    private static string Icon(IntegrationProvider p) => p switch
    {
        IntegrationProvider.Claude => "text.bubble",
        IntegrationProvider.ElevenLabs => "waveform",
        _ => "photo.on.rectangle",
    };

    /// <summary>
    /// Expects cloud.Team to be set, since its DisplayName is read unconditionally.
    /// </summary>
    public static UIElement Card(Cloud cloud)
    {
        var team = cloud.Team!;
        var footer = cloud.Role is { } role && TeamRoleInfo.CanManage(role)
            ? $"Shared with everyone in {team.DisplayName}. Encrypted, and never sent back to anyone's PC — only the last four characters are shown."
            : "Only workspace admins can add or change keys.";
        // Clearing first stops callbacks from rows of an earlier card from staying reachable.
        TestHooks.Clear();
        var providers = Enum.GetValues<IntegrationProvider>();
        // Only the last provider gets no divider: with four providers, indices 0 to 2 get a
        // hairline and index 3 does not.
        UIElement[] rows = [..providers.Select((p, i) => Row(cloud, p, divider: i < providers.Length - 1))];
        return SettingsChrome.Card($"{team.DisplayName} keys", footer, rows);
    }

    /// <summary>One key row. Removing may reroute AI features for everyone, so it confirms first.</summary>
    private static UIElement Row(Cloud cloud, IntegrationProvider provider, bool divider)
    {
        // The returned element never changes; Render replaces its Child, so the row redraws
        // without the caller re-inserting anything.
        var host = new Border();
        // editing, busy, justSaved, error and draft live across renders because the local
        // functions below capture them.
        var editing = false;
        var busy = false;
        var justSaved = false;
        string? error = null;
        var draft = "";

        void Render()
        {
            if (editing) typing.Add(provider); else typing.Remove(provider);
            Editing = typing.Count > 0;
            // Read from cloud on every render rather than kept in row state, so a redraw shows
            // whatever key the cloud currently reports.
            var key = cloud.WorkspaceKeyFor(IntegrationProviders.Id(provider));
            var canManage = cloud.Role is { } role && TeamRoleInfo.CanManage(role);
            // A key stored on this PC, used only to offer moving it into the workspace.
            var personal = AiServices.Integrations.PersonalKey(provider);

            var copy = UI.VStack(2,
                UI.Text(IntegrationProviders.Title(provider), size: 12.5),
                UI.Text(key is null ? "Using Alletra's included AI"
                    : $"Connected · ••••{key.Last4} · {cloud.NameOf(key.AddedBy)}, {LinkText.Relative(key.UpdatedAt, DateTimeOffset.Now)}",
                    size: 11, foreground: key is null ? Tokens.SecondaryText : new SolidColorBrush(Tokens.Hex(0x30d158))));
            var icon = UI.Icon(Icon(provider), 13, Tokens.SecondaryText);
            icon.Width = 20;
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(icon);
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);

            var actions = UI.HStack(8);
            if (justSaved) actions.Children.Add(UI.Icon("checkmark.circle.fill", 15, new SolidColorBrush(Tokens.Hex(0x34c759))));
            if (canManage && !editing)
            {
                TestHooks[provider] = () => StartEditing();
                actions.Children.Add(UI.SecondaryButton(key is null ? "Add Key" : "Replace", () => StartEditing()));
                if (key is not null) actions.Children.Add(UI.SecondaryButton("Remove", () => _ = RemoveAsync()));
            }
            actions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actions, 2);
            row.Children.Add(actions);

            var stack = UI.VStack(9, row);
            if (editing)
            {
                // Password is refilled from draft so a redraw during entry keeps what was typed.
                var box = new PasswordBox { PlaceholderText = $"Paste the {IntegrationProviders.Title(provider)} API key", Password = draft, FontSize = 13, MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
                box.PasswordChanged += (_, _) => draft = box.Password;
                // Enter behaves like Save, including its 12-character minimum.
                box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) _ = SaveAsync(); };
                var save = UI.AccentButton("Save", () => _ = SaveAsync());
                // Purely visual: a trimmed draft under 12 characters (e.g. "  abc  " trims to 3)
                // or a busy row dims the button, but a click still calls SaveAsync, which does its
                // own length check.
                save.Opacity = draft.Trim().Length >= 12 && !busy ? 1 : 0.4;
                // Cancel discards the draft so reopening starts empty.
                var cancel = UI.SecondaryButton("Cancel", () => { editing = false; draft = ""; Render(); });
                // The 30-pixel left margin is the 20-pixel icon plus 10 of column spacing, lining
                // the entry up with the provider text.
                var entry = new Grid { ColumnSpacing = 8, Margin = new Thickness(30, 0, 0, 0) };
                entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                entry.Children.Add(box);
                Grid.SetColumn(save, 1);
                entry.Children.Add(save);
                Grid.SetColumn(cancel, 2);
                entry.Children.Add(cancel);
                stack.Children.Add(entry);
            }

            // Offered only to managers, only while the workspace has no key, the row is not
            // editing, and a personal key exists.
            if (canManage && key is null && !editing && personal is not null)
            {
                var workspaceName = cloud.Team?.DisplayName ?? "the workspace";
                var move = new Grid { ColumnSpacing = 8, Padding = new Thickness(9), CornerRadius = new CornerRadius(8), Background = Tokens.AccentAt(0.08), Margin = new Thickness(30, 0, 0, 0) };
                move.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                move.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                move.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var arrow = UI.Icon("arrow.up.forward.app", 13, Tokens.AccentBrush);
                arrow.VerticalAlignment = VerticalAlignment.Center;
                var moveText = UI.Text($"Your personal {IntegrationProviders.Title(provider)} key is on this PC. Move it to {workspaceName} so everyone can use it?", size: 11);
                moveText.TextWrapping = TextWrapping.Wrap;
                moveText.VerticalAlignment = VerticalAlignment.Center;
                var moveButton = UI.SecondaryButton("Move Key", () => RunAsync(async () =>
                {
                    await cloud.SetWorkspaceKeyAsync(personal, IntegrationProviders.Id(provider));
                    // Runs only after the workspace key is stored; if that call throws, the
                    // personal key stays on the PC.
                    AiServices.Integrations.RemoveKey(provider);
                }));
                move.Children.Add(arrow);
                Grid.SetColumn(moveText, 1);
                move.Children.Add(moveText);
                Grid.SetColumn(moveButton, 2);
                move.Children.Add(moveButton);
                stack.Children.Add(move);
            }

            if (error is not null)
            {
                var errorLine = SettingsChrome.ErrorLine(error);
                errorLine.Margin = new Thickness(30, 0, 0, 0);
                stack.Children.Add(errorLine);
            }
            stack.Margin = new Thickness(14, 11, 14, 11);

            var wrapper = UI.VStack(0, stack);
            // 44 = 14 stack margin + 20 icon + 10 column spacing, so the hairline starts under the
            // text rather than the icon.
            if (divider) wrapper.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, Margin = new Thickness(44, 0, 0, 0) });
            host.Child = wrapper;

            void StartEditing() { editing = true; Render(); }
        }

        async Task RunAsync(Func<Task> work)
        {
            // A call made while another is running returns at once instead of queuing.
            if (busy) return;
            // Redrawing here dims Save through busy and clears any earlier error line.
            busy = true; error = null; Render();
            try
            {
                await work();
                justSaved = true; Render();
                // The checkmark shows for 1.6 seconds; justSaved is cleared afterward but only
                // becomes visible at the final Render.
                await Task.Delay(1600);
                justSaved = false;
            }
            catch (Exception e) { error = CloudMessages.Describe(e); }
            busy = false;
            Render();
        }

        Task SaveAsync()
        {
            var text = draft.Trim();
            // Text under 12 characters after trimming is ignored silently, with no error shown.
            return text.Length < 12 ? Task.CompletedTask
                : RunAsync(async () =>
                {
                    await cloud.SetWorkspaceKeyAsync(text, IntegrationProviders.Id(provider));
                    // Reset only after the cloud call succeeds, so a failed save leaves the entry
                    // open with the typed text.
                    draft = "";
                    editing = false;
                });
        }

        async Task RemoveAsync()
        {
            // ContentDialog needs a XamlRoot; if the row is not in a visual tree, Remove does
            // nothing.
            if (host.XamlRoot is not { } root) return;
            var confirmed = await new WinUI.Controls.ContentDialog
            {
                Title = $"Remove the {IntegrationProviders.Title(provider)} key?",
                Content = $"{cloud.Team?.DisplayName ?? "The workspace"} goes back to Alletra's included AI for {IntegrationProviders.Title(provider)}.",
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
                DefaultButton = WinUI.Controls.ContentDialogButton.Close,
                XamlRoot = root,
                RequestedTheme = Tokens.ElementTheme,
            }.ShowAsync();
            // Any result other than the Remove button, including dismissing the dialog, leaves the
            // key in place.
            if (confirmed != WinUI.Controls.ContentDialogResult.Primary) return;
            await RunAsync(() => cloud.RemoveWorkspaceKeyAsync(IntegrationProviders.Id(provider)));
        }

        // Fills the host before returning so the row is never shown empty.
        Render();
        return host;
    }
}
