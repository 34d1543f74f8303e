/*
 * Turns an image from a file path, raw BGRA8 pixels or encoded bytes into a JPEG image content
 * block built by ClaudeContent.Image. Each public entry point loads its input into an in-memory
 * WinRT stream, opens a BitmapDecoder on it and hands that decoder to EncodeAsync. EncodeAsync
 * shrinks the longest side to maxSide, flattens alpha onto white and encodes at quality 0.88.
 * Block and SizeOf are blocking wrappers that return null or (0, 0) when reading or decoding
 * throws one of the filtered exception types.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Alletra.Core;
using System.Text.Json.Nodes;

namespace Alletra.App.Film;

/// <summary>Downscale + JPEG-encode a screen shot (WinRT decoder) and wrap
/// it as an <c>image/jpeg</c> image content block.</summary>
internal static class FilmImages
{
    public static JsonObject Block(string path, int maxSide = 1568)
    {
        try
        {
            // Task.Run moves the await chain onto the thread pool before blocking, so its
            // continuations never need the caller's synchronization context.
            return Task.Run(() => BlockAsync(path, maxSide)).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
            or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    public static async Task<JsonObject> BlockAsync(string path, int maxSide = 1568)
    {
        // A missing file yields null without throwing, the same result Block gives for a caught
        // failure.
        if (!File.Exists(path)) return null;
        using var stream = new InMemoryRandomAccessStream();
        byte[] src = await File.ReadAllBytesAsync(path);
        await stream.WriteAsync(src.AsBuffer());
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await EncodeAsync(decoder, maxSide);
    }

    /// <summary>Same as BlockAsync, but from raw BGRA8 pixels.</summary>
    public static async Task<JsonObject> BlockAsync(byte[] bgra, int width, int height, int maxSide = 1568)
    {
        using var stream = new InMemoryRandomAccessStream();
        // The raw pixels are first encoded to PNG so they can go through the same decoder-based
        // scaling path as the other inputs; bgra must hold width * height * 4 bytes.
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)width, (uint)height, 96, 96, bgra);
        await encoder.FlushAsync();
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await EncodeAsync(decoder, maxSide);
    }

    /// <summary>Same as BlockAsync, but from already-encoded PNG/JPEG bytes.</summary>
    public static async Task<JsonObject> BlockFromPngAsync(byte[] png, int maxSide = 1568)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await EncodeAsync(decoder, maxSide);
    }

    private static async Task<JsonObject> EncodeAsync(BitmapDecoder decoder, int maxSide)
    {
        // The scale is capped at 1.0, so images are only ever shrunk. For example, 3136x1000 with
        // maxSide 1568 gives a scale of 0.5 and an output of 1568x500, while 800x600 stays
        // 800x600.
        double scale = Math.Min(1.0, (double)maxSide / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        uint w = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
        uint h = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
        // Scales at or above 0.999 get an empty transform and are not resampled. For example, a
        // width of 1569 gives 1568/1569 ≈ 0.9994, so the image keeps its 1569 width.
        BitmapTransform transform = scale < 0.999 ? new BitmapTransform
        {
            ScaledWidth = w,
            ScaledHeight = h,
            InterpolationMode = BitmapInterpolationMode.Fant
        } : new BitmapTransform();

        // JPEG has no alpha: blend any transparent pixels onto white.
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            transform,
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        byte[] raw = pixels.DetachPixelData();
        for (int i = 0; i + 3 < raw.Length; i += 4)
        {
            byte a = raw[i + 3];
            if (a == 255) continue;
            // Each channel becomes c*a/255 + 255*(255-a)/255, which never exceeds 255. For
            // example, channel 0 at a = 128 becomes 127, and any pixel with a = 0 becomes pure
            // white.
            raw[i] = (byte)((raw[i] * a + 255 * (255 - a)) / 255);
            raw[i + 1] = (byte)((raw[i + 1] * a + 255 * (255 - a)) / 255);
            raw[i + 2] = (byte)((raw[i + 2] * a + 255 * (255 - a)) / 255);
            raw[i + 3] = 255;
        }

        using var jpeg = new InMemoryRandomAccessStream();
        var props = new BitmapPropertySet
        {
            ["ImageQuality"] = new BitmapTypedValue(0.88f, Windows.Foundation.PropertyType.Single)
        };
        var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, jpeg, props);
        // An empty transform leaves ScaledWidth and ScaledHeight at 0, so the original size is
        // used; otherwise w and h match the scaled pixel buffer.
        enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            transform.ScaledWidth == 0 ? decoder.PixelWidth : w,
            transform.ScaledHeight == 0 ? decoder.PixelHeight : h, 96, 96, raw);
        await enc.FlushAsync();
        jpeg.Seek(0);
        // The buffer is sized after FlushAsync, so jpeg.Size covers the whole encoded image.
        var buffer = new byte[jpeg.Size];
        await jpeg.ReadAsync(buffer.AsBuffer(), (uint)jpeg.Size, Windows.Storage.Streams.InputStreamOptions.None);
        return ClaudeContent.Image(buffer, "image/jpeg");
    }

    /// <summary>
    /// Decodes only the header to get pixel dimensions; a missing file and an undecodable one both
    /// give (0, 0).
    /// </summary>
    public static (int w, int h) SizeOf(string path)
    {
        try
        {
            return Task.Run(async () =>
            {
                using var stream = new InMemoryRandomAccessStream();
                byte[] src = await File.ReadAllBytesAsync(path);
                await stream.WriteAsync(src.AsBuffer());
                stream.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(stream);
                return ((int)decoder.PixelWidth, (int)decoder.PixelHeight);
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
            or System.Runtime.InteropServices.COMException)
        {
            return (0, 0);
        }
    }
}
