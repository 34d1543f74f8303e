/*
 * Decodes image files into Rgba8 pixel buffers, draws numbered boxes onto them, encodes them as
 * JPEG and runs Windows OCR over them. LoadAsync produces the (pixels, width, height) triple that
 * MarkAsync and OcrAsync take. MarkAsync returns bytes in Rgba8 order, so JpegAsync can encode
 * them when they are passed as marked. LoadAsync, JpegAsync and OcrAsync catch a listed set of
 * exception types and return null or an empty list instead.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;
using Alletra.App.Interop;
using Alletra.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.UI;
using OcrLine = Alletra.Core.OcrLine;

namespace Alletra.App.Film; // Shared desktop image/OCR helpers.

/// Load, mark and OCR stored desktop keyframe images.
internal static class ScreenImage
{
    /// Decode an image file to Rgba8 pixels, scaled down so the long side fits maxSide; null on failure.
    public static async Task<(byte[] Rgba, int Width, int Height)?> LoadAsync(string path, int? maxSide = null)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            var bytes = await File.ReadAllBytesAsync(path);
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // The ratio is clamped to 1, so images are never upscaled. For example, maxSide 1280
            // on a 2560x1440 image gives 0.5 and a 1280x720 result. With no maxSide, the ratio is
            // 1.0.
            var ratio = maxSide is int m ? Math.Min(1.0, (double)m / Math.Max(decoder.PixelWidth, decoder.PixelHeight)) : 1.0;
            // Ratios within 0.001 of 1 skip resampling. Math.Max(1, …) keeps an extreme aspect
            // ratio from rounding a side down to zero pixels.
            var transform = ratio >= 0.999 ? new BitmapTransform() : new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * ratio)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * ratio)),
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            // Straight alpha and no color management return the stored bytes as they are. EXIF
            // orientation is ignored, so the buffer matches the unrotated decoder width and height
            // below.
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight, transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            // The reported size must be the size the transform produced, or width*height*4 would
            // not match the detached buffer length.
            var width = (int)(ratio >= 0.999 ? decoder.PixelWidth : transform.ScaledWidth);
            var height = (int)(ratio >= 0.999 ? decoder.PixelHeight : transform.ScaledHeight);
            return (pixels.DetachPixelData(), width, height);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException)
        {
            // Only these four exception types become null. Any other exception still propagates to
            // the caller.
            return null;
        }
    }

    /// Draw numbered boxes onto the frame and return its Rgba8 pixels.
    public static async Task<byte[]> MarkAsync(byte[] rgba, int width, int height, IReadOnlyList<double[]> boxes)
    {
        var device = Graphics.Shared.Canvas;
        // The bitmap and the render target use 96 DPI, so device-independent units equal pixels
        // and the box coordinates land on the same pixels.
        using var bitmap = CanvasBitmap.CreateFromBytes(device, rgba, width, height, Windows.Graphics.DirectX.DirectXPixelFormat.R8G8B8A8UIntNormalized, 96, CanvasAlphaMode.Premultiplied);
        using var render = new CanvasRenderTarget(device, width, height, 96);
        var ink = Color.FromArgb(255, 255, 46, 107);
        byte[] marked;
        using (var ds = render.CreateDrawingSession())
        {
            ds.DrawImage(bitmap);
            var format = new CanvasTextFormat { FontFamily = "Segoe UI", FontSize = 13, FontWeight = FontWeights.Bold, WordWrapping = CanvasWordWrapping.NoWrap };
            for (var i = 0; i < boxes.Count; i++)
            {
                // Each box is read as x, y, width, height. An entry without four values is skipped
                // but still uses up its index, so the labels stay equal to the list position plus
                // one.
                if (boxes[i].Length != 4) continue;
                ds.DrawRectangle((float)boxes[i][0], (float)boxes[i][1], (float)boxes[i][2], (float)boxes[i][3], ink, 2);
                var label = $" {i + 1} ";
                // The layout is limited to 100x30. Its measured bounds size the filled badge drawn
                // at the box's top-left corner, under the white number.
                var layout = new CanvasTextLayout(ds, label, format, 100, 30);
                var bounds = layout.LayoutBounds;
                var x = (float)boxes[i][0];
                var y = (float)boxes[i][1];
                ds.FillRectangle(x, y, (float)bounds.Width, (float)bounds.Height, ink);
                ds.DrawTextLayout(layout, x, y, Color.FromArgb(255, 255, 255, 255));
            }
        }
        // The render target returns bytes in blue-green-red-alpha order. Swapping bytes 0 and 2 of
        // each pixel gives the Rgba8 order that JpegAsync expects.
        marked = render.GetPixelBytes();
        for (var i = 0; i + 3 < marked.Length; i += 4) // Bgra8 → the rgba8 save path.
            (marked[i], marked[i + 2]) = (marked[i + 2], marked[i]);
        return marked;
    }

    /// Encode the marked pixels, or the file scaled to maxSide, as JPEG; null on failure.
    public static async Task<byte[]> JpegAsync(string path, int maxSide, byte[]? marked = null, int markedW = 0, int markedH = 0)
    {
        try
        {
            // When marked is given, the path is not read, and markedW and markedH must describe
            // that buffer. A failed LoadAsync is turned into (null, 0, 0) here.
            var (raw, width, height) = marked != null ? (marked, markedW, markedH) : await LoadAsync(path, maxSide) ?? (null, 0, 0);
            // Returns null through the null-forgiving operator despite the non-nullable return
            // type, so callers have to check for null.
            if (raw == null) return null!;
            using var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(
                BitmapEncoder.JpegEncoderId,
                stream,
                new Windows.Graphics.Imaging.BitmapPropertySet { { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue(0.85f, Windows.Foundation.PropertyType.Single) } });
            // Alpha is ignored because JPEG has no alpha channel. The image is encoded at the 0.85
            // quality set above.
            encoder.SetPixelData(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, raw);
            await encoder.FlushAsync();
            // After FlushAsync the stream holds the complete JPEG, so its size is the exact byte
            // count to copy out.
            var bytes = new byte[stream.Size];
            stream.Seek(0);
            await stream.ReadAsync(bytes.AsBuffer(), (uint)stream.Size, InputStreamOptions.None);
            return bytes;
        }
        catch (Exception ex) when (ex is IOException or COMException or ArgumentException)
        {
            return null!;
        }
    }

    /// Windows OCR of the pixels, downscaled to the engine's limit first; lines in reading order.
    public static async Task<List<OcrLine>> OcrAsync(byte[] rgba, int width, int height)
    {
        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            // No engine exists when none of the user profile languages can be recognized. That
            // case yields no lines rather than an error.
            if (engine == null)
                return new List<OcrLine>();
            var max = (int)OcrEngine.MaxImageDimension;
            // Images within the engine's limit keep a ratio of 1. Larger ones shrink so the long
            // side equals the limit: if the limit were 4000, an 8000x3000 frame would get 0.5 and
            // become 4000x1500.
            var ratio = Math.Min(1.0, (double)max / Math.Max(width, height));
            using var raw = SoftwareBitmap.CreateCopyFromBuffer(rgba.AsBuffer(), BitmapPixelFormat.Rgba8, width, height, BitmapAlphaMode.Ignore);
            SoftwareBitmap bitmap;
            if (ratio < 1)
            {
                // Scaling goes through an in-memory BMP round trip, using the encoder's
                // BitmapTransform. The pixels are converted to Bgra8 first.
                using var stream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.BmpEncoderId, stream);
                encoder.SetSoftwareBitmap(SoftwareBitmap.Convert(raw, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore));
                encoder.BitmapTransform.ScaledWidth = (uint)Math.Round(width * ratio);
                encoder.BitmapTransform.ScaledHeight = (uint)Math.Round(height * ratio);
                await encoder.FlushAsync();
                stream.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(stream);
                bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
            }
            else
                bitmap = raw;
            var result = await engine.RecognizeAsync(bitmap);
            // raw is released by its using declaration, so only a separately created scaled bitmap
            // is disposed here.
            if (!ReferenceEquals(bitmap, raw))
                bitmap?.Dispose();
            var lines = new List<OcrLine>();
            foreach (var line in result.Lines)
            {
                if (line.Words.Count == 0)
                    continue;
                // Each line's box is the union of its word rectangles. Lines without words are
                // skipped above because they have nothing to measure.
                var minX = double.MaxValue;
                var minY = double.MaxValue;
                double maxX = 0;
                double maxY = 0;
                foreach (var word in line.Words)
                {
                    var box = word.BoundingRect;
                    minX = Math.Min(minX, box.X);
                    minY = Math.Min(minY, box.Y);
                    maxX = Math.Max(maxX, box.X + box.Width);
                    maxY = Math.Max(maxY, box.Y + box.Height);
                }
                // Dividing by the ratio maps coordinates back to the input image. At ratio 0.5, a
                // word edge at x 100 becomes 200.
                lines.Add(new OcrLine(line.Text, new Alletra.Core.Rect(
                    Math.Round(minX / ratio),
                    Math.Round(minY / ratio),
                    Math.Round((maxX - minX) / ratio),
                    Math.Round((maxY - minY) / ratio))));
            }
            // Tops that differ by 6 pixels or less count as one row, which is then ordered by left
            // edge. For example, tops 100 and 104 sort left to right, while 100 and 110 sort top
            // to bottom.
            return lines
                .OrderBy(l => l.Box.MinY, Comparer<double>.Create((a, b) => Math.Abs(a - b) > 6 ? a.CompareTo(b) : 0))
                .ThenBy(l => l.Box.MinX)
                .ToList();
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        {
            // Recognition failures of these types give an empty list, the same result as having no
            // engine.
            return new List<OcrLine>();
        }
    }
}
