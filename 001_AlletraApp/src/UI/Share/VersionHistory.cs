/*
 * Shows a sheet listing a shared project's saved versions and lets editors restore one. Show
 * presents the sheet at once with a spinner, fetches the versions on a background task, then on
 * the window thread hands them to Reload, which builds one row per version and swaps the spinner
 * for the scrolling list. Restore asks for confirmation through the sheet layer when there is one,
 * then runs the sync restore off the UI thread and closes the sheet when it succeeds. Failures in
 * loading or restoring are written into the same error line under the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Text;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Share;

using UI = Alletra.App.Theme.UI;

/// The whole timeline of a shared project: who saved what, when, with restore. Nothing is ever lost,
/// restoring writes a new version rather than rewriting the old one.
internal static class VersionHistory
{
    public static void Show(EditorModel model, OverlayHost overlays, SheetLayer sheets)
    {
        var sync = model.Sync;
        // Nothing is shown when the project has no sync, is not shared, or a sheet is already open
        // on the overlay host.
        if (sync == null || !sync.IsShared || overlays.HasSheet) return;

        var cloud = Alletra.Core.Cloud.Shared;
        // Declared before the Done button so its lambda can capture it; it is assigned only once
        // Present returns, which is why every close goes through a null check.
        Sheet? sheet = null;
        var list = UI.VStack(2);
        var error = SettingsChrome.ErrorLine("");
        error.Visibility = Visibility.Collapsed;

        var loading = new ProgressRing { IsActive = true, Width = 24, Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 60) };
        var scroll = new ScrollViewer { Content = new Border { Padding = new Thickness(12, 4, 12, 4), Child = list },
            MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
        var done = UI.AccentButton("Done", () => sheet?.Close());
        var header = UI.Row(UI.Text("Version History", 16, weight: UI.Bold), done, 8);
        header.Margin = new Thickness(18);

        var body = UI.VStack(0,
            header,
            new Border { Height = 1, Background = Tokens.Hairline },
            loading,
            scroll,
            new Border { Padding = new Thickness(12, 4, 12, 12), Child = error });
        sheet = overlays.Present(body, width: 440);

        // Versions load off the UI thread. Every control change goes back through model.DispatcherQueueRun,
        // because these elements belong to the window thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var versions = await sync.VersionsAsync();
                model.DispatcherQueueRun(() =>
                {
                    Reload(cloud, sync, model, sheet, error, sheets, list, versions);
                    loading.Visibility = Visibility.Collapsed;
                    scroll.Visibility = Visibility.Visible;
                });
            }
            catch (Exception e) { model.DispatcherQueueRun(() => { loading.Visibility = Visibility.Collapsed; error.Text = CloudMessages.Describe(e); error.Visibility = Visibility.Visible; }); }
        });
    }

    private static void Reload(Cloud cloud, ProjectSync sync, EditorModel model, Sheet? sheet, TextBlock error, SheetLayer sheets, StackPanel list, List<VersionInfo> versions)
    {
        list.Children.Clear();
        foreach (var v in versions)
        {
            // The comparison is made on nullable Guids, so a version with no author id matches no
            // member and the avatar receives a null profile.
            var author = cloud.Members.FirstOrDefault(m => (Guid?)m.UserId == v.AuthorId);
            var avatar = SettingsChrome.Avatar(author?.Profile, 24);
            // The version equal to the link's current version is labelled current and never gets a
            // restore button.
            bool current = v.Version == sync.Link.Version;

            var info = UI.VStack(1,
                UI.Text($"Version {v.Version}" + (current ? " · current" : ""), 12.5, weight: UI.Medium),
                UI.Text(cloud.NameOf(v.AuthorId) + " · " + LinkText.Relative(v.CreatedAt, DateTimeOffset.UtcNow), 11, null, Tokens.SecondaryText));
            info.VerticalAlignment = VerticalAlignment.Center;

            var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(avatar);
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            // A restore button appears only on older versions, and only when the user can edit the
            // link's team; other rows keep their third column empty.
            if (!current && cloud.CanEdit(sync.Link.TeamId))
            {
                // The number is copied into a local so each button's lambda restores its own row's
                // version.
                int version = v.Version;
                var restore = UI.SecondaryButton("Restore", () => Restore(cloud, sync, model, sheet, error, sheets, version));
                restore.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(restore, 2);
                row.Children.Add(restore);
            }
            list.Children.Add(row);
        }
    }

    /// Rolling back rewinds the file for everyone. It is the most destructive act in collaboration, so
    /// it asks first: and even then nothing is lost, because the restore is itself a new version.
    private static void Restore(Cloud cloud, ProjectSync sync, EditorModel model, Sheet? sheet, TextBlock error, SheetLayer sheets, int version)
    {
        // With no sheet layer to host a confirmation, the restore runs at once without asking.
        if (sheets == null) { Apply(); return; }
        Dialogs.Confirm(sheets, $"Restore version {version}?",
            "It becomes the newest version for everyone. Nothing is lost: the current version stays in the history.",
            "Restore", () => { Apply(); return Task.CompletedTask; });

        // A local function, so the confirmation callback above can call it; it starts the restore
        // in the background and returns immediately.
        void Apply() => _ = Task.Run(async () =>
        {
            try
            {
                await sync.RestoreAsync(version);
                // On success the sheet closes; the list is not rebuilt here.
                model.DispatcherQueueRun(() => sheet?.Close());
            }
            catch (Exception e) { model.DispatcherQueueRun(() => { error.Text = CloudMessages.Describe(e); error.Visibility = Visibility.Visible; }); }
        });
    }
}
