/*
 * Produces timeline thumbnails and an audio loudness envelope for one video file. Request replaces
 * a shared queue of time-bucket keys, and three background threads take keys from it. Each thread
 * reads a cached .bgra file from disk or decodes and scales a frame, then posts the raw pixels to
 * the UI dispatcher. Deliver, on the UI thread, builds the bitmap, caches it, evicts the oldest
 * entries and runs the callbacks registered through Get. The queue, the cache, the in-flight set
 * and the callback lists are shared and guarded by one lock. Separately, ComputeEnvelope reads the
 * whole audio track on a pool thread and publishes the envelope through EnvelopeReady on the UI
 * thread.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

using Alletra.App.Interop;
using Alletra.App.Render;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.UI.Text;

using Microsoft.UI.Composition;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Editor;

/// <summary>On-demand thumbnails with a capped memory cache and a disk cache keyed on (path, size, mtime), plus the
/// whole audio's RMS envelope (worker <see cref="VideoReader"/>; UI receives BGRA and builds the bitmaps).</summary>
sealed class TimelineMedia : IDisposable
{
    public const int ThumbWidth = 96, ThumbHeight = 60;
    /// <summary>
    /// Thumbnails are cached per 0.2 s bucket of source time.
    /// </summary>
    const double Bucket = 0.2;
    /// <summary>
    /// Caps the in-memory bitmap cache. Each 96x60 BGRA bitmap is 23,040 bytes, so a full cache
    /// holds about 13.8 MB of pixels.
    /// </summary>
    const int MaxCached = 600;
    private const int Workers = 3;

    private readonly string videoPath;
    readonly Thread[] workers;
    readonly string? diskFolder;

    private static string? DiskFolder(string video)
    {
        try
        {
            var fi = new FileInfo(video);
            // The folder name comes from the first 16 hex digits of SHA-1 over full path, length
            // and last-write ticks. Any change to the file lands in a new folder, so stale
            // thumbnails are never read. On any failure it returns null and the disk cache is
            // simply off.
            var material = $"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            var hash = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(material))).Substring(0, 16);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "thumbs", hash);
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception) { return null; }
    }

    private string? DiskPath(long key) => diskFolder is null ? null : Path.Combine(diskFolder, key + ".bgra");

    /// <summary>50 steps/s of 0..1 (RMS p98).</summary>
    public const int EnvelopeRate = 50;
    public float[]? Envelope { get; private set; }
    public event Action? EnvelopeReady;

    private readonly DispatcherQueue ui;
    private readonly Thread worker;
    private volatile bool disposed;
    private readonly HashSet<long> inFlight = [];
    private readonly Dictionary<long, WriteableBitmap> cache = [];
    private readonly LinkedList<long> order = [];
    private readonly Dictionary<long, List<Action<WriteableBitmap>>> waiting = [];
    private readonly object gate = new();
    private List<long> queue = [];
    /// <summary>
    /// Auto-reset, so each Set releases at most one waiting worker.
    /// </summary>
    private readonly AutoResetEvent wake = new(false);

    public TimelineMedia(string videoPath, DispatcherQueue ui)
    {
        this.videoPath = videoPath;
        this.ui = ui;
        diskFolder = DiskFolder(videoPath);
        workers = Enumerable.Range(0, Workers).Select(i => new Thread(Work) { IsBackground = true, Name = $"Alletra timeline media {i}" }).ToArray();
        foreach (var w in workers) w.Start();
        // Envelope on its own reader — must not race the thumbnail worker's VideoReader.
        worker = workers[0];
        _ = Task.Run(() => { try { ComputeEnvelope(); } catch (Exception) { } });
    }

    /// <summary>
    /// Maps time to a bucket: 1.29 s / 0.2 = 6.45, rounded to key 6. Negative times clamp to key 0.
    /// </summary>
    public static long Key(double sourceTime) => (long)Math.Round(Math.Max(0, sourceTime) / Bucket);

    /// <summary>Closest already-decoded frame; never blocks the UI thread.</summary>
    public WriteableBitmap? Nearest(double sourceTime)
    {
        // Linear scan over the cache for the smallest key distance. It returns null while the
        // cache is empty.
        var k = Key(sourceTime);
        WriteableBitmap? best = null; long bestDist = long.MaxValue;
        lock (gate)
            foreach (var (key, bitmap) in cache)
            {
                var dist = Math.Abs(key - k);
                if (dist < bestDist) { bestDist = dist; best = bitmap; }
            }
        return best;
    }

    public WriteableBitmap? Get(double sourceTime, Action<WriteableBitmap> ready)
    {
        var k = Key(sourceTime);
        lock (gate)
        {
            // A cache miss only registers the callback and starts no decode, so a caller also
            // needs Request. The callback runs on the UI thread when Deliver stores that key.
            if (cache.TryGetValue(k, out var bitmap)) return bitmap;
            if (!waiting.TryGetValue(k, out var callbacks)) waiting[k] = callbacks = [];
            callbacks.Add(ready);
        }
        return null;
    }

    public void Request(IEnumerable<double> sourceTimes)
    {
        lock (gate)
        {
            // Replaces the whole queue, so keys from an earlier call that have not started are
            // dropped. Keys are de-duplicated, exclude cached or in-flight ones, and are sorted
            // ascending.
            queue = sourceTimes.Select(Key).Distinct().Where(k => !cache.ContainsKey(k) && !inFlight.Contains(k)).OrderBy(k => k).ToList();
        }
        wake.Set();
    }

    /// <summary>Each worker owns its own decoder + render target: requests are independent seeks.</summary>
    void Work()
    {
        VideoReader? reader = null;
        CanvasRenderTarget? target = null;
        CanvasBitmap? frame = null;
        try
        {
            while (!disposed)
            {
                long key;
                bool more;
                lock (gate)
                {
                    if (queue.Count == 0) key = -1;
                    else { key = queue[0]; queue.RemoveAt(0); }
                    // Claims the key in inFlight. A key that is cached, or already claimed by
                    // another worker, is skipped and the loop takes the next one.
                    if (key >= 0 && (cache.ContainsKey(key) || !inFlight.Add(key))) continue;
                    more = queue.Count > 0;
                }
                // With an empty queue the worker sleeps until woken or 500 ms pass, so the
                // disposed flag is still checked at least every half second.
                if (key < 0) { wake.WaitOne(500); continue; }
                // Passes the wake-up on to another worker so that several keys decode in parallel.
                if (more) wake.Set();
                try
                {
                    var onDisk = DiskPath(key);
                    if (onDisk is not null && File.Exists(onDisk))
                    {
                        var saved = File.ReadAllBytes(onDisk);
                        // Only a file of exactly 96·60·4 = 23,040 bytes is trusted. Anything else
                        // falls through to a fresh decode, which overwrites it.
                        if (saved.Length == ThumbWidth * ThumbHeight * 4)
                        {
                            ui.TryEnqueue(() => Deliver(key, saved));
                            continue;
                        }
                    }
                    // Open the decoder only once a request needs it: idle instances hold no hardware slot.
                    reader ??= new VideoReader(videoPath);
                    target ??= new CanvasRenderTarget(Graphics.Shared.Canvas, ThumbWidth, ThumbHeight, 96);
                    // The wrapped bitmap is made once over the reader's frame surface and drawn
                    // again after each Seek.
                    frame ??= Graphics.WrapBitmap(Graphics.Shared.Canvas, Graphics.SurfaceFrom(reader.Frame));
                    // Aspect-FILL into the 96x60 target: the strip is a contact sheet of the clip, not a squashed preview.
                    reader.Seek(key * Bucket);
                    using (var session = target.CreateDrawingSession())
                    {
                        // The larger of the two ratios covers the target and crops the overflow. A
                        // 1920x1080 source gives max(0.05, 0.0556) = 0.0556, so it is drawn at
                        // 106.7x60 offset by −5.3 px, trimming both sides.
                        var scale = Math.Max(ThumbWidth / (double)reader.Width, ThumbHeight / (double)reader.Height);
                        var w = reader.Width * scale; var h = reader.Height * scale;
                        session.DrawImage(frame, new Rect((ThumbWidth - w) / 2, (ThumbHeight - h) / 2, w, h), new Rect(0, 0, reader.Width, reader.Height), 1f, CanvasImageInterpolation.Linear);
                    }
                    var pixels = target.GetPixelBytes();
                    ui.TryEnqueue(() => Deliver(key, pixels));
                    // The disk write happens after posting to the UI, so a slow write does not
                    // delay delivery. A failed write only loses the disk copy.
                    if (DiskPath(key) is { } path)
                        try { File.WriteAllBytes(path, pixels); } catch (IOException) { }
                }
                catch (Exception)
                {
                    // Releasing the claim lets a later Request retry the key. The 50 ms pause
                    // keeps a failing decoder from spinning.
                    lock (gate) inFlight.Remove(key);
                    Thread.Sleep(50);
                }
            }
        }
        finally { frame?.Dispose(); target?.Dispose(); reader?.Dispose(); }
    }

    void Deliver(long key, byte[] pixels)
    {
        var bitmap = new WriteableBitmap(ThumbWidth, ThumbHeight);
        // The copy is capped at the buffer's capacity, so a longer array cannot overrun it.
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels, 0, Math.Min(pixels.Length, (int)bitmap.PixelBuffer.Capacity));
        bitmap.Invalidate();
        List<Action<WriteableBitmap>>? callbacks;
        lock (gate)
        {
            inFlight.Remove(key);
            cache[key] = bitmap;
            order.AddLast(key);
            // Eviction follows insertion order. Get and Nearest do not refresh an entry, so the
            // oldest decoded thumbnail leaves first once the cache exceeds 600.
            while (order.Count > MaxCached) { cache.Remove(order.First!.Value); order.RemoveFirst(); }
            waiting.Remove(key, out callbacks);
        }
        // Callbacks run outside the lock, so they may call back into Get or Request.
        if (callbacks is not null) foreach (var callback in callbacks) callback(bitmap);
    }

    /// <summary>One pass over the whole audio: RMS buckets of 960 frames, scaled by the 98th percentile
    /// so loud peaks can't flatten quiet music while clipping still reads maximal. Built off-thread from its own reader.</summary>
    void ComputeEnvelope()
    {
        using var audio = AudioReader.Open(videoPath, 0);
        if (audio is null) return;
        const int step = 960;
        var scratch = new float[step * 2 * EnvelopeRate];
        var values = new List<float>(30_000);
        // The loop treats each read as frames of two interleaved samples, and every 960-frame
        // slice becomes one RMS value. A short last slice divides by its own sample count.
        for (int read; !disposed && (read = audio.Read(scratch)) > 0;)
        {
            for (int i = 0; i < read; i += step)
            {
                int n = Math.Min(step, read - i);
                double sum = 0;
                for (int k = 0; k < n * 2; k++) { float v = scratch[i * 2 + k]; sum += v * v; }
                values.Add((float)Math.Sqrt(sum / Math.Max(1, n * 2)));
            }
        }
        var sorted = values.ToList(); sorted.Sort();
        // Takes the 98th percentile: with 1,000 values the scale is sorted[980]. An empty list
        // falls back to 0.02.
        var scale = sorted.Count > 0 ? sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.98))] : 0.02f;
        // The 0.02 floor stops near-silent audio from being boosted to full height. Values above
        // the scale clamp at 1.
        scale = Math.Max(0.02f, scale);
        var env = values.Select(v => Math.Min(1f, v / scale)).ToArray();
        ui.TryEnqueue(() => { Envelope = env; EnvelopeReady?.Invoke(); });
    }

    public void Dispose()
    {
        disposed = true;
        // One Set for each worker, because each Set releases only one waiter. Each Join waits at
        // most 500 ms, so Dispose can return while a worker is still finishing a decode.
        foreach (var w in workers) wake.Set(); // unblock idle waits
        foreach (var w in workers) w.Join(500);
    }
}
