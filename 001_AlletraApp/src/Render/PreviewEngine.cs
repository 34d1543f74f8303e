using System.Diagnostics;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Rect = Windows.Foundation.Rect;

namespace Alletra.App.Render;

/// <summary>The editor's live picture and sound: export's Compositor into a swap chain, its AudioMixer through WASAPI.</summary>
internal sealed class PreviewEngine : IDisposable
{
    private readonly ProjectBundle bundle;
    private readonly CanvasDevice device = Interop.Graphics.Shared.Canvas;
    private readonly VideoReader reader;
    private readonly CanvasBitmap source;
    private readonly Compositor compositor;
    private readonly object gate = new(), audioGate = new();
    private readonly AutoResetEvent wake = new(false);
    private readonly Stopwatch clock = new();
    private readonly Thread renderThread;
    private TimeMap map;

    private CanvasSwapChainPanel? panel;
    private CanvasSwapChain? swapChain;
    private CanvasRenderTarget? frame;
    private double panelWidth, panelHeight, panelScale = 1, quality = 1;
    private bool resize;

    private double playhead, clockOrigin, rate = 1;
    private double? skim;
    private volatile bool playing, disposed;
    private long frames;
    private long lastAmbient = -1;

    private readonly List<(IAudioSource Source, string Kind)> tracks = new();
    private readonly SoundBank sounds = new();
    private List<SoundSpec> soundSpecs = [];
    private AudioMixer? mixer;
    private RawFloatSource? cleanVoice;
    private WasapiOut? output;
    private long audioFrame;

    /// <summary>Playback ran to the end on its own. Raised on the render thread.</summary>
    public event Action? ReachedEnd;
    /// <summary>A 64×36 BGRA thumbnail of the picture, about twice a second, for the canvas glow.</summary>
    public event Action<byte[]>? AmbientFrame;

    /// <summary>Silences the mix (a voiceover records over the playing video).</summary>
    public bool Muted { get; set; }

    public PreviewEngine(ProjectBundle bundle, FramePlanner planner, TimeMap map)
    {
        this.bundle = bundle;
        this.map = map;
        reader = new VideoReader(bundle.VideoPath);
        source = Interop.Graphics.WrapBitmap(device, Interop.Graphics.SurfaceFrom(reader.Frame));
        compositor = new Compositor(planner, bundle.Folder) { NeedsRedraw = Invalidate };
        // One reader per recorded channel; with none listed, one microphone channel is assumed.
        var channels = bundle.Input.AudioChannels ?? new List<string> { "microphone" };
        for (int i = 0; i < channels.Count; i++)
            if (AudioReader.Open(bundle.VideoPath, i) is { } a) tracks.Add((a, channels[i]));
        BuildMixer(planner.Style);
        renderThread = new Thread(RenderLoop) { IsBackground = true, Name = "Alletra preview" };
        renderThread.Start();
    }

    public int VideoWidth => reader.Width;
    public int VideoHeight => reader.Height;
    public bool IsPlaying => playing;

    /// <summary>Where playback is, in edit seconds.</summary>
    public double Playhead => playing ? Math.Min(map.Duration, clockOrigin + clock.Elapsed.TotalSeconds * rate) : playhead;

    /// <summary>The time on screen: the skim position while skimming, else the playhead.</summary>
    public double CurrentTime => skim ?? Playhead;

    /// <summary>Shows the preview in this panel, replacing any panel before it.</summary>
    public void Attach(CanvasSwapChainPanel target)
    {
        if (panel != null) panel.SizeChanged -= OnPanelSize;
        panel = target;
        panelWidth = target.ActualWidth;
        panelHeight = target.ActualHeight;
        lock (gate)
        {
            swapChain?.Dispose();
            swapChain = new CanvasSwapChain(device, (float)Math.Max(1, panelWidth), (float)Math.Max(1, panelHeight), 96);
            resize = true;
        }
        target.SwapChain = swapChain;
        target.SizeChanged += OnPanelSize;
        Invalidate();
    }

    private void OnPanelSize(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        panelWidth = e.NewSize.Width;
        panelHeight = e.NewSize.Height;
        panelScale = panel?.XamlRoot?.RasterizationScale ?? 1;
        resize = true;
        Invalidate();
    }

    /// <summary>A new plan (an edit or a style change): the picture and the mix follow it.</summary>
    public void Update(FramePlanner planner, TimeMap next)
    {
        compositor.Update(planner);
        map = next;
        lock (audioGate)
        {
            BuildMixer(planner.Style);
        }
        if (!playing) playhead = Math.Min(playhead, map.Duration);
        Invalidate();
    }

    public void SetSounds(List<SoundSpec> specs)
    {
        lock (audioGate)
        {
            soundSpecs = specs;
            mixer?.SetSounds(sounds.Open(specs));
        }
    }

    /// <summary>The noise-cleaned microphone in place of the raw one, or null for the raw one.</summary>
    public void SetCleanVoice(string? path)
    {
        lock (audioGate)
        {
            cleanVoice?.Dispose();
            cleanVoice = path is null ? null : new RawFloatSource(path);
            mixer?.SetCleanMicrophone(cleanVoice);
        }
    }

    public void TogglePlay()
    {
        if (playing) Pause();
        else Play();
    }

    private void Play()
    {
        // Play at the end starts again from the top.
        if (playhead >= map.Duration - 0.05) playhead = 0;
        lock (audioGate) audioFrame = (long)(playhead * AudioMixer.Rate);
        clockOrigin = playhead;
        clock.Restart();
        playing = true;
        StartAudio();
        Invalidate();
    }

    public void Pause()
    {
        if (!playing) return;
        playhead = Playhead;
        playing = false;
        clock.Stop();
        try { output?.Pause(); } catch (Exception) { }
        Invalidate();
    }

    public void Seek(double t)
    {
        t = Math.Clamp(t, 0, map.Duration);
        playhead = t;
        if (playing)
        {
            clockOrigin = t;
            clock.Restart();
            lock (audioGate) audioFrame = (long)(t * AudioMixer.Rate);
        }
        Invalidate();
    }

    /// <summary>Shows another instant without moving the playhead; null goes back to it.</summary>
    public void Skim(double? t)
    {
        skim = t is { } v ? Math.Clamp(v, 0, map.Duration) : null;
        Invalidate();
    }

    public void SetRate(double r)
    {
        if (playing) { clockOrigin = Playhead; clock.Restart(); }
        rate = r;
    }

    /// <summary>A fraction of the panel's pixels to draw at (1 full, 0.5 half).</summary>
    public void SetQuality(double scale)
    {
        quality = scale;
        resize = true;
        Invalidate();
    }

    public void ReleaseSubscribers()
    {
        ReachedEnd = null;
        AmbientFrame = null;
    }

    /// <summary>For tests: the preview's draw size and how many frames it has drawn.</summary>
    public string TestInfo()
    {
        var size = frame?.Size;
        return $"preview {size?.Width ?? 0:0}x{size?.Height ?? 0:0} q{quality:0.##} frames {Interlocked.Read(ref frames)}{(playing ? " playing" : "")}";
    }

    /// <summary>For tests: the loudest sample the mix has between two edit times.</summary>
    public double TestPeak(double from, double to)
    {
        lock (audioGate)
        {
            if (mixer is null || to <= from) return 0;
            var buffer = new float[(int)Math.Ceiling((to - from) * AudioMixer.Rate) * 2];
            mixer.Mix((long)(from * AudioMixer.Rate), buffer);
            // The next playback read starts where playback is, not where this probe left off.
            audioFrame = (long)(Playhead * AudioMixer.Rate);
            return buffer.Length == 0 ? 0 : buffer.Max(Math.Abs);
        }
    }

    private void Invalidate() { if (!disposed) wake.Set(); }

    private void BuildMixer(StyleConfig style)
    {
        mixer = new AudioMixer(map, style, tracks, bundle.Input.Clicks);
        mixer.SetSounds(sounds.Open(soundSpecs));
        mixer.SetCleanMicrophone(cleanVoice);
    }

    private void StartAudio()
    {
        try
        {
            if (output is null)
            {
                output = new WasapiOut(AudioClientShareMode.Shared, 60);
                output.Init(new MixProvider(this));
            }
            output.Play();
        }
        catch (Exception e)
        {
            // No output device: the picture still plays, silently.
            CrashLog.Write("preview audio", e);
            output?.Dispose();
            output = null;
        }
    }

    /// <summary>Fills the device's buffer from the mix at the playback position.</summary>
    private int ReadAudio(float[] buffer, int offset, int count)
    {
        var dest = buffer.AsSpan(offset, count);
        lock (audioGate)
        {
            int outFrames = count / 2;
            if (!playing || Muted || mixer is null) { dest.Clear(); audioFrame += (long)(outFrames * rate); return count; }
            if (rate == 1)
            {
                mixer.Mix(audioFrame, dest);
                audioFrame += outFrames;
                return count;
            }
            // Another speed takes the nearest sample of a longer or shorter stretch of the mix.
            int inFrames = Math.Max(1, (int)Math.Round(outFrames * rate));
            var mixed = new float[inFrames * 2];
            mixer.Mix(audioFrame, mixed);
            for (int i = 0; i < outFrames; i++)
            {
                int j = Math.Min(inFrames - 1, (int)(i * rate));
                dest[i * 2] = mixed[j * 2];
                dest[i * 2 + 1] = mixed[j * 2 + 1];
            }
            audioFrame += inFrames;
            return count;
        }
    }

    private void RenderLoop()
    {
        while (!disposed)
        {
            // About 60 frames a second while playing; paused, only when woken.
            wake.WaitOne(playing ? 16 : Timeout.Infinite);
            if (disposed) break;
            if (playing && Playhead >= map.Duration)
            {
                playhead = map.Duration;
                playing = false;
                clock.Stop();
                try { output?.Pause(); } catch (Exception) { }
                ReachedEnd?.Invoke();
            }
            try { Draw(CurrentTime); }
            catch (Exception e) { CrashLog.Write("preview frame", e); }
        }
    }

    private void Draw(double t)
    {
        lock (gate)
        {
            if (disposed || swapChain is null) return;
            int W = Math.Max(1, (int)Math.Round(panelWidth * panelScale * quality));
            int H = Math.Max(1, (int)Math.Round(panelHeight * panelScale * quality));
            if (resize || frame is null)
            {
                resize = false;
                swapChain.ResizeBuffers(W, H);
                frame?.Dispose();
                frame = new CanvasRenderTarget(device, W, H, 96);
            }
            reader.Seek(map.ToSource(t));
            using (var ds = frame.CreateDrawingSession())
                compositor.Draw(ds, source, reader.Width, reader.Height, t, W, H);
            using (var ds = swapChain.CreateDrawingSession(Colors.Transparent))
                ds.DrawImage(frame, new Rect(0, 0, W, H), frame.Bounds);
            swapChain.Present();
            Interlocked.Increment(ref frames);
            Ambient();
        }
    }

    private void Ambient()
    {
        // Twice a second is enough for a glow that crossfades over a second.
        var now = Environment.TickCount64;
        if (AmbientFrame is null || frame is null || lastAmbient >= 0 && now - lastAmbient < 500) return;
        lastAmbient = now;
        using var small = new CanvasRenderTarget(device, 64, 36, 96);
        using (var ds = small.CreateDrawingSession())
            ds.DrawImage(frame, new Rect(0, 0, 64, 36), frame.Bounds);
        AmbientFrame?.Invoke(small.GetPixelBytes());
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        playing = false;
        wake.Set();
        renderThread.Join(1000);
        if (panel != null) panel.SizeChanged -= OnPanelSize;
        try { output?.Dispose(); } catch (Exception) { }
        lock (gate)
        {
            frame?.Dispose();
            swapChain?.Dispose();
            swapChain = null;
            compositor.Dispose();
            source.Dispose();
            reader.Dispose();
        }
        lock (audioGate)
        {
            sounds.Dispose();
            cleanVoice?.Dispose();
            foreach (var (track, _) in tracks) ((IDisposable)track).Dispose();
        }
        wake.Dispose();
    }

    /// <summary>The mix as NAudio's float stereo stream.</summary>
    private sealed class MixProvider(PreviewEngine engine) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(AudioMixer.Rate, 2);
        public int Read(float[] buffer, int offset, int count) => engine.ReadAudio(buffer, offset, count);
    }
}
