/*
 * Captures one audio stream, either a WASAPI endpoint or a WAV file replayed by FileWaveIn, and
 * turns each packet into interleaved stereo float at 48 kHz before handing it to the AudioTrack.
 * The factory methods build the IWaveIn and return null when the device cannot be opened, and
 * Start begins delivery. Each DataAvailable callback runs OnData, which stamps the arrival time,
 * decodes the packet and updates the peak meter. It then maps the time onto the PauseClock,
 * resamples if the device rate differs, and pushes the result. FileWaveIn paces file bytes on a
 * background thread so packets arrive at the format's real-time rate.
 */
using System.Threading;
using Alletra.Core;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace Alletra.App.Recording;

/// <summary>
/// One capture stream (mic or system loopback) normalized to 48 kHz stereo
/// float, timestamped on the shared <see cref="PauseClock"/> timeline and
/// pushed straight into its <see cref="AudioTrack"/>. Also publishes a peak
/// level meter for the UI.
/// </summary>
internal sealed class AudioSource : IDisposable
{
    private const int OutRate = 48000;

    private readonly IWaveIn capture;
    private readonly AudioTrack track;
    private readonly PauseClock clock;
    private readonly WdlResampler? resampler;
    private readonly int inRate;
    private readonly int inChannels;
    private readonly bool isFloat;

    public float Level { get; private set; }
    public event Action<float>? LevelChanged;
    public event SamplesHandler? Samples;
    public delegate void SamplesHandler(ReadOnlySpan<float> stereo, double start);
    private float[] scratch = Array.Empty<float>();

    private AudioSource(IWaveIn capture, AudioTrack track, PauseClock clock)
    {
        this.capture = capture;
        this.track = track;
        this.clock = clock;
        var wf = capture.WaveFormat;
        inRate = wf.SampleRate;
        inChannels = wf.Channels;
        // Only 32-bit Extensible and IeeeFloat formats are read as float; every other format is
        // decoded as 16-bit integer PCM.
        isFloat = wf.Encoding == WaveFormatEncoding.IeeeFloat
                  || (wf.Encoding == WaveFormatEncoding.Extensible && wf.BitsPerSample == 32);
        if (inRate != OutRate)
        {
            resampler = new WdlResampler();
            resampler.SetMode(true, 2, false, 0, 0);
            resampler.SetFilterParms(0.98f, 0.707f);
            // Feed mode makes ResamplePrepare take a count of input frames rather than wanted
            // output frames.
            resampler.SetFeedMode(true);
            resampler.SetRates(inRate, OutRate);
        }
        capture.DataAvailable += OnData;
    }

    /// <param name="deviceId">WASAPI device id, or null for the system default.</param>
    public static AudioSource? Microphone(string? deviceId, AudioTrack track, PauseClock clock)
    {
        if (DeviceFakes.MicrophoneFile is { } file) return new AudioSource(new FileWaveIn(file), track, clock);
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = deviceId is null
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : enumerator.GetDevice(deviceId);
            return new AudioSource(new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 50), track, clock);
        }
        catch
        {
            return null;                     // no usable mic
        }
    }

    public static AudioSource? SystemAudio(AudioTrack track, PauseClock clock)
    {
        if (DeviceFakes.SystemFile is { } file) return new AudioSource(new FileWaveIn(file), track, clock);
        try
        {
            return new AudioSource(new WasapiLoopbackCapture(), track, clock);
        }
        catch
        {
            return null;
        }
    }

    public void Start() => capture.StartRecording();

    public void Stop()
    {
        try { capture.StopRecording(); } catch { /* device already gone */ }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        var arrival = Interop.Native.Now();
        // Math.Max guards against a zero BlockAlign, and integer division drops any trailing
        // partial frame.
        var inFrames = e.BytesRecorded / Math.Max(1, capture.WaveFormat.BlockAlign);
        if (inFrames == 0) return;

        // Decode to stereo float at the input rate, and track the peak.
        var stereo = new float[inFrames * 2];
        float peak = 0f;
        for (int i = 0; i < inFrames; i++)
        {
            float l, r;
            if (isFloat)
            {
                l = BitConverter.ToSingle(e.Buffer, i * inChannels * sizeof(float));
                // Mono input is copied to both channels, and channels beyond the second are
                // skipped by the stride.
                r = inChannels > 1 ? BitConverter.ToSingle(e.Buffer, (i * inChannels + 1) * sizeof(float)) : l;
            }
            else
            {
                // Dividing by 32768 maps the Int16 range -32768..32767 onto -1.0 to just under
                // 1.0.
                l = BitConverter.ToInt16(e.Buffer, i * inChannels * 2) / 32768f;
                r = inChannels > 1 ? BitConverter.ToInt16(e.Buffer, (i * inChannels + 1) * 2) / 32768f : l;
            }
            stereo[i * 2] = l;
            stereo[i * 2 + 1] = r;
            peak = Math.Max(peak, Math.Max(Math.Abs(l), Math.Abs(r)));
        }

        Level = peak;
        LevelChanged?.Invoke(peak);

        var rawStart = clock.Map(arrival);
        // When Map yields no time the packet is dropped, but the level meter above has already
        // been updated.
        if (rawStart is not { } start) return;

        if (resampler is null)
        {
            track.Push(stereo, start);
            // With no resampler the input rate is already 48 kHz, so inFrames / OutRate is the
            // packet duration. Samples gets the start moved back by that amount, so 480 frames
            // arrive 10 ms before the pushed time.
            Samples?.Invoke(stereo, start - inFrames / (double)OutRate);
            return;
        }

        // This is the output capacity in frames with 8 frames of headroom. For example, 441 frames
        // at 44.1 kHz gives ceil(480) + 8 = 488 frames, or 976 floats.
        var grow = (int)Math.Ceiling(inFrames * OutRate / (double)inRate) + 8;
        var got = resampler.ResamplePrepare(inFrames, 2, out var buf, out var bufOffset);
        // ResamplePrepare may accept fewer frames than offered, so the copy is capped at got
        // frames to stay inside its buffer.
        Array.Copy(stereo, 0, buf, bufOffset, Math.Min(stereo.Length, got * 2));
        // scratch only grows and is reused, so the span given to Push and Samples is overwritten
        // by the next packet.
        if (scratch.Length < grow * 2) scratch = new float[grow * 2];
        var outN = resampler.ResampleOut(scratch, 0, got, grow, 2);
        track.Push(scratch.AsSpan(0, outN * 2), start);
        Samples?.Invoke(scratch.AsSpan(0, outN * 2), start - outN / (double)OutRate);
    }

    public void Dispose()
    {
        // The handler is detached first so no further packet is processed while the device is
        // stopping and being disposed.
        capture.DataAvailable -= OnData;
        Stop();
        capture.Dispose();
    }
}

/// <summary>
/// Real-time-paced stand-in for a WASAPI capture device: reads a WAV file and
/// delivers its data unchanged in 10 ms packets on a dedicated thread — so e2e
/// tests exercise the same packet scheduling and clock mapping as a real
/// device, without one.
/// </summary>
internal sealed class FileWaveIn : IWaveIn, IDisposable
{
    private readonly byte[] data;
    private Thread? thread;
    /// <summary>
    /// volatile makes the capture thread see StopRecording clearing the flag.
    /// </summary>
    private volatile bool running;

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public FileWaveIn(string path)
    {
        using var reader = new WaveFileReader(path);
        WaveFormat = reader.WaveFormat;
        data = new byte[reader.Length];
        int offset = 0;
        // Reads until the buffer is full or the reader returns nothing, because a single Read may
        // return fewer bytes.
        while (offset < data.Length)
        {
            var n = reader.Read(data, offset, data.Length - offset);
            if (n <= 0) break;
            offset += n;
        }
    }

    public void StartRecording()
    {
        running = true;
        thread = new Thread(() =>
        {
            // The packet size is rounded down to whole frames. At 48 kHz stereo float, 384000 /
            // 100 = 3840 bytes, which is 480 frames.
            var packet = WaveFormat.AverageBytesPerSecond / 100 / WaveFormat.BlockAlign * WaveFormat.BlockAlign;      // 10 ms
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long played = 0;
            while (running)
            {
                // These are the bytes due by wall-clock time since start, rounded down to whole
                // frames.
                var owed = (long)(sw.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond) / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
                // If the thread fell behind, several packets are sent back to back until it
                // catches up.
                while (played + packet <= owed && running)
                {
                    var chunk = new byte[packet];
                    // Past the end of the file the chunk stays zero-filled, so silence keeps
                    // arriving until the thread is stopped.
                    if (played < data.Length)
                        Array.Copy(data, played, chunk, 0, (int)Math.Min(packet, data.Length - played));
                    played += packet;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(chunk, packet));
                }
                Thread.Sleep(5);
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }) { IsBackground = true, Name = "Alletra fake audio" };
        thread.Start();
    }

    public void StopRecording()
    {
        running = false;
        // The wait for the thread to finish is capped at one second.
        thread?.Join(1000);
    }

    public void Dispose() => StopRecording();
}
