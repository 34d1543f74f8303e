using System.Diagnostics;
using System.Text.Json;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using WinRT.Interop;

namespace Alletra.App.UI.Recorder;

internal sealed class RecorderController
{
    /// <summary>
    /// The one instance the app shares. The shortcut, the toolbar and the smoke test all drive the
    /// recorder through it.
    /// </summary>
    public static RecorderController Shared { get; } = new();

    /// <summary>
    /// The states run in this order for one capture. Every public action checks the phase first and
    /// ignores calls that don't fit it.
    /// </summary>
    private enum Phase { Idle, Picking, Countdown, Starting, Recording, Finishing }
    private Phase phase = Phase.Idle;

    private RecorderToolbar? toolbar;
    private SourcePickerOverlay? picker;
    private CountdownHud? countdown;
    private RecordingWidget? widget;
    private AreaHighlight? highlight;
    private NoticeHud? notice;
    private RecordingSession? session;
    private CaptureTarget? target;
    private UiTimer? clock;
    private DispatcherQueue? ui;
    private int countdownToken;
    private string? interruption;
    private long? readyMs;
    private CameraRecorder? camera;
    private int cameraGeneration;
    private bool awake;
    public bool IsRecording => phase == Phase.Recording;
    public bool IsFinishing => phase == Phase.Finishing;
    private readonly Stopwatch finishClock = new();

    public async Task FinishAndWaitAsync()
    {
        if (phase == Phase.Recording) Finish();
        // Waits at most 60000 ms, which is 600 polls of 100 ms. If saving is still running after
        // that, the method returns anyway.
        var until = Environment.TickCount64 + 60000;
        while (phase == Phase.Finishing && Environment.TickCount64 < until)
            await Task.Delay(100);
    }

    public bool IsPaused => session?.IsPaused ?? false;

    /// <summary>Start a capture straight away, without opening the picker, for the
    /// UI smoke test. Shares the real start-up path with the picker's Record button.</summary>
    internal void TestBegin(CaptureTarget t) { Prewarm(); Begin(t); }
    /// <summary>True when capture is running but its widget never appeared, so the
    /// recording can't be stopped by clicking.</summary>
    internal bool TestRecordingWithoutWidget => phase == Phase.Recording && widget is null;
    internal string TestState =>
        $"phase {phase} · elapsed {session?.Elapsed ?? 0:0.0}s · paused {IsPaused} · widget {widget is not null} · " +
        $"notice {notice is not null} · toolbar {ToolbarVisible} · alert {LastAlert ?? "-"} · " +
        $"stop→ready {(readyMs is { } ms ? ms + " ms" : "-")}";

    /// <summary>The source kind the picker is choosing for, or null when it isn't picking.</summary>
    public SourceKind? PickingMode => phase == Phase.Picking ? picker?.Mode : null;
    /// <summary>Why the last recording attempt couldn't start, for the smoke test.</summary>
    internal static string? LastAlert;
    /// <summary>Win32 handle of the recorder toolbar (0 when not built), so a test can move
    /// keyboard focus here and prove this window isn't blocked while capture runs.</summary>
    public nint TestToolbarHandle => toolbar is null ? 0 : Windowing.Handle(toolbar.Window);

    /// <summary>The recorder toolbar's WinUI content, so a smoke test can walk its
    /// tree and prove every button is actually hittable after the layout applied.</summary>
    public UIElement? TestToolbarContent => toolbar?.Window.Content;

    /// <summary>The toolbar's last layout: its natural width and the width given to it.</summary>
    public string TestToolbarLayout => toolbar?.TestLayout ?? "no toolbar";
    internal RecorderToolbar? TestToolbar => toolbar;

    public bool ToolbarVisible => toolbar?.IsVisible ?? false;

    /// <summary>
    /// The queue belongs to whichever thread reads this first. The public entry points read it at
    /// their start, so the queue is the UI thread's before any background task posts to it.
    /// </summary>
    private DispatcherQueue UIQueue => ui ??= DispatcherQueue.GetForCurrentThread();

    /// <summary>The toolbar moved, so its camera bubble follows it.</summary>
    public void ToolbarMoved() { if (bubble is not null && toolbar is not null) bubble.PlaceNear(toolbar.Window.AppWindow); }
    private CameraBubble? bubble;

    /// <summary>Detected cameras, refreshed when the toolbar appears.</summary>
    public IReadOnlyList<CameraDevice> Cameras { get; private set; } = Array.Empty<CameraDevice>();
    public event Action? CameraChanged;

    public CameraDevice? SelectedCamera
    {
        get {
            var id = Settings.Camera;
            return id is null ? null : Cameras.FirstOrDefault(c => c.Id == id);
        }
    }

    public void RefreshCameras()
    {
        // Detecting a webcam talks to drivers, which can block. Keep that off the UI thread.
        _ = Task.Run(() => {
            var found = CameraDevices.All();
            // The list and the event are updated on the UI thread, because the toolbar reads them
            // there.
            UIQueue.TryEnqueue(() => {
                Cameras = found;
                CameraChanged?.Invoke();
            });
        });
    }

    /// <summary>Pick a camera (null for none), starting or stopping the capture to match.</summary>
    public void SelectCamera(string? id)
    {
        Settings.Camera = id;
        StopCamera();
        if (id is not null) StartCamera();
        CameraChanged?.Invoke();
    }

    public void ToggleCameraPreview()
    {
        Settings.CameraPreviewHidden = !Settings.CameraPreviewHidden;
        if (Settings.CameraPreviewHidden) { bubble?.Close(); bubble = null; }
        else if (camera is not null && toolbar is not null) {
            bubble = new CameraBubble(camera);
            bubble.Show(toolbar.Window.AppWindow);
        }
        CameraChanged?.Invoke();
    }

    /// <summary>Start previewing (and recording) the chosen camera, opening it in the background.</summary>
    private void StartCamera()
    {
        // Does nothing when a camera is already open or none is chosen. Repeated calls from
        // ShowToolbar and recording therefore open only one device.
        if (camera is not null || Settings.Camera is not { } id) return;
        // Each open gets its own number. Stopping or choosing another camera raises the counter,
        // so a late open can tell it is stale.
        var generation = ++cameraGeneration;
        _ = Task.Run(() => {
            CameraRecorder? made = null;
            string? error = null;
            try { made = new CameraRecorder(id); made.Start(); }
            catch (Exception ex) { error = ex.Message; made?.Dispose(); made = null; }
            UIQueue.TryEnqueue(() => {
                // The camera was stopped or changed while this one was opening. The device is
                // released instead of being kept.
                if (generation != cameraGeneration) { made?.Dispose(); return; }
                if (made is null) {
                    if (Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1") CrashLog.Write("camera", null, error);
                    ShowNotice("Alletra can't open the camera. It may be in use by another app, or blocked in Windows Settings > Privacy > Camera.");
                    return;
                }
                camera = made;
                // Failure can be raised off the UI thread. It is ignored if this camera was
                // already replaced or stopped.
                made.Failed += reason => UIQueue.TryEnqueue(() => { if (!ReferenceEquals(camera, made)) return; StopCamera(); ShowNotice("The camera stopped: " + reason); });
                if (!Settings.CameraPreviewHidden && toolbar is not null) {
                    bubble = new CameraBubble(made);
                    bubble.Show(toolbar.Window.AppWindow);
                }
            });
        });
    }

    private void StopCamera()
    {
        // Bumping the counter makes any open still in flight dispose its device when it lands.
        cameraGeneration++;
        bubble?.Close();
        bubble = null;
        var c = camera; camera = null;
        // Closing the device can block on the driver, so it is done off the UI thread.
        if (c is not null) _ = Task.Run(c.Dispose);
    }

    /// <summary>The camera to record with, made ready if it isn't already. Returns null
    /// when the camera can't be opened.</summary>
    private async Task<CameraRecorder?> CameraForRecording()
    {
        if (Settings.Camera is null) return null;
        if (camera is null) StartCamera();
        // Waits for the first frame, up to 40 × 100 ms = 4 s. A camera that opens but delivers
        // nothing is left out of the recording.
        for (var i = 0; i < 40 && (camera is null || camera.FramesSeen == 0); i++)
            await Task.Delay(100);
        return camera is { FramesSeen: > 0 } ? camera : null;
    }

    private void ShowNotice(string text)
    {
        notice?.Close();
        // Before any target is chosen, the notice goes to the first display.
        notice = new NoticeHud(text, target?.Display ?? Sources.Displays()[0]);
    }

    /// <summary>Opens the capture bar.</summary>
    public void ShowToolbar()
    {
        // Touched here so the UI queue is captured on this thread.
        _ = UIQueue;
        // Only Idle and Picking may show the bar. In the other phases a capture is under way.
        if (phase is not (Phase.Idle or Phase.Picking)) return; // already open
        if (!RecordingQuotaHost.Quota.MayRecord(Cloud.Shared, Billing.Shared)) return;
        var span = Stopwatch.StartNew();
        toolbar ??= new RecorderToolbar(this);
        if (Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1") CrashLog.Write("timing", null, $"toolbar built in {span.ElapsedMilliseconds} ms");
        toolbar.Show();
        RefreshCameras();
        StartCamera();
    }

    /// <summary>Build the capture bar before the first shortcut, so the shortcut shows it
    /// at once instead of spending time constructing it.</summary>
    public void Prewarm()
    {
        _ = UIQueue;
        // Built only once and only while nothing is happening, so a warm bar never replaces one in
        // use.
        if (toolbar is null && phase == Phase.Idle) { toolbar = new RecorderToolbar(this); toolbar.Warm(); }
    }

    public void HideToolbar()
    {
        EndPicking();
        toolbar?.Hide();
        StopCamera();
        // Hands the library back only when no capture is running.
        if (phase == Phase.Idle) Shell.LibraryComesBackIfAlone();
    }

    /// <summary>The global shortcut.</summary>
    public void Toggle()
    {
        _ = UIQueue;
        switch (phase) {
            case Phase.Idle:       // the shortcut toggles, so it can also dismiss
                if (ToolbarVisible) HideToolbar(); else ShowToolbar();
                break;
            case Phase.Picking:
                HideToolbar();
                break;
            case Phase.Countdown:
                CancelCountdown();
                break;
            case Phase.Starting:
                // Start-up is already awaiting. Setting Idle here makes StartCapture discard the
                // session when it returns (see the phase check after StartAsync).
                phase = Phase.Idle;
                ShowToolbar();
                break;
            case Phase.Recording:
                Finish();
                break;
        }
    }

    /// <summary>Mark the moment you are at now. Safe to call anytime.</summary>
    public void AddFlag()
    {
        if (phase != Phase.Recording || session is null || target is null) return;
        session.AddFlag();
        widget?.ShowFlag();
        MessageBeep(0x00000040);
    }

    /// <summary>Where every finished recording lands, so you know how to find it again.</summary>
    public void ShowReady(string folder) { _ = UIQueue; ReadyWindow.Show(folder); }

    // MessageBeep plays the Windows notification tone.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);

    // --- region and window -------------------------------------------------

    public void Choose(SourceKind kind)
    {
        // No recording where capture isn't supported or an update is required.
        if (!ScreenRecorder.IsSupported || Updates.Shared.Required is not null) return;
        if (phase == Phase.Picking)
        {
            // Choosing the kind being picked again closes the picker, so the button works as a
            // toggle.
            if (picker?.Mode == kind) { EndPicking(); toolbar?.Refresh(); return; }
        }
        EndPicking();

        phase = Phase.Picking;

        // Begin runs when a target is picked. The second callback runs when picking is cancelled
        // and returns to Idle.
        picker = new SourcePickerOverlay(kind, Begin, () => {
            phase = Phase.Idle;
            picker = null;
            toolbar?.Refresh();
        });
        picker.Begin();
        // Keeps the toolbar above the picker overlay so its buttons stay reachable.
        if (toolbar is not null) HudChrome.Raise(toolbar.Window);
        toolbar?.Refresh();
    }

    private void EndPicking()
    {
        picker?.End();
        picker = null;
        if (phase == Phase.Picking) phase = Phase.Idle;
    }

    // --- countdown and start -----------------------------------------------

    private async void Begin(CaptureTarget picked)
    {
        Breadcrumbs.Add("recording started");
        picker = null;
        target = picked;

        // Checked again because picking can take a long time. This path sets Idle before
        // ShowToolbar, whose guard needs Idle or Picking.
        if (!RecordingQuotaHost.Quota.MayRecord(Cloud.Shared, Billing.Shared)) { phase = Phase.Idle; ShowToolbar(); return; }    // the allowance ran out while you were choosing what to record
        toolbar?.Hide();

        var countdown = Settings.Countdown;
        if (countdown > 0 && !await RunCountdown(picked.Display, countdown))
            return;

        phase = Phase.Starting;
        await StartCapture();
    }

    private async Task<bool> RunCountdown(Display display, int seconds)
    {
        // Each countdown gets a token. CancelCountdown bumps the counter, so the loop sees the
        // change after its next delay and stops.
        var token = ++countdownToken;
        countdown = new CountdownHud(display);
        try
        {
            for (var n = seconds; n >= 1; n--)
            {
                phase = Phase.Countdown;
                countdown.Show(n);
                // Each number shows for 800 ms, so a 3-second setting takes 2.4 s.
                await Task.Delay(800);
                // A cancel lands between the numbers.
                if (token != countdownToken || phase != Phase.Countdown) return false;
            }
            return true;
        }
        finally
        {
            // Runs on every exit, including a cancel, so the HUD never stays on screen.
            countdown?.Close();
            countdown = null;
        }
    }

    private void CancelCountdown()
    {
        countdownToken++;
        phase = Phase.Idle;
        ShowToolbar();
    }

    private async Task StartCapture()
    {
        if (target is null) return;

        var microphone = Settings.Microphone;
        var microphoneEnabled = Settings.RecordMicrophone;
        var systemEnabled = Settings.RecordSystemAudio;
        var keysEnabled = Settings.CaptureKeys;
        var options = new RecordingOptions(
            microphone, microphoneEnabled, systemEnabled, keysEnabled,
            Camera: await CameraForRecording());
        var started = new RecordingSession(target, options);
        interruption = null;
        try
        {
            var free = FreeSpace(RecordingSession.ProjectsFolder);
            // Refuses to start with under 3 GB free. When the free space can't be read, the value
            // is null and recording goes ahead.
            if (free is { } freeBytes && freeBytes < 3_000_000_000L)
            {
                phase = Phase.Idle;
                await Alert(
                    "Not enough disk space to record",
                    $"Only {Format(freeBytes)} is free. Free up some space (Alletra needs at least {Format(3_000_000_000L)}), then record again.");
                ShowToolbar();
                return;
            }

            // Every exit after this line restores the icons: the catch, the cancelled start and
            // TearDown.
            if (Settings.HideDesktopIcons) DesktopIcons.Hide();
            await started.StartAsync();
        }
        catch (Exception ex)
        {
            phase = Phase.Idle;
            DesktopIcons.Restore();
            await started.DiscardAsync();
            await Alert("Couldn't start recording", ex.Message);
            ShowToolbar();
            return;
        }

        // Toggle moved the phase away from Starting while StartAsync ran.
        if (phase != Phase.Starting)
        {
            // Cancelled while it was coming up. Nobody will press "Stop recording",
            // so throw it away here.
            DesktopIcons.Restore();
            await started.DiscardAsync();
            return;
        }

        session = started;
        // The session may report from another thread, so the stop is posted to the UI queue.
        started.Interrupted += reason => UIQueue.TryEnqueue(() => StopByItself(reason));

        phase = Phase.Recording;
        // The flag keeps KeepAwake(true) and KeepAwake(false) paired, even if Finish and TearDown
        // run more than once.
        if (!awake) { awake = true; Interop.Native.KeepAwake(true); }
        if (Settings.HighlightArea && target.Kind == SourceKind.Area)
            highlight = new AreaHighlight(target.ScreenRect);

        widget = new RecordingWidget(target.Display, Finish, TogglePause, Restart, Delete);
        clock = UiTimers.CreateWeakTimer(UIQueue);
        clock.Interval = TimeSpan.FromMilliseconds(250);
        var ticks = 0;
        clock.Tick += (_, _) =>
        {
            // After TearDown the session is null, and a tick still queued does nothing.
            if (session is null) return;
            widget?.Update(session.Elapsed, session.IsPaused, Billing.RecordingLimit(Billing.Shared));
            // The free space is checked every five seconds.
            if (++ticks % 20 == 0 && FreeSpace(started.Folder) is { } disk && disk < 1_000_000_000L)
            {
                StopByItself("Your disk is almost full (" + Format(disk) + " left).");
                return;
            }
            // The free plan's recording limit.
            if (!cappedByPlan && phase == Phase.Recording && Billing.RecordingLimit(Billing.Shared) is { } limit && started.Elapsed >= limit) { cappedByPlan = true; Finish(); }
        };
        clock.Start();
    }

    // Stop and keep what was captured when the recording can't go on by itself.
    private void StopByItself(string reason)
    {
        if (phase != Phase.Recording) return;
        interruption = reason;
        Finish();
    }

    /// <summary>True when the free plan's recording time ended this capture, so it can be
    /// said on the ready card and the upload that follows doesn't ask to cut it further.</summary>
    private bool cappedByPlan;

    // --- pause, stop, restart, delete --------------------------------------

    public void TogglePause()
    {
        if (phase != Phase.Recording || session is null) return;
        session.TogglePause();
        widget?.Update(session.Elapsed, session.IsPaused, Billing.RecordingLimit(Billing.Shared));
    }

    public async void Finish()
    {
        Breadcrumbs.Add("recording stopped");
        // Logged before the guard, so ignored presses also leave a breadcrumb.
        if (phase != Phase.Recording || session is null) return;
        readyMs = null;
        finishClock.Restart();
        // Finishing blocks pause, flag, restart and delete while saving.
        phase = Phase.Finishing;

        clock?.Stop();
        widget?.ShowSaving();

        // Kept locally because TearDown clears the session field.
        var live = session;
        string? folder = null;
        try { folder = await live.FinishAsync(); }
        catch (Exception ex) { interruption ??= ex.Message; }

        TearDown();
        // Idle is set only after the teardown, so a shortcut during saving can't open the bar over
        // the old widget.
        phase = Phase.Idle;

        if (folder is not null)
        {
            RecordingQuotaHost.Quota.Recorded();
            if (cappedByPlan) Billing.Shared.CappedRecording = folder;
            ShowReady(folder);
            readyMs = finishClock.ElapsedMilliseconds;
            // Stopped by itself: the card alone reads like a finished recording.
            if (interruption is { } why && target is { } area)
                notice = new NoticeHud("Recording stopped early: " + why +
                    " Everything up to then was saved.", area.Display);
        }
        else
        {
            await Alert("Recording failed",
                interruption ?? "Nothing playable was captured.");
            ShowToolbar();
        }
        // Cleared after each attempt so the next recording starts without an earlier reason or
        // cap.
        interruption = null;
        cappedByPlan = false;
    }

    public async void Restart()
    {
        if (phase != Phase.Recording || session is null || target is null) return;
        if (!await ConfirmThrowAway("Restart this recording?", "Restart")) return;
        // The recording may have stopped during the dialog, so check again.
        if (phase != Phase.Recording || session is null || target is null) return;

        // Finishing blocks other actions during the discard.
        phase = Phase.Finishing;
        widget?.SetBusy(true);
        await session.DiscardAsync();
        TearDown();
        phase = Phase.Idle;

        // Begin checks the quota again and runs the countdown again for the same target.
        Begin(target);
    }

    public async void Delete()
    {
        if (phase != Phase.Recording || session is null) return;
        if (!await ConfirmThrowAway("Delete this recording?", "Delete")) return;
        if (phase != Phase.Recording || session is null) return;

        // Same order as Restart, but ends on the toolbar instead of a new start.
        phase = Phase.Finishing;
        widget?.SetBusy(true);
        await session.DiscardAsync();
        TearDown();
        phase = Phase.Idle;

        ShowToolbar();
    }

    private void TearDown()
    {
        if (awake) { awake = false; Interop.Native.KeepAwake(false); }
        DesktopIcons.Restore();
        StopCamera();
        clock?.Stop();
        clock = null;
        widget?.Close();
        widget = null;
        highlight?.Dispose();
        highlight = null;
        session = null;
    }

    /// <summary>Free space, making the folder first; null when it can't be read, in which
    /// case nothing is refused.</summary>
    private static long? FreeSpace(string path)
    {
        // A folder that can't be made leaves DiskSpace.Free to fail, and it then returns null.
        try { Directory.CreateDirectory(path); } catch (Exception) { /* the count will fail below */ }
        return DiskSpace.Free(path);
    }
    private static string Format(long bytes) => DiskSpace.Format(bytes);

    private async Task<bool> ConfirmThrowAway(string title, string button)
    {
        // A few seconds are nothing to lose, so those pass without a prompt.
        var elapsed = session?.Elapsed ?? 0;
        // Captures of 10 seconds or less are thrown away without asking.
        if (elapsed <= 10) return true;
        var message = "The " + Clock(elapsed) + " recorded so far will be deleted. This can't be undone.";
        LastAlert = title + ": " + message;
        // Under the UI test the answer is always yes, so the run never waits on a window.
        if (UiTest.Active) return true;       // nobody to click

        // A real window beats a ContentDialog here: one overlays only its own
        // window, and the toolbar is excluded from capture, so it slipped under.
        var w = Windowing.Create(title, 440, 220, 440, 220, false);
        // Kept out of the capture so the prompt does not end up in the recording.
        Interop.Native.ExcludeFromCapture(Windowing.Handle(w));
        var root = new Grid { Background = Tokens.Window, RequestedTheme = Tokens.ElementTheme };
        w.Content = root;
        w.Activate();

        var answer = new TaskCompletionSource<bool>();
        root.Loaded += async (_, _) => {
            try {
                var dialog = new ContentDialog {
                    Title = title, Content = message,
                    PrimaryButtonText = button, CloseButtonText = "Keep Recording",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = root.XamlRoot, RequestedTheme = Tokens.ElementTheme,
                };
                // TrySetResult lets the first answer win. Closing the window later can't overwrite
                // it.
                answer.TrySetResult((await dialog.ShowAsync()) == ContentDialogResult.Primary);
            } catch { answer.TrySetResult(false); }
            w.Close();
        };
        // Closing the window counts as Keep Recording.
        w.Hooks().Closed += (_, _) => answer.TrySetResult(false);
        return await answer.Task;
    }

    internal static string Clock(double t)
    {
        // Negative times read as 0. For example, 75 s gives "1:15" and 3725 s gives "1:02:05".
        var s = (int)Math.Floor(Math.Max(0, t));
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }

    /// <summary>Shows a message in its own window and waits until it is dismissed.</summary>
    private static async Task Alert(string title, string message)
    {
        LastAlert = title + ": " + message;
        // Records the text first so the smoke test can read LastAlert.
        if (UiTest.Active) return;            // nothing to click, and waiting would hang the run
        // A real window rather than a dialog: a WinUI ContentDialog overlays its own
        // window only, so it is invisible to anyone pointing at the other window.
        var w = Windowing.Create(title, 420, 200, 420, 200, false);
        var root = new Grid { Background = Tokens.Window, RequestedTheme = Tokens.ElementTheme };
        w.Content = root;
        w.Activate();

        var done = new TaskCompletionSource();
        root.Loaded += async (_, _) => {
            try {
                var dialog = new ContentDialog {
                    Title = title, Content = message, CloseButtonText = "OK",
                    XamlRoot = root.XamlRoot, RequestedTheme = Tokens.ElementTheme,
                };
                await dialog.ShowAsync();
            } catch { }
            w.Close();
            done.TrySetResult();
        };
        // Closing the window also ends the wait, so the caller never hangs.
        w.Hooks().Closed += (_, _) => done.TrySetResult();
        await done.Task;
    }
}
