/*
 * Builds the team library page and the tiles it shows. Build takes the cloud state from the
 * settings context and sets up a toolbar of kind chips, a progress row, an error line and a
 * bordered grid area. Tiles refills that area whenever the filter or the drag-hover state changes.
 * The file picker, drag-and-drop and the TestAdd hook all pass paths into the local Add, which
 * uploads through MediaHost.Library and reports progress back through the UI dispatcher.
 * LibraryTile draws one item, loads its thumbnail once it is loaded into the tree, and builds a
 * context menu from the user's permissions and an optional use callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Alletra.Core;
using Alletra.App.Plans;
using Alletra.App.Theme;

namespace Alletra.App.UI;

/// <summary>
/// The team library: media anyone on the team can drop into a project any time it's open.
/// Filterable by kind, with a drop target and the usual rename/remove menu.
/// </summary>
internal static class LibraryPage
{
    /// <summary>
    /// Null means every kind; the chips set "video", "image" or "audio". The field is static, so
    /// the chosen filter carries over to each later Build.
    /// </summary>
    private static string? kind;

    /// <summary>Revision key — thumbnails streaming in don't rebuild the grid and fight the pointer.</summary>
    public static string Key(Cloud cloud) =>
        $"{cloud.Team?.Id}|{cloud.Team?.Name}|{cloud.Role}|" +
        string.Join(",", cloud.Library.Select(i => $"{i.Id}:{i.Name}:{i.Size}"));

    public static UIElement Build(SettingsContext ctx)
    {
        var cloud = ctx.Cloud;
        // This call is not awaited, so Build returns at once and renders whatever cloud.Library
        // holds at this moment.
        cloud.LoadLibraryAsync();
        // canAdd decides the empty-state wording, whether the Add button appears and whether the
        // page accepts drops.
        var canAdd = cloud.CanEdit(cloud.TeamId);

        // Tiles swaps this border's Child. It also anchors the picker's window and supplies the
        // dispatcher queue for progress updates.
        var grid = new Border();
        var progress = new StackPanel { Spacing = 5, Visibility = Visibility.Collapsed };
        var progressText = Theme.UI.Text("", 11.5, mono: true);
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Foreground = Tokens.AccentText, Height = 4 };
        progress.Children.Add(progressText);
        progress.Children.Add(bar);
        var error = Theme.UI.Text("", 11.5, foreground: new SolidColorBrush(Tokens.Hex(0xFF453A)));
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;

        // Because this is async void, failures from AddAsync are caught here and shown as text.
        // Nothing is rethrown to the caller.
        async void Add(IReadOnlyList<string> paths)
        {
            error.Visibility = Visibility.Collapsed;
            progress.Visibility = Visibility.Visible;
            bar.Value = 0; progressText.Text = "Adding to the library… 0%";
            try
            {
                // Progress can arrive off the UI thread, so each update is queued on the grid's
                // dispatcher. A value of 0.42 shows "42%" and fills the 0–1 bar to 0.42. If the
                // grid has no queue, the update is skipped.
                await MediaHost.Library.AddAsync(paths, p => grid.DispatcherQueue?.TryEnqueue(() =>
                {
                    bar.Value = p; progressText.Text = $"Adding to the library… {(int)(p * 100)}%";
                }));
            }
            catch (Exception err) { error.Text = CloudMessages.Describe(err); error.Visibility = Visibility.Visible; }
            // This runs after success and after a caught failure alike, so the progress row never
            // stays visible.
            progress.Visibility = Visibility.Collapsed;
        }

        async void Pick()
        {
            // The class name picks the static picker helper, because the local Pick function has
            // the same name. A null or empty result, as when the dialog is dismissed, adds
            // nothing.
            var files = await LibraryPage.Pick(grid);
            if (files is { Count: > 0 }) Add(files);
        }

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // True while a drag hovers over the page. Tiles uses it to switch the drop zone or grid to
        // accent colours.
        var targeted = false;

        // Tiles rebuilds the whole content each call. It filters cloud.Library by kind and shows
        // either the 230-high drop placeholder or a wrap panel of tiles.
        void Tiles()
        {
            var items = cloud.Library.Where(i => kind == null || i.Kind == kind).ToList();
            if (items.Count == 0)
            {
                var icon = Theme.UI.Icon("photo.stack.fill", 28,
                    targeted ? Tokens.AccentBrush : Tokens.SecondaryText);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                var title = Theme.UI.Text(
                    canAdd ? "Drop videos, images or music here" : "Nothing in the library yet",
                    13.5, Theme.UI.Semibold);
                title.HorizontalAlignment = HorizontalAlignment.Center;
                var hint = Theme.UI.Text(
                    "Logos, intros, b-roll, your brand's music — then use them from the Media panel in any project.",
                    12, foreground: Tokens.SecondaryText);
                hint.TextWrapping = TextWrapping.Wrap;
                hint.TextAlignment = TextAlignment.Center;
                hint.MaxWidth = 340;
                var stack = Theme.UI.VStack(10, icon, title, hint);
                stack.VerticalAlignment = VerticalAlignment.Center;
                grid.Child = new Border
                {
                    Height = 230,
                    CornerRadius = new CornerRadius(14),
                    Background = targeted ? Tokens.AccentAt(0.10) : Tokens.PrimaryAt(0.03),
                    BorderBrush = targeted ? Tokens.AccentBrush : Tokens.Hairline,
                    BorderThickness = new Thickness(1.5),
                    Child = stack
                };
            }
            else
            {
                var wrap = new Theme.WrapPanel(14, 14);
                foreach (var item in items) wrap.Children.Add(new LibraryTile(ctx, item));
                grid.Child = new Border
                {
                    Padding = new Thickness(10), CornerRadius = new CornerRadius(14),
                    Background = targeted ? Tokens.AccentAt(0.08) : Tokens.Clear,
                    Child = wrap
                };
            }
        }

        // All four chips are recreated so that only the chip matching kind shows as selected. Each
        // chip's handler sets kind, then reruns Chips and Tiles.
        void Chips()
        {
            chips.Children.Clear();
            chips.Children.Add(WorkspaceKit.Chip("All", null, Tokens.Accent, kind == null,
                () => { kind = null; Chips(); Tiles(); }));
            foreach (var (value, label, symbol) in new (string, string, string)[]
            { ("video", "Video", "film"), ("image", "Images", "photo"), ("audio", "Audio", "waveform") })
                chips.Children.Add(WorkspaceKit.Chip(label, symbol, Tokens.Accent, kind == value,
                    () => { kind = value; Chips(); Tiles(); }));
        }

        // TestAdd is reassigned on every Build, so it always points at the most recently built
        // page's Add.
        TestAdd = Add;
        Chips();
        Tiles();

        // The chips fill the star column; the optional Add button sits in the auto-width column 1.
        var toolbar = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        toolbar.Children.Add(chips);
        if (canAdd)
        {
            var add = Theme.UI.SecondaryButton("Add Files…", Pick, "plus");
            Grid.SetColumn(add, 1); toolbar.Children.Add(add);
        }

        var page = SettingsChrome.Page("Library",
            $"Clips, images and music everyone in {cloud.Team?.DisplayName ?? "the workspace"} can drop into any project. " +
            "Files are stored once, however many projects use them.",
            toolbar, progress, error, grid);

        // Drop handling is wired only for users who can edit, which matches the Add button.
        if (canAdd)
        {
            page.AllowDrop = true;
            page.DragOver += (_, e) =>
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                // DragOver fires repeatedly. The flag check rebuilds the tiles only on the first
                // event of a hover.
                if (!targeted) { targeted = true; Tiles(); }
            };
            page.DragLeave += (_, _) => { targeted = false; Tiles(); };
            page.Drop += async (_, e) =>
            {
                targeted = false; Tiles();
                // The highlight is cleared before this check, so a drop with no files still resets
                // the styling.
                if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
                // Folders fall out through OfType<StorageFile>, and files whose kind KindOf does
                // not recognise are dropped. If nothing remains, Add is not called.
                var paths = (await e.DataView.GetStorageItemsAsync()).OfType<StorageFile>()
                    .Select(f => f.Path).Where(p => WorkspaceLibrary.KindOf(p) != null).ToList();
                if (paths.Count > 0) Add(paths);
            };
        }

        return page;
    }

    /// <summary>
    /// Hook for UI tests: each build of the page points it at the library's add path, so a
    /// test can add arbitrary paths without going through the file picker.
    /// </summary>
    public static System.Action<IReadOnlyList<string>>? TestAdd;

    /// <summary>
    /// Returns the chosen paths, or null when the picker yields null. The extension list covers the
    /// video, image and audio kinds the chips filter on.
    /// </summary>
    private static async Task<List<string>?> Pick(FrameworkElement anchor)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
        foreach (var ext in new[] { ".mp4", ".mov", ".m4v", ".mkv", ".webm", ".avi",
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".heic",
            ".mp3", ".m4a", ".wav", ".aac", ".flac", ".ogg" })
            picker.FileTypeFilter.Add(ext);
        // A desktop WinUI picker needs an owner window handle. When the anchor has no XamlRoot,
        // the picker opens without one.
        if (anchor.XamlRoot is { } xaml)
            InitializeWithWindow.Initialize(picker, Editor.InspectorWindow.Handle(xaml));
        var files = await picker.PickMultipleFilesAsync();
        return files?.Select(f => f.Path).ToList();
    }
}

/// <summary>One library item: a preview that fills in lazily, title, size, and the library menu.</summary>
internal sealed class LibraryTile : StackPanel
{
    /// <summary>
    /// Without use, the tile belongs to the library page. With use, the tile acts as a gallery
    /// entry: tapping it calls use, and its menu gains "Add to Project".
    /// </summary>
    public LibraryTile(SettingsContext ctx, LibraryItem item, Action? use = null)
    {
        var cloud = ctx.Cloud;
        Spacing = 6;
        Width = 170;

        var picture = new Image { Stretch = Stretch.UniformToFill };
        var glyph = Theme.UI.Icon(item.Symbol, 22, Tokens.SecondaryText);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // The picture is added after the glyph, so it draws on top once a thumbnail is set. Until
        // then the empty image lets the glyph show through.
        var frame = new Grid
        {
            Height = 106,
            CornerRadius = new CornerRadius(9),
            Background = Tokens.PrimaryAt(0.06),
            // The glyph is the fallback while a thumbnail is being cut.
            Children =
            {
                glyph,
                picture
            }
        };
        // The duration badge appears only for items that carry a Duration, such as video or audio.
        if (item.Duration is double seconds)
            frame.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5, 2, 5, 2),
                Background = Tokens.BlackAt(0.55),
                Margin = new Thickness(5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = Theme.UI.Text(WorkspaceKit.Time(seconds), 9.5, Theme.UI.Semibold, Tokens.White, mono: true)
            });
        // The hairline border is added last so it draws over the thumbnail. Because it is not
        // hit-testable, taps and hover still reach the tile.
        frame.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderBrush = Tokens.Hairline,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        });
        Children.Add(frame);
        var name = Theme.UI.Text(item.Name, 11.5, Theme.UI.Medium);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Children.Add(Theme.UI.HStack(4, Theme.UI.Icon(item.Symbol, 9.5, Tokens.SecondaryText), name));
        var meta = Theme.UI.Text($"{cloud.NameOf(item.CreatedBy)} · {WorkspaceKit.FileSize(item.Size)}", 10, foreground: Tokens.TertiaryText);
        meta.TextTrimming = TextTrimming.CharacterEllipsis;
        Children.Add(meta);
        ToolTipService.SetToolTip(this, item.Name);

        Motion.Hover(this,
            () => Motion.Scale(frame, 1.025, 0.20),
            () => Motion.Scale(frame, 1, 0.20));
        RightTapped += (_, e) =>
        {
            // Marking the event handled stops the right-tap from also reaching parent elements.
            e.Handled = true;
            Menu(ctx, item, use).ShowAt(this, e.GetPosition(this));
        };
        // The picker is a gallery, not a second copy of the library page: the whole tile
        // adds the item to the open project.
        if (use is not null)
        {
            Background = Tokens.Clear;
            Theme.Motion.Pressable(this);
            Tapped += (_, _) => use();
        }
        // Loaded can fire again whenever the tile re-enters the tree, which fetches the thumbnail
        // again. A null result leaves the glyph showing. Opacity starts at 0 so the image fades in
        // rather than popping.
        Loaded += async (_, _) =>
        {
            if (await MediaHost.ThumbnailAsync(item) is { } thumb)
            {
                picture.Source = thumb;
                picture.Opacity = 0;
                Theme.Motion.Fade(picture, 1, 0.20);
            }
        };
    }

    /// <summary>
    /// A new menu is built on each right-tap, so the edit and remove checks use the permissions
    /// current at that moment.
    /// </summary>
    private static MenuFlyout Menu(SettingsContext ctx, LibraryItem item, Action? use = null)
    {
        var cloud = ctx.Cloud;
        var menu = new MenuFlyout();
        if (use is not null) menu.Items.Add(WorkspaceKit.Item("Add to Project", use));
        if (cloud.CanEdit(item.TeamId))
        {
            menu.Items.Add(WorkspaceKit.Item("Rename…", () =>
                Dialogs.Prompt(ctx.Sheets, "Rename", "", item.Name, async name =>
                {
                    // The name is trimmed before saving, so "  Logo " becomes "Logo". A blank or
                    // whitespace-only entry leaves the item unchanged.
                    if (name.Trim().Length > 0) await MediaHost.Library.RenameAsync(item, name.Trim());
                }, button: "Rename")));
        }
        // Run wraps the async lookup of the local file. The folder containing that file is then
        // opened.
        menu.Items.Add(WorkspaceKit.Item("Show in Explorer", () => WorkspaceKit.Run(ctx, async () =>
            SettingsChrome.Open(Path.GetDirectoryName(await MediaHost.Library.LocalFileAsync(item))))));
        // The remove entry and its separator appear only when the library reports that the item
        // can be removed.
        if (MediaHost.Library.CanRemove(item))
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(WorkspaceKit.Item("Remove from Library", () =>
                Dialogs.Confirm(ctx.Sheets, $"Remove “{item.Name}”?", "Projects that already use it keep their copy.",
                    "Remove", () => MediaHost.Library.RemoveAsync(item), destructive: true), destructive: true));
        }
        return menu;
    }
}
