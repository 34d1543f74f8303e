/*
 * Runs a fixed sequence of named checks against the real machine and writes what passed to a text
 * report, returning 0 when every check passed and 1 otherwise. Each check goes through StepAsync,
 * which times it, logs a tick or the full exception, and counts failures, so one failing check
 * never stops the ones after it. The early checks describe the PC and prove that loopback capture
 * carries a generated 440 Hz tone. Then a short take is recorded unless an existing project was
 * passed in. Every check that loads, decodes, renders, masks, places cursors or exports needs that
 * take, shares the loaded bundle, and restores any document setting it changes in a finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Alletra.App.Recording;
using Alletra.App.Render;
using Alletra.Core;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Storage.Streams;

namespace Alletra.App;

/// <summary>The check the developer runs on the actual screen (this plays a tone).</summary>
static class SelfTest
{
    /// <summary>
    /// Every Line call appends here, and the text reaches disk only once, at the end of RunAsync.
    /// Nothing in the shown code clears it, so a second run in the same process would append to the
    /// first run's text.
    /// </summary>
    static readonly StringBuilder report = new();
    /// <summary>
    /// Raised only by the catch in StepAsync. It decides both the closing summary line and the exit
    /// code.
    /// </summary>
    static int failures;

    /// <summary>
    /// Used by the recording check to move the real pointer in a circle, so that the input log has
    /// moves to count and to render.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetCursorPos(int x, int y);

    /// <summary>Runs the check; when it finishes, <paramref name="reportPath"/> says what passed.</summary>
    /// <remarks>
    /// <paramref name="existingProject"/> runs the post-recording checks against a
    /// recording that already exists (say, a real take someone provides) instead of
    /// making one.
    /// </remarks>
    public static async Task<int> RunAsync(string reportPath, string? existingProject = null)
    {
        // Folders of takes recorded by this run, deleted at the end without stopping on errors. A
        // project passed in as existingProject is never added, so it is left on disk.
        var leftovers = new List<string>();
        // Set only when this run records its own take with a tone playing. It lets the Decode
        // check demand a loud system track without failing a provided recording that may hold
        // silence.
        bool tonePlayed = false;
        // A non-null value here skips the recording check, and every check in the project block
        // then reads this recording instead.
        string? project = existingProject;
        // Filled by the "Project files" check. Every later check dereferences it with the
        // null-forgiving operator, so a failed load turns each of them into a caught exception.
        ProjectBundle? bundle = null;
        // The output folder sits beside the report. GetFullPath first lets a bare file name such
        // as "report.txt" resolve against the current directory before the parent folder is taken.
        var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(reportPath))!, "selftest-output");
        Directory.CreateDirectory(folder);

        Line($"Alletra self-test · {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Line(new string('─', 60));

        // ABOUT THE PC. If a step below fails, this says what the PC has to work with.
        Step("System", () =>
        {
            Line($"Windows {Environment.OSVersion.Version} · {RuntimeInformation.OSArchitecture} · .NET {Environment.Version}");
            // TotalAvailableMemoryBytes divided by 2^30 gives GB. For example, 17,179,869,184
            // bytes prints as 16.0.
            Line($"RAM {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_073_741_824.0:0.0} GB · {Environment.ProcessorCount} logical CPUs");
            using var factory = Vortice.DXGI.DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // EnumAdapters1 returns a failing result once the index passes the last adapter, which
            // ends the loop. Each adapter is disposed after its line is written.
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
                using (adapter)
                    Line($"GPU {i}: {adapter.Description1.Description} · {adapter.Description1.DedicatedVideoMemory / (1024 * 1024)} MB");
            foreach (var d in Sources.Displays())
                Line($"Display {d.Name}: {d.Bounds.Width}×{d.Bounds.Height} at ({d.Bounds.Left},{d.Bounds.Top}) · scale {d.Scale:0.##}{(d.IsPrimary ? " · primary" : "")}");
            Line($"Screen capture supported: {GraphicsCaptureSession.IsSupported()}");
            // ApiInformation asks whether this Windows build exposes the property at all. It does
            // not report the property's current value.
            Line($"Cursor can be left out of capture: {Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(typeof(GraphicsCaptureSession).FullName!, nameof(GraphicsCaptureSession.IsCursorCaptureEnabled))}");
            Line($"Capture border can be hidden: {Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(typeof(GraphicsCaptureSession).FullName!, nameof(GraphicsCaptureSession.IsBorderRequired))}");
            foreach (var m in Alletra.App.Recording.AudioDevices.Microphones())
                Line("Microphone: " + m.Name + (m.IsDefault ? " (default)" : ""));
            // Constructing the loopback capture is enough to read the default render device's mix
            // format. The raw loopback check below reads that format's buffers as 32-bit floats.
            using var loop = new WasapiLoopbackCapture();
            var fmt = loop.WaveFormat;
            Line($"System audio format: {fmt.SampleRate} Hz · {fmt.Channels} ch · {fmt.BitsPerSample}-bit {fmt.Encoding}");
            using var ear = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            var dev = ear.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            // The volume is a 0–1 scalar, and MUTED is appended when the endpoint is muted,
            // because either one can explain a silent system track later.
            Line($"Default output: {dev.FriendlyName} · volume {dev.AudioEndpointVolume.MasterVolumeLevelScalar:0.00}{(dev.AudioEndpointVolume.Mute ? " · MUTED" : "")}");
            _ = Alletra.App.Interop.Graphics.Shared; // creating the render device must not throw
            Line($"Direct3D feature level: {Alletra.App.Interop.Graphics.Shared.Device.FeatureLevel}");
        });

        // Plays a tone to the default output for two seconds, with no app recording involved, to
        // see whether plain WASAPI loopback hears it.
        await StepAsync("System audio loopback (raw)", async () =>
        {
            using var loop = new WasapiLoopbackCapture();
            float raw = 0; long bytes = 0;
            loop.DataAvailable += (_, e) =>
            {
                // The handler runs on the capture's own thread. It only accumulates the byte count
                // and the largest absolute sample seen.
                bytes += e.BytesRecorded;
                // The buffer is read as interleaved 32-bit floats, four bytes at a time, so both
                // channels feed the same peak. A trailing partial sample is skipped by the i + 4
                // bound.
                for (int i = 0; i + 4 <= e.BytesRecorded; i += 4)
                    raw = Math.Max(raw, Math.Abs(BitConverter.ToSingle(e.Buffer, i)));
            };
            // 48 kHz stereo sine at gain 0.25, so a loopback at full level peaks near 0.25.
            var tone = new SignalGenerator(48000, 2) { Frequency = 440, Gain = 0.25, Type = SignalGeneratorType.Sin };
            using var output = new WasapiOut();
            output.Init(new SampleToWaveProvider(tone));
            // Recording starts before playback so that the tone's onset falls inside the captured
            // window.
            loop.StartRecording();
            output.Play(); // the device WASAPI is to follow
            await Task.Delay(2000);
            output.Stop();
            loop.StopRecording();
            Line($"loopback delivered {bytes / 1024} KB, peak {raw:0.000} (the tone is 0.25)");
            // 0.05 is a fifth of the tone's gain. A peak of 0.04 fails, while 0.20 passes even
            // with the output turned down.
            if (raw < 0.05) throw new InvalidOperationException("WASAPI loopback did not carry the tone played on the default output.");
        });

        // Isolate the channels that armed devices actually put into the recording:
        // a muted microphone or a device WASAPI cannot follow produces zero samples
        // without raising anything, so a silent take is otherwise invisible.
        foreach (var (label, mic, sys) in new[] { ("microphone only", true, false), ("system only", false, true) })
            await StepAsync("Audio track check: " + label, async () =>
            {
                // The same tone as the raw check, played while a real session records, so a system
                // channel has something to capture.
                var tone = new SignalGenerator(48000, 2) { Frequency = 440, Gain = 0.25, Type = SignalGeneratorType.Sin };
                using var output = new WasapiOut();
                output.Init(new SampleToWaveProvider(tone));
                // Each pass arms exactly one of the two audio sources: (true, false) for the
                // microphone pass and (false, true) for the system pass.
                var opts = new RecordingOptions(null, mic, sys, false);
                // Always records the first display in the list, with the capture target's two
                // optional arguments left null.
                var session = new RecordingSession(new CaptureTarget(SourceKind.Display, Alletra.App.Recording.Sources.Displays()[0], null, null), opts);
                await session.StartAsync();
                output.Play();
                await Task.Delay(2500);
                output.Stop();
                // FinishAsync yields null when no take was saved, which becomes the step's failure
                // message.
                var f = await session.FinishAsync() ?? throw new InvalidOperationException("Nothing was saved.");
                // Registered before any later line can throw, so the end-of-run cleanup still
                // removes the take if this check fails.
                leftovers.Add(f);
                var b = ProjectBundle.Load(f);
                using var audio = AudioReader.Open(b.VideoPath, 0) ?? throw new InvalidOperationException("No audio track.");
                // 384,000 floats hold 4 s of 48 kHz stereo (48,000 × 2 × 4).
                var buffer = new float[384000];
                int n = audio.Read(buffer); // 4 s
                // The result of Read is treated as stereo frames, so twice that many floats are
                // scanned. For example, n = 120,000 covers 240,000 floats. n = 0 short-circuits to
                // 0 so Max never runs on an empty sequence.
                float peak = n == 0 ? 0 : buffer.Take(n * 2).Select(Math.Abs).Max();
                // This check only reports the channel names and the peak; a silent track does not
                // fail it.
                Line($"{label}: channels [{string.Join(", ", b.Input.AudioChannels ?? [])}] · track 0 peak {peak:0.000}");
                // The take is deleted right away. An IOException is ignored, and the final cleanup
                // loop tries the folder again.
                try { Directory.Delete(f, true); } catch (IOException) { }
            });

        // ——— Record, like the app does ———
        if (project == null)
        await StepAsync("Record 5 s of the main display", async () =>
        {
            // Index 0 of the display list is the capture target, as in every other recording check
            // here.
            var display = Alletra.App.Recording.Sources.Displays()[0];
            var options = new RecordingOptions(null, RecordMicrophone: true, RecordSystemAudio: true);
            var session = new RecordingSession(new CaptureTarget(SourceKind.Display, display, null, null), options);
            // Working set before the session starts, so that the growth during recording can be
            // logged afterwards.
            long memoryBefore = Process.GetCurrentProcess().WorkingSet64;

            var generator = new SignalGenerator(48000, 2) { Frequency = 440, Gain = 0.25, Type = SignalGeneratorType.Sin };
            using var output = new WasapiOut();
            output.Init(new SampleToWaveProvider(generator));
            // The tone starts before the session does, so the system track should carry it from
            // the take's first sample.
            output.Play(); // WASAPI only carries what something is playing to

            // Set before StartAsync. If the start throws, project stays null and none of the
            // checks that read this flag run.
            tonePlayed = true;
            await session.StartAsync();
            var sw = Stopwatch.StartNew();
            // Varied input: a circle around the middle of the primary display.
            var center = new Alletra.App.Interop.Native.POINT { X = display.Bounds.Left + display.Bounds.Width / 2, Y = display.Bounds.Top + display.Bounds.Height / 2 };
            // A quarter of the shorter side, so the circle's diameter is half that side and stays
            // inside the display. On 1920×1080 the radius is 270 px.
            int radius = Math.Min(display.Bounds.Width, display.Bounds.Height) / 4;
            while (sw.Elapsed.TotalSeconds < 5)
            {
                // The angle grows by π per second, so one lap takes 2 s and the 5 s loop draws two
                // and a half laps.
                double a = sw.Elapsed.TotalSeconds * Math.PI;
                // At t = 0.5 s the angle is π/2, so cos is 0 and sin is 1, and the pointer sits at
                // (center.X, center.Y + radius), straight below the center in screen coordinates.
                SetCursorPos(center.X + (int)(Math.Cos(a) * radius), center.Y + (int)(Math.Sin(a) * radius));
                // Each 8 ms pause yields to the capture work between moves. "Project files" later
                // requires at least 100 logged moves from this loop.
                await Task.Delay(8);
            }
            // The tone stops before FinishAsync so that finishing is not mixed with live playback.
            output.Stop();
            project = await session.FinishAsync();
            if (project != null) leftovers.Add(project);
            // The difference is logged before the null check, so the memory figure appears even
            // when nothing was saved.
            Line($"Working set during recording: +{(Process.GetCurrentProcess().WorkingSet64 - memoryBefore) / (1024 * 1024)} MB");
            if (project == null) throw new InvalidOperationException("Nothing was saved.");
            Line("Project: " + project);
        });

        bundle = null;
        // Every check inside this block reads the take, either recorded above or passed in, and
        // none of them runs without it.
        if (project != null)
        {
        Step("Project files", () =>
        {
            // Loaded first, so later checks still receive the bundle when the count checks below
            // throw.
            bundle = ProjectBundle.Load(project);
            var vid = new FileInfo(bundle.VideoPath);
            Line($"recording.mp4: {vid.Length / 1024} KB");
            // The area is logged in points; the Sync check later converts points to video pixels
            // with reader.Width / AreaWidth.
            Line($"input.json: area {bundle.Input.AreaWidth:0}×{bundle.Input.AreaHeight:0} pt · {bundle.Input.Moves.Count} moves · {bundle.Input.Clicks.Count} clicks · {bundle.Input.Cursors.Count} cursor images");
            Line("audio tracks: " + string.Join(", ", bundle.Input.AudioChannels ?? []));
            // Fewer than 100 moves for a 5 s circle means the input log stopped or barely ran.
            if (bundle.Input.Moves.Count < 100) throw new InvalidOperationException("Too few cursor samples (expected ~600 for a 5 s circle).");
            if (bundle.Input.Cursors.Count == 0)
                throw new InvalidOperationException("No cursor image was captured.");
        });

        Step("Decode", () =>
        {
            using var reader = new VideoReader(bundle!.VideoPath);
            Line($"video {reader.Width}×{reader.Height} · {reader.Duration:0.00} s");
            // Anything under 4 s counts as a truncated take, since the recording loop runs for 5
            // s.
            if (reader.Duration < 4) throw new InvalidOperationException($"Expected ~5 s of video, got {reader.Duration:0.00} s.");
            var sw = Stopwatch.StartNew();
            // Seeks forward in 1/60 s steps up to 4 s, about 240 seeks, which is why the rate
            // below divides 240 by the elapsed time.
            for (double t = 0; t < 4; t += 1.0 / 60) reader.Seek(t);
            Line($"decoded 4 s forward at {240 / sw.Elapsed.TotalSeconds:0} fps");
            var audioNames = bundle.Input.AudioChannels ?? [];
            // One pass per named audio channel. Channel names and track indices are assumed to
            // line up in order.
            for (int track = 0; track < audioNames.Count; track++)
            {
                using var audio = AudioReader.Open(bundle.VideoPath, track)
                    ?? throw new InvalidOperationException($"Audio track {track} won't open ({AudioReader.LastError}).");
                // Room for 8 s of 48 kHz stereo, 768,000 floats, more than a 5 s take needs.
                var buf = new float[48000 * 2 * 8];
                int got = audio.Read(buf);
                // DefaultIfEmpty turns an empty read into a peak of 0 instead of an exception from
                // Max.
                float peak = buf.Take(got * 2).Select(Math.Abs).DefaultIfEmpty().Max();
                Line($"audio '{audioNames[track]}': read {got / 48000.0:0.00} s · peak {peak:0.000}");
                // Half-second peaks, so a device that captured the first second and
                // then died, or one that delivered at half speed, shows up.
                Line("  peak per half second: " + string.Join(" ",
                    Enumerable.Range(0, got / 24000).Select(h => buf.Skip(h * 48000).Take(48000).Select(Math.Abs).DefaultIfEmpty().Max().ToString("0.00"))));
                // 144,000 frames is 3 s at 48 kHz, so a track shorter than 3 s fails.
                if (got < 48000 * 3) throw new InvalidOperationException($"Audio '{audioNames[track]}' is only {got / 48000.0:0.0} s long for a 5 s take.");
                // The take carried a playing signal: the system-audio track has to have it.
                if (tonePlayed && audioNames[track] == "system" && peak < 0.02)
                    throw new InvalidOperationException($"The system-audio track is silent (peak {peak:0.000}) although a tone was playing.");
            }
        });

        Step("Render a frame", () =>
        {
            using var reader = new VideoReader(bundle!.VideoPath);
            // TimeMap converts output time to source time from the project's slices. Planner,
            // compositor and seek all share it.
            var map = new TimeMap(bundle.Slices(reader.Duration));
            var planner = new FramePlanner(bundle.Document, bundle.Input, map, reader.Duration);
            using var compositor = new Compositor(planner, bundle.Folder);
            // OutputSize(1080) gives the width and height for a 1080-high output at the document's
            // shape, and the render target below uses both.
            var (w, h) = planner.OutputSize(1080);

            var device = Alletra.App.Interop.Graphics.Shared.Canvas;
            // The bitmap is wrapped around the reader's frame surface before any seek. Every
            // render check in this method keeps the same order of wrapping first, then seeking,
            // then drawing.
            using var source = Alletra.App.Interop.Graphics.WrapBitmap(device, Alletra.App.Interop.Graphics.SurfaceFrom(reader.Frame));
            // At 96 DPI, Win2D's device-independent units equal pixels, so w and h are pixel sizes
            // and GetPixelBytes returns w × h × 4 bytes.
            using var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(device, w, h, 96);

            reader.Seek(2.5);
            var sw = Stopwatch.StartNew();
            FramePlan plan;
            using (var session = target.CreateDrawingSession())
                plan = compositor.Draw(session, source, reader.Width, reader.Height, 2.5, w, h);
            // The pixels are read once the session is disposed, because only then has the drawing
            // been flushed to the target.
            byte[] bytes = target.GetPixelBytes();
            Line($"{w}×{h} frame in {sw.ElapsedMilliseconds} ms · zoom {plan.Scale:0.00}× · cursor {(plan.Cursor is { } c ? $"at {c.Position.X:0},{c.Position.Y:0}" : "hidden")}");

            var path = Path.Combine(folder, "frame.png");
            using (var fs = File.Create(path))
                target.SaveAsync(fs.AsRandomAccessStream(), Microsoft.Graphics.Canvas.CanvasBitmapFileFormat.Png).AsTask().Wait();
            Line("saved " + path);

            // The frame counts as black only when every byte, alpha included, is zero.
            if (bytes.All(b => b == 0)) throw new InvalidOperationException("The frame came out black.");
        });

        await StepAsync("Click sounds in an exported video", async () =>
        {
            // Just the clicks, evenly spread: a click with nothing near it cannot
            // mask another, and three clicks keep the export short.
            var logged = bundle!.Input.Clicks;
            // The style's click sound and volume, like the logged clicks, are saved here and put
            // back in the finally block, because RenderClips changes the shared document.
            var kind = bundle.Document.Style.ClickSound;
            var volume = bundle.Document.Style.ClickVolume;

            // Sets the sound on the shared style and exports a 720p, 30 fps video named after it.
            // Called once with no sound and once with Snap, so the two files differ only in the
            // click cue.
            async Task<string> RenderClips(ClickSound sound)
            {
                bundle.Document.Style.ClickSound = sound;
                var path = Path.Combine(folder, $"clicks-{sound}.mp4");
                await new Exporter(bundle, new ExportOptions { Height = 720, Fps = 30 }).ExportAsync(path, CancellationToken.None);
                return path;
            }

            try
            {
                // Three synthetic clicks one second apart, all at the same spot, replace the
                // logged ones for the export.
                bundle.Input.Clicks = [
                    new ClickEvent(1.0, 10, 10, 0), new ClickEvent(2.0, 10, 10, 0), new ClickEvent(3.0, 10, 10, 0)];
                bundle.Document.Style.ClickVolume = 1.0;

                // The silent export is the baseline: any peak it already has at a click comes from
                // the recorded audio, not from the cue.
                var quiet = await RenderClips(ClickSound.None);
                var played = await RenderClips(ClickSound.Snap);

                foreach (double at in new[] { 1.0, 2.0, 3.0 })
                {
                    // A 50 ms window starting at each click. The cue must raise the peak by at
                    // least 0.1 over the silent export, so 0.05 against 0.30 passes and 0.05
                    // against 0.12 fails.
                    float muted = CuePeak(quiet, at, at + 0.05f);
                    float withSound = CuePeak(played, at, at + 0.05f);
                    Line($"click at {at:0.0} s: peak {muted:0.000} without the sound, {withSound:0.000} with it");
                    if (withSound < muted + 0.1f)
                        throw new InvalidOperationException($"No click was heard at {at} s in the exported video.");
                }
                // And only at the clicks: between them the two exports must match.
                float restPlayed = CuePeak(played, 1.5, 1.55), restQuiet = CuePeak(quiet, 1.5, 1.55);
                if (Math.Abs(restPlayed - restQuiet) > 0.05f)
                    throw new InvalidOperationException("The click sound leaked outside the clicks.");
            }
            finally
            {
                // Both exports are deleted whether or not the comparison passed, before the
                // in-memory settings are restored.
                foreach (var f in Directory.EnumerateFiles(folder, "clicks-*.mp4"))
                    try { File.Delete(f); }
                    catch (IOException) { }
                bundle.Input.Clicks = logged;
                bundle.Document.Style.ClickSound = kind;
                bundle.Document.Style.ClickVolume = volume;
            }
        });

        await StepAsync("Batch export (two projects)", async () =>
        {
            var target = Path.Combine(folder, "batch");
            // The target is emptied first so that the file count below reflects this batch only.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.CreateDirectory(target);

            // The same recording twice: two files have to come out.
            var summary = new Alletra.App.UI.Library.ProjectSummary(bundle!.Folder, "Batch test", DateTime.Now, 5, false, true, null);
            // ??= keeps any factory already installed and only fills an empty one. The URL and key
            // are read through lambdas each time they are asked for, and the a => a() arguments
            // run the action they receive at once on the calling thread.
            Alletra.Core.Cloud.Factory ??= () => new Alletra.Core.Cloud(new Alletra.Core.CloudClient(
                new System.Net.Http.HttpClient(), () => Alletra.Core.CloudConfig.Url,
                () => Alletra.Core.CloudConfig.Key, new Alletra.Core.MemorySessionStore()), a => a(), null, null);
            Alletra.Core.Billing.Factory ??= () =>
            {
                Alletra.App.Claude.AiServices.Ensure();
                return new Alletra.Core.Billing(
                    Alletra.Core.Cloud.Shared, Alletra.App.Claude.AiServices.Http,
                    new Alletra.App.Claude.SettingsPreferences(), _ => { }, a => a());
            };
            var batch = Alletra.App.UI.Library.BatchExport.Shared;
            var options = new ExportOptions { Height = 720, Fps = 30 };
            // Two items, the shared 720p, 30 fps options, and the emptied folder as the
            // destination.
            batch.Start([summary, summary], options, target, null);
            // Polls every 100 ms for at most 600 rounds, which is a one-minute limit.
            for (int i = 0; i < 600 && batch.Running; i++) await Task.Delay(100);
            if (batch.Running)
            {
                // On a timeout, each item's state, progress and error is logged before failing, to
                // show where the batch stalled.
                foreach (var item in batch.Items)
                    Line($"{item.Name}: {item.State} · {item.Progress:P0}{(item.Error != null ? " · " + item.Error : "")}");
                throw new InvalidOperationException("The batch did not finish in a minute.");
            }
            foreach (var item in batch.Items)
                Line($"{item.Name}: {item.State} {(item.Bytes is { } b ? $"{b / 1024} KB" : item.Error)}");
            var files = Directory.GetFiles(target, "*.mp4");
            Line("files: " + string.Join(", ", files.Select(Path.GetFileName)));
            // Both the file count and the batch's own success count must be exactly two.
            if (files.Length != 2 || batch.Succeeded != 2) throw new InvalidOperationException("The batch did not produce two videos.");
            // And each one decodes, to the resolution that was asked for.
            using var video = new VideoReader(files[0]);
            if (video.Height != 720) throw new InvalidOperationException($"Expected 720p, got {video.Height}p.");
        });

        // ——— One mask per kind over the middle of the frame, content-following and pinned ———
        // Blur must change the inside and nothing far outside; highlight must leave
        // the inside alone and dim the rest; the outline must draw its frame only.
        Step("Masks (blur, highlight, outline)", () =>
        {
            using var reader = new VideoReader(bundle!.VideoPath);
            var map = new TimeMap(bundle.Slices(reader.Duration));
            var device = Alletra.App.Interop.Graphics.Shared.Canvas;
            using var source = Alletra.App.Interop.Graphics.WrapBitmap(device, Alletra.App.Interop.Graphics.SurfaceFrom(reader.Frame));
            reader.Seek(2.5);
            // The document's masks are swapped for each render and put back in the finally block.
            var savedMasks = bundle.Document.Masks;
            try
            {
                // 720-high output size, computed once and shared by every render in this check.
                var (w, h) = new FramePlanner(bundle.Document, bundle.Input, map, reader.Duration).OutputSize(720);

                // Each call rebuilds planner and compositor from the current masks. The extra
                // (null, true) planner arguments are the same for every render here, so only the
                // masks differ between base_ and a test frame.
                byte[] Render(List<MaskRange>? masks, out FramePlan plan)
                {
                    bundle.Document.Masks = masks!;
                    using var c = new Compositor(new FramePlanner(bundle.Document, bundle.Input, map, reader.Duration, null, true), bundle.Folder);
                    using var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(device, w, h, 96);
                    using (var session = target.CreateDrawingSession())
                        plan = c.Draw(session, source, reader.Width, reader.Height, 2.5, w, h);
                    return target.GetPixelBytes();
                }

                // The reference frame without masks, against which every mask render is diffed.
                var base_ = Render(null, out _);
                // Every MaskKind is tried twice: once following the content, with PinnedToFrame
                // null, and once pinned, with PinnedToFrame true.
                foreach (bool pin in new[] { false, true })
                 foreach (MaskKind kind in Enum.GetValues<MaskKind>())
                {
                    var masks = new List<MaskRange> { new() { Start = 0, End = 100, Kind = kind,
                        PinnedToFrame = pin ? true : null,
                        Rect = new Rect(0.3, 0.3, 0.4, 0.4) } };
                    var bytes = Render(masks, out var plan);
                    var drawn = plan.Masks[0].Rect; // in the output's own pixels
                    long inside = 0, insideDiff = 0, outside = 0, outsideDiff = 0, edge = 0, edgeDiff = 0;
                    // Every second pixel in both directions, a quarter of the frame, is sampled.
                    for (int y = 0; y < h; y += 2)
                    for (int x = 0; x < w; x += 2)
                    {
                        // Index of the pixel's four bytes. d sums the absolute differences of the
                        // first three, the colour bytes, and leaves the fourth (alpha) out.
                        int i = (y * w + x) * 4;
                        int d = Math.Abs(bytes[i] - base_[i]) + Math.Abs(bytes[i + 1] - base_[i + 1]) + Math.Abs(bytes[i + 2] - base_[i + 2]);
                        // Distance to the nearest of the four edge lines, not to the rectangle
                        // itself. The box test on the edge line below keeps only points within 14
                        // px of the rectangle.
                        var nearest = Math.Min(Math.Min(Math.Abs(x - drawn.X), Math.Abs(x - drawn.MaxX)),
                            Math.Min(Math.Abs(y - drawn.Y), Math.Abs(y - drawn.MaxY)));
                        // "Inside" means more than 6 px in from every edge, and "outside" means
                        // more than 40 px out on some side. Pixels between those bands count as
                        // neither, so soft edges or shadows are ignored.
                        if (x > drawn.X + 6 && x < drawn.MaxX - 6 && y > drawn.Y + 6 && y < drawn.MaxY - 6)
                        { inside++; if (d > 6) insideDiff++; }
                        else if (x < drawn.X - 40 || x > drawn.MaxX + 40 || y < drawn.Y - 40 || y > drawn.MaxY + 40)
                        { outside++; if (d > 6) outsideDiff++; }
                        // The frame itself, ±14 px round it.
                        if (nearest < 14 && x >= drawn.X - 14 && x <= drawn.MaxX + 14 && y >= drawn.Y - 14 && y <= drawn.MaxY + 14)
                        { edge++; if (d > 6) edgeDiff++; }
                    }
                    // The percentages use integer division, so anything under 1% reads as 0. For
                    // example, 30 changed out of 4,000 gives 0%. Max(1, …) keeps an empty region
                    // from dividing by zero.
                    long inPct = insideDiff * 100 / Math.Max(1, inside), outPct = outsideDiff * 100 / Math.Max(1, outside);
                    long edgePct = edgeDiff * 100 / Math.Max(1, edge);
                    Line($"{(pin ? "pinned " : "content")} {kind,-9}: {inPct,3}% of the inside, {outPct,3}% of the outside, {edgePct,3}% of the edge changed");
                    // Blur needs some change inside and none outside; Highlight needs no change
                    // inside and over 30% outside. Every other kind falls to the last arm, which
                    // needs no change outside and more than 5% on the edge band.
                    bool ok = kind switch
                    {
                        MaskKind.Blur => outPct == 0 && inPct > 0,
                        MaskKind.Highlight => inPct == 0 && outPct > 30, // dims all but the inside
                        _ => outPct == 0 && edgePct > 5, // outline: the frame, and nothing far outside it
                    };
                    if (!ok) throw new InvalidOperationException($"The {kind} mask ({(pin ? "pinned" : "following the content")}) did not draw as expected.");
                }
            }
            finally { bundle.Document.Masks = savedMasks; }
        });

        Step("Hide camera during silence (microphone envelope)", () =>
        {
            // The microphone's own level, without Whisper: the camera fades with it.
            var sw = Stopwatch.StartNew();
            // Decoded from the take's video file. A null result means there was no audio track to
            // follow.
            var env = VoiceEnvelope.Compute(bundle!.VideoPath);
            if (env == null) throw new InvalidOperationException("No audio track to follow.");
            // The share of values above 0.12 is logged as speech, for reference only; it does not
            // decide the result.
            int speech = env.Count(v => v > 0.12f);
            var map = new VoiceVisibility(env, 5);
            // Length / 50 gives seconds, since the envelope has 50 values per second. 250 values
            // read as 5.0 s.
            Line($"{env.Length} envelope values ({env.Length / 50.0:0.0} s) in {sw.ElapsedMilliseconds} ms · {speech * 100 / Math.Max(1, env.Length)}% above the speech threshold");
            Line($"camera visibility at 0.5 s / 2.5 s / 4.5 s: {map.At(0.5):0.00} / {map.At(2.5):0.00} / {map.At(4.5):0.00}");
            // 200 values is 4 s at 50 per second. The 1.0001 limit leaves room for float rounding
            // at the top of the 0–1 range.
            if (env.Length < 200 || env.Max() > 1.0001f) throw new InvalidOperationException("The envelope is not a 50-per-second track scaled to 0…1.");
        });

        // Optional: when this variable names a project folder, each camera layout is drawn over
        // that recording.
        var layoutProject = Environment.GetEnvironmentVariable("ALLETRA_LAYOUT_PROJECT");
        if (!string.IsNullOrEmpty(layoutProject))
        Step("Camera layouts of an existing recording", () =>
        {
            // Each layout drawn over a given recording, saved for a look.
            var other = ProjectBundle.Load(layoutProject);
            using var reader = new VideoReader(other.VideoPath);
            var map = new TimeMap(other.Slices(reader.Duration));
            var device = Alletra.App.Interop.Graphics.Shared.Canvas;
            using var source = Alletra.App.Interop.Graphics.WrapBitmap(device, Alletra.App.Interop.Graphics.SurfaceFrom(reader.Frame));
            reader.Seek(0.5);
            foreach (var kind in Enum.GetValues<Alletra.Core.LayoutKind>())
            {
                // One layout for the whole timeline, replaced on every pass of the loop.
                other.Document.Layouts = [new LayoutRange { Start = 0, End = 100, Kind = kind }];
                var planner = new FramePlanner(other.Document, other.Input, map, reader.Duration);
                using var compositor = new Compositor(planner, other.Folder);
                // 540-high previews, saved only for a visual check. The check fails only on an
                // exception.
                var (w, h) = planner.OutputSize(540);
                using var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(device, w, h, 96);
                using (var session = target.CreateDrawingSession())
                    compositor.Draw(session, source, reader.Width, reader.Height, 0.5, w, h);
                var path = Path.Combine(folder, $"layout-{kind}.png");
                using (var fs = File.Create(path))
                    target.SaveAsync(fs.AsRandomAccessStream(), Microsoft.Graphics.Canvas.CanvasBitmapFileFormat.Png).AsTask().Wait();
                Line("saved " + path);
            }
        });

        // A contact sheet of every Mac cursor: one 160 px column per cursor, the top row on light
        // grey and the bottom row on near-black.
        Step("Mac cursor sheet", () =>
        {
            // What each kind looks like at Mac scale, for a side-by-side check in a browser.
            using var compositor = new Compositor(
                new FramePlanner(bundle!.Document, bundle.Input, new TimeMap(bundle.Slices(5)), 5), bundle.Folder);
            // 160 px per cursor across, by two 160 px rows.
            using var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(
                Alletra.App.Interop.Graphics.Shared.Canvas, 160 * Alletra.Core.MacCursors.All.Count, 320, 96);
            using (var session = target.CreateDrawingSession())
            {
                session.Clear(Windows.UI.Color.FromArgb(255, 245, 245, 245));
                // Fills only the lower 160 px row, which gives the dark background.
                session.FillRectangle(0, 160, 160 * Alletra.Core.MacCursors.All.Count, 160, Windows.UI.Color.FromArgb(255, 30, 30, 34));
                for (int i = 0; i < Alletra.Core.MacCursors.All.Count; i++)
                    for (int row = 0; row < 2; row++) // top: on a light background; bottom: on a dark one
                    {
                        var art = compositor.MacArt(Alletra.Core.MacCursors.All[i]);
                        // Each image fills a 120×120 box inset 20 px in its cell. For example,
                        // cursor 2 in the dark row lands at (340, 180).
                        session.DrawImage(art, new Windows.Foundation.Rect(i * 160 + 20, row * 160 + 20, 120, 120));
                    }
            }
            using var fs = File.Create(Path.Combine(folder, "mac-cursors.png"));
            target.SaveAsync(fs.AsRandomAccessStream(), Microsoft.Graphics.Canvas.CanvasBitmapFileFormat.Png).AsTask().Wait();
            Line("saved mac-cursors.png (" + string.Join(", ", Alletra.Core.MacCursors.All) + ")");
        });

        Step("Sync check", () =>
        {
            // SYNC: is the video shown when the mouse arrives, or after it?
            // Needs a recording of scripts/sync-flash-page.ps1. Set ALLETRA_SYNC=1.
            if (Environment.GetEnvironmentVariable("ALLETRA_SYNC") != "1")
            {
                Line("skipped (set ALLETRA_SYNC=1 on a recording of scripts/sync-flash-page.ps1: see the notes at the top of that file)");
                return;
            }
            // The video and the bitmap wrapped around its frame are shared by every FirstAt call
            // below.
            using var reader = new VideoReader(bundle!.VideoPath);
            using var bitmap = Alletra.App.Interop.Graphics.WrapBitmap(
                Alletra.App.Interop.Graphics.Shared.Canvas, Alletra.App.Interop.Graphics.SurfaceFrom(reader.Frame));
            // Video pixels per logged point.
            double scale = reader.Width / bundle.Input.AreaWidth;

            // Earliest video time at which the pixel passes the test.
            double? FirstAt(double from, double to, int px, int py, Func<Windows.UI.Color, bool> test)
            {
                // Steps 1/60 s from `from` to `to`. The seek is clamped at 0, but the returned
                // time is not, so a match may be reported before zero.
                for (double t = from; t <= to; t += 1.0 / 60)
                {
                    reader.Seek(Math.Max(0, t));
                    var c = bitmap.GetPixelColors(
                        Math.Clamp(px, 0, reader.Width - 1), Math.Clamp(py, 0, reader.Height - 1), 1, 1)[0];
                    if (test(c)) return t;
                }
                return null;
            }

            double worst = 0;
            // Clicks are kept only between 0.2 s and 0.8 s before the end, so each window from 0.4
            // s before to 0.6 s after stays near the video.
            foreach (var click in bundle.Input.Clicks.Where(c => c.T > 0.2 && c.T < reader.Duration - 0.8))
            {
                // The page turns red under the click when it arrives.
                double? key = FirstAt(click.T - 0.4, click.T + 0.6, (int)(click.X * scale), (int)(click.Y * scale), IsRed);
                // A positive difference means the video shows the change after the logged click;
                // NaN marks "never" and is left out of the worst case.
                double diff = key is { } k ? k - click.T : double.NaN;
                Line($"click at t={click.T:0.000} ({click.X:0},{click.Y:0}): page turns red at {(key is { } kk ? $"t={kk:0.000}" : "never")} → video is {diff * 1000:+0;-0} ms after the logged click");
                if (!double.IsNaN(diff)) worst = Math.Max(worst, Math.Abs(diff));
            }

            // Pointer zones: each a third of the video's width.
            double zoneW = reader.Width / 3d / scale;
            foreach (int zone in new[] { 1, 2 })
            {
                // Zone 1 starts at 480 pt and zone 2 at 960 pt in the example above.
                double edge = zone * zoneW;
                // The first logged move inside the zone; the pixel checked is the zone's middle on that row.
                var p = bundle.Input.Moves.FirstOrDefault(m => m.T > 0.3 && m.X >= edge + 2 && m.X < edge + zoneW);
                // With no match, FirstOrDefault yields a default move with T = 0. The filter only
                // accepts T > 0.3, so a zero time means no match.
                if (p.T != 0)
                {
                    // The sampled pixel is the zone's middle column on the row where the move was
                    // logged.
                    int px = (int)((edge + zoneW / 2) * scale), py = (int)(p.Y * scale);
                    double? blue = FirstAt(p.T - 0.4, p.T + 0.6, px, py, IsBlue);
                    double diff = blue is double b ? b - p.T : double.NaN;
                    Line($"pointer enters zone {zone} at t={p.T:0.000} (logged x={p.X:0}): page turns blue at {(blue is double bb ? $"t={bb:0.000}" : "never")} → {diff * 1000:+0;-0} ms");
                }
            }

            // Only click offsets decide the result; the zone timings are logged for reading only.
            Line($"worst click offset: {worst * 1000:0} ms");
            // 0.12 s is the allowed worst-case gap between a logged click and the red frame.
            if (worst > 0.12) throw new InvalidOperationException($"Clicks are logged {worst * 1000:0} ms away from when they happen on screen.");
        });

        Step("Cursor check", () =>
        {
            // Render with and without the cursor at click moments; a cursor the
            // planner places must change pixels in the frame.
            using var reader = new VideoReader(bundle!.VideoPath);
            var map = new TimeMap(bundle.Slices(reader.Duration));
            var device = Alletra.App.Interop.Graphics.Shared.Canvas;
            using var source = Alletra.App.Interop.Graphics.WrapBitmap(device, Alletra.App.Interop.Graphics.SurfaceFrom(reader.Frame));

            // Up to four times 0.15 s after clicks, kept 0.2 s away from both ends, plus a fixed
            // 1.0 s. For example, clicks at 0.5 s and 1.2 s give [0.65, 1.35, 1.0].
            var times = bundle.Input.Clicks.Select(c => c.T + 0.15).Where(t => t > 0.2 && t < reader.Duration - 0.2).Take(4).Append(1.0).ToList();
            // ShowCursor is toggled per pass and restored in the finally block.
            var flag = bundle.Document.Style.ShowCursor;
            int planned = 0;
            try
            {
                foreach (var t in times)
                {
                    var byShow = new byte[2][];
                    FramePlan? plan = null;
                    // Pass 0 draws with the cursor on and pass 1 with it off. The planner and
                    // compositor are rebuilt each time, so the flag takes effect.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        bundle.Document.Style.ShowCursor = pass == 0;
                        var planner = new FramePlanner(bundle.Document, bundle.Input, map, reader.Duration);
                        using var compositor = new Compositor(planner, bundle.Folder);
                        var (w, h) = planner.OutputSize(1080);
                        using var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(device, w, h, 96);
                        // t is output time. The reader is seeked to the matching source time,
                        // while Draw still receives t.
                        reader.Seek(map.ToSource(t));
                        using (var session = target.CreateDrawingSession())
                        {
                            var p = compositor.Draw(session, source, reader.Width, reader.Height, t, w, h);
                            // Only the cursor-on plan is kept, because it says where a cursor
                            // should appear.
                            if (pass == 0) plan = p;
                        }
                        byShow[pass] = target.GetPixelBytes();
                        if (pass == 0)
                        {
                            using var fs = File.Create(Path.Combine(folder, $"cursor_{t:0.00}.png"));
                            target.SaveAsync(fs.AsRandomAccessStream(), Microsoft.Graphics.Canvas.CanvasBitmapFileFormat.Png).AsTask().Wait();
                        }
                    }
                    int diff = 0;
                    // Every pixel is compared on its three colour bytes; a difference in any one
                    // of them counts the pixel once.
                    for (int i = 0; i < byShow[0].Length; i += 4)
                        if (byShow[0][i] != byShow[1][i] || byShow[0][i + 1] != byShow[1][i + 1] || byShow[0][i + 2] != byShow[1][i + 2]) diff++;
                    var cursor = plan?.Cursor;
                    if (plan is { Cursor: { } c })
                    {
                        var onCanvas = plan.ToCanvas(c.Position);
                        Line($"   cursor on canvas at {onCanvas.X:0},{onCanvas.Y:0} (zoom {plan.Scale:0.00}x)");
                    }
                    Line(cursor is { } cc
                        ? $"t={t:0.00}: cursor {cc.Art} image {cc.ImageId} at {cc.Position.X:0},{cc.Position.Y:0} size {cc.Size.Width:0.#}×{cc.Size.Height:0.#} hotspot {cc.Hotspot.X:0.#},{cc.Hotspot.Y:0.#} alpha {cc.Alpha:0.00} squish {cc.Squish:0.00} blur {cc.Blur:0.#} · ripples {plan?.Ripples.Count ?? 0} · {diff} px differ with cursor on/off"
                        : $"t={t:0.00}: planner has NO cursor · {diff} px differ with it on/off");
                    // A frame counts against the check only when the plan has a cursor and fewer
                    // than 20 pixels changed. Frames with no planned cursor are only logged.
                    if (cursor != null && diff < 20) planned++;
                }
            }
            finally { bundle.Document.Style.ShowCursor = flag; }

            // A single frame with a planned but unpainted cursor fails the check.
            if (planned > 0) throw new InvalidOperationException($"The cursor is planned but not painted in {planned} of {times.Count} frames.");
        });

        await StepAsync("Export MP4 (1080p60)", async () =>
        {
            var output = Path.Combine(folder, "export.mp4");
            var sw = Stopwatch.StartNew();
            // Only the branding is set, so the other export settings come from ExportOptions'
            // defaults.
            await new Exporter(bundle!, new ExportOptions { Branding = FreeBranding.For(Billing.Current, true) }).ExportAsync(output, CancellationToken.None);
            Line($"{new FileInfo(output).Length / 1024} KB in {sw.Elapsed.TotalSeconds:0.0} s");
            // Reopening the export proves it decodes and shows the size and duration it really
            // has.
            using var reader = new VideoReader(output);
            Line($"plays back as {reader.Width}×{reader.Height} · {reader.Duration:0.00} s");
        });

        await StepAsync("Export GIF", async () =>
        {
            var output = Path.Combine(folder, "export.gif");
            var sw = Stopwatch.StartNew();
            // GIF at 480 rows. The file is only measured, not reopened.
            await new Exporter(bundle!, new ExportOptions { Format = ExportOptions.FormatKind.Gif, Height = 480, Branding = FreeBranding.For(Billing.Current, true) }).ExportAsync(output, CancellationToken.None);
            Line($"{new FileInfo(output).Length / 1024} KB in {sw.Elapsed.TotalSeconds:0.0} s");
        });
        }

        // ——— The camera, if there is one (opt-in: it claims the device for the run) ———
        if (Environment.GetEnvironmentVariable("ALLETRA_CAMERA_TEST") == "1")
        await StepAsync("Camera recording", async () =>
        {
            // When the PC has no camera, the check passes after logging that it was skipped.
            var cameras = CameraDevices.All();
            foreach (var c in cameras) Line("camera: " + c.Name);
            if (cameras.Count == 0) { Line("no camera on this PC: skipped"); return; }

            using var camera = new CameraRecorder(cameras[0].Id);
            Line($"mode {camera.Width}×{camera.Height} @ {camera.FrameRate} fps");
            long previews = 0;
            double luma = 0;
            // Samples every 97th pixel and averages its three colour bytes. For example, pixels of
            // (100, 120, 140) give 120. luma keeps the brightest frame, so a covered lens stays
            // near 0.
            camera.PreviewFrame += (px, w, h) =>
            {
                previews++;
                long s = 0; int n = 0;
                for (int i = 0; i < px.Length; i += 4 * 97) { s += px[i] + px[i + 1] + px[i + 2]; n += 3; }
                luma = Math.Max(luma, s / (double)Math.Max(1, n));
            };

            camera.Start();
            await Task.Delay(1500);
            // No frames after 1.5 s fails the check, with the two likely causes in the message.
            if (camera.FramesSeen == 0) throw new InvalidOperationException("The camera delivered no frames in 1.5 s (in use by another app, or blocked in Windows privacy settings).");
            Line($"preview: {camera.FramesSeen} frames in 1.5 s · {previews} preview frames · brightest frame averages {luma:0}/255");
            // ClockOffset is in seconds, so it is multiplied by 1000 for display.
            Line($"clock: camera timestamps lag this PC's clock by {camera.ClockOffset * 1000:0} ms");

            // Roll against a simulated screen start, then stop: the calls the
            // recording session makes.
            var clock = new PauseClock();
            // start is read once and fixed, and the lambda passed below maps it through the pause
            // clock on each call.
            double start = Alletra.App.Interop.Native.Now();
            var path = Path.Combine(folder, "camera-test.mp4");
            camera.StartRecording(path, clock, () => clock.MapClamped(start));
            await Task.Delay(2500);
            // A null offset means no camera frame was ever written.
            double? offset = await camera.StopRecordingAsync();
            Line("recorded: first camera frame " + (offset != null ? $"{offset * 1000:0} ms" : "never") + " after the (simulated) screen start");
            if (offset == null) throw new InvalidOperationException("No camera video was written.");

            using var reader = new VideoReader(path);
            // Seek's result decides whether the file counts as playable.
            bool ok = reader.Seek(1.0);
            Line($"camera.mp4: {reader.Width}×{reader.Height} · {reader.Duration:0.00} s · frame at 1.0 s decodes: {ok}");
            if (!ok) throw new InvalidOperationException("The camera file is not playable.");

            // Through the compositor: one frame from a folder with the camera file and
            // one from a folder without, compared in the overlay's own area.
            var withDir = Path.Combine(folder, "cam-with");
            var withoutDir = Path.Combine(folder, "cam-without");
            Directory.CreateDirectory(withDir);
            Directory.CreateDirectory(withoutDir);
            File.Copy(path, Path.Combine(withDir, "camera.mov"), true);
            // From here the check uses the loaded take, and its camera offset is zeroed so that
            // camera time matches screen time, then restored in the finally block.
            var savedOffset = bundle!.Input.CameraOffset;
            bundle.Input.CameraOffset = 0;
            try
            {
                using var screen = new VideoReader(bundle.VideoPath);
                var sceneMap = new TimeMap(bundle.Slices(screen.Duration));
                var planner = new FramePlanner(bundle.Document, bundle.Input, sceneMap, screen.Duration);
                var (w, h) = planner.OutputSize(1080);
                var sceneDevice = Alletra.App.Interop.Graphics.Shared.Canvas;
                using var source = Alletra.App.Interop.Graphics.WrapBitmap(sceneDevice, Alletra.App.Interop.Graphics.SurfaceFrom(screen.Frame));
                screen.Seek(1.0);

                // Both renders share one planner and the same 1.0 s frame; only the folder handed
                // to the compositor changes.
                byte[] RenderCamera(string dir, out FramePlan plan)
                {
                    using var compositor = new Compositor(planner, dir);
                    using var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(sceneDevice, w, h, 96);
                    using (var session = target.CreateDrawingSession())
                        plan = compositor.Draw(session, source, screen.Width, screen.Height, 1.0, w, h);
                    return target.GetPixelBytes();
                }

                var withCamera = RenderCamera(withDir, out var plan);
                var without = RenderCamera(withoutDir, out _);
                // With no overlay in the plan there is no area to compare, so the check fails with
                // a hint.
                var webcam = plan.Webcam ?? throw new InvalidOperationException("The frame plan has no camera overlay (is the camera hidden in the style?).");
                var rect = webcam.Rect;
                // Insets 4 px from each side to skip the overlay's border. Sampling every third
                // pixel keeps the loop short.
                int x0 = (int)rect.X + 4, y0 = (int)rect.Y + 4, x1 = (int)rect.MaxX - 4, y1 = (int)rect.MaxY - 4;
                long changed = 0, total = 0;
                for (int y = y0; y < y1; y += 3)
                    for (int x = x0; x < x1; x += 3)
                    {
                        int i = (y * w + x) * 4; total++;
                        if (Math.Abs(withCamera[i] - without[i]) + Math.Abs(withCamera[i + 1] - without[i + 1]) + Math.Abs(withCamera[i + 2] - without[i + 2]) > 12) changed++;
                    }
                Line($"overlay {rect.Width:0}×{rect.Height:0} px at {rect.X:0},{rect.Y:0}: {changed * 100 / Math.Max(1, total)}% of it differs from the frame without the camera");
                // Fails when fewer than half the samples changed. For example, 900 of 2,000 fails
                // and 1,000 passes.
                if (changed * 2 < total) throw new InvalidOperationException("The camera did not show in the rendered frame.");

                // Layouts: each one drawn with the camera file, compared in the
                // camera's region with the frame that has no camera.
                var savedLayouts = bundle.Document.Layouts;
                try
                {
                    foreach (var kind in Enum.GetValues<Alletra.Core.LayoutKind>())
                    {
                        // One layout over the first 10 s covers the 1.0 s frame being compared.
                        bundle.Document.Layouts = [new LayoutRange { Start = 0, End = 10, Kind = kind }];
                        using var c = new Compositor(new FramePlanner(
                            bundle.Document, bundle.Input, sceneMap, screen.Duration), withDir);
                        using var t = new Microsoft.Graphics.Canvas.CanvasRenderTarget(sceneDevice, w, h, 96);
                        var sw = Stopwatch.StartNew();
                        FramePlan p;
                        using (var session = t.CreateDrawingSession())
                            p = c.Draw(session, source, screen.Width, screen.Height, 1.0, w, h);
                        long firstMs = sw.ElapsedMilliseconds;
                        // Cutout's first frame time is logged separately. A draw at 1.1 s times
                        // the next camera frame, and a redraw at 1.0 s matches the time of the
                        // frame without a camera.
                        if (kind == Alletra.Core.LayoutKind.Cutout)
                        {
                            // The next camera frame, timed; then the compared frame again.
                            sw.Restart();
                            using (var session = t.CreateDrawingSession())
                                c.Draw(session, source, screen.Width, screen.Height, 1.1, w, h);
                            Line($"cutout: next camera frame segmented and drawn in {sw.ElapsedMilliseconds} ms");
                            using (var session = t.CreateDrawingSession())
                                p = c.Draw(session, source, screen.Width, screen.Height, 1.0, w, h);
                        }
                        var b = t.GetPixelBytes();
                        var r = p.Webcam!.Rect;
                        long d = 0, total_ = 0;
                        // Unlike the overlay loop above, these bounds are clamped to the frame,
                        // because a layout may place the camera partly off the canvas.
                        for (int y = Math.Max(0, (int)r.Y + 4); y < Math.Min(h, (int)r.MaxY - 4); y += 3)
                            for (int x = Math.Max(0, (int)r.X + 4); x < Math.Min(w, (int)r.MaxX - 4); x += 3)
                            { int i = (y * w + x) * 4; total_++;
                              if (Math.Abs(b[i] - without[i]) + Math.Abs(b[i + 1] - without[i + 1]) + Math.Abs(b[i + 2] - without[i + 2]) > 12) d++; }
                        var pct = d * 100 / Math.Max(1, total_);
                        Line($"layout {kind}: camera {r.Width:0}×{r.Height:0} at {r.X:0},{r.Y:0} · {pct}% of it differs · frame in {firstMs} ms");
                        // Hide must leave at most 2% changed, and Split must also report a split
                        // above 0.99. Cutout must change between 2% and 95%, neither none nor all
                        // of the box, and every other layout at least 50%.
                        bool layoutOk = kind switch
                        {
                            Alletra.Core.LayoutKind.Hide => pct <= 2,
                            Alletra.Core.LayoutKind.Split => p.Webcam.Split > 0.99 && pct >= 50,
                            Alletra.Core.LayoutKind.Cutout => pct >= 2 && pct <= 95,
                            _ => pct >= 50,
                        };
                        if (!layoutOk) throw new InvalidOperationException($"The {kind} layout did not draw as expected.");
                    }
                }
                finally { bundle.Document.Layouts = savedLayouts; }
            }
            finally { bundle.Input.CameraOffset = savedOffset; }
            // Only the camera recording is deleted; the two comparison folders stay in the output
            // folder.
            try { File.Delete(path); } catch (IOException) { }
        });

        // ——— Crash safety: the recording must still open after the app is gone ———
        // Copy recording.mp4 (fragmented since the first frame) while the recording
        // runs and check the copy plays, then check the finished file.
        await StepAsync("Crash-safe recording (fragmented MP4)", async () =>
        {
            var options = new RecordingOptions(null, RecordMicrophone: true, RecordSystemAudio: true);
            var session = new RecordingSession(new CaptureTarget(SourceKind.Display, Alletra.App.Recording.Sources.Displays()[0], null, null), options);
            await session.StartAsync();
            // After 3 s the file on disk has to be playable already, without the session having
            // finished.
            await Task.Delay(3000);
            var unfinished = Path.Combine(folder, "unfinished.mp4");
            // The copy is taken while the session still writes the file, which is the state a
            // crash would leave behind.
            File.Copy(Path.Combine(session.Folder, "recording.mp4"), unfinished, true);
            // The extra half second means the finished take is longer than the copy.
            await Task.Delay(500);
            var take = await session.FinishAsync() ?? throw new InvalidOperationException("Nothing was saved.");

            using (var video = new VideoReader(unfinished))
            {
                // A successful seek to 1.0 s in the copy shows that the frames written before the
                // copy can be read back.
                bool ok = video.Seek(1.0);
                Line($"file copied mid-recording: {video.Width}×{video.Height} · frame at 1.0 s decodes: {ok}");
                if (!ok) throw new InvalidOperationException("The mid-recording copy is not playable: a crash would lose the take.");
            }
            var videoPath = ProjectBundle.Load(take).VideoPath;
            using (var video = new VideoReader(videoPath))
            {
                // The finished file is opened and its size and duration logged; this seek's result
                // is not checked.
                video.Seek(1.5);
                Line($"finished file: {video.Width}×{video.Height} · {video.Duration:0.00} s");
            }
            // Separate microphone/system tracks: finding fewer than two of them means
            // the file was written with one only.
            int tracks = 0;
            // Tracks are counted by opening indices from 0 until Open returns null, disposing each
            // one on the way.
            while (AudioReader.Open(videoPath, tracks) is { } track)
            {
                track.Dispose();
                tracks++;
            }
            Line($"audio tracks in the file: {tracks}");
            // Exactly two tracks are expected, because both microphone and system audio were
            // armed.
            if (tracks != 2)
                throw new InvalidOperationException($"Expected separate microphone and system tracks, found {tracks}.");
            try { Directory.Delete(take, true); } catch (IOException) { }
        });

        // ——— Verify ———
        var me = Process.GetCurrentProcess();
        Line(new string('─', 60));
        // The peak is the process's peak working set over the whole run, so it covers every check.
        Line($"Peak working set: {me.PeakWorkingSet64 / (1024 * 1024)} MB · private now: {me.PrivateMemorySize64 / (1024 * 1024)} MB");
        Line(failures == 0 ? "ALL PASSED" : $"{failures} STEP(S) FAILED");
        // Cleanup ignores every exception, so a locked folder cannot stop the report from being
        // written.
        foreach (var f in leftovers) try { Directory.Delete(f, true); } catch (Exception) { }
        // The report is written only here, after the last check.
        await File.WriteAllTextAsync(reportPath, report.ToString());
        // 0 only when no check failed.
        return failures == 0 ? 0 : 1;
    }

    static void Line(string s) => report.AppendLine(s);

    /// <summary>
    /// Runs a synchronous check through StepAsync. The wrapped action finishes before StepAsync's
    /// first await, and StepAsync catches its exceptions, so Step never throws.
    /// </summary>
    static void Step(string name, System.Action work)
        => StepAsync(name, () => { work(); return Task.CompletedTask; }).GetAwaiter().GetResult();

    static async Task StepAsync(string name, Func<Task> work)
    {
        // A blank line and a header start each check's block in the report.
        Line("");
        Line("▶ " + name);
        var sw = Stopwatch.StartNew();
        // A tick with the elapsed seconds on success. On failure, the counter goes up and both the
        // short message and the full exception text are written.
        try { await work(); Line($"  ✓ {sw.Elapsed.TotalSeconds:0.0} s"); }
        catch (Exception e) { failures++; Line("  ✗ FAILED: " + e.GetType().Name + ": " + e.Message); Line(e.ToString()); }
    }

    /// <summary>The loudest sample in an exported video over a short window, so short cues can be compared.</summary>
    internal static float CuePeak(string file, double from, double to)
    {
        // Always reads the first audio track of the file.
        using var audio = AudioReader.Open(file, 0) ?? throw new InvalidOperationException("The export has no audio.");
        audio.Seek(from);
        // (to − from) × 48,000 frames, doubled for stereo. A 0.05 s window gives 2,400 frames,
        // 4,800 floats.
        var buffer = new float[(int)((to - from) * 48000) * 2];
        int got = audio.Read(buffer);
        // Returns 0 when nothing was read.
        return buffer.Take(got * 2).Select(Math.Abs).DefaultIfEmpty().Max();
    }

    /// <summary>
    /// A pixel counts as red or blue when that channel is above 200 and the other two are below 90,
    /// which leaves room for compression shifts in the video.
    /// </summary>
    static bool IsRed(Windows.UI.Color c) => c.R > 200 && c.G < 90 && c.B < 90;
    static bool IsBlue(Windows.UI.Color c) => c.B > 200 && c.R < 90 && c.G < 90;
}
