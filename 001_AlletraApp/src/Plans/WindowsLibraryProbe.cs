/*
 * Reads a local media file off the UI thread and returns its dimensions, duration and a JPEG
 * thumbnail for the library. Video grabs one frame, images load whole, and any other kind is
 * opened as audio for its duration alone. Both picture paths hand their bitmap to Jpeg, which
 * scales it into its own render target. Any failure except cancellation is logged and yields an
 * empty ProbedFile.
 */
using Alletra.App.Claude;
using Alletra.App.Interop;
using Alletra.App.Render;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Alletra.App.Plans;

internal sealed class WindowsLibraryProbe : ILibraryProbe
{
    /// <summary>
    /// Runs on the thread pool with the app's shared device, which nothing here
    /// disposes. The thumbnail is rendered into a target of its own.
    /// </summary>
    public Task<ProbedFile> ProbeAsync(string path, string kind, CancellationToken cancel) =>
        Task.Run(async () =>
        {
            try
            {
                CanvasBitmap bitmap;
                switch (kind)
                {
                    case "video":
                        using (var reader = new VideoReader(path))
                        {
                            // Seeks to a quarter of the duration but no further than 1: a duration
                            // of 10 seeks to 1, a duration of 2 seeks to 0.5.
                            reader.Seek(Math.Min(1, reader.Duration * 0.25));
                            var device = Graphics.Shared.Canvas;
                            bitmap = Graphics.WrapBitmap(device, Graphics.SurfaceFrom(reader.Frame));
                            // The wrapped frame is disposed inside the reader's block, so it is
                            // released before the reader is.
                            using (bitmap)
                            {
                                var probed = new ProbedFile { Duration = reader.Duration, Width = reader.Width, Height = reader.Height };
                                probed.Thumbnail = await Jpeg(bitmap, reader.Width, reader.Height);
                                return probed;
                            }
                        }
                    case "image":
                        bitmap = await CanvasBitmap.LoadAsync(Graphics.Shared.Canvas, path);
                        break;
                    default:
                        // A missing reader or a non-positive duration leaves Duration null rather
                        // than zero.
                        using (var audio = AudioReader.Open(path, 0))
                            return new ProbedFile { Duration = audio is { Duration: > 0 } ? audio.Duration : null };
                }

                // Only the image case reaches here; video and audio return from inside the switch.
                using (bitmap)
                {
                    var probed = new ProbedFile { Width = (int)bitmap.SizeInPixels.Width, Height = (int)bitmap.SizeInPixels.Height };
                    probed.Thumbnail = await Jpeg(bitmap, (int)bitmap.SizeInPixels.Width, (int)bitmap.SizeInPixels.Height);
                    return probed;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                CrashLog.Write("probing a library file", e, path);
                return new ProbedFile();
            }
        }, cancel);

    static async Task<byte[]?> Jpeg(CanvasBitmap source, int width, int height)
    {
        // The longest side is capped at 640 and never enlarged: 1920×1080 gives scale 1/3 and a
        // 640×360 thumbnail, while 300×200 keeps scale 1.
        var scale = Math.Min(1, 640 / (double)Math.Max(width, height));
        // Each side is at least 2 pixels, so a very thin source still yields a drawable target.
        var thumbWidth = Math.Max(2, (int)(width * scale));
        var thumbHeight = Math.Max(2, (int)(height * scale));
        using var thumb = new CanvasRenderTarget(Graphics.Shared.Canvas, thumbWidth, thumbHeight, 96);
        using (var draw = thumb.CreateDrawingSession())
            draw.DrawImage(source, new Windows.Foundation.Rect(0, 0, thumbWidth, thumbHeight),
                new Windows.Foundation.Rect(0, 0, width, height), 1, CanvasImageInterpolation.HighQualityCubic);

        using var stream = new InMemoryRandomAccessStream();
        await thumb.SaveAsync(stream, CanvasBitmapFileFormat.Jpeg, 0.8f);
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
}
