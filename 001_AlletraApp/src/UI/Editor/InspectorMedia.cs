/*
 * Builds the Media page of the editor's library and the import helpers it shares with the rest of
 * the editor. Media comes in three ways: the file picker in Choose, a drop on the import button
 * filtered by DroppedPaths, or a tap on a tile of media already in the project; all three end in
 * model.ImportMedia. Below the import section come the project's own media, up to eight other
 * recordings from the library store, and the workspace media. The project section is a Binder
 * region that is refreshed on MediaImported while the page is loaded.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Library;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>The Library's Media page: import, the project's own media, other recordings and the workspace library.</summary>
internal static class InspectorMedia
{
    public static UIElement Build(EditorModel model, Binder b)
    {
        var page = UI.VStack(0);
        // The discard keeps the button's action synchronous; the page is passed as the anchor
        // whose window owns the picker.
        var import = UI.WideButton("Import video or image", () => _ = Choose(model, page), "square.and.arrow.down.on.square");
        import.AllowDrop = true;
        import.DragOver += (_, e) =>
        {
            // Only storage items are offered a copy; a drag of other data gets no accepted
            // operation.
            if (e.DataView.Contains(StandardDataFormats.StorageItems)) e.AcceptedOperation = DataPackageOperation.Copy;
        };
        import.Drop += async (_, e) =>
        {
            var paths = await DroppedPaths(e.DataView);
            // A drop with no media files does nothing.
            if (paths.Count > 0) await model.ImportMedia(paths);
        };
        page.Children.Add(UI.Section("Media", import, "Goes in at the playhead, above the recording."));

        // Rebuilt when an import lands, so what was just brought in shows here too.
        page.Children.Add(InspectorParts.Region(b, () => MediaImport.Library(model.Bundle.Folder).Count, _ =>
        {
            // Read again inside the builder so the section lists the files present at rebuild
            // time; with none the region shows nothing, and at most 24 tiles are shown, three to a
            // row.
            var own = MediaImport.Library(model.Bundle.Folder);
            return own.Count == 0 ? null
                : UI.Section("In this project", UI.Columns(3, 6, own.Take(24).Select(p => MediaTile(model, p))));
        }));
        // Subscribed on Loaded and removed on Unloaded so the model does not keep refreshing a
        // page that is off screen.
        page.Loaded += (_, _) => model.MediaImported += b.Refresh;
        page.Unloaded += (_, _) => model.MediaImported -= b.Refresh;

        // Folders are compared fully resolved and case-insensitively, so the open project is left
        // out even if its folder is written in another form; the first eight others are kept.
        var others = LibraryStore.Load().Where(p => !string.Equals(Path.GetFullPath(p.Folder),
            Path.GetFullPath(model.Bundle.Folder), StringComparison.OrdinalIgnoreCase)).Take(8).ToList();
        if (others.Count > 0)
            page.Children.Add(UI.Section("Your recordings",
                UI.Columns(2, 10, others.Select(p => (UIElement)new ProjectClipTile(model, p)))));

        page.Children.Add(new WorkspaceMedia(model) { Margin = new Thickness(0, 14, 0, 0) });
        return page;
    }

    /// <summary>Lets the user pick videos and images and adds them at the playhead.</summary>
    public static async Task Choose(EditorModel model, FrameworkElement? anchor)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary, ViewMode = PickerViewMode.Thumbnail };
        foreach (var ext in MediaImport.VideoExtensions.Concat(MediaImport.ImageExtensions)) picker.FileTypeFilter.Add(ext);
        // A desktop picker needs its owner window's handle.
        if (anchor?.XamlRoot is { } root) InitializeWithWindow.Initialize(picker, InspectorWindow.Handle(root));
        // An empty or cancelled pick imports nothing.
        var files = await picker.PickMultipleFilesAsync();
        if (files is { Count: > 0 }) await model.ImportMedia(files.Select(f => f.Path));
    }

    /// <summary>The videos and images among dropped files; anything else is left out.</summary>
    public static async Task<List<string>> DroppedPaths(DataPackageView view)
    {
        // Without storage items the result is an empty list, not null.
        if (!view.Contains(StandardDataFormats.StorageItems)) return [];
        // OfType drops folders and other non-file items, then the remaining paths that MediaImport
        // does not count as media are dropped too.
        return (await view.GetStorageItemsAsync()).OfType<StorageFile>()
            .Select(f => f.Path).Where(MediaImport.IsMedia).ToList();
    }

    /// <summary>A file already in the project's media folder; a tap adds it again.</summary>
    private static UIElement MediaTile(EditorModel model, string path)
    {
        var frame = new Grid { Height = 56, CornerRadius = new CornerRadius(8), Background = Tokens.Field };
        // Images are decoded at 160 pixels wide for the 56-high tile; videos get a film icon in
        // place of a frame.
        if (MediaImport.IsImage(path))
            frame.Children.Add(new Image { Stretch = Stretch.UniformToFill, Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = 160 } });
        else
        {
            var icon = UI.Icon("film", 16, Tokens.SecondaryText);
            icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center;
            frame.Children.Add(icon);
        }
        ToolTipService.SetToolTip(frame, Path.GetFileName(path));
        Motion.Pressable(frame, 0.96);
        // Handled stops the tap from reaching parent handlers; the file is imported again at the
        // playhead like any new import.
        frame.Tapped += async (_, e) => { e.Handled = true; await model.ImportMedia([path]); };
        return frame;
    }
}
