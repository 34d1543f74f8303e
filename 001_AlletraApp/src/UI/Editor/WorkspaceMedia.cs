/*
 * Shows the current team's shared media library in the editor's inspector and moves files both
 * ways. Dropped or picked files are uploaded through MediaHost.Library.AddAsync, and tapping a
 * tile downloads that item and imports it into the EditorModel. Most state changes (drag hover,
 * upload progress, downloads starting and ending, errors, cloud Changed events) lead to Rebuild,
 * which clears the children and recreates them from the current fields. The panel listens to
 * cloud.Changed only while it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Text;
using Alletra.App.Editor;
using Alletra.App.Plans;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The inspector's media panel: the workspace's shared library. A strip of uploaded media that
/// teammates can import straight from, with the wider library in Settings. Hidden when signed out
/// or without a team.
/// </summary>
internal sealed class WorkspaceMedia : Grid
{
    readonly EditorModel model;
    readonly Cloud cloud = Cloud.Shared;
    /// <summary>
    /// Downloads in flight, keyed by library item id, holding the last reported progress; having a
    /// key dims that tile and makes further taps on it do nothing.
    /// </summary>
    readonly Dictionary<Guid, double> loading = new();
    /// <summary>
    /// Upload progress from 0 to 1 while an Add runs, null otherwise; a non-null value puts a
    /// progress bar under the header.
    /// </summary>
    double? adding;
    string? error;
    /// <summary>
    /// True while an acceptable file drag hovers the panel; Rebuild then tints the background and
    /// the empty-library border with the accent.
    /// </summary>
    bool targeted;

    public WorkspaceMedia(EditorModel model)
    {
        this.model = model;
        // An inspector media tile can use the item before its row is visible locally. Load the
        // library when the panel appears instead of making that first import wait for a second
        // media refresh.
        Loaded += (_, _) => { cloud.Changed += Changed; cloud.LoadLibraryAsync(); Rebuild(); };
        // Paired with the Loaded subscription, so a detached panel is not rebuilt by cloud events,
        // and loading again subscribes again.
        Unloaded += (_, _) => cloud.Changed -= Changed;

        AllowDrop = true;
        DragOver += (_, e) =>
        {
            var team = cloud.Team;
            // Without a team, edit rights or storage items, AcceptedOperation stays unset and the
            // drop is refused. The targeted check below rebuilds only on the first accepted
            // DragOver, not on every pointer move.
            if (team is null || !cloud.CanEdit(team.Id) || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            if (!targeted) { targeted = true; Rebuild(); }
        };
        DragLeave += (_, _) => { if (targeted) { targeted = false; Rebuild(); } };
        Drop += async (_, e) =>
        {
            targeted = false;
            var team = cloud.Team;
            // Rebuilds even when refusing, so the highlight cleared by targeted = false
            // disappears.
            if (team is null || !cloud.CanEdit(team.Id) || !e.DataView.Contains(StandardDataFormats.StorageItems)) { Rebuild(); return; }
            var items = await e.DataView.GetStorageItemsAsync();
            // Keeps only files whose kind WorkspaceLibrary.KindOf recognises; folders and other
            // types are dropped, and an empty result makes Add just rebuild.
            Add(items.OfType<StorageFile>().Select(f => f.Path).Where(p => WorkspaceLibrary.KindOf(p) is not null).ToList());
        };

        Rebuild();
    }

    /// <summary>Test hook: import these files into the shared library, as dropping them would.</summary>
    public void TestAdd(IReadOnlyList<string> paths) => Add(paths);

    /// <summary>Test hook: pull a library item down and import it, as using its tile would.</summary>
    public Task TestUse(LibraryItem item) => Use(item);

    /// <summary>Test hook: the error line the section shows, if any.</summary>
    public string? TestError => error;

    /// <summary>
    /// Cloud events may be raised off the UI thread, so the rebuild is queued onto this element's
    /// dispatcher; with no dispatcher the event is skipped.
    /// </summary>
    void Changed() => DispatcherQueue?.TryEnqueue(Rebuild);

    void Rebuild()
    {
        Children.Clear();
        // Nothing to show when signed out or without a team.
        if (!cloud.IsSignedIn || cloud.Team is not { } team) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        var canEdit = cloud.CanEdit(team.Id);

        var head = UI.HStack(4);
        // Only members who can edit the team's library get the add button; everyone gets the
        // Settings shortcut.
        if (canEdit) head.Children.Add(Small("plus", "Add files to the library", () => _ = Choose()));
        head.Children.Add(Small("arrow.up.right.square", "Open the library in Settings", () => SettingsWindow.Show(SettingsSection.Library)));
        var bar = new Grid { ColumnSpacing = 6 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(SettingsChrome.TeamBadge(team.DisplayName, team.Personal, 16));
        var title = UI.Text(team.Personal ? "Your library" : team.Name + " library", 12.5, UI.Semibold, null, false);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(title, 1); title.VerticalAlignment = VerticalAlignment.Center; bar.Children.Add(title);
        Grid.SetColumn(head, 2); bar.Children.Add(head);

        var content = UI.VStack(10, bar);
        if (adding is { } p)
            content.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = p, Foreground = Tokens.AccentText, Height = 4 });

        if (cloud.Library.Count == 0)
        {
            var who = team.Personal ? "your workspace" : team.Name;
            var message = canEdit
                ? "Drop logos, intros, b-roll or music here to share them with everyone in " + who + "."
                : "Nothing in the library yet.";
            var text = UI.Text(message, 11, null, Tokens.SecondaryText, false);
            text.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(new Border
            {
                Padding = new Thickness(10), CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                BorderBrush = targeted ? Tokens.AccentBrush : Tokens.Hairline,
                Child = text,
            });
        }
        else
        {
            // Falls back to a new SheetLayer when the editor has none.
            var ctx = new SettingsContext(cloud, EditorWindow.SheetsOf(model) ?? new SheetLayer(), () => SettingsWindow.Show(SettingsSection.Account));
            // Shows at most the first 24 items, in two columns.
            content.Children.Add(UI.Columns(2, 10, cloud.Library.Take(24).Select(item =>
            {
                var tile = new LibraryTile(ctx, item, () => _ = Use(item)) { Width = double.NaN, HorizontalAlignment = HorizontalAlignment.Stretch };
                if (loading.ContainsKey(item.Id)) tile.Opacity = 0.55;
                return (UIElement)tile;
            })));
        }
        if (error is not null) content.Children.Add(SettingsChrome.ErrorLine(error));

        Background = targeted ? Tokens.AccentAt(0.08) : Tokens.Clear;
        CornerRadius = new CornerRadius(12);
        Children.Add(content);
    }

    static FrameworkElement Small(string symbol, string tip, Action tap)
    {
        var icon = UI.Icon(symbol, 12, Tokens.SecondaryText);
        icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center;
        var button = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(7), Background = Tokens.Clear, Child = icon,
        };
        ToolTipService.SetToolTip(button, tip);
        Motion.Hover(button,
            () => { button.Background = Tokens.PrimaryAt(0.08); icon.Foreground = Tokens.Primary; },
            () => { button.Background = Tokens.Clear; icon.Foreground = Tokens.SecondaryText; });
        Motion.Pressable(button, 0.96);
        // Marking the tap handled keeps it from reaching the panel or its parents.
        button.Tapped += (_, e) => { e.Handled = true; tap(); };
        return button;
    }

    /// <summary>Pull a library item down to disk and import it into the project.</summary>
    async Task Use(LibraryItem item)
    {
        // A second tap while the same item is still downloading is ignored.
        if (loading.ContainsKey(item.Id)) return;
        error = null; loading[item.Id] = 0; Rebuild();
        try
        {
            var file = await MediaHost.Library.LocalFileAsync(item, p =>
                DispatcherQueue?.TryEnqueue(() => { loading[item.Id] = p; }));
            // Kind "audio" goes to the audio import; every other kind goes through the media
            // import.
            if (item.Kind == "audio") await model.ImportAudio([file]); else await model.ImportMedia([file]);
        }
        catch (Exception ex) { error = CloudMessages.Describe(ex); }
        loading.Remove(item.Id);
        Rebuild();
    }

    /// <summary>
    /// Callers do not await this; errors from the upload are caught into error rather than thrown.
    /// </summary>
    async void Add(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) { Rebuild(); return; }
        error = null; adding = 0; Rebuild();
        try
        {
            await MediaHost.Library.AddAsync(paths, p =>
                DispatcherQueue?.TryEnqueue(() => { adding = p; Rebuild(); }));
        }
        catch (Exception ex) { error = CloudMessages.Describe(ex); }
        // Cleared whether the upload succeeded or failed, which removes the progress bar.
        adding = null; Rebuild();
    }

    async Task Choose()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
        foreach (var type in new[]
        {
            ".mp4", ".mov", ".m4v", ".mkv", ".webm", ".avi",
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".heic",
            ".mp3", ".m4a", ".wav", ".aac", ".flac", ".ogg",
        }) picker.FileTypeFilter.Add(type);
        // A WinUI desktop picker needs an owner window, taken here from the inspector window
        // hosting this XamlRoot.
        if (XamlRoot is { } xr) InitializeWithWindow.Initialize(picker, InspectorWindow.Handle(xr));
        var files = await picker.PickMultipleFilesAsync();
        // A cancelled pick adds nothing; unlike drops, picked paths are not filtered by
        // WorkspaceLibrary.KindOf.
        if (files is not null && files.Count > 0) Add(files.Select(f => f.Path).ToList());
    }
}
