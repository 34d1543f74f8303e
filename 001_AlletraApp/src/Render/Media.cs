using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using Vortice.Mathematics;
using Alletra.App.Interop;
using Alletra.App.Transcription;
using Alletra.Core;

namespace Alletra.App.Render;

/// <summary>
/// Media Foundation video decoding onto the shared D3D11 device. Frames come out as
/// ordinary ARGB textures (the device manager lets Media Foundation decode on the same
/// adapter Alletra renders with), so a source clip is just another texture in the frame.
/// </summary>
internal static class MediaFoundation
{
    /// <summary>
    /// Media Foundation is started once per process, on first demand, and a failed startup throws
    /// from every later use rather than being retried.
    /// </summary>
    private static readonly Lazy<bool> started = new(() =>
    {
        MediaFactory.MFStartup(true).CheckError();
        return true;
    });

    private static readonly object gate = new();
    private static IMFDXGIDeviceManager? manager;

    public static void EnsureStarted() => _ = started.Value;

    /// <summary>One manager, bound to the shared device, for every decoder to hand frames around in.</summary>
    public static IMFDXGIDeviceManager DeviceManager
    {
        get
        {
            lock (gate)
            {
                if (manager is not null) return manager;
                EnsureStarted();
                manager = MediaFactory.MFCreateDXGIDeviceManager();
                // Binding the manager to the shared device is what lets decoded frames be copied
                // straight into textures Alletra renders with; a manager on another device would
                // hand over textures this context can't read.
                manager.ResetDevice(Graphics.Shared.Device).CheckError();
                return manager;
            }
        }
    }

    /// <summary>Length of the open reader's media, or 0 where the format gives no answer.</summary>
    public static double Duration(IMFSourceReader reader)
    {
        // The duration comes in 100-ns units, so dividing by 1e7 gives seconds: 600,000,000 ticks
        // is 60 s. Formats with no duration throw here and report 0.
        try { return Convert.ToInt64(reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, PresentationDuration).Value) / 1e7; }
        catch (Exception) { return 0; }
    }

    // MF_PD_DURATION, 100-ns units.
    private static readonly Guid PresentationDuration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}

/// <summary>
/// One video, decoded forward through Media Foundation into a shared texture.
/// <para>
/// Forward seeks within a second of the picture on screen read on until they reach their target;
/// backward seeks and longer jumps rewind first. Advanced video processing has the reader hand
/// over ARGB frames whatever the file's own format.
/// </para>
/// </summary>
internal sealed class VideoReader : IDisposable
{
    // Sizes the files declare about themselves rather than what an encoder padded them to:
    // a sample is stored with its dimensions rounded up to a macroblock, and the real size
    // travels here. MF_MT_FRAME_SIZE stays the coded size either way.
    private static readonly Guid VideoRotation = new("c380465d-2271-428c-9b83-ecea3b4a85c1");
    private static readonly Guid MinimumDisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    private static readonly Guid GeometricAperture = new("66758743-7e5f-400d-980a-aa8596c85696");

    private readonly Graphics gfx = Graphics.Shared;
    private readonly IMFSourceReader reader;
    private double frameTime = double.NaN;
    /// <summary>A frame read ahead of the one on screen, shown once playback reaches it.</summary>
    private double pendingTime = double.NaN;
    private bool ended;
    private int offsetX, offsetY;
    private IMFSample? pending, shown;

    public int Width { get; }
    public int Height { get; }
    public double Duration { get; }
    /// <summary>Quarter-turns the file asks for, from its rotation metadata.</summary>
    public int Rotation { get; }
    /// <summary>File time of the decoded picture — NaN while there isn't one.</summary>
    public double FrameTime => frameTime;
    public ID3D11Texture2D Frame { get; }

    public VideoReader(string path)
    {
        MediaFoundation.EnsureStarted();
        using var attributes = MediaFactory.MFCreateAttributes(3);
        attributes.Set(SourceReaderAttributeKeys.D3DManager, MediaFoundation.DeviceManager);
        attributes.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, true);
        reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
        // Every other stream is deselected so the reader doesn't buffer audio it will never be
        // asked for.
        reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
        reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);

        using (var type = MediaFactory.MFCreateMediaType())
        {
            type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32);
            reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);

            using var actual = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
            // The frame size packs width into the high 32 bits and height into the low 32:
            // 1920×1088 is (1920 << 32) | 1088.
            var size = actual.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            Width = (int)(size >> 32);
            Height = (int)(size & uint.MaxValue);
            // The picture the camera meant, when it isn't the whole coded frame.
            if (Aperture(actual) is var (offX, offY, width, height))
            {
                offsetX = offX;
                offsetY = offY;
                Width = width;
                Height = height;
            }
        }

        Duration = MediaFoundation.Duration(reader);

        try
        {
            // The stream's native type still declares its rotation — the decoder delivers the
            // upright picture, so this tells the pipeline what orientation it came out of.
            using var native = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, 0);
            // Rotation is stored in degrees; 270 becomes 3 quarter-turns, and the modulo folds 360
            // back to 0. Streams without the attribute throw and keep 0.
            Rotation = (int)(native.GetUInt32(VideoRotation) / 90 % 4);
        }
        catch (Exception) { }

        // The texture is sized to the displayed picture, not the coded one, so the copy below
        // crops into it.
        Frame = gfx.CreateTexture(Width, Height, BindFlags.ShaderResource | BindFlags.RenderTarget);
    }

    /// <summary>
    /// The crop a file declares, in coded pixels: an offset into the frame, and the size meant
    /// to be shown. Media Foundation reports it as an MFVideoArea (two offsets in 16.16 fixed
    /// point, then width and height), under the minimum display aperture or else the geometric one.
    /// </summary>
    private static (int OffsetX, int OffsetY, int Width, int Height)? Aperture(IMFMediaType type)
    {
        foreach (var key in new[] { MinimumDisplayAperture, GeometricAperture })
        {
            try
            {
                var blob = type.GetBlob(key);
                // An MFVideoArea is 16 bytes; anything shorter can't hold both offsets and the
                // size, so that key is skipped.
                if (blob is null || blob.Length < 16) continue;
                // Each offset is a 16.16 fixed-point value whose whole part sits in the upper two
                // bytes, read here and the fractional part dropped.
                int x = BitConverter.ToInt16(blob, 2), y = BitConverter.ToInt16(blob, 6);
                int width = BitConverter.ToInt32(blob, 8), height = BitConverter.ToInt32(blob, 12);
                if (width > 0 && height > 0) return (x, y, width, height);
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Puts the picture at movie time <paramref name="t"/>. Forward reads continue from the
    /// current decoder position until they reach <paramref name="t"/>; backward reads rewind first.
    /// The display keeps the last good frame whenever an exact source frame isn't ready yet.
    /// </summary>
    public bool Seek(double t)
    {
        // Negative times clamp to the start, since the decoder has nothing before zero.
        t = Math.Max(0, t);
        // Still before the read-ahead frame, or past the last one there is: what's on screen is right.
        if (!double.IsNaN(frameTime) && t >= frameTime
            && (pending is not null && t < pendingTime || pending is null && ended))
            return true;

        // Backwards, or more than a second ahead, rewinds; a short step forward just keeps decoding.
        if (double.IsNaN(frameTime) || t < frameTime || t > frameTime + 1)
        {
            // A buffered read-ahead belongs to the old position. Drop it and seek the decoder.
            pending?.Dispose();
            pending = null;
            // SetCurrentPosition takes 100-ns units; 2.5 s is 25,000,000. Decoders land on a
            // keyframe at or before it, which is why the loop below reads on to the target.
            reader.SetCurrentPosition((long)(t * 1e7));
            ended = false;
            // NaN marks that nothing decoded since the seek is on screen yet, which changes how
            // the first sample below is treated.
            frameTime = double.NaN;
        }

        while (true)
        {
            if (ended)
            {
                // A read-ahead frame past the end is the last one there is.
                if (pending is not null) Show();
                // False only when the stream ended before any frame was ever shown.
                return !double.IsNaN(frameTime);
            }

            var produced = reader.ReadSample(SourceReaderIndex.FirstVideoStream, SourceReaderControlFlag.None, out _, out var flags, out long timestampTicks);
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                produced?.Dispose();
                ended = true;
                continue;
            }
            // A null sample without end-of-stream is a gap or a format change; reading again is
            // all there is to do.
            if (produced is null) continue;
            double sampleTime = timestampTicks / 1e7;
            if (pending is null)
            {
                pending = produced;
                pendingTime = sampleTime;
                // Not there yet, or a picture is already on screen: keep reading.
                if (sampleTime <= t || !double.IsNaN(frameTime)) continue;
                Show();
                return true;
            }

            // A forwards read crossing the target: the frame held back is the one to show,
            // and the new one waits as the read-ahead.
            if (sampleTime > t)
            {
                Show();
                // The sample past the target is kept rather than disposed, so the next short step
                // forward can show it without decoding again.
                pending = produced;
                pendingTime = sampleTime;
                return true;
            }
            // A closer one along the way: drop the older one and keep reading.
            pending.Dispose();
            pending = produced;
            pendingTime = sampleTime;
        }
    }

    private void Show()
    {
        Copy(pending!);
        frameTime = pendingTime;
        // The shown sample stays alive until replaced; its texture may be the one the copy just
        // read from.
        shown?.Dispose();
        shown = pending;
        pending = null;
    }

    private void Copy(IMFSample sample)
    {
        using var buffer = sample.GetBufferByIndex(0);
        using var projection = buffer.QueryInterfaceOrNull<IMFDXGIBuffer>();
        // Samples not backed by a DXGI buffer are skipped, leaving the previous picture in Frame.
        if (projection is null) return;

        using var texture = new ID3D11Texture2D(projection.GetResource(typeof(ID3D11Texture2D).GUID));
        uint subresource = projection.SubresourceIndex;
        // The box crops the coded frame to the aperture: offset (0, 4) with 1920×1080 copies rows
        // 4 to 1083.
        var region = new Box(offsetX, offsetY, 0, offsetX + Width, offsetY + Height, 1);
        gfx.WithContext(context =>
        {
            context.CopySubresourceRegion(Frame, 0, 0, 0, 0, texture, subresource, region);
            // Flushing makes the copy go out before the reader reuses the decoder's surface for a
            // later sample.
            context.Flush();
        });
    }

    public void Dispose()
    {
        // Held samples are released before the reader, since they belong to its decoder.
        pending?.Dispose();
        shown?.Dispose();
        reader.Dispose();
        Frame.Dispose();
    }
}

/// <summary>
/// A source clip's audio, decoded forward through Media Foundation to 48 kHz stereo float,
/// to be mixed into the export — video sources carry their own, and speech enhancement has
/// no business applying only to standalone voice recordings.
///
/// <para>Decoding is on demand: Read pulls decoded samples up to what the caller asks for,
/// stops there, and resumes on the next call, so an export holds the same frame of memory
/// it did before this existed.</para>
/// </summary>
internal sealed class AudioReader : IAudioSource, IDisposable
{
    public const int Rate = 48000;

    private readonly IMFSourceReader reader;
    private readonly int stream;
    private float[] carry = Array.Empty<float>();
    private int carryOffset;     // floats of carry already handed out
    private long position;       // frames produced by Read, counted from the last seek's position
    private bool ended;
    private long skipUntil;      // output frame the next decoded sample is trimmed up to after a seek

    public double Duration { get; }

    /// <summary>Opens the video's audio — stream <paramref name="track"/> of its audio streams, counted from the last — or null if the file has none or won't open.</summary>
    public static AudioReader? Open(string path, int track)
    {
        try { return new AudioReader(path, track); }
        catch (Exception problem)
        {
            // Null says there's no audio, which for a video is mostly true — a reel with a
            // stream nothing opens is the other case, and that one keeps its reason.
            LastError = problem.Message;
            return null;
        }
    }

    /// <summary>What the last failed open said, so a file that won't decode can say why.</summary>
    public static string? LastError { get; private set; }

    private AudioReader(string path, int track)
    {
        Alletra.App.Render.MediaFoundation.EnsureStarted();
        reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        try
        {
        reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
        var audio = new List<int>();
        // Streams are probed by index until one doesn't exist; the cap of 16 bounds the probe for
        // files with many streams.
        for (int i = 0; i < 16; i++)
        {
            IMFMediaType type;
            try { type = reader.GetCurrentMediaType(i); }
            catch (SharpGen.Runtime.SharpGenException) { break; }
            using (type)
                if (type.GetGUID(MediaTypeAttributeKeys.MajorType) == MediaTypeGuids.Audio) audio.Add(i);
        }
        // Track counts back from the last audio stream: with three audio streams at indices 1, 2,
        // 3, track 0 is index 3 and track 2 is index 1.
        int selected = track >= 0 && track < audio.Count ? audio[audio.Count - 1 - track] : -1;
        if (selected < 0) throw new InvalidOperationException("No such audio track.");
        stream = selected;
        reader.SetStreamSelection(stream, true);

        using var want = MediaFactory.MFCreateMediaType();
        want.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        want.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float);
        want.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
        want.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)Rate);
        want.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 32u);
        // One frame is two 32-bit floats, 8 bytes, so a second at 48 kHz is 384,000 bytes.
        want.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 8u);
        want.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, Rate * 8u);
        // Media Foundation's resampler and channel mixer convert whatever the file carries into
        // this format.
        reader.SetCurrentMediaType(stream, want);

        Duration = Alletra.App.Render.MediaFoundation.Duration(reader);
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    public void Seek(double seconds)
    {
        reader.SetCurrentPosition((long)(Math.Max(0, seconds) * 1e7));
        carry = Array.Empty<float>(); carryOffset = 0;
        // Position becomes an output frame number: 1.5 s is 72,000.
        position = (long)Math.Round(Math.Max(0, seconds) * Rate);
        ended = false;
        // The first sample after a seek usually starts before the asked-for time; trimming up to
        // here keeps the output aligned to the seek point.
        skipUntil = position;
    }

    public int Read(Span<float> dest)
    {
        int wanted = dest.Length / 2, produced = 0;
        while (produced < wanted)
        {
            if (carryOffset < carry.Length)
            {
                // Only whole stereo frames move, two floats at a time, so dest's odd trailing
                // float stays untouched.
                int take = Math.Min(wanted - produced, (carry.Length - carryOffset) / 2);
                carry.AsSpan(carryOffset, take * 2).CopyTo(dest[(produced * 2)..]);
                carryOffset += take * 2; produced += take;
                continue;
            }
            if (ended) break;

            var sample = reader.ReadSample(stream, SourceReaderControlFlag.None, out _, out var flags, out long timestampTicks);
            try
            {
                // End of stream can arrive with a last sample, so it is still decoded below before
                // the loop stops.
                if ((flags & SourceReaderFlag.EndOfStream) != 0) ended = true;
                if (sample is null) continue;
                using var buffer = sample.ConvertToContiguousBuffer();
                buffer.Lock(out var memory, out _, out int bytes);
                var fresh = new float[bytes / sizeof(float)];
                Marshal.Copy(memory, fresh, 0, fresh.Length);
                buffer.Unlock();

                // Whole frames only, at the output rate, with a skip for the part of the
                // sample that lands before where the caller asked to start.
                long start = (long)Math.Round(timestampTicks / 1e7 * Rate);
                // A sample starting at frame 71,500 after a seek to 72,000 drops its first 500
                // frames; a sample already past the target skips none, and the clamp stops a skip
                // beyond the sample.
                int skip = (int)Math.Clamp(skipUntil - start, 0, fresh.Length / 2);
                // Trimming applies only once per seek; later samples play whole.
                carry = fresh; carryOffset = skip * 2; skipUntil = 0;
            }
            finally { sample?.Dispose(); }
        }
        position += produced;
        return produced;
    }

    public void Dispose() => reader.Dispose();
}

/// <summary>
/// A standalone voice recording's audio, read as-is: raw 32-bit float frames at 48 kHz,
/// one mono take (what noise removal writes), handed out as stereo.
///
/// <para>Reads go through one reused 64 KB buffer rather than a float at a time.</para>
/// </summary>
internal sealed class RawFloatSource : IAudioSource, IDisposable
{
    private string path;
    private FileStream? file;
    private readonly byte[] bytes;

    public RawFloatSource(string path) { this.path = path; bytes = new byte[64 * 1024]; }

    /// <summary>
    /// The file opens lazily and shares write access, so the copy can be opened while another
    /// handle still has it.
    /// </summary>
    private FileStream File => file ??= new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);

    /// <summary>
    /// One mono float is one frame, 4 bytes, so 2 s seeks to byte 384,000.
    /// </summary>
    public void Seek(double seconds) => File.Seek(Math.Max(0L, (long)Math.Round(seconds * NoiseRemoval.Rate)) * 4, SeekOrigin.Begin);

    public int Read(Span<float> dest)
    {
        int frames = 0, wanted = dest.Length / 2;
        while (frames < wanted)
        {
            // Whole floats only, all through this one buffer — the read length floors to a
            // multiple of 4 so no float straddles two fills.
            int n = File.Read(bytes, 0, Math.Min(bytes.Length, (wanted - frames) * 4) / 4 * 4);
            // Fewer than 4 bytes means end of file, or a trailing partial float that can't make a
            // frame.
            if (n < 4) break;
            for (int i = 0; i + 4 <= n; i += 4)
            {
                float sample = BitConverter.ToSingle(bytes, i);
                // The mono sample is written to both channels so the mixer sees stereo like every
                // other source.
                dest[frames * 2] = sample; dest[frames * 2 + 1] = sample;
                frames++;
            }
        }
        return frames;
    }

    public void Dispose() { file?.Dispose(); file = null; }
}

/// <summary>
/// Noise removal reads from the cleaned copy as readily as the original — the mix is
/// identical sample-for-sample in frame alignment, only the speech itself changed.
/// </summary>
internal static class NoiseRemoval
{
    /// <summary>The speech enhancement model, downloaded on first use.</summary>
    public static readonly SpeechModel Model = new("dpdfnet-48k", "Noise removal", "DPDFNet · full-band speech enhancement",
        "dpdfnet2_48khz_hr.onnx",
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/speech-enhancement-models/dpdfnet2_48khz_hr.onnx",
        10_596_848, false);

    /// <summary>48 kHz mono, 32-bit float — what the model takes.</summary>
    public const int Rate = 48000;

    /// <summary>The bundled helper that runs the model.</summary>
    private static string Helper => Path.Combine(AppContext.BaseDirectory, "tools", "denoise", "AlletraDenoise.exe");

    public static bool Available => File.Exists(Helper);

    /// <summary>
    /// Where a recording's cleaned copy lives — named by everything that could make an older
    /// copy the wrong one, so changed audio or a second attempt at the same take can't reuse
    /// it. Null when the source can't be read.
    /// </summary>
    public static string? PathFor(string source, int track, string bundle)
    {
        try
        {
            var info = new FileInfo(source);
            if (!info.Exists) return null;
            // Length and last-write time in the name make an edited recording miss the cache:
            // "take-0-1048576-1700000000.f32".
            string name = $"{Path.GetFileNameWithoutExtension(source)}-{track}-{info.Length}-{new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()}.f32";
            return Path.Combine(bundle, "cleaned", name);
        }
        catch (Exception overRoad) when (overRoad is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The cleaned copy a recording already has, or null if it hasn't been made.</summary>
    public static string? Cached(string source, int track, string bundle)
    {
        string? destination = PathFor(source, track, bundle);
        return destination is not null && File.Exists(destination) ? destination : null;
    }

    /// <summary>Decodes the recording and streams it through the model, leaving a cached raw float copy — returns its path.</summary>
    public static async Task<string> CleanAsync(string source, int track, string bundle, Action<double> progress, CancellationToken cancel)
    {
        string destination = PathFor(source, track, bundle)
            ?? throw new InvalidOperationException("The recording has no audio to clean.");
        // A cached copy returns before the helper's presence is checked, so cleaned audio still
        // plays where the helper isn't installed.
        if (File.Exists(destination)) return destination;
        if (!Available) throw new InvalidOperationException("Noise removal isn't installed with this copy of Alletra.");
        await SpeechModels.DownloadAsync(Model, cancel);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // The model takes 48 kHz mono, so the take is first decoded to a raw copy of that.
        string raw = destination + ".in";
        try
        {
            // Decoding takes the first 15% of progress, the model the remaining 85%.
            await Task.Run(() => Decode(source, track, raw, p => progress(p * 0.15), cancel), cancel);

            var startInfo = new ProcessStartInfo(Helper, new[] { Model.FilePath, raw, destination + ".out" })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Couldn't start noise removal.");
            // Some processes exit or deny access before the priority can be set; that failure is
            // harmless to the run.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (InvalidOperationException) { }
            using var stop = cancel.Register(() => { try { process.Kill(entireProcessTree: true); } catch (Exception) { } });
            // Standard error is drained concurrently so a chatty helper can't fill its pipe and
            // stall while this waits on standard output.
            var error = process.StandardError.ReadToEndAsync();
            string? line;
            while (true)
            {
                // A model that goes quiet without dying would hold this call — and the busy
                // lock — forever, so a stretch without a single progress line is treated as
                // the hang it is rather than waited out.
                using var quiet = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                quiet.CancelAfter(TimeSpan.FromMinutes(3));
                // The three-minute window restarts for every line, so only silence that long
                // counts as a hang, not a long run.
                try { line = await process.StandardOutput.ReadLineAsync(quiet.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                    throw new TimeoutException("Noise removal stopped answering.");
                }
                if (line is null) break;
                if (line.StartsWith("progress ", StringComparison.Ordinal)
                    && double.TryParse(line[9..], System.Globalization.CultureInfo.InvariantCulture, out double done))
                    progress(0.15 + done * 0.85);
            }
            // Past the last line the helper is finishing up, which reports no progress; the exit
            // wait carries its own bound so cancelling through here stays reachable.
            using (var exitBound = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                exitBound.CancelAfter(TimeSpan.FromSeconds(30));
                try { await process.WaitForExitAsync(exitBound.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    // A helper killed after the 30-second bound then fails the exit-code check
                    // below, so its error surfaces rather than a timeout.
                    try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                }
            }
            cancel.ThrowIfCancellationRequested();
            if (process.ExitCode != 0 || !File.Exists(destination + ".out"))
            {
                string message = (await error).Trim();
                throw new InvalidOperationException(message.Length > 0 ? message : "Noise removal stopped unexpectedly.");
            }
            // The finished copy only appears under its real name once complete, so Cached never
            // sees half-written output.
            File.Move(destination + ".out", destination, overwrite: true);
        }
        finally
        {
            // The decoded input and any partial output are removed on every path, success, failure
            // or cancellation.
            try { File.Delete(raw); File.Delete(destination + ".out"); }
            catch (IOException) { }
        }

        // The destination name carries size and modified date, so a cleaned copy of a changed
        // take can't be reused — and the last take's cleaned copy is this session's, not an
        // orphan either, so older copies of the same take are removed as this one lands.
        string taken = $"{Path.GetFileNameWithoutExtension(source)}-{track}-";
        // The pattern matches every cleaned copy of this source name and track, so only the one
        // just made survives.
        foreach (string path in Directory.EnumerateFiles(Path.GetDirectoryName(destination)!, taken + "*.f32").Where(f => f != destination))
            try { File.Delete(path); } catch (IOException) { }
        return destination;
    }

    /// <summary>Writes the take's audio as raw 32-bit float frames, mono, at 48 kHz.</summary>
    private static void Decode(string source, int track, string raw, Action<double> progress, CancellationToken cancel)
    {
        using var reader = AudioReader.Open(source, track) ?? throw new InvalidOperationException("The recording has no audio to clean.");
        using var output = new FileStream(raw, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
        // One second of stereo at a time: 96,000 floats.
        var pcm = new float[2 * Rate];             // stereo decode, reused across reads
        var bytes = new byte[Rate * 4];            // mono output buffer, reused across reads
        // Durations under a second, including the 0 reported when unknown, count as one second so
        // progress never divides by zero.
        double duration = Math.Max(1, reader.Duration);
        long done = 0;
        int frames;
        while ((frames = reader.Read(pcm)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            for (int i = 0; i < frames; i++)
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), (pcm[i * 2] + pcm[i * 2 + 1]) * 0.5f);
            output.Write(bytes, 0, frames * 4);
            done += frames;
            progress(Math.Min(1, done / (double)Rate / duration));
        }
    }
}
