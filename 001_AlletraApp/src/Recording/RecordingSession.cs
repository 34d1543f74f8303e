/*
 * Runs one recording take from folder naming to saved project, with every recorder sharing one
 * PauseClock so all timestamps sit on the same pause-excluded timeline. The constructor only picks
 * a free folder name. StartAsync creates the folder, keeps the machine awake and starts the audio
 * sources, input recorder, optional camera and screen recorder. FinishAsync stops them, drops
 * takes under 0.2 seconds and saves the project bundle, while DiscardAsync stops everything and
 * deletes the folder. Both end in Cleanup, and FinishAsync returns null if StartAsync never ran.
 */
#nullable enable
using System.Globalization;
using Alletra.App.Editor;
using Alletra.App.Interop;
using Alletra.App.Transcription;
using Alletra.Core;

namespace Alletra.App.Recording;

/// One capture, end to end: screen video, silky cursor, keystrokes, optional
/// microphone. <see cref="StartAsync"/> starts capture, <see cref="FinishAsync"/>
/// stops everything and writes the project.
internal sealed class RecordingSession
{
    /// <summary>
    /// Shared by every recorder, so pausing here pauses all their timelines at once.
    /// </summary>
    private readonly PauseClock clock = new();
    private readonly CaptureTarget target;
    private readonly RecordingOptions options;
    private readonly List<AudioSource> audio = new();
    /// <summary>
    /// Names of the audio tracks that actually opened, in microphone-then-system order; saved as
    /// the log's audio channels.
    /// </summary>
    private readonly List<string> channels = new();
    private ScreenRecorder? screen;
    private InputRecorder? input;
    private LiveTranscript? live;
    private LocalTranscriber.LiveEngine? liveEngine;
    /// <summary>
    /// Clock-mapped time at which input capture began; Elapsed measures from here.
    /// </summary>
    private double startedAt;

    /// <summary>
    /// A non-empty ALLETRA_PROJECTS variable wins; otherwise projects go under an "Alletra" folder
    /// in the user's Videos folder.
    /// </summary>
    public static string ProjectsFolder =>
        Environment.GetEnvironmentVariable("ALLETRA_PROJECTS") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Alletra");

    /// Raised when the screen capture fails mid-take, with the error message,
    /// so the UI can drop its background state.
    public event Action<string>? Interrupted;

    public string Folder { get; }

    /// Microphone amplitude, from the capture callbacks.
    public event Action<float>? MicrophoneLevel;

    public bool IsPaused => clock.IsPaused;

    /// Seconds since recording began, on the pause-excluded timeline.
    public double Elapsed => Math.Max(0, clock.MapClamped(Native.Now()) - startedAt);

    public RecordingSession(CaptureTarget target, RecordingOptions options)
    {
        this.target = target;
        this.options = options;
        // Invariant culture keeps month and AM/PM text the same on every locale, and the time uses
        // dots because colons are not allowed in Windows file names.
        var name = DateTime.Now.ToString("MMM d, h.mm.ss tt", CultureInfo.InvariantCulture);
        Folder = Unique(Path.Combine(ProjectsFolder, $"Recording {name}.alletra"));
    }

    private static string Unique(string path)
    {
        if (!Directory.Exists(path))
        {
            return path;
        }

        // Takes the ".alletra" suffix off and tries " 2", " 3" and so on, e.g. "Recording X.alletra"
        // becomes "Recording X 2.alletra". The check and the later CreateDirectory are separate
        // steps.
        var stem = path[..^".alletra".Length];
        // The loop has no upper bound and returns the first free number.
        for (var n = 2; ; n++)
        {
            if (!Directory.Exists($"{stem} {n}.alletra"))
            {
                return $"{stem} {n}.alletra";
            }
        }
    }

    public async Task StartAsync()
    {
        Directory.CreateDirectory(Folder);
        Native.KeepAwake(true);

        // Audio sources first: microphone and system produce their own PCM
        // callbacks, which the video encoder consumes as stream tracks.
        var tracks = new List<AudioTrack>();
        // A microphone that fails to open (null) is skipped silently, with no track, channel,
        // level events or live transcription.
        if (options.RecordMicrophone)
        {
            var track = new AudioTrack("microphone");
            var mic = AudioSource.Microphone(options.MicrophoneId, track, clock);
            if (mic != null)
            {
                mic.LevelChanged += level => MicrophoneLevel?.Invoke(level);
                StartLiveTranscription(mic);
                audio.Add(mic);
                tracks.Add(track);
                channels.Add("microphone");
            }
        }

        if (options.RecordSystemAudio)
        {
            var track = new AudioTrack("system");
            var system = AudioSource.SystemAudio(track, clock);
            if (system != null)
            {
                audio.Add(system);
                tracks.Add(track);
                channels.Add("system");
            }
        }

        // The encoder gets only the tracks whose sources opened, so the track count may be zero,
        // one or two.
        screen = new ScreenRecorder(target, clock, tracks.ToArray(),
                                    Path.Combine(Folder, "recording.mp4"));
        screen.Failed += error => Interrupted?.Invoke(error.Message);
        input = new InputRecorder(target, Path.Combine(Folder, "cursors"),
                                  options.CaptureKeys);
        // Taken just before input and audio start, so Elapsed begins near zero.
        startedAt = clock.MapClamped(Native.Now());
        input.Start(clock);
        foreach (var source in audio)
        {
            source.Start();
        }

        // The screen recorder has not started yet, so the camera gets a callback that reads its
        // first frame time later instead of a value now.
        options.Camera?.StartRecording(Path.Combine(Folder, "camera.mov"), clock,
                                       () => screen?.FirstFrameTime);

        await screen.StartAsync();
    }

    public void TogglePause()
    {
        // One timestamp serves both branches, so pause and resume are recorded at the moment of
        // the toggle.
        var now = Native.Now();
        if (clock.IsPaused)
        {
            clock.Resume(now);
        }
        else
        {
            clock.Pause(now);
        }
    }

    public void AddFlag() => input?.AddFlag();

    public async Task<string?> FinishAsync()
    {
        if (screen is null || input is null)
        {
            return null;
        }

        try
        {
            // Teardown order is audio sources, then screen, then camera, and the input log is read
            // last.
            foreach (var source in audio)
            {
                source.Stop();
            }

            await screen.StopAsync();
            double? cameraOffset = options.Camera is { } camera ? await camera.StopRecordingAsync() : null;
            // The end time is the screen's first frame time, falling back to the current clock
            // time when no frame arrived.
            var end = screen.FirstFrameTime ?? clock.MapClamped(Native.Now());
            var log = input.Stop(end, screen.AreaPixelWidth, screen.AreaPixelHeight);
            log.AudioChannels = channels.Count > 0 ? [.. channels] : null;
            log.CameraOffset = cameraOffset;
            if (cameraOffset is null)
            {
                // A camera that was on but never produced a frame leaves an
                // empty file; drop it rather than import a broken track.
                try { File.Delete(Path.Combine(Folder, "camera.mov")); }
                catch (IOException) { }
            }

            // For example, a 0.15-second take deletes the whole folder and returns null, and
            // Cleanup still runs in the finally block.
            var duration = screen.Duration;
            if (duration < 0.2)
            {
                Discard();
                return null;
            }

            var project = new ProjectDocument
            {
                Name = Path.GetFileNameWithoutExtension(Folder),
                CreatedAt = DateTime.UtcNow,
                Zooms = ZoomPlanner.AutoZooms(log.Clicks.Concat(log.Releases ?? []), duration,
                                              Settings.AutoZoomLevel),
            };
            Brands.StartInDefault(project);
            var bundle = new ProjectBundle(Folder, project, log);
            bundle.SaveInput();
            bundle.Save();

            if (live is { } take && liveEngine is { } engine)
            {
                // The fields are cleared before the hand-off, so Cleanup in the finally block will
                // not dispose this transcript or engine.
                live = null;
                liveEngine = null;
                LiveCaptions.Finish(Folder, take, engine, end);
            }

            return Folder;
        }
        finally
        {
            // Runs on success, on the short-take return and when saving throws.
            Cleanup();
        }
    }

    public async Task DiscardAsync()
    {
        try
        {
            foreach (var source in audio)
            {
                source.Stop();
            }

            if (screen != null)
            {
                await screen.StopAsync();
            }

            if (options.Camera is { } camera)
            {
                await camera.StopRecordingAsync();
            }

            // The input result is ignored because the folder is deleted right after.
            input?.Stop(0, 1, 1);
        }
        finally
        {
            Cleanup();
            // Deletion runs after Cleanup has disposed the audio sources and released the screen
            // recorder.
            Discard();
        }
    }

    private void Discard()
    {
        try
        {
            // Deletes recursively; IO and access errors are swallowed, which can leave the folder
            // on disk.
            Directory.Delete(Folder, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// Streams the microphone into a word-timed first pass while the take runs;
    /// engine failure leaves live transcription off.
    private void StartLiveTranscription(AudioSource mic)
    {
        // Returns early when live transcription is turned off in settings or no live-capable model
        // is installed.
        if (!Settings.LiveTranscription ||
            LocalTranscriber.InstalledForLive() is not { } model)
        {
            return;
        }

        try
        {
            liveEngine = new LocalTranscriber.LiveEngine(
                model, Settings.Get("transcriptLanguage", "en-US"));
            live = new LiveTranscript(new LiveTranscript.Engine(liveEngine.Words),
                                      ThreadPriority.BelowNormal);
            // The handler captures this local instead of the field, so it keeps appending to the
            // same transcript after the field is cleared.
            var sink = live;
            mic.Samples += (stereo, start) => sink.Append(stereo, start);
        }
        catch (Exception)
        {
            liveEngine?.Dispose();
            liveEngine = null;
            live = null;
        }
    }

    /// Releases capture resources and lets the machine sleep.
    private void Cleanup()
    {
        live?.Dispose();
        live = null;
        liveEngine?.Dispose();
        liveEngine = null;
        foreach (var source in audio)
        {
            source.Dispose();
        }

        audio.Clear();
        // Screen disposal is started but not awaited, so it may finish after Cleanup returns.
        _ = screen?.DisposeAsync().AsTask();
        screen = null;
        input = null;
        Native.KeepAwake(false);
    }
}
