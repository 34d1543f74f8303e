using System.Runtime.InteropServices;
using System.Threading.Channels;
using Alletra.App.Interop;
using Alletra.App.Render;
using Alletra.Core;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Alletra.App.Recording;

/// <summary>
/// Webcam -> H.264 track for the editor-built Picture-in-Picture overlay.
/// One source reader delivers RGB32 frames. They feed a scaled preview and,
/// while recording, the sink writer, which encodes them to H.264.
/// </summary>
internal sealed class CameraRecorder : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public int FrameRate { get; }
    /// <summary>
    /// Latest preview frame (top-down BGRA, at most <see cref="PreviewWidth"/>
    /// px wide unless the camera is narrower). Delivered on the capture thread -
    /// nothing behind it may touch the UI.
    /// </summary>
    public event Action<byte[], int, int>? PreviewFrame;

    /// <summary>The preview thumbnail is 480 px wide - 320 is too small to judge what you are shooting.</summary>
    public const int PreviewWidth = 480;
    public event Action<string>? Failed;
    /// <summary>Frames delivered by the reader.</summary>
    public long FramesSeen { get; private set; }

    /// <summary>
    /// The gap between our QPC clock and the camera's own timestamps, measured
    /// on the capture thread on the first frame and on every fifteenth frame
    /// after it. Zero until the first frame arrives.
    /// </summary>
    public double ClockOffset { get; private set; }

    private readonly IMFMediaSource source;
    private readonly IMFSourceReader reader;
    private readonly object gate = new();
    private Thread? thread;
    private volatile bool running;
    private readonly int stride;
    private readonly bool bottomUp;

    IMFSinkWriter? writer;
    int writerStream;
    PauseClock? clock;
    Func<double?>? origin;
    double? firstMapped;
    double? lastMapped;
    long written;

    public CameraRecorder(string deviceId)
    {
        MediaFoundation.EnsureStarted();

        // Device by symbolic link, not index.
        using (var attrs = MediaFactory.MFCreateAttributes(2))
        {
            attrs.Set(CaptureDeviceAttributeKeys.SourceType,
                CaptureDeviceAttributeKeys.SourceTypeVidcap);
            attrs.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, deviceId);
            source = MediaFactory.MFCreateDeviceSource(attrs)!;
        }

        // hardware processing MUST be on - it is what ConvertToContiguousBuffer
        // relies on to hand back plain CPU memory. Enabling it was always
        // accompanied by DXVA; only the DXVA flag is turned off.
        using var srAttrs = MediaFactory.MFCreateAttributes(2);
        srAttrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, true);
        srAttrs.Set(SourceReaderAttributeKeys.DisableDxva, true);
        reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, srAttrs)!;

        // The camera's native mode with the highest score: modes up to 1080p
        // come first, then modes of at least 29 fps, then the largest frame.
        IMFMediaType? best = null;
        long bestScore = -1;
        // GetNativeMediaType throws once the index passes the last mode, so the exception ends the
        // enumeration rather than signalling a failure.
        for (int i = 0; ; i++)
        {
            IMFMediaType type;
            try
            {
                type = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, i);
            }
            catch (SharpGenException) { break; }
            ulong fs = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            // FrameSize packs width in the high 32 bits and height in the low 32, e.g. 1920x1080
            // is (1920 << 32) | 1080.
            int w = (int)(fs >> 32), h = (int)(fs & 0xFFFFFFFF);
            ulong fr = type.GetUInt64(MediaTypeAttributeKeys.FrameRate);
            // FrameRate is numerator over denominator in the same packing, e.g. 30000/1001 gives
            // 29.97 fps; a zero denominator counts as 0 fps.
            double fps = (fr & 0xFFFFFFFF) == 0 ? 0 : (double)(fr >> 32) / (uint)(fr & 0xFFFFFFFF);
            // The bands are weighted so no frame size can outrank them: 1L << 40 beats 1L << 32
            // plus any area, and 1L << 32 beats any area up to 4096x4096. A 1080p30 mode scores
            // 2^40 + 2^32 + 2,073,600 and beats a 4K mode at 30 fps, which scores 2^32 +
            // 8,294,400.
            long score = (w <= 1920 && h <= 1080 ? 1L << 40 : 0)
                       + (fps >= 29 ? 1L << 32 : 0) + (long)w * h;

            // Strictly greater, so among equal scores the first mode reported wins.
            if (score > bestScore)
            {
                best?.Dispose();
                best = type;
                bestScore = score;
            }
            else type.Dispose();
        }
        if (best == null) throw new InvalidOperationException("The camera reports no video modes.");

        // The native mode is set first so the RGB32 type below converts from that size and rate
        // rather than from the reader's default.
        reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, best);
        var frameSize = best.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        var frameRate = best.GetUInt64(MediaTypeAttributeKeys.FrameRate);
        best.Dispose();

        // Convert to RGB32 (BGRA) so the preview can be read in software; the same frames feed preview and file.
        using var rgb = MediaFactory.MFCreateMediaType();
        rgb.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        rgb.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
        rgb.Set(MediaTypeAttributeKeys.FrameSize, frameSize);
        rgb.Set(MediaTypeAttributeKeys.FrameRate, frameRate);
        reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, rgb);

        // Width, height and rate are read back from the type the reader accepted, not taken from
        // the request.
        using var cur = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
        var fsz = cur.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        Width = (int)(fsz >> 32);
        Height = (int)(fsz & 0xFFFFFFFF);
        var rate = cur.GetUInt64(MediaTypeAttributeKeys.FrameRate);
        // A missing rate falls back to 30; otherwise it is rounded, so 29.97 becomes 30.
        FrameRate = (rate & 0xFFFFFFFF) == 0 ? 30 : (int)Math.Round((double)(rate >> 32) / (uint)(rate & 0xFFFFFFFF));

        // Row stride, so the preview reads the BGRA rows correctly.
        try { stride = (int)cur.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
        catch (SharpGenException) { stride = Width * 4; }
        // A negative default stride marks a bottom-up image; CopyScaled flips rows on that flag.
        bottomUp = stride < 0;
        stride = Math.Abs(stride);
        if (stride == 0) stride = Width * 4;  // the converter may not report a stride
    }

    public void Start()
    {
        if (running) return;
        running = true;
        thread = new Thread(Loop) { IsBackground = true, Name = "Alletra camera", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    void Loop()
    {
        byte[]? previewBuf = null;
        double lastPreview = 0;
        // This allocation is discarded straight away and has no effect.
        _ = new byte[0];

        try
        {
            while (running)
            {
                var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, SourceReaderControlFlag.None,
                    out int _, out var flags, out long ts);
                var nowWall = Native.Now();
                // End of stream reports through Failed and ends the thread; a null sample (for
                // example a stream tick) is skipped.
                if ((flags & SourceReaderFlag.EndOfStream) != 0) { Failed?.Invoke("The camera stopped."); return; }
                if (sample is null) continue;

                using (sample)
                {
                    FramesSeen++;

                    // The camera's clock does not follow ours. The offset is
                    // taken from single frames (the first and every fifteenth)
                    // rather than from a filter.
                    double camTime = ts / 10_000_000.0;
                    if (FramesSeen == 1 || FramesSeen % 15 == 0)
                        ClockOffset = nowWall - camTime;

                    // Preview: nearest-neighbour downscale to top-down BGRA, at most 15 times a second.
                    var onFrame = PreviewFrame;
                    if (onFrame is not null && nowWall - lastPreview >= 1.0 / 15.0)
                    {
                        lastPreview = nowWall;
                        // Step is an integer divisor, so the preview is at most 480 wide only when
                        // the camera is wider than 480: 1920 gives step 4 and 480x270; 1280 gives
                        // step 2 and 640x360; 640 gives step 1 and 640 px.
                        int step = Math.Max(1, Width / PreviewWidth);
                        int pw = Width / step, ph = Height / step;
                        // The buffer is reused across frames and the same array is handed to every
                        // event, so a subscriber that keeps it past the call sees it overwritten.
                        if (previewBuf is null || previewBuf.Length != pw * ph * 4) previewBuf = new byte[pw * ph * 4];
                        CopyScaled(sample, previewBuf, pw, ph, step);
                        onFrame(previewBuf, pw, ph);
                    }

                    // Recording: the frame is restamped on the screen recording's clock.
                    lock (gate)
                        if (recording && writer is not null)
                            WriteFrame(sample, camTime);
                }
            }
        }
        catch (Exception ex) { if (running) Failed?.Invoke(ex.Message); }
    }

    unsafe void CopyScaled(IMFSample sample, byte[] dest, int pw, int ph, int step)
    {
        using var buf = sample.ConvertToContiguousBuffer()!;
        buf.Lock(out nint pData, out _, out _);
        try
        {
            byte* data = (byte*)pData;
            fixed (byte* dst = dest)
            {
                for (int y = 0; y < ph; y++)
                {
                    int srcY = y * step;
                    int row = bottomUp ? Height - 1 - srcY : srcY;   // bottom-up rows are read in top-down order
                    uint* srcRow = (uint*)(data + (long)row * stride);
                    uint* dstRow = (uint*)(dst + (long)y * pw * 4);
                    for (int x = 0; x < pw; x++)
                    {
                        uint px = srcRow[x * step];
                        // RGB32 leaves the fourth byte undefined, so alpha is forced to 255.
                        dstRow[x] = px | 0xFF000000u;
                    }
                }
            }
        }
        finally { buf.Unlock(); }
    }

    // ----------------------------------------------------- webcam on video
    public void StartRecording(string path, PauseClock clock, Func<double?> screenOrigin)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

        using var attrs = MediaFactory.MFCreateAttributes(4);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, true);
        attrs.Set(SinkWriterAttributeKeys.DisableThrottling, true);
        // CrashSafe selects fragmented MP4, which stays readable if the process dies before
        // Finalize.
        attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, ScreenRecorder.CrashSafe ? TranscodeContainerTypeGuids.Fmpeg4 : TranscodeContainerTypeGuids.Mpeg4);
        var w = MediaFactory.MFCreateSinkWriterFromURL(path, null, attrs)!;

        // H.264 output at even dimensions.
        int stream;
        using (var outType = MediaFactory.MFCreateMediaType())
        {
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            outType.Set(MediaTypeAttributeKeys.AvgBitrate, 10_000_000u);
            outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            // H.264 needs even dimensions, so odd ones drop one pixel (1281 becomes 1280); the
            // input type keeps the full size.
            outType.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)(uint)(Width & ~1) << 32) | (uint)(Height & ~1));
            outType.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)(uint)FrameRate << 32) | 1UL);
            outType.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1UL << 32) | 1UL);
            outType.Set(MediaTypeAttributeKeys.Mpeg2Profile, (uint)eAVEncH264VProfile.High);
            // A keyframe at least every two seconds.
            outType.Set(MediaTypeAttributeKeys.MaxKeyframeSpacing, (uint)(FrameRate * 2));
            stream = w.AddStream(outType);
        }

        using (var inType = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
            w.SetInputMediaType(stream, inType, null);

        w.BeginWriting();
        // Every field is set before recording becomes true, so the capture thread never sees a
        // writer with a stale clock or origin.
        lock (gate)
        {
            this.clock = clock;
            origin = screenOrigin;
            lastMapped = firstMapped = null;
            written = 0;
            writer = w;
            writerStream = stream;
            recording = true;
        }
    }

    void WriteFrame(IMFSample sample, double wall)
    {
        // Frames are dropped until the screen recording has an origin, and also when the pause
        // clock cannot map the time, for example while paused.
        if (origin?.Invoke() is not { } s0) return;
        if (clock!.Map(wall + ClockOffsetForMapping) is not { } mapped) return;
        // Frames that map before the screen's origin are dropped, so the camera track never starts
        // ahead of the screen.
        if (mapped < s0) return;

        firstMapped ??= mapped;
        // Stamps are relative to the first written frame, so the file starts at 0;
        // StopRecordingAsync returns the offset from the screen's origin for the editor to line
        // the track up.
        var rel = mapped - firstMapped.Value;
        // Equal stamps are dropped as well as earlier ones, so stamps strictly increase.
        if (lastMapped is { } last && rel <= last) return;   // writers reject backwards stamps

        sample.SampleTime = (long)(rel * 10_000_000);
        // Every sample gets the nominal duration, e.g. 333,333 units at 30 fps, whatever the real
        // spacing.
        sample.SampleDuration = (long)(10_000_000.0 / FrameRate);
        writer!.WriteSample(writerStream, sample);
        lastMapped = rel;
        written++;
    }

    /// <summary>
    /// Offset added to a frame's camera timestamp before it is mapped onto the
    /// pause clock.
    /// </summary>
    double ClockOffsetForMapping => 0;

    public async Task<double?> StopRecordingAsync()
    {
        IMFSinkWriter? w;
        double? first, screenStart;
        long count;
        // The writer is taken under the gate so the capture thread cannot write to it once it
        // leaves here.
        lock (gate)
        {
            recording = false;
            w = writer; writer = null;
            first = firstMapped;
            screenStart = origin?.Invoke();
            count = written;
        }
        if (w is null) return null;

        // Finalize can block while the encoder drains, so it runs off the caller's thread.
        await Task.Run(() =>
        {
            try
            {
                // A writer that received no frames is not finalised.
                if (count > 0) w.Finalize();
            }
            catch (Exception) { }
            finally { w.Dispose(); }
        });

        // How far after the screen's origin the camera's first frame landed.
        return count > 0 && first is { } f && screenStart is { } s0 ? Math.Max(0, f - s0) : null;
    }

    bool recording;

    public void Dispose()
    {
        running = false;
        // The join is bounded, so a ReadSample that never returns cannot hang disposal; the source
        // is still shut down after it.
        try { thread?.Join(1500); } catch (Exception) { }
        lock (gate) { recording = false; writer?.Dispose(); writer = null; }
        try { source.Shutdown(); } catch (Exception) { }
        reader.Dispose();
        source.Dispose();
    }
}
