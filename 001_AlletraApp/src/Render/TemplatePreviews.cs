using System.Runtime.InteropServices.WindowsRuntime;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Alletra.App.Render;

/// <summary>
/// Still frames of overlay and scene presets drawn with the real renderer code:
/// a 256x144 tile for the gallery, cropped glyphs and design export frames.
/// Clip-backed stills use the preview video at the current source second,
/// plain ones a standard background.
/// </summary>
internal sealed class TemplatePreviews : IDisposable
{
    public const int Width = 256;
    public const int Height = 144;
    private static readonly Rect ScreenFrame = new(0.08, 0.08, 0.84, 0.84);
    private readonly CanvasDevice device = Interop.Graphics.Shared.Canvas;
    private readonly OverlayPainter painter;
    private readonly DispatcherQueue ui = DispatcherQueue.GetForCurrentThread();
    private readonly Dictionary<string, WriteableBitmap> stills = new();
    // Work queue drained one job per tick of a single timer.
    private readonly Queue<Action> work = new();
    private readonly string videoPath;
    private readonly Func<double> sourceTime;
    private readonly UiTimer pump;
    private CanvasRenderTarget? stage;
    private VideoReader? reader;
    private CanvasBitmap? background;
    private string backgroundKey = "none";

    public TemplatePreviews(string projectFolder, string videoPath, Func<double> sourceTime) : base()
    {
        this.videoPath = videoPath;
        this.sourceTime = sourceTime;
        painter = new OverlayPainter(device, projectFolder,
            (w, h) => Plain(w, h));
        pump = UiTimers.CreateWeakTimer(ui);
        pump.Interval = TimeSpan.FromMilliseconds(6);
        pump.IsRepeating = true;
        pump.Tick += (_, _) =>
        {
            // Stops itself once the queue is empty; Enqueue restarts it.
            if (work.Count == 0) { pump.Stop(); return; }
            // One job per tick keeps the UI thread responsive; a failing job is logged and the
            // rest still run.
            try { work.Dequeue()(); }
            catch (Exception ex) { CrashLog.Write("template preview", ex); }
        };
    }

    /// <summary>Every visible brand colour and font choice, without the cosmetic
    /// BrandId spelling, for cache keys where a BrandId-only difference would draw
    /// the same canvas twice.</summary>
    public static string BrandKey(BrandKit b) =>
        $"{b.Accent}{b.Text}{b.Surface}{b.Font}{b.HeadingFont}";

    /// <summary>Run <paramref name="job"/> once per pump tick instead of racing
    /// the other queued preview work.</summary>
    public void Enqueue(Action job)
    {
        work.Enqueue(job);
        if (!pump.IsRunning) pump.Start();
    }

    /// <summary>Seeks the preview video to the current source second. The key is
    /// the whole second, or "none" when the video could not be read.</summary>
    private string Background()
    {
        double seconds = sourceTime();
        // Keyed on the whole second, so 12.3 s and 12.9 s reuse one decoded frame.
        string key = ((int)seconds).ToString();
        if (key == backgroundKey && background is not null) return key;
        try
        {
            reader ??= new VideoReader(videoPath);
            reader.Seek(seconds);
            // The wrapper is created once on the first successful seek and reused afterwards;
            // later seeks only change the reader's frame.
            background ??= Interop.Graphics.WrapBitmap(device, Interop.Graphics.SurfaceFrom(reader.Frame));
            backgroundKey = key;
        }
        catch (Exception ex)
        {
            CrashLog.Write("gallery background", ex, videoPath);
            // After a failure the next call tries again, since "none" never matches with a usable
            // background.
            backgroundKey = "none"; // plain fallback
        }
        return backgroundKey;
    }

    /// <summary>Sample key for a preview: "plain" for the standard background,
    /// otherwise the key of the video background.</summary>
    public string BackgroundKey(bool plain) => plain ? "plain" : Background();

    /// <summary>Standard-background stage the painter draws on, recreated when
    /// the requested size changes.</summary>
    private ICanvasImage? Plain(int w, int h)
    {
        // Rebuilt only when the size changes; otherwise the same filled stage is returned to every
        // caller.
        if (stage is null || (int)stage.SizeInPixels.Width != w || (int)stage.SizeInPixels.Height != h)
        {
            stage?.Dispose();
            stage = new CanvasRenderTarget(device, w, h, 96);
            using var session = stage.CreateDrawingSession();
            session.Clear(Windows.UI.Color.FromArgb(255, 89, 102, 191));
        }
        return stage;
    }

    public void FrameInto(WriteableBitmap bitmap, OverlayTemplate template, BrandKit brand,
        double local, bool plain)
    {
        var clip = template.Clip(0);
        // Preview clips are capped at 60 s, and the sample time stays 0.05 s before the end so the
        // frame is never past the clip.
        clip.Duration = Math.Min(clip.Duration, 60);
        Draw(bitmap, clip, brand, Math.Min(local, clip.Duration - 0.05),
            plain ? null : UseBackground(), Width, Height);
    }

    /// <summary>Null when the preview video could not be read.</summary>
    private CanvasBitmap? UseBackground() => Background() == "none" ? null : background;

    public WriteableBitmap Still(OverlayTemplate template, BrandKit brand, bool plain)
    {
        bool full = template.Design.FullBleed;
        // Full-bleed designs draw no video, so they share the plain key and are not recached for
        // each source second.
        string key = $"{template.Id}|{BrandKey(brand)}|{(plain || full ? "plain" : Background())}";
        if (stills.TryGetValue(key, out var cached)) return cached;
        var bitmap = new WriteableBitmap(Width, Height);
        // Samples the middle of the template, but no later than 2.4 s for characters and 1.6 s for
        // others, e.g. a 2 s overlay is sampled at 1.0 s.
        FrameInto(bitmap, template, brand, Math.Min(template.Duration * 0.5,
            template.Category == TemplateCategory.Stickers ? 2.4 : 1.6), plain || full);
        // Crude bound: the whole cache is dropped once it holds more than 160 entries, not just
        // the oldest one.
        if (stills.Count > 160) stills.Clear();
        return stills[key] = bitmap;
    }

    public const int SceneWidth = 320;
    public const int SceneHeight = 180;

    /// <summary>One sample frame of a standalone Launch/Outro scene, written into
    /// the caller's bitmap.</summary>
    public void SceneFrameInto(WriteableBitmap bitmap, LaunchTemplate template, LaunchLook look,
        BrandKit brand, double local)
    {
        var sample = LaunchTemplateInfo.Sample(template);
        sample.Look = look;
        using var layer = new CanvasRenderTarget(device, SceneWidth, SceneHeight, 96);
        using (var session = layer.CreateDrawingSession())
            painter.DrawLaunchSample(session, sample,
                LaunchTemplateInfo.DefaultDuration(template), brand,
                Math.Min(local, LaunchTemplateInfo.DefaultDuration(template) - 0.02),
                SceneWidth, SceneHeight);
        using var stream = bitmap.PixelBuffer.AsStream();
        var pixels = layer.GetPixelBytes();
        // Copies no more than the bitmap holds, so a bitmap smaller than 320x180 takes only the
        // leading rows.
        stream.Write(pixels, 0, Math.Min(pixels.Length, (int)bitmap.PixelBuffer.Capacity));
        bitmap.Invalidate();
    }

    /// <summary>Settled gallery still for a scene preset (75% through its default
    /// duration), cached per template, look and brand.</summary>
    public WriteableBitmap SceneStill(LaunchTemplate template, LaunchLook look, BrandKit brand)
    {
        // Unlike the other keys, this one includes BrandId, so scenes are cached separately per
        // brand id even when the colours match.
        string key = $"scene|{template}|{look}|{BrandKey(brand)}|{brand.BrandId}";
        if (stills.TryGetValue(key, out var cached)) return cached;
        var bitmap = new WriteableBitmap(SceneWidth, SceneHeight);
        SceneFrameInto(bitmap, template, look, brand,
            LaunchTemplateInfo.DefaultDuration(template) * 0.75);
        if (stills.Count > 160) stills.Clear();
        return stills[key] = bitmap;
    }

    private const int GlyphWidth = 640;
    private const int GlyphHeight = 360;

    /// <summary>The template's own transparent render, cropped to its visible
    /// pixels with a small margin. Cached per brand; null when nothing is visible.</summary>
    public WriteableBitmap? Glyph(OverlayTemplate template, BrandKit brand)
    {
        string key = "glyph|" + template.Id + "|" + BrandKey(brand);
        if (stills.TryGetValue(key, out var cached)) return cached;
        var clip = template.Clip(0);
        clip.Duration = Math.Min(clip.Duration, 60);
        double local = Math.Min(template.Duration * 0.5, 1.6);
        using var layer = RenderBytes(clip, brand, Math.Min(local, clip.Duration - 0.05),
            null, GlyphWidth, GlyphHeight, transparent: true, out var pixels);
        int left = GlyphWidth, right = -1, top = GlyphHeight, bottom = -1;
        for (int y = 0; y < GlyphHeight; y++)
            for (int x = 0; x < GlyphWidth; x++)
                if (pixels[(y * GlyphWidth + x) * 4 + 3] > 12)
                {
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
        // No pixel passed the threshold, so the bounds were never set.
        if (right < left || bottom < top) return null;
        // Margin is 8% of the larger side, e.g. a 300x100 box gets 24 px on each side, clamped to
        // the 640x360 render.
        int pad = (int)(Math.Max(right - left, bottom - top) * 0.08);
        left = Math.Max(0, left - pad); top = Math.Max(0, top - pad);
        right = Math.Min(GlyphWidth - 1, right + pad); bottom = Math.Min(GlyphHeight - 1, bottom + pad);
        int cw = right - left + 1, ch = bottom - top + 1;
        var cropped = new WriteableBitmap(cw, ch);
        using (var stream = cropped.PixelBuffer.AsStream())
            for (int y = 0; y < ch; y++)
                stream.Write(pixels, ((top + y) * GlyphWidth + left) * 4, cw * 4);
        cropped.Invalidate();
        if (stills.Count > 160) stills.Clear();
        return stills[key] = cropped;
    }

    private void Draw(WriteableBitmap bitmap, OverlayClip clip, BrandKit brand,
        double local, CanvasBitmap? video, int w, int h, bool transparent = false)
    {
        using var layer = RenderBytes(clip, brand, local, video, w, h, transparent, out var pixels);
        using var stream = bitmap.PixelBuffer.AsStream();
        stream.Write(pixels, 0, Math.Min(pixels.Length, (int)bitmap.PixelBuffer.Capacity));
        bitmap.Invalidate();
    }

    /// <summary>Draws the clip into a new target and reads its premultiplied
    /// BGRA pixels. The caller disposes the target.</summary>
    private IDisposable RenderBytes(OverlayClip clip, BrandKit brand, double local,
        CanvasBitmap? video, int w, int h, bool transparent, out byte[] pixels)
    {
        // The caller owns and disposes this target; the pixel bytes are already copied out before
        // return.
        var layer = new CanvasRenderTarget(device, w, h, 96);
        var overlays = OverlayGeometry.Plan(new[] { clip }, local, w, h, ScreenFrame);
        var frame = new FramePlan
        {
            Width = w, Height = h, OutputTime = local, OutputDuration = 8, Radius = 12,
            Overlays = overlays
        };
        // Decided before drawing, so the backdrop copy can be made from the background alone,
        // before the overlay is painted.
        bool needFrame = OverlayPainter.NeedsFrameBehind(frame);
        CanvasRenderTarget? backdrop = null;
        using (var session = layer.CreateDrawingSession())
        {
            if (!transparent)
            {
                session.Clear(Windows.UI.Color.FromArgb(255, 33, 33, 38));
                if (video is not null)
                {
                    // Cover-fit the video, centred on the target.
                    var s = video.Bounds;
                    // The larger ratio fills the target completely; the overflow is cropped evenly
                    // on both sides.
                    double scale = Math.Max(w / s.Width, h / s.Height);
                    session.DrawImage(video,
                        new Windows.Foundation.Rect((w - s.Width * scale) / 2,
                            (h - s.Height * scale) / 2, s.Width * scale, s.Height * scale),
                        s, 1f, Microsoft.Graphics.Canvas.CanvasImageInterpolation.HighQualityCubic);
                }
            }
        }
        if (needFrame)
        {
            // Designs that need the frame behind them get a copy of what
            // has been drawn so far.
            backdrop = new CanvasRenderTarget(device, w, h, 96);
            using var fs = backdrop.CreateDrawingSession();
            fs.DrawImage(layer);
        }
        using (var session = layer.CreateDrawingSession())
        {
            painter.Draw(session, frame, brand, backdrop);
        }
        // Disposed only after painter.Draw has finished with it.
        backdrop?.Dispose();
        pixels = layer.GetPixelBytes();
        return layer;
    }

    /// <summary>One frame at the bitmap's own size.</summary>
    public void FrameSized(WriteableBitmap bitmap, OverlayTemplate template, BrandKit brand, double local)
    {
        var clip = template.Clip(0);
        clip.Duration = Math.Min(clip.Duration, 60);
        Draw(bitmap, clip, brand, Math.Min(local, clip.Duration - 0.05),
            template.Design.FullBleed ? null : UseBackground(), bitmap.PixelWidth, bitmap.PixelHeight);
    }

    /// <summary>Past every element's delay and entrance: the settled look a design
    /// opens on and the exported first frame.</summary>
    public static double SettledAt(OverlayTemplate t) =>
        Math.Min(t.Duration - 0.1,
            t.Design.Layers.Select(l => l.Delay).DefaultIfEmpty(0).Max()
            + t.Clip(0).AnimationDuration
            + (t.Design.FullBleed ? t.Clip(0).TransitionDuration : 0) + 0.6);

    /// <summary>Design export first frame as JPEG, rendered on the UI thread at
    /// the settled time and the requested pixel size; null when it fails.</summary>
    public async Task<byte[]?> JpegAsync(OverlayTemplate template, BrandKit brand, int w, int h,
        CancellationToken cancel)
    {
        // Continuations run asynchronously so that completing from the UI thread does not run the
        // awaiting caller inline.
        var done = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation only ends the wait; a render already queued still runs and its late result
        // is ignored.
        using var registration = cancel.Register(() => done.TrySetCanceled());
        if (!ui.TryEnqueue(async () =>
        {
            try
            {
                var clip = template.Clip(0);
                clip.Duration = Math.Min(clip.Duration, 60);
                using var layer = (CanvasRenderTarget)RenderBytes(clip, brand,
                    Math.Min(SettledAt(template), clip.Duration - 0.05),
                    template.Design.FullBleed ? null : UseBackground(), w, h, transparent: false,
                    out _);
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await layer.SaveAsync(stream, CanvasBitmapFileFormat.Jpeg, 0.85f);
                var bytes = new byte[stream.Size];
                stream.Seek(0);
                await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length,
                    Windows.Storage.Streams.InputStreamOptions.None);
                done.TrySetResult(bytes);
            }
            catch (Exception ex)
            {
                CrashLog.Write("design preview", ex);
                done.TrySetResult(null);
            }
        })) done.TrySetResult(null);
        return await done.Task;
    }

    public void Dispose()
    {
        // Stopped and cleared first so no queued job runs against the disposed painter or bitmaps.
        pump.Stop();
        work.Clear();
        painter.Dispose();
        stage?.Dispose();
        background?.Dispose();
        reader?.Dispose();
    }
}

/// <summary>Normalized voice envelope of a video's audio track in 20 ms steps,
/// decoded once per file and cached.</summary>
internal static class VoiceEnvelope
{
    private static readonly Dictionary<string, float[]> cache = new();

    public static float[]? Compute(string videoPath)
    {
        // The lock only guards the dictionary; decoding runs outside it, so two callers can decode
        // the same file at once and the last result wins.
        lock (cache) if (cache.TryGetValue(videoPath, out var hit)) return hit;
        using var reader = AudioReader.Open(videoPath, 0);
        if (reader is null) return null;      // decode refusal, never cached
        // 960 frames per value; the buffer holds 50 such hops of stereo samples, and the loop
        // treats it as interleaved L/R.
        const int chunkFrames = 960;          // 20 ms hops at the reader's 48 k
        var chunk = new float[chunkFrames * 2 * 50];
        var rms = new List<float>(30_000);
        double sum = 0; int count = 0;
        for (; ; )
        {
            int got = reader.Read(chunk);
            if (got == 0) break;
            for (int f = 0; f < got; f++)
            {
                float mono = (chunk[f * 2] + chunk[f * 2 + 1]) * 0.5f;
                sum += mono * mono;
                // A trailing partial hop under 960 frames is dropped and adds no value.
                if (++count == chunkFrames) { rms.Add((float)Math.Sqrt(sum / count)); sum = 0; count = 0; }
            }
        }
        // Per-recording peak reference (98th percentile), so quiet and loud
        // recordings normalize alike
        var ordered = rms.OrderBy(v => v).ToArray();
        // Floor of 0.02 keeps silent or empty recordings from dividing by near zero; e.g. 1000
        // hops uses the sorted value at index 980.
        float peak = Math.Max(0.02f, ordered.Length == 0
            ? 0.02f : ordered[Math.Min(ordered.Length - 1, (int)(ordered.Length * 0.98))]);
        // Values above the 98th percentile clip at 1, so the range is 0..1.
        var normalized = rms.Select(v => Math.Min(1f, v / peak)).ToArray();
        // Only a finished decode is cached; the array is never mutated.
        lock (cache) cache[videoPath] = normalized;
        return normalized;
    }

    /// <summary>True when an enabled music clip ducks under speech, which needs the envelope.</summary>
    public static bool Ducks(IEnumerable<AudioClip>? clips) =>
        clips?.Any(c => c.Kind == AudioKind.Music && c.Duck && c.IsEnabled) == true;

    /// <summary>True when the feature applies to this project/style: decides
    /// whether the analysis pass runs at all for a given playback.</summary>
    public static bool Wanted(ProjectBundle bundle, StyleConfig style) =>
        style.HideCameraDuringSilence && bundle.HasCamera;

    /// <summary>Null = feature off for this playback or the recording could not
    /// be decoded. Compute's cache covers repeat playback.</summary>
    public static VoiceVisibility? Blocking(ProjectBundle bundle, StyleConfig style, double sourceDuration) =>
        Wanted(bundle, style) && Compute(bundle.VideoPath) is { } env
            ? new VoiceVisibility(env, sourceDuration) : null;
}
