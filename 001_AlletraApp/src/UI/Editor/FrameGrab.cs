using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Alletra.App.Editor;
using Alletra.App.Interop;
using Alletra.App.Render;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Alletra.App.UI.Editor;

/// <summary>
/// Offscreen decodes off the UI thread. The edited frame comes from the exact path the exporter
/// draws, so it is deliberately identical; the source frame is the raw pixels.
/// </summary>
internal static class FrameGrab
{
    /// <summary>
    /// The edited frame at project time t: the same path export takes, so what shows here is what
    /// Save will produce, and deleting a clip here means it comes out cut.
    /// </summary>
    public static Task<byte[]> EditedFrameAsync(EditorModel model, double t, int height)
    {
        // Model state is read here, on the calling thread, before Task.Run; the worker touches
        // only these locals.
        var bundle = model.Bundle;
        // The document is round-tripped through encode and decode so the worker thread gets its
        // own copy; later edits on the UI thread cannot change it mid-render.
        var doc = Alletra.Core.ProjectBundle.DecodeDocument(Alletra.Core.ProjectBundle.EncodeDocument(model.Document));
        var map = model.Map;
        var sourceDuration = model.SourceDuration;

        return Task.Run(() =>
        {
            using var video = new VideoReader(bundle.VideoPath);
            var planner = new Alletra.Core.FramePlanner(doc, bundle.Input, map, sourceDuration,
                noZoom: false,
                voice: Alletra.App.Render.VoiceEnvelope.Blocking(bundle, doc.Style, sourceDuration));
            using var compositor = new Compositor(planner, bundle.Folder);

            var (width, outHeight) = planner.OutputSize(height);
            var device = Graphics.Shared.Canvas;
            // The wrapped bitmap reads the reader's frame surface, so it shows whatever the last
            // Seek decoded.
            using var frame = Graphics.WrapBitmap(device, Graphics.SurfaceFrom(video.Frame));
            using var target = new CanvasRenderTarget(device, width, outHeight, 96f);

            // t is project time, so it is mapped to source time before seeking; the compositor
            // still receives t itself.
            video.Seek(map.ToSource(t));
            using (var session = target.CreateDrawingSession())
                compositor.Draw(session, frame, video.Width, video.Height, t, width, outHeight);

            return Encode(target);
        });
    }

    /// <summary>
    /// The grabbed source frame itself, at the source video's own size; this is the true nearest
    /// frame even across the bad stretch, which has no timeline frame to be nearest to.
    /// </summary>
    public static Task<(byte[] Png, int Width, int Height)> SourceFrameAsync(string videoPath, double t, int maxWidth)
    {
        return Task.Run(() =>
        {
            using var video = new VideoReader(videoPath);
            var device = Graphics.Shared.Canvas;
            using var frame = Graphics.WrapBitmap(device, Graphics.SurfaceFrom(video.Frame));
            // Here t is source time, with no timeline mapping, so frames the edit cut out can
            // still be grabbed.
            video.Seek(t);

            // Scale is capped at 1, so the frame is only ever shrunk: a 1920-wide source with
            // maxWidth 640 gives 0.333, 640x360 for 1080 rows.
            var scale = Math.Min(1, maxWidth / (double)video.Width);
            // Both sides are floored to at least 2 pixels so a tiny scale never asks for an empty
            // render target.
            int width = Math.Max(2, (int)(video.Width * scale));
            int height = Math.Max(2, (int)(video.Height * scale));
            using var target = new CanvasRenderTarget(device, width, height, 96f);
            using (var session = target.CreateDrawingSession())
            {
                session.DrawImage(frame, new Rect(0, 0, width, height),
                    new Rect(0, 0, video.Width, video.Height), 1f,
                    CanvasImageInterpolation.HighQualityCubic);
            }
            // The source size is returned, not the scaled size, so callers know the true frame
            // dimensions.
            return (Encode(target), video.Width, video.Height);
        });
    }

    /// <summary>A render target read back as PNG bytes.</summary>
    private static byte[] Encode(CanvasRenderTarget target)
    {
        using var stream = new InMemoryRandomAccessStream();
        // Blocking on the async save is acceptable here because Encode only runs inside Task.Run.
        target.SaveAsync(stream, CanvasBitmapFileFormat.Png).AsTask().GetAwaiter().GetResult();

        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        reader.LoadAsync((uint)stream.Size).AsTask().GetAwaiter().GetResult();
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>PNG bytes as an Image's source.</summary>
    public static async Task<BitmapImage> ToImageAsync(byte[] png)
    {
        var image = new BitmapImage();
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        // The stream is rewound after writing, or SetSourceAsync would read from its end.
        stream.Seek(0);
        await image.SetSourceAsync(stream);
        return image;
    }

    /// <summary>The PNG on the clipboard, which any paint program or chat takes directly.</summary>
    public static async Task CopyToClipboardAsync(byte[] png)
    {
        // This stream is not disposed: the clipboard reads it through the reference after this
        // method returns.
        var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        stream.Seek(0);

        var package = new DataPackage();
        package.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
        if (!SafeClipboard.Set(package))
            throw new IOException("the clipboard is in use by another program");
    }
}
