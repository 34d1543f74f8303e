/*
 * Takes a microphone recording through a countdown, a capture pass and a muted playback run, then
 * turns the captured samples into a timeline clip. Start opens the default communications
 * microphone, counts down, opens a mono 16-bit WAV writer and starts playback. OnData runs on the
 * capture thread, writing samples and raising the shared volatile peak. A 50 ms UI timer reads and
 * resets that peak into Level and calls Stop once playback halts or nears the end. Stop measures
 * the take from the frames written, tears down through Cleanup, and either deletes a too-short
 * file or inserts an AudioClip.
 */
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Alletra.App.Recording;

/// <summary>
/// Records the microphone over playback - so the voice lands against what's on screen -
/// into a WAV in the project's `audio/` folder, then places it as an audio clip at the
/// playhead on a free audio track. Playback runs muted while recording and the take
/// stops when playback stops or reaches the end; a 3-2-1 countdown precedes the take.
/// </summary>
internal sealed class VoiceoverRecorder
{
    private readonly DispatcherQueue ui = DispatcherQueue.GetForCurrentThread();
    private WasapiCapture? capture;
    private WaveFileWriter? writer;
    private UiTimer? meter;
    private string? path;
    private double startTime;
    private long samples;
    private volatile float peak;
    private EditorModel? model;

    public bool Recording { get; private set; }
    public int? Countdown { get; private set; }

    /// Peak of the last 50 ms, 0-1, for the meter.
    public float Level { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// During the countdown Countdown is set but Recording is still false, so a press then does
    /// nothing and cannot start a second take.
    /// </summary>
    public void Toggle(EditorModel model)
    {
        if (Recording)
        {
            Stop();
        }
        else if (Countdown == null)
        {
            // Start is not awaited; its failures reach the user as toasts rather than exceptions.
            _ = Start(model);
        }
    }

    private async Task Start(EditorModel model)
    {
        this.model = model;
        MMDevice device;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch (Exception e)
        {
            model.ShowToast("No microphone found. Connect one, or check that Windows lets Alletra use it in Settings › Privacy & security › Microphone.");
            return;
        }

        foreach (var c in new[] { 3, 2, 1 })
        {
            Countdown = c;
            Changed?.Invoke();
            await Task.Delay(800);
        }

        Countdown = null;
        var audioDir = Path.Combine(model.Bundle.Folder, "audio");
        Directory.CreateDirectory(audioDir);
        // The file name uses the first six hex digits of a new GUID to keep names distinct within
        // the folder.
        path = Path.Combine(audioDir, $"voiceover-{Guid.NewGuid().ToString("N")[..6]}.wav");
        try
        {
            // This uses event-driven capture with a 50 ms buffer, so OnData receives roughly 50 ms
            // of audio per call.
            capture = new WasapiCapture(device, true, 50);
            var src = capture.WaveFormat;
            // The writer keeps the device's sample rate but always uses mono 16-bit, which is why
            // OnData mixes the channels down.
            writer = new WaveFileWriter(path, new WaveFormat(src.SampleRate, 16, 1));
            capture.DataAvailable += OnData;
            capture.StartRecording();
        }
        catch (Exception e)
        {
            Cleanup();
            Changed?.Invoke();
            model.ShowToast("The microphone couldn't start recording. Check that it's connected and not in use by another app.");
            return;
        }

        // The clip is anchored to the playhead as it stands before playback starts.
        startTime = model.Playhead;
        samples = 0;
        model.Preview.Muted = true;
        // Rate 1 keeps timeline seconds equal to real seconds of speech.
        model.SetPlaybackRate(1);
        if (!model.IsPlaying)
        {
            model.TogglePlay();
        }

        Recording = true;
        Changed?.Invoke();
        meter = UiTimers.CreateWeakTimer(ui);
        meter.Interval = TimeSpan.FromMilliseconds(50);
        meter.Tick += (_, _) =>
        {
            var p = peak;
            // peak holds the maximum across all capture callbacks since the last tick and is reset
            // here.
            peak = 0;
            // For example, p = 0.1 gives -20 dB and a Level of 0.6, while silence floors at -100
            // dB and clamps to 0.
            var db = 20 * Math.Log10(Math.Max(p, 1e-5)); // −50…0 dB for a readable meter
            Level = (float)Math.Clamp((db + 50) / 50, 0, 1);
            Changed?.Invoke();
            if (!model.IsPlaying || model.Playhead >= model.Duration - 0.05)
            {
                Stop();
            }
        };

        meter.Start();
    }

    /// Capture thread: convert whatever the device gives (16-bit or 32-bit float, any
    /// channel count) to mono 16-bit at the device's rate and write it down.
    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (writer == null || capture == null)
        {
            return;
        }

        var fmt = capture.WaveFormat;
        var isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat || (fmt.Encoding == WaveFormatEncoding.Extensible && fmt.BitsPerSample == 32);
        var bytesPerCh = fmt.BitsPerSample / 8;
        // For example, stereo float has a BlockAlign of 8, so 3840 bytes make 480 frames. Math.Max
        // guards against a zero BlockAlign.
        var frames = e.BytesRecorded / Math.Max(1, fmt.BlockAlign);
        var localPeak = 0f;
        for (var f = 0; f < frames; f++)
        {
            float v = 0;
            for (var ch = 0; ch < fmt.Channels; ch++)
            {
                var off = f * fmt.BlockAlign + ch * bytesPerCh;
                v += isFloat ? BitConverter.ToSingle(e.Buffer, off)
                    : bytesPerCh == 2 ? BitConverter.ToInt16(e.Buffer, off) / 32768f : 0;
            }

            v /= fmt.Channels;
            localPeak = Math.Max(localPeak, Math.Abs(v));
            // The clamp keeps the average within the range the 16-bit writer can hold.
            writer.WriteSample(Math.Clamp(v, -1f, 1f));
        }

        samples += frames;
        peak = Math.Max(peak, localPeak);
    }

    public void Stop()
    {
        if (!Recording || model == null)
        {
            return;
        }

        // For example, 96,000 frames at 48 kHz make 2 seconds.
        var seconds = (double)samples / (capture?.WaveFormat.SampleRate ?? 48_000);
        var placedPath = path;
        var m = model;
        // The meter stops first so that no later tick calls Stop again.
        meter?.Stop();
        // Disposing the writer finishes the WAV file before it is deleted or placed.
        Cleanup();
        if (m.IsPlaying)
        {
            m.TogglePlay();
        }

        m.Preview.Muted = false;
        Recording = false;
        Level = 0;
        Changed?.Invoke();
        if (placedPath == null)
        {
            return;
        }

        if (seconds <= 0.3) // a stray click of Record…
        {
            try { File.Delete(placedPath); } catch (IOException) { }

            return;
        }

        var clip = new AudioClip
        {
            Kind = AudioKind.Voice,
            Name = "Voiceover",
            File = $"audio/{Path.GetFileName(placedPath)}",
            Start = startTime,
            Duration = Math.Min(seconds, Math.Max(0.1, m.Duration - startTime)),
            SourceDuration = seconds,
            Duck = false,
        };
        clip.Track = m.Editor.FreeAudioTrack(clip.Start, clip.End);
        m.Editor.InsertAudio(clip);
        m.Select(m.Editor.Selection);
        m.LoadWaveform(clip);
        m.ShowToast("Voiceover added");
    }

    private void Cleanup()
    {
        try
        {
            // A failure here is swallowed so that both objects are still disposed and cleared.
            capture?.StopRecording();
        }
        catch (Exception) { }

        capture?.Dispose();
        capture = null;
        writer?.Dispose();
        writer = null;
    }
}
