/*
 * Records a window, a whole display or a cropped screen area into an MP4 with H.264 video and one
 * AAC stream per audio track, using Windows Graphics Capture and a Media Foundation sink writer.
 * The constructor picks the capture item and works out even-sized crop and output dimensions.
 * StartAsync sets up the writer streams, starts capture, and launches a long-running video pump
 * plus one pump per audio track. OnFrameArrived copies or scales each accepted frame into its own
 * texture and queues it with its clock-mapped time, and VideoPump writes those frames onto a fixed
 * 60 fps timeline. StopAsync fixes the end time, stops capture, ends the audio, waits for every
 * pump and then finalizes the file.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.System;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Security.Authorization.AppCapabilityAccess;
using Windows.Storage;
using Alletra.App.Interop;
using Alletra.Core;
using Microsoft.Win32;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using static Vortice.MediaFoundation.MediaFactory;
using System.Threading;
using Vortice.MediaFoundation;
using SharpGen.Runtime;
using Alletra.App.Render;
using Rect = Windows.Foundation.Rect;

#nullable enable

namespace Alletra.App.Recording;

/// <summary>
/// Frames are produced on the capture callback thread and consumed on the video pump thread, and
/// every sink writer call from the pumps is serialized through writeLock.
/// </summary>
internal sealed class ScreenRecorder : IAsyncDisposable
{
    /// <summary>
    /// Read only in StartAsync, so changing it affects the next recording, not one already running.
    /// </summary>
    public static bool CrashSafe { get; set; } = true;

    public const int FrameRate = 60;
    /// <summary>
    /// WaitForEncoder holds the video pump while more than this many video samples are still held
    /// by the encoder.
    /// </summary>
    const int MaxInFlight = 6;

    private readonly Graphics gfx = Graphics.Shared;
    private readonly CaptureTarget target;
    private readonly PauseClock clock;
    private readonly GraphicsCaptureItem item;

    private readonly AudioTrack[] audioTracks;
    private readonly string outputPath;
    private readonly object writeLock = new();
    private readonly List<Task> audioPumps = [];

    private Direct3D11CaptureFramePool? framePool;
    private GraphicsCaptureSession? session;
    private IMFSinkWriter? writer;
    private int videoStream;

    private Task? videoPump;
    private readonly Box? crop;
    /// <summary>
    /// Each queued texture belongs to the queue until VideoPump dequeues it, and it then belongs to
    /// last.
    /// </summary>
    private readonly ConcurrentQueue<(ID3D11Texture2D Texture, double Time)> frames = new();
    private const int QueueCapacity = 6;
    /// <summary>
    /// Time of the last frame accepted, used to drop frames that arrive faster than the target
    /// rate.
    /// </summary>
    private double lastAccepted = double.NegativeInfinity;
    /// <summary>
    /// Newest frame dequeued so far, written again for every timeline slot until a newer frame
    /// replaces it; it is disposed when replaced or in DisposeAsync.
    /// </summary>
    private (ID3D11Texture2D Texture, double Time)? last;
    private volatile bool stopping;

    private readonly bool scaled;
    private readonly Rect sourceRect;
    private SizeInt32 lastSize;

    /// <summary>
    /// VideoPump only writes a slot once the clock is this far past the slot's time, so frames that
    /// arrive slightly late still land in the right slot.
    /// </summary>
    private const double CaptureLatency = 0.04; //40 ms

    public static string LastError { get; set; }
    public int Width { get; }
    public int Height { get; }
    public double? FirstFrameTime { get; private set; }
    public double Duration { get; private set; }
    public event Action<Exception>? Failed;

    public ScreenRecorder(CaptureTarget target, PauseClock clock, AudioTrack[] audioTracks, string outputPath)
    {
        this.target = target;
        this.clock = clock;
        this.audioTracks = audioTracks;
        this.outputPath = outputPath;

        // Only a window target that has a WindowInfo captures that window; every other case,
        // including Area, captures the whole monitor and crops it later.
        item = target.Kind == SourceKind.Window && target.Window is WindowInfo w
            ? Graphics.CaptureItemForWindow(w.Handle)
            : Graphics.CaptureItemForMonitor(target.Display.Handle);

        item.Closed += (_, _) =>
        {
            // A Closed event during shutdown is expected, so a failure is reported only while
            // recording is still running.
            if (!stopping) Failed?.Invoke(new InvalidOperationException(
                target.Kind == SourceKind.Window ? "The window you were recording was closed." : "The display you were recording was disconnected."));
        };

        var size = item.Size;
        int areaWidth, areaHeight;

        if (target.Kind == SourceKind.Area && target.Area is Native.RECT br)
        {
            // The crop is clamped inside the item, is at least 2 px, and its size is rounded down
            // to even, e.g. item width 1920 with Left 1900 and Width 100 gives x 1900 and width
            // Clamp(100, 2, 20) = 20.
            int x = Math.Clamp(br.Left, 0, size.Width - 2);
            int y = Math.Clamp(br.Top, 0, size.Height - 2);
            areaWidth = Math.Clamp(br.Width, 2, size.Width - x) & ~1;
            areaHeight = Math.Clamp(br.Height, 2, size.Height - y) & ~1;
            crop = new Box(x, y, 0, x + areaWidth, y + areaHeight, 1);
        }
        else
        {
            areaWidth = size.Width & ~1; areaHeight = size.Height & ~1;
            // A crop is needed only for odd sizes, e.g. 1921x1080 gets a 1920x1080 box, while
            // 1920x1080 gets null and is copied whole.
            crop = areaWidth != size.Width || areaHeight != size.Height ? new Box(0, 0, 0, areaWidth, areaHeight, 1) : null;
        }

        AreaPixelWidth = areaWidth;
        AreaPixelHeight = areaHeight;
        const int MaxDim = 4096, MaxPixels = 9_437_184;
        // Scale factor that keeps the longer side within 4096 and the pixel count within
        // MaxPixels, and never enlarges, e.g. 5120x2880 gives min(0.8, sqrt(0.64)) = 0.8, so the
        // output is 4096x2304.
        double shrink = Math.Min(1.0, Math.Min(MaxDim / (double)Math.Max(areaWidth, areaHeight), Math.Sqrt(MaxPixels / ((double)areaWidth * areaHeight))));
        Width = shrink < 1 ? (int)(areaWidth * shrink) & ~1 : areaWidth;
        Height = shrink < 1 ? (int)(areaHeight * shrink) & ~1 : areaHeight;
        // Source region in capture coordinates, used as the source rectangle when frames are drawn
        // scaled.
        sourceRect = new Rect(crop?.Left ?? 0, crop?.Top ?? 0, areaWidth, areaHeight);
        scaled = shrink < 1;
    }

    public int AreaPixelWidth { get; }
    public int AreaPixelHeight { get; }

    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    /// <summary>
    /// Packs two 32-bit values into the UINT64 form Media Foundation uses for sizes and ratios,
    /// e.g. Pack(1920, 1080) = 1920 &lt;&lt; 32 | 1080; the cast through uint stops a negative low
    /// value from sign-extending.
    /// </summary>
    static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    public async Task StartAsync()
    {
        MediaFoundation.EnsureStarted();
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        // Crash-safe: fragmented MP4 writes moof fragments as it records, so a killed
        // process leaves (mostly) playable video instead of a file with no index.
        using (var attrs = MFCreateAttributes(5))
        {
            attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, true);
            attrs.Set(SinkWriterAttributeKeys.D3DManager, MediaFoundation.DeviceManager!);
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, true);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype,
                CrashSafe ? TranscodeContainerTypeGuids.Fmpeg4 : TranscodeContainerTypeGuids.Mpeg4);
            // The D3D device manager lets the writer take the GPU textures wrapped in WriteVideo
            // directly.
            writer = MFCreateSinkWriterFromURL(outputPath, null!, attrs);
        }

        using (var video = MFCreateMediaType())
        using (var raw = MFCreateMediaType())
        {
            video.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            video.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            // Target bitrate comes from Bitrate using the output size.
            video.Set(MediaTypeAttributeKeys.AvgBitrate, Bitrate(Width, Height));
            video.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            video.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
            video.Set(MediaTypeAttributeKeys.FrameRate, Pack(FrameRate, 1));
            video.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            // H.264 High profile.
            video.Set(MediaTypeAttributeKeys.Mpeg2Profile, (uint)100);
            video.Set(MediaTypeAttributeKeys.MaxKeyframeSpacing, (uint)FrameRate); // GOP 1s
            videoStream = writer!.AddStream(video);

            raw.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            raw.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32);
            raw.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            raw.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
            raw.Set(MediaTypeAttributeKeys.FrameRate, Pack(FrameRate, 1));
            raw.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            // Input is uncompressed ARGB32 at the output size, and the writer encodes it to the
            // H.264 type above.
            writer.SetInputMediaType(videoStream, raw, null!);
        }

        var streams = new List<(AudioTrack track, int stream)>();
        foreach (var track in audioTracks)
        {
            // Each track gets an AAC output and a 16-bit, 48 kHz stereo PCM input, and its stream
            // index is kept for its pump.
            using var aac = MFCreateMediaType();
            using var pcm = MFCreateMediaType();

            aac.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            aac.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
            aac.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            aac.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
            aac.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            // 24000 bytes per second is 192 kbps of AAC.
            aac.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 24000u);
            aac.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 1u);
            aac.Set(MediaTypeAttributeKeys.AacPayloadType, 0u);
            aac.Set(MediaTypeAttributeKeys.AacAudioProfileLevelIndication, 0x29u);
            int stream = writer!.AddStream(aac);

            pcm.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            pcm.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
            pcm.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            pcm.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
            pcm.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            // Four bytes per frame (2 channels x 2 bytes), so 48000 x 4 = 192000 bytes per second.
            pcm.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
            pcm.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 192000u);
            writer.SetInputMediaType(stream, pcm, null!);

            streams.Add((track, stream));
        }

        // Must come after every AddStream and SetInputMediaType call, and capture starts only
        // after it so no sample reaches the writer before it is writing.
        writer!.BeginWriting();

        lastSize = item.Size; //Used for resizeing
        // A free-threaded pool raises FrameArrived on a worker thread; with only two buffers, each
        // frame has to be copied out before the pool reuses it.
        framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(gfx.WinRTDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        framePool.FrameArrived += OnFrameArrived;
        session = framePool.CreateCaptureSession(item);
        // Both properties are checked first because older systems lack them.
        if (ApiInformation.IsPropertyPresent(typeof(GraphicsCaptureSession).FullName, nameof(GraphicsCaptureSession.IsCursorCaptureEnabled)))
            session.IsCursorCaptureEnabled = false;
        if (ApiInformation.IsPropertyPresent(typeof(GraphicsCaptureSession).FullName, nameof(GraphicsCaptureSession.IsBorderRequired)))
            try { await GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless); session.IsBorderRequired = false; } catch { }

        session.StartCapture();
        // Both kinds of pump run on dedicated threads because they loop with sleeps until stopped.
        videoPump = Task.Factory.StartNew(VideoPump, TaskCreationOptions.LongRunning);
        foreach (var (track, stream) in streams)
            audioPumps.Add(Task.Factory.StartNew(() => AudioPump(track, stream), TaskCreationOptions.LongRunning));
    }

    /// <summary>
    /// Five bits per pixel, clamped to 8–40 Mbps, e.g. 1920x1080 gives 10,368,000 and 1280x720
    /// (4,608,000) is raised to 8,000,000.
    /// </summary>
    internal static uint Bitrate(int w, int h) => (uint)Math.Clamp((long)w * h * 5, 8_000_000, 40_000_000);

    void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame is null || stopping) return;

        // Frames the clock cannot map to a recording time are dropped.
        double? eventSeconds = clock.Map(frame.SystemRelativeTime.TotalSeconds);
        if (eventSeconds is not double seconds) return;

        // A frame is accepted only if it is at least 1/60 s minus 2 ms (about 14.67 ms) after the
        // previous one and the queue has room.
        if (seconds - lastAccepted < (1.0 / FrameRate - 2e-3) || frames.Count >= QueueCapacity) return; // pool recycles the backing buffer; must copy now
        lastAccepted = seconds;

        // A fresh texture per accepted frame, sized to the output.
        ID3D11Texture2D texture = gfx.CreateTexture(Width, Height, BindFlags.RenderTarget | BindFlags.ShaderResource);
        if (scaled)
        {
            var canvas = gfx.Canvas;
            using var target = Graphics.WrapRenderTarget(canvas, Graphics.SurfaceFrom(texture));
            using var source = Graphics.WrapBitmap(canvas, frame.Surface);
            using var dl = target.CreateDrawingSession();
            dl.Clear(Microsoft.UI.Colors.Black);
            // Fills the whole output with the source area using cubic filtering, after clearing to
            // black.
            dl.DrawImage(source, new Rect(0, 0, Width, Height), sourceRect, 1, CanvasImageInterpolation.HighQualityCubic);
        }
        else
        {
            using var src = Graphics.TextureFrom(frame.Surface);
            var cs = frame.ContentSize;

            gfx.WithContext(ctx =>
            {
                // Uses the crop if it fits the current content; otherwise copies Width x Height
                // from the top left if the content is big enough; otherwise clears to black and
                // copies whatever is present, which covers a window that shrank before the pool
                // was recreated.
                if (crop is Box b && b.Right <= cs.Width && b.Bottom <= cs.Height) 
                    ctx.CopySubresourceRegion(texture, 0, 0, 0, 0, src, 0, b);
                else if (cs.Width >= Width && cs.Height >= Height) 
                    ctx.CopySubresourceRegion(texture, 0, 0, 0, 0, src, 0, new Box(0, 0, 0, Width, Height, 1));
                else
                {
                    using var rtv = gfx.Device.CreateRenderTargetView(texture);
                    ctx.ClearRenderTargetView(rtv, new Vortice.Mathematics.Color4(0, 0, 0, 1));
                    ctx.CopySubresourceRegion(texture, 0, 0, 0, 0, src, 0,
                        new Box(0, 0, 0, Math.Min(cs.Width, Width), Math.Min(cs.Height, Height), 1));
                }
            });
        }

        // The first accepted frame sets the origin of every audio track, so audio timestamps share
        // video time zero.
        FirstFrameTime ??= seconds;
        if (FirstFrameTime == seconds)
            foreach (var track in audioTracks) track.SetOrigin(seconds);

        frames.Enqueue((texture, seconds)); 

        // Only windows change size; the pool is recreated at the new content size so later frames
        // are not cut to the old one.
        if (target.Kind == SourceKind.Window)
        {
            var newSize = frame.ContentSize;
            if (newSize.Width != lastSize.Width || newSize.Height != lastSize.Height)
            {
                lastSize = newSize;
                sender.Recreate(gfx.WinRTDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, newSize);
            }
        }
    }

    /// <summary>
    /// End of the recording relative to FirstFrameTime, NaN until StopAsync or VideoPump sets it,
    /// and read with Volatile because both threads write it.
    /// </summary>
    double EndAt => Volatile.Read(ref endAtField);
    double endAtField = double.NaN;

    /// <summary>
    /// Slot n of the timeline is n/60 seconds after the first frame, and each slot receives the
    /// newest frame whose time is not past it.
    /// </summary>
    void VideoPump()
    {
        try
        {
            long count = 0;
            while (true)
            {
                if (FirstFrameTime is not double t0) { if (stopping) return; Thread.Sleep(2); continue; }

                double want = count / (double)FrameRate, endAt = EndAt;
                // Covers StopAsync running before any frame arrived: the end is then fixed here
                // from the current clock.
                if (stopping && double.IsNaN(endAt)) Volatile.Write(ref endAtField, endAt = clock.MapClamped(Native.Now()) - t0);
                if (!double.IsNaN(endAt) && want > endAt) return;

                // While recording, a slot waits until the clock is CaptureLatency past it or while
                // the clock yields no time; after stopping, the remaining slots are written
                // without waiting.
                if (!stopping && (clock.Map(Native.Now()) is not double clockNow || clockNow - t0 < want + CaptureLatency)) { Thread.Sleep(2); continue; }

                // Every queued frame at or before the slot is taken and only the newest is kept,
                // e.g. frames at 5 ms and 12 ms both precede the 16.67 ms slot, so the 5 ms one is
                // disposed.
                while (frames.TryPeek(out var head) && head.Time - t0 <= want + 1e-6 && frames.TryDequeue(out var f))
                { var prev = last; last = f; prev?.Texture.Dispose(); }

                // Before any frame has been dequeued, slots are skipped without writing a sample.
                if (last is not (var tex, _)) { count++; continue; }

                Duration = want;
                WaitForEncoder();
                WriteVideo(tex, want);
                count++;
            }
        }
        catch (Exception ex) { LastError = ex.ToString(); Failed?.Invoke(ex); }
    }

    /// <summary>
    /// Waits at most 50 x 2 ms (about 100 ms) and then writes anyway.
    /// </summary>
    void WaitForEncoder()
    {
        for (int i = 0; i < 50 && Volatile.Read(ref inFlight) > MaxInFlight; i++) Thread.Sleep(2);
    }

    /// <summary>
    /// One callback, created once and shared by all samples, lowers inFlight when the pipeline
    /// releases a tracked sample.
    /// </summary>
    SampleReleased? released;
    int inFlight;

    void WriteVideo(ID3D11Texture2D texture, double seconds)
    {
        using var buffer = MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, texture, 0, false);
        // Length is set explicitly as 4 bytes per pixel at the output size.
        buffer.CurrentLength = Width * Height * 4; // argb32 width*4 pitch

        MFCreateTrackedSample(out IMFTrackedSample tracked).CheckError(); using var drop = tracked;
        using var sample = tracked.QueryInterface<IMFSample>();
        released ??= new SampleReleased(() => Interlocked.Decrement(ref inFlight));
        Interlocked.Increment(ref inFlight);
        tracked.SetAllocator(released, null!);

        sample.AddBuffer(buffer);
        // Times are in 100 ns units; 166_666 is about 1/60 s.
        sample.SampleTime = (long)(seconds * 10_000_000);
        sample.SampleDuration = 166_666;
        lock (writeLock) { writer!.WriteSample(videoStream, sample); }
    }

    void AudioPump(AudioTrack track, int stream)
    {
        try
        {
            long framesWritten = 0;
            while (true)
            {
                // Before taking data, the track is padded up to the current clock time when the
                // clock yields one.
                if (clock.Map(Native.Now()) is double clockNow) track.PadToClock(clockNow);

                var data = track.Take(out double time, out bool end, ref framesWritten);

                if (data is not null)
                {
                    using var buffer = MFCreateMemoryBuffer(data.Length);
                    buffer.Lock(out nint ptr, out _, out _);
                    Marshal.Copy(data, 0, ptr, data.Length);
                    buffer.Unlock();

                    buffer.CurrentLength = data.Length;
                    using var sample = MFCreateSample();
                    sample.AddBuffer(buffer);
                    sample.SampleTime = (long)(time * 10_000_000);
                    // Bytes / 4 gives frames, e.g. 19,200 bytes is 4,800 frames, 0.1 s, 1,000,000
                    // units.
                    sample.SampleDuration = (long)((data.Length / 4.0) / 48000 * 10_000_000);
                    lock (writeLock) { writer!.WriteSample(stream, sample); }
                    continue;
                }

                // The pump exits only when the track has no data left and has ended; otherwise it
                // polls every 10 ms.
                if (end) return;
                Thread.Sleep(10);
            }
        }
        catch (Exception ex) { LastError = ex.ToString(); Failed?.Invoke(ex); }
    }

    public async Task StopAsync()
    {
        // The end time is fixed before stopping is set, so VideoPump stops at this moment rather
        // than when it notices the flag.
        if (FirstFrameTime is double t0) Volatile.Write(ref endAtField, clock.MapClamped(Native.Now()) - t0);

        stopping = true;
        // Disposing the session and pool stops further FrameArrived callbacks.
        session?.Dispose();
        framePool?.Dispose();
        foreach (var track in audioTracks)
        {
            // Padding 0.1 s past now and then ending each track lets its pump drain everything and
            // exit.
            if (FirstFrameTime is double) track.PadToClock(clock.MapClamped(Native.Now()) + 0.1);
            track.End();
        }
        // OfType drops a null videoPump when StartAsync never reached it.
        await Task.WhenAll(audioPumps.Append(videoPump!).OfType<Task>().ToArray());

        // The writer field is cleared before Finalize, so a second call does not finalize again.
        var w = writer; if (w != null) { writer = null; using (w) w.Finalize(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Leftover queued textures and the last frame are released once all pumps have ended.
        if (!stopping) await StopAsync();
        while (frames.TryDequeue(out var f)) f.Texture.Dispose();
        last?.Texture.Dispose(); last = null;
    }
}
