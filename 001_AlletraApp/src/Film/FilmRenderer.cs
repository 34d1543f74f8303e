using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Channels;

using Alletra.App.Render.Motion;
using Alletra.Core.Film;

using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

namespace Alletra.App.Film;

// Records a folder film through its page. Frames are captured from the page, averaged where the scene
// moves, and encoded into one MP4 file together with the mixed audio.
internal static class FilmRenderer
{
    // The canvas size the folder states in canvas.json; 1920×1080 when it is absent or unreadable.
    public static (int Width, int Height) Canvas(string folder)
    {
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "canvas.json")));
            var w = json.RootElement.GetProperty("width").GetDouble();
            var h = json.RootElement.GetProperty("height").GetDouble();
            // Sizes of zero or below fall back to the default, and fractional sizes are truncated.
            if (w > 0 && h > 0)
                return ((int)w, (int)h);
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { /* absent — default owned below */ }
        return (1920, 1080);
    }

    public static Task<MotionRenderer> OpenAsync(string folder, FilmQuality quality, bool? optics = null,
        CancellationToken cancel = default, string page = "index.html")
    {
        var (w, h) = Canvas(folder);
        var script = (optics ?? quality.Optics)
            ? "window.MZ_OPTICS = true;"
            : "Object.defineProperty(window, 'MZ_OPTICS', { get() { return false; }, set(v) {}, configurable: false });";
        return MotionRenderer.OpenAsync(folder, w, h, cancel, page, script, quality.Scale);
    }

    // The sound cues the page recorded. Empty when it has none or they cannot be read.
    public static async Task<List<SfxEvent>> SfxAsync(MotionRenderer page, CancellationToken cancel)
    {
        var found = new List<SfxEvent>();
        try
        {
            using var json = JsonDocument.Parse(await page.Evaluate("JSON.stringify(M.sfxList || [])", cancel));
            // The evaluation result is itself a JSON string holding the list, so it is parsed
            // twice.
            if (json.RootElement.ValueKind != JsonValueKind.String) return found;
            using var items = JsonDocument.Parse(json.RootElement.GetString()!);
            foreach (var entry in items.RootElement.EnumerateArray())
                if (entry.TryGetProperty("kind", out var k) && entry.TryGetProperty("t", out var t)
                    && k.GetString() is { } kind && t.TryGetDouble(out var time))
                    found.Add(new SfxEvent(kind, time));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or TimeoutException) { /* no list */ }
        return found;
    }

    // Set only by UI tests; caps the rendered duration.
    public static double? TestCap;

    // A few captures taken across the frame's share of page time, to be averaged into one frame. Only a
    // scene that moves fast enough earns more than one capture (see FilmQuality.Samples).
    static async Task<List<byte[]>> CaptureAsync(MotionRenderer page, FilmQuality q, double t, int blurSamples,
        CancellationToken cancel)
    {
        if (blurSamples <= 1)
            return [await page.FrameImageAsync(t, true, cancel, true)];

        var speed = 0.0;
        try
        {
            double.TryParse(await page.Evaluate($"M.speedAt ? M.speedAt({t.ToString(System.Globalization.CultureInfo.InvariantCulture)}) : 0", cancel),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out speed);
        }
        catch (Exception e) when (e is TimeoutException or InvalidOperationException) { /* an unreadable speed just walks the frame in one pass */ }
        // A speed below 1, including one that could not be read, gives a single capture. Otherwise
        // the count is at least blurSamples and grows with q.Samples(speed).
        var samples = speed < 1 ? 1 : Math.Max(blurSamples, q.Samples(speed));
        if (samples <= 1)
            return [await page.FrameImageAsync(t, true, cancel, true)];

        // One shutter half a frame wide, centred on the frame's time and walked evenly across.
        var captures = new List<byte[]>(samples);
        for (var k = 0; k < samples; k++)
        {
            // Sample times sit at the centres of equal slices. With 4 samples at 30 fps, u is
            // 0.125, 0.375, 0.625 and 0.875, and the offsets are −6.25, −2.08, +2.08 and +6.25 ms,
            // spanning half of the 33.3 ms frame. Math.Max stops frame 0 reaching before the
            // start.
            var u = (k + 0.5) / samples;
            captures.Add(await page.FrameImageAsync(
                Math.Max(0, t + (u - 0.5) * 0.5 / q.Fps), true, cancel, true));
        }
        return captures;
    }

    internal static async Task<byte[]> ResolveAsync(IReadOnlyList<byte[]> captures, int W, int H)
    {
        var first = await MotionRenderer.DecodeAsync(captures[0], W, H);
        if (captures.Count > 1)
        {
            // Integer sum over however many captures this frame took — 16-bit so it cannot wrap, then one
            // divide per byte.
            var sum = new ushort[first.Length];
            Add(sum, first, replace: true);
            for (var k = 1; k < captures.Count; k++)
                Add(sum, await MotionRenderer.DecodeAsync(captures[k], W, H), replace: false);
            // Integer division truncates. Captures of 10 and 11 average to 10, not 11.
            Average(sum, first, captures.Count);
        }
        // Rows are stored bottom-up after this flip and reach the encoder as Bgra8 frames. It
        // happens after averaging, so each frame is flipped only once.
        FlipRows(first, W, H);
        return first;
    }

    // Vectorised. The first capture writes its widened bytes straight into the accumulator, so no pass
    // pays for a clear it does not use.
    static void Add(ushort[] sum, byte[] pixels, bool replace)
    {
        var w = System.Numerics.Vector<byte>.Count;
        int i = 0;
        // Widening turns one byte vector into two ushort vectors, each half as long. The second
        // half therefore starts at i + Vector<ushort>.Count, and together they cover exactly w
        // sums.
        for (; i <= pixels.Length - w; i += w)
        {
            System.Numerics.Vector.Widen(new System.Numerics.Vector<byte>(pixels, i), out var lo, out var hi);
            var half = System.Numerics.Vector<ushort>.Count;
            if (replace)
            {
                lo.CopyTo(sum, i);
                hi.CopyTo(sum, i + half);
            }
            else
            {
                (new System.Numerics.Vector<ushort>(sum, i) + lo).CopyTo(sum, i);
                (new System.Numerics.Vector<ushort>(sum, i + half) + hi).CopyTo(sum, i + half);
            }
        }
        // The tail shorter than one vector is added byte by byte. Replace still overwrites here,
        // because the accumulator starts uncleared.
        for (; i < pixels.Length; i++)
            sum[i] = (ushort)(replace ? pixels[i] : sum[i] + pixels[i]);
    }

    static void Average(ushort[] sum, byte[] output, int n)
    {
        for (var i = 0; i < output.Length; i++)
            output[i] = (byte)(sum[i] / n);
    }

    public static async Task ExportAsync(string folder, string output,
        FilmQuality quality, Func<double, IReadOnlyList<SfxEvent>, FilmMix?> mixFor,
        double? posterTime, Action<double>? progress, CancellationToken cancel, double? maxSeconds = null)
    {
        var pages = new List<MotionRenderer>();
        // The list is filled while pages open, so even pages opened before a failure get disposed.
        try { await ExportWithPagesAsync(folder, output, quality, mixFor, posterTime, progress, cancel, maxSeconds, pages); }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    // How many pages the renderer will shard across. An operator probe may lower it (ALLETRA_RENDER_PAGES);
    // it never goes above four.
    static int PageBudget()
    {
        var env = System.Environment.GetEnvironmentVariable("ALLETRA_RENDER_PAGES");
        // A value that is missing, not a number or zero or less falls back to the worker count. A
        // valid value is capped at four.
        if (!int.TryParse(env, out var n) || n <= 0) return MotionClips.Workers();
        return Math.Min(n, 4);
    }

    static async Task ExportWithPagesAsync(string folder, string output,
        FilmQuality quality, Func<double, IReadOnlyList<SfxEvent>, FilmMix?> mixFor,
        double? posterTime, Action<double>? progress, CancellationToken cancel, double? maxSeconds,
        List<MotionRenderer> pages)
    {
        MotionRenderer page = await OpenAsync(folder, quality, cancel: cancel, page: "index.html");
        pages.Add(page);
        var seconds = await page.DurationAsync(cancel);
        if (maxSeconds.HasValue) seconds = Math.Min(seconds, maxSeconds.Value);
        // Test-only cap keeps a test export short.
        if (TestCap is { } testCap) seconds = Math.Min(seconds, testCap);
        if (seconds < 0.5)
            throw new InvalidOperationException("The film has no length — its scenes are missing.");
        var cues = await SfxAsync(page, cancel);
        using var mix = mixFor?.Invoke(seconds, cues);

        var fps = quality.Fps;
        // Frame count is rounded from duration × fps, with at least one frame. For example, 10.02
        // s at 30 fps gives 301 frames.
        var frameCount = Math.Max(1, (int)Math.Round(seconds * fps));
        var (W, H) = (page.OutWidth, page.OutHeight);

        var pageCount = FrameOrder<byte[]>.Pages(frameCount, PageBudget());
        if (pageCount > 1)
        {
            // The extra pages open together, so their starts overlap instead of queueing one behind another.
            var others = System.Linq.Enumerable.Range(1, pageCount - 1)
                .Select(i => OpenAsync(folder, quality, cancel: cancel))
                .ToList();
            foreach (var other in others) pages.Add(await other);
        }

        // A bounded channel caps how many resolved frames wait on the encoder.
        var queue = Channel.CreateBounded<(int Index, byte[] Pixels)>(
            new BoundedChannelOptions(2) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
        // Captures land in completion order across the pages; a capture that finishes early must not
        // splice its frame between frames it outran. The unbounded hand-off is safe because the window
        // below returns a credit only as its frame reaches the encoder.
        var jobs = Channel.CreateUnbounded<(int Index, List<byte[]> Captures)>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Bounds how many captured frames may run ahead of the encoder.
        var window = new SemaphoreSlim(Math.Max(4, pageCount * 3));

        var audioFrame = 0L;
        var audioTotal = (long)(seconds * 48000);
        var mixBuffer = new float[3840];
        Exception? failure = null;

        // Sample requests can arrive for video and audio in turn; a deferral keeps the request
        // open across the awaits, and every path ends by completing it in finally. A null sample
        // tells the transcoder that stream has ended.
        TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs> onSample = async (s, e) =>
        {
            var request = e.Request;
            var deferral = request.GetDeferral();
            try
            {
                if (stop.IsCancellationRequested) { request.Sample = null; return; }
                if (request.StreamDescriptor is VideoStreamDescriptor)
                {
                    // A completed, drained queue means every frame has been delivered, so a null
                    // sample ends the video stream.
                    if (!await queue.Reader.WaitToReadAsync(stop.Token)) { request.Sample = null; return; }
                    var frame = await queue.Reader.ReadAsync(stop.Token);
                    var sample = MediaStreamSample.CreateFromBuffer(frame.Pixels.AsBuffer(),
                        TimeSpan.FromSeconds((double)frame.Index / fps));
                    sample.Duration = TimeSpan.FromSeconds(1.0 / fps);
                    request.Sample = sample;
                    return;
                }
                if (mix is null) { request.Sample = null; return; }
                if (audioFrame >= audioTotal) { request.Sample = null; return; }
                // The buffer holds 3840 floats, so a block is at most 1920 stereo frames, which is
                // 40 ms at 48 kHz. The last block shrinks to whatever remains of audioTotal.
                var n = (int)Math.Min(mixBuffer.Length / 2, audioTotal - audioFrame);
                var audioSample = MediaStreamSample.CreateFromBuffer(MixBlock(mix, audioFrame, mixBuffer, n).AsBuffer(),
                    TimeSpan.FromSeconds(audioFrame / 48000.0));
                audioSample.Duration = TimeSpan.FromSeconds(n / 48000.0);
                audioFrame += n;
                request.Sample = audioSample;
            }
            catch (OperationCanceledException) { request.Sample = null; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation ends the stream; a real sample fault is kept and reported once encoding ends.
                failure ??= ex;
                request.Sample = null;
            }
            finally { deferral.Complete(); }
        };

        MediaStreamSource NewSource()
        {
            var s = new MediaStreamSource(new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)W, (uint)H)))
            { BufferTime = TimeSpan.Zero, Duration = TimeSpan.FromSeconds(seconds) };
            if (mix is not null)
                // The mix is always stereo 16-bit PCM at 48 kHz.
                s.AddStreamDescriptor(new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(48000, 2, 16)));
            s.SampleRequested += onSample;
            return s;
        }

        // The film is written to a .part file beside the target. It is moved into place only after
        // a full, error-free encode, and the finally deletes any part left behind.
        var part = output + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The empty file exists only so StorageFile can open it by path.
        File.WriteAllBytes(part, []);
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(part);
            try
            {
                using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
                var prepared = await PrepareAsync(NewSource, stream, W, H, fps, mix is not null, quality);
                var encoding = prepared.TranscodeAsync().AsTask(stop.Token);
                var done = 0;

                // Each page captures its own share of the frames; frame 0 shows the poster time.
                async Task Capture(int k)
                {
                    foreach (var i in FrameOrder<byte[]>.Indexes(k, pageCount, frameCount))
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        // Once the transcoder has finished or failed, no frame will be pulled
                        // again, so capturing more would only block on the window.
                        if (encoding.IsCompleted) break;
                        await window.WaitAsync(stop.Token);
                        // Frame 0 is taken at the poster time, or 0 when there is none, so the
                        // file's first frame works as its thumbnail. Every other frame i sits at i
                        // / fps.
                        var t = i == 0 ? posterTime.GetValueOrDefault() : (double)i / fps;
                        var captured = await CaptureAsync(pages[k], quality, t, quality.BlurSamples, stop.Token);
                        await jobs.Writer.WriteAsync((i, captured), stop.Token);
                        progress?.Invoke(Math.Min(0.98, (double)++done / frameCount * 0.98));
                    }
                }

                // Resolves captures and hands the frames to the encoder in order.
                async Task Write()
                {
                    try
                    {
                        var order = new FrameOrder<byte[]>();
                        await foreach (var (index, frames) in jobs.Reader.ReadAllAsync(stop.Token))
                        {
                            var pixels = await ResolveAsync(frames, W, H);
                            foreach (var (ready, resolved) in order.Add(index, pixels))
                            {
                                await queue.Writer.WriteAsync((ready, resolved), stop.Token);
                                // A frame held back in FrameOrder keeps its slot. If too many
                                // later frames pile up behind a missing one, the captures stall
                                // until that frame arrives.
                                window.Release();
                            }
                        }
                        queue.Writer.TryComplete();
                    }
                    catch (Exception ex)
                    {
                        failure ??= ex;
                        queue.Writer.TryComplete();
                        // Cancelling stop ends the sample handler and the captures, so a resolve
                        // failure does not leave them waiting forever.
                        stop.Cancel();
                    }
                }

                try
                {
                    var writer = Task.Run(Write);
                    await Task.WhenAll(System.Linq.Enumerable.Range(0, pageCount).Select(Capture));
                    jobs.Writer.TryComplete();
                    await writer;
                }
                catch
                {
                    // All channels are completed and stop is cancelled, so the encoder, Write and
                    // any capture still waiting all unblock before the exception leaves.
                    jobs.Writer.TryComplete();
                    queue.Writer.TryComplete();
                    stop.Cancel();
                    throw;
                }
                await encoding;
                // A fault raised inside the sample handler does not fail the transcode on its own.
                // It is rethrown here once encoding has finished.
                if (failure is not null) throw failure;
                // A caller cancel that ended the streams early must not be mistaken for success
                // and lead to the move into place.
                cancel.ThrowIfCancellationRequested();
            }
            catch
            {
                stop.Cancel();
                throw;
            }

            File.Move(part, output, true);
            // At least 1 so the per-capture averages below never divide by zero.
            var captureCount = Math.Max(1, pages.Sum(p => p.Captures));
            var cast = pages.Any(p => p.CastBroken)
                ? "BROKEN (" + string.Join("; ", pages.Where(p => p.CastBroken).Select(p => p.CastWhy)) + ")"
                : "on";
            LastTiming = $"{pages.Count} page(s), screencast {cast}: {pages.Sum(p => p.CastFrames)} frames, "
                + $"{pages.Sum(p => p.CastStale)} stale, {pages.Sum(p => p.CastWrongSize)} wrong size, "
                + $"{pages.Sum(p => p.CastMisses)} unpainted; {captureCount} captures: "
                + $"cast {pages.Sum(p => p.CastMs) / captureCount:0} ms, screenshot {pages.Sum(p => p.CaptureMs) / captureCount:0} ms each";
            progress?.Invoke(1);
        }
        finally
        {
            if (File.Exists(part))
            {
                try { File.Delete(part); }
                catch (IOException) { }
            }
        }
    }

    // Capture statistics of the last export.
    public static string LastTiming = "";

    internal static void FlipRows(byte[] pixels, int width, int height)
    {
        var stride = width * 4;
        var row = new byte[stride];
        // Rows are swapped pairwise from the ends inward. With an odd height the middle row stays
        // where it is.
        for (int top = 0, bottom = height - 1; top < bottom; top++, bottom--)
        {
            Buffer.BlockCopy(pixels, top * stride, row, 0, stride);
            Buffer.BlockCopy(pixels, bottom * stride, pixels, top * stride, stride);
            Buffer.BlockCopy(row, 0, pixels, bottom * stride, stride);
        }
    }

    // Mixes n stereo frames starting at the given frame and packs them as 16-bit little-endian PCM.
    static byte[] MixBlock(FilmMix mix, long first, float[] buffer, int n)
    {
        var samples = buffer.AsSpan(0, n * 2);
        mix.Mix(first, samples);
        var bytes = new byte[n * 4];
        for (var i = 0; i < n * 2; i++)
        {
            // The float mix is expected in about −1 to 1. Louder values clip to the 16-bit range
            // rather than wrap, and the cast truncates toward zero.
            var s = (short)Math.Clamp(samples[i] * 32767f, -32768f, 32767f);
            // Low byte first, giving little-endian, which matches the PCM descriptor declared on
            // the source.
            bytes[i * 2] = (byte)s;
            bytes[i * 2 + 1] = (byte)(s >> 8);
        }
        return bytes;
    }

    // MP4/HEVC first when the quality asks for it; a machine without a usable HEVC encoder falls back to
    // MP4/H.264.
    static async Task<PrepareTranscodeResult> PrepareAsync(Func<MediaStreamSource> newSource, IRandomAccessStream stream,
        int W, int H, int fps, bool audio, FilmQuality q)
    {
        // The fallback only happens when HEVC was asked for. A COMException on H.264 is not caught
        // and escapes to the caller.
        var attempts = q.Hevc ? new[] { true, false } : new[] { false };
        foreach (var hevc in attempts)
        {
            var profile = new MediaEncodingProfile
            {
                Container = new ContainerEncodingProperties { Subtype = MediaEncodingSubtypes.Mpeg4 },
                Video = hevc ? VideoEncodingProperties.CreateHevc() : VideoEncodingProperties.CreateH264(),
                Audio = audio ? AudioEncodingProperties.CreateAac(48000, 2, 320000) : null,
            };
            profile.Video.Width = (uint)W;
            profile.Video.Height = (uint)H;
            profile.Video.FrameRate.Numerator = (uint)fps;
            profile.Video.FrameRate.Denominator = 1;
            profile.Video.PixelAspectRatio.Numerator = 1;
            profile.Video.PixelAspectRatio.Denominator = 1;
            // The bitrate is worked out for the codec actually being tried, so the H.264 fallback
            // gets its own rate rather than the HEVC one.
            profile.Video.Bitrate = (uint)(q with { Hevc = hevc }).BitRate(W, H);

            var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
            try
            {
                // Each attempt builds a fresh source through newSource, so a failed HEVC attempt
                // leaves no source behind for the H.264 try.
                var prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(newSource(), stream, profile);
                if (prepared.CanTranscode)
                    return prepared;
            }
            catch (COMException) when (hevc) { /* no HEVC encoder on this machine — fall through to H.264 */ }
        }
        throw new InvalidOperationException("This PC has no video encoder Alletra can use.");
    }
}
