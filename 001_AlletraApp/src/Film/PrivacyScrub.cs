// The photo is scrubbed on a copy, never in place: an edit that muddies the
// source is destructive. OCR is the only way to know where private text sits
// on a screenshot, since the pixels know nothing about what they contain.

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Win = Windows.Storage;
using Alletra.Core.Film;

namespace Alletra.App.Film;

internal static class PrivacyScrub
{
    /// <summary>
    /// Unicode charset binds the wide-character entry point to match StringBuilder.
    /// </summary>
    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserNameEx(int nameFormat, System.Text.StringBuilder name, ref uint size);

    private static string FullName()
    {
        try
        {
            uint size = 256;
            var name = new System.Text.StringBuilder((int)size);
            return GetUserNameEx(3, name, ref size) ? name.ToString() : "";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return "";
        }
    }

    /// <summary>Writes a redacted copy; returns the number of boxes covered.
    /// Copies the source unchanged when there is nothing to cover, so
    /// "scrubbed" output is always a real file and never a missing one.</summary>
    public static async Task<int> ScrubAsync(string image, string output, CancellationToken cancel = default,
                                             string? userName = null, string? fullName = null)
    {
        try { File.Delete(output); } catch (IOException) { }
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        try
        {
            using var stream = new Win.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync((await File.ReadAllBytesAsync(image, cancel)).AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            int width = (int)decoder.PixelWidth, height = (int)decoder.PixelHeight;
            // Orientation is ignored so OCR and blur coordinates refer to the stored pixel layout.
            byte[] bgra = (await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8,
               BitmapAlphaMode.Straight, new BitmapTransform(),
               ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage)).DetachPixelData();

            var boxes = await PrivateBoxesAsync(bgra, width, height, userName ?? Environment.UserName,
                                                fullName ?? FullName(), cancel);
            // With nothing to cover, the source bytes are copied as they are. Otherwise the output
            // is always PNG.
            if (boxes.Count == 0)
            {
                File.Copy(image, output, overwrite: true);
                return 0;
            }
            foreach (var box in boxes) Blur(bgra, width, height, box);

            using var outStream = new Win.Streams.InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outStream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
               (uint)width, (uint)height, 96, 96, bgra);
            await encoder.FlushAsync();
            outStream.Seek(0);
            var png = new byte[outStream.Size];
            await outStream.ReadAsync(png.AsBuffer(), (uint)outStream.Size, Win.Streams.InputStreamOptions.None);
            await File.WriteAllBytesAsync(output, png, cancel);
            return boxes.Count;
        }
        catch (Exception ex) when (ex is IOException or COMException or InvalidOperationException or ArgumentException)
        {
            // Never fail the gesture over a screenshot that could not be
            // analysed: the original is copied through unchanged.
            try { File.Copy(image, output, overwrite: true); } catch (IOException) { }
            return 0;
        }
    }

    /// <summary>Everything on a frame that we decided was private, at
    /// full-image coordinates.</summary>
    public static async Task<List<(int X, int Y, int W, int H)>> PrivateBoxesAsync(
        byte[] bgra, int width, int height, string userName, string fullName,
        CancellationToken cancel = default)
    {
        // Falls back to en-US when no profile language has a recogniser.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                  ?? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));
        if (engine == null) return [];   // no recogniser: pass the frame through

        var rules = PrivacyPatterns.Rules(userName, fullName);
        var names = PrivacyPatterns.Names(userName, fullName);
        var boxes = new List<(int, int, int, int)>();

        // Walk in overlapping tiles, each upscaled three times before OCR, so
        // small text on a large frame is still read line by line.
        const int tile = 640;
        // Tiles overlap by 640 - 544 = 96 source pixels, so a line cut at one tile's edge can
        // still be read whole in the next tile.
        const int step = 544;
        for (int y = 0; y < height; y += step)
        {
            for (int x = 0; x < width; x += step)
            {
                // Cancellation is not among the exceptions ScrubAsync catches, so it propagates
                // after the old output has already been deleted.
                cancel.ThrowIfCancellationRequested();
                int tw = Math.Min(tile, width - x), th = Math.Min(tile, height - y);
                foreach (var m in await MatchesAsync(engine, bgra, width, x, y, tw, th, rules, names))
                    boxes.Add((m.X + x, m.Y + y, m.W, m.H));
                // Stop once a tile reaches the edge. For width 1200, tiles start at 0, 544 and
                // 1088, and the last is 112 wide.
                if (x + tile >= width) break;
            }
            if (y + tile >= height) break;
        }
        return boxes;
    }

    private static async Task<List<(int X, int Y, int W, int H)>> MatchesAsync(
        OcrEngine engine, byte[] bgra, int stride, int x0, int y0, int tw, int th,
        List<System.Text.RegularExpressions.Regex> rules, List<string> names)
    {
        const int scale = 3;
        int dw = tw * scale, dh = th * scale;
        // A tile that is still too large after tripling is skipped and yields no boxes.
        if (dw > OcrEngine.MaxImageDimension || dh > OcrEngine.MaxImageDimension)
            return [];
        var data = new byte[dw * dh * 4];
        for (int j = 0; j < dh; j++)
        {
            // Nearest-neighbour upscale: each source pixel becomes a 3 by 3 block. Here stride is
            // the full image width in pixels, not bytes.
            int sy = y0 + j / scale;
            for (int i = 0; i < dw; i++)
            {
                int s = ((sy * stride) + x0 + i / scale) * 4, d = ((j * dw) + i) * 4;
                // Alpha is forced opaque to match the Ignore alpha mode of the bitmap.
                data[d] = bgra[s]; data[d + 1] = bgra[s + 1]; data[d + 2] = bgra[s + 2]; data[d + 3] = 255;
            }
        }

        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(data.AsBuffer(), BitmapPixelFormat.Bgra8, dw, dh, BitmapAlphaMode.Ignore);
        Windows.Media.Ocr.OcrResult result;
        try { result = await engine.RecognizeAsync(bitmap); }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return [];
        }
        var boxes = new List<(int, int, int, int)>();
        foreach (var line in result.Lines)
        {
            var text = line.Text;
            // Each word's span in this line, so a match in text coordinates
            // can be mapped back to the words OCR placed on the image.
            var spans = new List<(int Start, int End, Windows.Media.Ocr.OcrWord Word)>();
            int cur = 0;
            foreach (var word in line.Words)
            {
                // Searching from the end of the previous word maps repeated words to successive
                // occurrences. A word not found in the line text gets no span and can never be
                // covered.
                int at = text.IndexOf(word.Text, cur, StringComparison.Ordinal);
                if (at < 0) continue;
                spans.Add((at, at + word.Text.Length, word));
                cur = at + word.Text.Length;
            }

            foreach (var rule in rules)
                foreach (System.Text.RegularExpressions.Match m in rule.Matches(text))
                    Include(m.Index, m.Index + m.Length);

            int scan = 0;
            foreach (var word in PrivacyPatterns.Words(text))
            {
                // Scanning forward keeps each repeated word tied to its own position in the line.
                int at = text.IndexOf(word, scan, StringComparison.Ordinal);
                if (at < 0) continue;
                scan = at + word.Length;
                if (PrivacyPatterns.IsName(word, names)) Include(at, at + word.Length);
            }

            void Include(int start, int end)
            {
                // Every word overlapping the match span counts, so a match covering part of a word
                // covers the whole word.
                var hit = spans.Where(s => s.Start < end && s.End > start).Select(s => s.Word.BoundingRect).ToList();
                if (hit.Count == 0) return;
                double left = hit.Min(r => r.Left), top = hit.Min(r => r.Top), right = hit.Max(r => r.Right), bottom = hit.Max(r => r.Bottom);
                // Boxes are scaled back from OCR pixels to tile pixels. Sizes round up, so a
                // 100-pixel-wide OCR box becomes 34 pixels.
                boxes.Add(((int)(left / scale), (int)(top / scale),
                           (int)Math.Ceiling((right - left) / scale), (int)Math.Ceiling((bottom - top) / scale)));
            }
        }
        return boxes;
    }

    /// <summary>Covers a box, grown a few pixels either side, with something
    /// the original content cannot be read back from.
    ///
    /// A heavy average over the region: three repeated box passes converge
    /// toward a Gaussian. The radius scales with the line height, because a
    /// fixed one is invisible on a large screenshot and wrecks a small one.</summary>
    private static void Blur(byte[] bgra, int width, int height, (int X, int Y, int W, int H) box)
    {
        int pad = 4;
        // The box is padded 4 pixels sideways and 3 vertically, clipped to the image.
        int x0 = Math.Max(0, box.X - pad), y0 = Math.Max(0, box.Y - 3);
        int x1 = Math.Min(width, box.X + box.W + pad), y1 = Math.Min(height, box.Y + box.H + 3);
        int w = x1 - x0, h = y1 - y0;
        if (w < 2 || h < 2) return;
        // Radius is at least 6. A 20-pixel-high box gives 14, and each pass then uses a half-width
        // of 8.
        int radius = Math.Max(6, (int)(box.H * 0.7));

        var region = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(bgra, (((y0 + y) * width) + x0) * 4, region, y * w * 4, w * 4);

        var scratch = new byte[region.Length];
        // Scratch holds the horizontal result, and the vertical pass writes back into region, so
        // each pass starts from region.
        for (int pass = 0; pass < 3; pass++)
        {
            BoxBlur(region, scratch, w, h, radius / 2 + 1, horizontal: true);
            BoxBlur(scratch, region, w, h, radius / 2 + 1, horizontal: false);
        }

        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(region, y * w * 4, bgra, (((y0 + y) * width) + x0) * 4, w * 4);
    }

    private static void BoxBlur(byte[] src, byte[] dst, int w, int h, int r, bool horizontal)
    {
        int lines = horizontal ? h : w, length = horizontal ? w : h;
        for (int line = 0; line < lines; line++)
        for (int c = 0; c < 4; c++)
        {
            long sum = 0; int count = 0;
            int At(int i) => horizontal ? ((line * w) + i) * 4 + c : ((i * w) + line) * 4 + c;
            // The window is primed with pixels 0..r. Near the edges the average uses fewer samples
            // rather than clamped ones.
            for (int i = 0; i <= Math.Min(r, length - 1); i++) { sum += src[At(i)]; count++; }
            for (int i = 0; i < length; i++)
            {
                dst[At(i)] = (byte)(sum / count);
                // After writing pixel i, the window slides to cover i-r+1 .. i+r+1.
                int add = i + r + 1, drop = i - r;
                if (add < length) { sum += src[At(add)]; count++; }
                if (drop >= 0) { sum -= src[At(drop)]; count--; }
            }
        }
    }
}
