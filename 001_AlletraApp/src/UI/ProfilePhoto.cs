/*
 * Builds the profile photo editor: a round avatar with a hover veil, camera icon, busy ring and
 * rim, plus an error line beneath it. Clicking or activating the frame opens a menu to pick a new
 * image or remove the current one, and an image file dropped on it is uploaded directly. Every
 * upload or removal runs through one local Send wrapper, which shares a busy flag with the hover
 * and drop flags that Paint turns into visuals. Before upload, images are center-cropped to a
 * square JPEG of at most 512 pixels per side.
 */
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Windows.AppNotifications;
using Alletra.Core;
using Alletra.App.Theme;
using Alletra.App.Claude;
using Alletra.App.Interop;
using Alletra.App.UI;
using static Alletra.App.Theme.Tokens;

namespace Alletra.App.UI;

// the photo frame: the avatar under a hover veil with a camera mark; clicking opens the
// photo menu, and an image file can be dropped straight onto it
internal static class ProfilePhoto
{
    public const double Size = 72;
    /// <summary>
    /// Lowercase extensions used both as the picker filter and to match dropped files; dropped
    /// paths are lowercased before matching, so ".JPG" still passes.
    /// </summary>
    private static readonly string[] Images =
        [".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".heic", ".tif", ".tiff"];

    // QA seam: the actual network work without driving the photo picker — the
    // picker is a modal another process owns, so unscripted it blocks any run
    public static Func<string, Task>? TestUpload;
    /// <summary>
    /// Each Editor call overwrites both hooks, so they always drive the most recently built
    /// editor's closures.
    /// </summary>
    public static Func<Task>? TestRemove;

    public static FrameworkElement Editor(Cloud cloud, Profile me)
    {
        var grid = new Grid
        {
            Width = Size, Height = Size,
            Background = Clear,
            AllowDrop = true,
        };
        // Translucent black veil drawn over the avatar; it stays invisible to hit testing so the
        // grid still receives pointer and drag events.
        var shade = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = Size, Height = Size,
            Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x73, 0, 0, 0)),
            Opacity = 0, IsHitTestVisible = false
        };
        var camera = Theme.UI.Icon("camera.fill", 18, White);
        camera.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        camera.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        camera.Opacity = 0; camera.IsHitTestVisible = false;
        var ring = new ProgressRing
        {
            Width = 20, Height = 20, IsActive = false,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed, Foreground = White,
            IsHitTestVisible = false
        };
        var rim = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = Size, Height = Size,
            StrokeThickness = 1, Stroke = PrimaryAt(0.12), IsHitTestVisible = false
        };
        grid.Children.Add(SettingsChrome.Avatar(me, Size));
        grid.Children.Add(shade);
        grid.Children.Add(camera);
        grid.Children.Add(ring);
        grid.Children.Add(rim);
        grid.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        // A profile without an avatar sits higher, so ThemeShadow casts a deeper shadow.
        grid.Translation = new System.Numerics.Vector3(0, 0, me.AvatarUrl is null ? 12 : 6);
        ToolTipService.SetToolTip(grid, "Change your photo — or drop an image here");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(grid, "Profile photo");

        // One error line serves both upload and removal; Send hides it at the start of each
        // attempt.
        var error = SettingsChrome.ErrorLine("");
        error.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        error.Width = 160;
        error.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;

        var busy = false;
        bool hover = false, dropping = false;
        // Derives every visual from the three flags, so each handler only flips a flag and calls
        // Paint. The veil shows for hover, drag or busy, while the camera icon shows only for
        // hover or drag when not busy.
        void Paint()
        {
            Motion.Fade(shade, hover || dropping || busy ? 1 : 0, 0.2, 0);
            Motion.Fade(camera, (hover || dropping) && !busy ? 1 : 0, 0.2, 0);   // the icon stays out mid-send
            ring.IsActive = busy;
            ring.Visibility = busy ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            rim.Stroke = dropping ? (Microsoft.UI.Xaml.Media.Brush)AccentBrush : PrimaryAt(0.12);
            rim.StrokeThickness = dropping ? 2 : 1;
        }

        // A second call while one is running is ignored rather than queued. A CloudException's
        // message is shown as is, while any other exception is turned into text by
        // CloudMessages.Describe. The finally block clears busy even on failure, so the control
        // never stays locked.
        async Task Send(Func<Task> work)
        {
            if (busy) return;
            busy = true; error.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; Paint();
            try { await work(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                error.Text = e is CloudException ce ? ce.Message : CloudMessages.Describe(e);
                error.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            finally { busy = false; Paint(); }
        }
        // A failed image read surfaces as a CloudException, so Send shows its wording directly.
        Task Upload(string path) => Send(async () =>
        {
            AiServices.Ensure();
            var jpeg = await SquareJpegAsync(path, 512);
            await cloud.UploadPhotoAsync(AiServices.Http!, jpeg);
        });
        Task Remove() => Send(() =>
        {
            AiServices.Ensure();
            return cloud.RemovePhotoAsync(AiServices.Http!);
        });
        TestUpload = Upload;
        TestRemove = Remove;

        grid.PointerEntered += (_, _) => { hover = true; Paint(); };
        grid.PointerExited  += (_, _) => { hover = false; Paint(); };
        // Marking the tap handled keeps it from also reaching parent elements.
        grid.Tapped += (_, e) => { e.Handled = true; OpenMenu(); };
        // the avatar itself is the control; the error line below is its feedback
        Theme.UI.Accessible(grid, "Profile photo", OpenMenu);
        Theme.Motion.Pressable(grid, 0.97);
        // Both the menu text and the Remove item depend on cloud.Profile at the moment the menu
        // opens, not on the profile the avatar was built from. After a successful upload,
        // reopening therefore offers Change and Remove.
        void OpenMenu()
        {
            if (busy) return;
            var menu = new MenuFlyout();
            var pick = new MenuFlyoutItem { Text = cloud.Profile?.AvatarUrl is null ? "Upload Photo…" : "Change Photo…" };
            pick.Click += (_, _) => PickAndUpload();
            menu.Items.Add(pick);
            if (cloud.Profile?.AvatarUrl is not null)
            {
                var remove = new MenuFlyoutItem { Text = "Remove Photo", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Hex(0xFF453A)) };
                remove.Click += (_, _) => Remove();
                menu.Items.Add(remove);
            }
            menu.ShowAt(grid);
        }

        grid.DragOver += (_, e) =>
        {
            // Only drags carrying storage items are accepted; others leave the default operation
            // and never light the rim.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Use as your photo";
            if (!dropping) { dropping = true; Paint(); }
        };
        grid.DragLeave += (_, _) => { dropping = false; Paint(); };
        grid.Drop += async (_, e) =>
        {
            dropping = false; Paint();
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var deferral = e.GetDeferral();   // the read is async — hold the drop until it lands
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Takes the first dropped file with a known image extension, ignoring folders and
                // other files. The upload is not awaited, so the deferral completes once the items
                // are read.
                if (items.OfType<Windows.Storage.StorageFile>().FirstOrDefault(f =>
                        Images.Contains(System.IO.Path.GetExtension(f.Path).ToLowerInvariant())) is { } first)
                    _ = Upload(first.Path);
            }
            finally { deferral.Complete(); }
        };

        // Returns the avatar with its error line stacked below it, not the bare grid.
        var stack = (FrameworkElement)Theme.UI.VStack(6, new UIElement[] { grid, error });
        stack.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        return stack;

        async Task PickAndUpload()
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                ViewMode = PickerViewMode.Thumbnail, CommitButtonText = "Use Photo",
            };
            foreach (var ext in Images) picker.FileTypeFilter.Add(ext);
            // the control's own XamlRoot owns the picker
            var root = grid.XamlRoot;
            // A desktop picker needs an owner window; this is skipped while the control has no
            // XamlRoot, for example before it is placed in a window.
            if (root is not null) InitializeWithWindow.Initialize(picker, Alletra.App.UI.Editor.InspectorWindow.Handle(root));
            var file = await picker.PickSingleFileAsync();
            if (file is not null) await Upload(file.Path);
        }
    }

    // center-square crop into a side×side JPEG, through D2D so anything WIC decodes is
    // upload-able (HEIC, GIF, …)
    public static async Task<byte[]> SquareJpegAsync(string path, int side)
    {
        var device = Graphics.Shared.Canvas;
        CanvasBitmap bitmap;
        // Any load failure except running out of memory becomes the same readable CloudException.
        try { bitmap = await CanvasBitmap.LoadAsync(device, path); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { throw new CloudException("That file isn't an image Alletra can read."); }
        using (bitmap)
        {
            int w = (int)bitmap.SizeInPixels.Width, h = (int)bitmap.SizeInPixels.Height;
            // The crop side is the shorter dimension. For a 1200×800 image, edge is 800 and the
            // source rectangle below is (200, 0, 800, 800), a centered square.
            var edge = Math.Min(w, h);
            if (edge <= 0) throw new CloudException("That file isn't an image Alletra can read.");
            var target = Math.Min(side, edge);   // never upscale a small original
            using var target2d = new CanvasRenderTarget(device, target, target);
            using (var ds = target2d.CreateDrawingSession())
            {
                ds.Clear(Microsoft.UI.Colors.White);   // alpha images flatten onto white
                // The centered source square is scaled into target×target. For the 1200×800
                // example, target is Math.Min(512, 800) = 512. A 300×400 image instead gives
                // target 300 and a source square at (0, 50).
                ds.DrawImage(bitmap, new Windows.Foundation.Rect(0, 0, target, target),
                             new Windows.Foundation.Rect((w - edge) / 2, (h - edge) / 2, edge, edge),
                             1f, CanvasImageInterpolation.HighQualityCubic);
            }
            using var stream = new InMemoryRandomAccessStream();
            // Encodes the render target as JPEG at quality 0.85 into memory.
            await target2d.SaveAsync(stream, CanvasBitmapFileFormat.Jpeg, 0.85f);
            // Reads the whole encoded stream back from position 0 into a byte array of exactly its
            // size.
            var bytes = new byte[stream.Size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
            return bytes;
        }
    }
}
