using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NAudio.Wave;
using Windows.Graphics;
using Windows.UI;
using static Alletra.App.Theme.Tokens;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The slim always-on-top row shown while setting up a recording. Picking a mode switches
/// straight into that mode. Sits centred near the bottom of the screen.
/// </summary>
// Everything you choose before a recording: where to record, what audio, and the cog,
// plus a button that opens the project library.
internal sealed class RecorderToolbar
{
    // The widest the row can be. The window itself is sized to the row that is actually
    // there, so the bar never runs past the edge.
    public const double Width = 900;

    public Window Window { get; }

    private readonly RecorderController controller;
    private readonly List<(SourceKind kind, Border button)> sources = new();
    private TextBlock? micTitle, systemTitle;
    private VectorIcon? micIcon, systemIcon, cameraIcon;
    private TextBlock? cameraTitle;
    // Set when the microphone could not be opened, so the row says so instead of going dead.
    private bool micProblem;
    private Border? micButton, cameraButton, systemButton, settingsButton, levelFill, levelGlow;
    private Grid? levelTrack;
    private MicMeter? meter;
    private UiTimer? levelTimer, resizeTimer;
    private float shownLevel;
    // Reading the microphone's name can be slow, so the row shows the cached name at once
    // and the read happens off the UI thread.
    private string? micNameCache, micFullName;
    private bool lookingUpMic;

    private StackPanel? inputs;
    private readonly StackPanel bar;
    private readonly RecorderUpdateStrip strip;
    private bool shown;
    private Grid? layoutRoot;
    private VectorIcon? micGreen;
    private int meterGeneration;

    public RecorderToolbar(RecorderController controller)
    {
        this.controller = controller;

        Window = Windowing.Hud(Width, 64, bottomEdge: true, toolWindow: true);
        Window.Title = "Alletra recorder";

        layoutRoot = new Grid { RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark, Background = Tokens.Clear };

        bar = new StackPanel { Orientation = Orientation.Horizontal, Height = 62 };
        var layout = new Canvas();
        layout.Children.Add(bar);
        layoutRoot.Children.Add(layout);

        // Drag to move; the close button hides the recorder toolbar.
        Window.Content = HudChrome.Glass(layoutRoot);
        HudChrome.DragMoves(Window, layoutRoot, () => controller.ToolbarMoved());
        var close = HudChrome.Button(CloseGlyph(), () => controller.HideToolbar(), 40, 40, "Close recorder");
        close.Margin = new Thickness(12, 0, 0, 0);
        close.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(close);

        bar.Children.Add(HudChrome.Separator(40));

        // Where an update is offered, and getting it.
        strip = new RecorderUpdateStrip { Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center, Width = 815 };

        bar.Children.Add(strip);

        if (!ScreenRecorder.IsSupported)
        {
            // No capture on this machine: say so in place of the recording controls.
            var unsupported = UI.HStack(10, UI.Icon("lock.shield", 16, Fixed(Tokens.AccentRecorder)),
                HudChrome.Text("Screen capture isn't available on this version of Windows", 13, weight: UI.Medium));
            unsupported.VerticalAlignment = VerticalAlignment.Center;
            unsupported.Margin = new Thickness(4, 0, 4, 0);
            bar.Children.Add(unsupported);
        }
        else
        {
            // What to capture: a display, a window, or an area.
            foreach (var (kind, symbol, name, detail) in new[]
            {
                (SourceKind.Display, "menubar.dock.rectangle", "Display", "Record a whole display"),
                (SourceKind.Window, "macwindow", "Window", "Record one window"),
                (SourceKind.Area, "rectangle.dashed", "Area", "Record an area you draw"),
            })
            {
                var icon = HudChrome.Icon(symbol, 21, 0.92);
                var label = HudChrome.Text(name, 11, weight: UI.Medium, alpha: 0.70);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                var content = UI.VStack(6, icon, label);
                content.VerticalAlignment = VerticalAlignment.Center;
                var button = HudChrome.Button(content, () => controller.Choose(kind), 60, 52, detail,
                    selected: () => controller.PickingMode == kind);
                button.VerticalAlignment = VerticalAlignment.Center;
                sources.Add((kind, button));
                bar.Children.Add(button);
            }

            bar.Children.Add(HudChrome.Separator(40));

            // The inputs: a camera, a microphone and the system audio.
            inputs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            inputs.Children.Add(CameraButton());
            inputs.Children.Add(MicrophoneButton());
            systemButton = InputButton("speaker.wave.2", "System audio", 170, SystemMenu, out systemIcon, out systemTitle);
            inputs.Children.Add(systemButton);
            bar.Children.Add(inputs);

            bar.Children.Add(HudChrome.Separator(40));
        }

        var library = HudChrome.Button(HudChrome.Icon("folder", 18, 0.85), Shell.ShowLibrary, 44, 44, "Projects");
        library.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(library);

        var chevron = HudChrome.Icon("chevron.down", 9, 0.85);
        chevron.FontWeight = UI.Bold;
        var cog = UI.HStack(3, HudChrome.Icon("gearshape", 18, 0.85), chevron);
        cog.HorizontalAlignment = HorizontalAlignment.Center;
        cog.VerticalAlignment = VerticalAlignment.Center;
        settingsButton = HudChrome.Button(cog, () => ShowMenu(settingsButton!, SettingsMenu()), 52, 44, "Settings");
        settingsButton.Margin = new Thickness(0, 0, 10, 0);
        settingsButton.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(settingsButton);

        // An update on offer takes the place of everything after the close button and its
        // separator; without one the strip is hidden and the controls show.
        void OnUpdate()
        {
            bool offered = Updates.Shared.RecorderUpdate.HasValue;
            // Index 2 skips the close button and its separator, which always stay visible. A child
            // is shown when being the strip matches whether an update is offered: with an offer
            // only the strip shows, without one everything except the strip shows.
            for (int i = 2; i < bar.Children.Count; i++)
                bar.Children[i].Visibility = (bar.Children[i] == strip) == offered ? Visibility.Visible : Visibility.Collapsed;
            if (offered) strip.Refresh();
        }

        Updates.Shared.Changed += OnUpdate;
        OnUpdate();

        bar.SizeChanged += (_, e) => FitWidth(e.NewSize.Width);
        Refresh();
        controller.CameraChanged += Refresh;
        // The handlers on the controller and on Updates.Shared would otherwise keep this toolbar
        // reachable after its window closes. The meter and the glide timer are stopped here as
        // well.
        Window.Hooks().Closed += (_, _) =>
        {
            controller.CameraChanged -= Refresh;
            Updates.Shared.Changed -= OnUpdate;
            StopMeter();
            resizeTimer?.Stop();
        };
    }

    // The gap between the toolbar and the bottom of the screen.
    private const int ScreenMargin = 40;

    // Fits the window to the row once it has measured. While the toolbar is showing, the
    // width eases to the new size with the window's centre kept in place.
    private void FitWidth(double rowWidth)
    {
        if (rowWidth <= 0) return;

        double s = Windowing.Scale(Window);
        // The target is the row width plus the 1px border on each side, in physical pixels. A
        // 800-wide row at 150% scale gives ceil(802 × 1.5) = 1203.
        int target = (int)Math.Ceiling((rowWidth + 2) * s); // 1px of border either side
        PointInt32 pos = Window.AppWindow.Position;
        SizeInt32 size = Window.AppWindow.Size;

        resizeTimer?.Stop();
        // A difference of a pixel or less is rounding, so the window is left as it is and no glide
        // is started.
        if (Math.Abs(size.Width - target) <= 1)
        {
            Canvas.SetLeft(bar, 0);
            return;
        }

        // Keep the centre put: the window is placed by its centre, and the bar by its
        // own centre within the window.
        double centre = pos.X + size.Width / 2.0;
        void apply(int width)
        {
            Window.AppWindow.MoveAndResize(new RectInt32(
                (int)Math.Round(centre - width / 2.0), pos.Y, width, size.Height));
            // During a glide the window width differs from the row width. Offsetting the bar by
            // half the spare width, in DIPs, keeps the bar centred in the window.
            Canvas.SetLeft(bar, Math.Round((width / s - 2 - rowWidth) / 2));
        }

        // While hidden, the window snaps straight to its size, so the first frame it shows is
        // already the right width.
        if (!shown) { apply(target); Canvas.SetLeft(bar, 0); return; }

        // A short ease-out glide to the new width.
        double from = size.Width;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var timer = UiTimers.CreateWeakTimer(Window.DispatcherQueue);
        resizeTimer = timer;
        timer.Interval = TimeSpan.FromMilliseconds(8);
        timer.Tick += (_, _) =>
        {
            // The glide lasts 0.22 s. The cubic ease-out covers 87.5% of the distance by the
            // halfway point (p = 0.5 gives 1 - 0.5³).
            double p = Math.Min(1, clock.Elapsed.TotalSeconds / 0.22);
            double eased = 1 - Math.Pow(1 - p, 3);
            apply((int)Math.Round(from + (target - from) * eased));
            if (p >= 1)
            {
                timer.Stop();
                Canvas.SetLeft(bar, 0);
            }
        };
        timer.Start();
    }


    public void Warm() => HudChrome.Park(Window);

    private static void ShowMenu(FrameworkElement at, MenuFlyout menu) =>
        menu.ShowAt(at, new FlyoutShowOptions
        {
            Placement = FlyoutPlacementMode.TopEdgeAlignedLeft,
        });

    // A close glyph: an x on a faint disc.
    private static UIElement CloseGlyph()
    {
        var glyph = new Grid { Width = 24, Height = 24 };
        glyph.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = HudChrome.White(0.12) });
        var x = UI.Icon("xmark", 10, HudChrome.White(0.85));
        x.FontWeight = UI.Bold;
        glyph.Children.Add(x);
        return glyph;
    }

    // One input button: its glyph at a fixed 20px column so the title does not shift when
    // the symbol differs between states, and a chevron since the button opens a menu.
    private Border InputButton(string symbol, string title, double width, Func<MenuFlyout> menu,
        out VectorIcon icon, out TextBlock text, UIElement? below = null)
    {
        icon = HudChrome.Icon(symbol, 16, 0.92);
        var glyph = new Border { Width = 20, Child = icon };
        text = HudChrome.Text(title, 13, weight: UI.Medium);
        // The title gets the button's width minus 64 for the glyph, the chevron and the padding.
        // For the 220-wide microphone button that leaves 156.
        text.MaxWidth = width - 64; // room for the glyph, the chevron and the padding
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.TextWrapping = TextWrapping.NoWrap;
        var chevron = HudChrome.Icon("chevron.down", 8, 0.45);
        chevron.FontWeight = UI.Bold;
        chevron.VerticalAlignment = VerticalAlignment.Center;

        // A fixed-height frame so a line pinned along the bottom (the mic's level meter)
        // never moves the row's height.
        var frame = new Grid { Height = 44, Padding = new Thickness(9, 0, 9, 0) };
        var row = UI.HStack(7, glyph, text, chevron);
        row.VerticalAlignment = VerticalAlignment.Center;
        frame.Children.Add(row);
        if (below is not null) frame.Children.Add(below);
        Border? button = null;
        // The click handler reads `button`, which is assigned only after HudChrome.Button returns.
        // That is why it is declared first and read with `!`.
        button = HudChrome.Button(frame, () => ShowMenu(button!, menu()), double.NaN, 44, title);
        button.MaxWidth = width;
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    private Border CameraButton()
    {
        const double cameraWidth = 200;
        cameraButton = InputButton("video.slash", "No camera", cameraWidth, CameraMenu,
            out cameraIcon, out cameraTitle);
        return cameraButton;
    }

    private MenuFlyout CameraMenu()
    {
        // Re-enumerate on every open: capture devices arrive and go away as things are
        // plugged in.
        controller.RefreshCameras();
        var menu = HudMenu.Create();
        var cams = controller.Cameras;
        string? chosen = Settings.Camera;
        HudMenu.Header(menu, "Camera");
        if (cams.Count == 0) HudMenu.Note(menu, "No cameras found");
        for (int i = 0; i < cams.Count; i++)
        {
            var cam = cams[i];
            // The first camera in the list is the one labelled as the default.
            HudMenu.Choice(menu, i == 0 ? $"{cam.Name} (default)" : cam.Name, cam.Id == chosen,
                () => controller.SelectCamera(cam.Id));
        }
        HudMenu.Separator(menu);
        HudMenu.Toggle(menu, "Hide camera preview", Settings.CameraPreviewHidden,
            (_) => controller.ToggleCameraPreview(), chosen is not null);
        HudMenu.Separator(menu);
        HudMenu.Choice(menu, "Don't record camera", chosen is null,
            () => controller.SelectCamera(null));

        return menu;
    }

    private UIElement MicrophoneButton()
    {
        // A line pinned along the button's bottom, the input's meter.
        levelTrack = new Grid {
            Width = 22, Height = 2, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(9, 0, 0, 11),
            IsHitTestVisible = false, Background = HudChrome.White(0), CornerRadius = new CornerRadius(1),
        };
        // Grows from the left edge, with a fade from translucent to full white across it.
        levelFill = new Border { HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(1), Scale = new System.Numerics.Vector3(0, 1, 1),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0.5), EndPoint = new Windows.Foundation.Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop { Color = Tokens.WithAlpha(Microsoft.UI.Colors.White, 0.75), Offset = 0 },
                    new GradientStop { Color = Microsoft.UI.Colors.White, Offset = 1 },
                },
            } };

        // The bloom: a soft glow behind the fill that shows when the level is high.
        levelGlow = new Border { Height = 6, Margin = new Thickness(0, -2, 0, -2), HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(3), Scale = new System.Numerics.Vector3(0, 1, 1), Background = HudChrome.White(0.22), Opacity = 0,
            IsHitTestVisible = false };
        levelTrack.Children.Add(levelGlow);
        levelTrack.Children.Add(levelFill);

        var button = InputButton("mic.fill", "Microphone", 220, MicrophoneMenu,
            out micIcon, out micTitle);
        levelTrack.Visibility = Visibility.Collapsed;
        // A green copy of the mic glyph sits over the white one and is clipped from the
        // bottom up, so the mic reads as filling with the level.
        if (micIcon.Parent is Border iconColumn)
        {
            iconColumn.Child = null;
            micGreen = HudChrome.Icon("mic.fill", 16, 0.92);
            micGreen.Foreground = Fixed(Color.FromArgb(255, 0x34, 0xc7, 0x59));
            micGreen.IsHitTestVisible = false;
            micGreen.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, 0, 0) };
            iconColumn.Child = new Grid { Children = { micIcon, micGreen } };
        }
        // The host holds the button and the level line on top of it. Its MaxWidth matches the 220
        // passed to InputButton.
        var host = new Grid { MaxWidth = 220, Height = 44, VerticalAlignment = VerticalAlignment.Center };
        micButton = button;
        host.Children.Add(button);
        host.Children.Add(levelTrack);
        return host;
    }

    private void RestartMeter()
    {
        StopMeter();
        if (!Settings.RecordMicrophone || !shown) return;
        // The silence floor is 0 and the ramp below never drives the level negative, so the first
        // tick after a restart always differs from -0.5 by more than the movement threshold.
        shownLevel = -0.5f; // below the silence floor, so the first level always applies
        string? device = Settings.Microphone;
        // Opening the device can take a while, so it happens off the UI thread. An open that
        // returns after the row closed or the pick changed is disposed at once.
        int generation = ++meterGeneration;
        Task.Run(() =>
        {
            var opened = new MicMeter(device);
            Window.DispatcherQueue.TryEnqueue(() =>
            {
                // This runs on the UI thread, so `shown` and `meterGeneration` are read in the
                // same place they are written. A late or superseded open is disposed here, and
                // `meter` stays as it was.
                if (!shown || generation != meterGeneration) { opened.Dispose(); return; }
                meter = opened;
                if (Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1")
                    CrashLog.Write("mic meter", null, $"opened, failed={opened.Failed}");
                // Refresh is called only when the failure state flips, so a working device that
                // reopens does not redraw the row.
                if (micProblem != opened.Failed) { micProblem = opened.Failed; Refresh(); }
            });
        });
        levelTimer = UiTimers.CreateWeakTimer(Window.DispatcherQueue);
        levelTimer.Interval = TimeSpan.FromMilliseconds(50);
        levelTimer.Tick += (_, _) =>
        {
            // Until the background open has produced a meter, a tick reads 0 and the line stays
            // empty.
            float peak = meter?.TakePeak() ?? 0;
            // Empty at -54 dB, full at -6 dB; anything near silence counts as no input.
            float target = peak <= 0.002f ? 0 : Math.Clamp((20 * MathF.Log10(peak) + 54) / 48, 0f, 1f);
            // Ramp up fast, fall back slowly.
            float next = target > shownLevel ? shownLevel * 0.25f + target * 0.75f
                                             : shownLevel * 0.82f + target * 0.18f;
            if (peak > 0.002f && Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1")
                CrashLog.Write("mic level", null, $"peak {peak:0.0000} target {target:0.00} shown {shownLevel:0.00}->{next:0.00}");
            // Below the movement threshold nothing changes and nothing redraws.
            if (Math.Abs(next - shownLevel) < 0.004f) return;
            shownLevel = next;
            // Levels under 0.02 draw as empty, so a decaying tail does not leave a sliver showing.
            SetLevel(shownLevel < 0.02 ? 0 : shownLevel);
            levelFill!.Opacity = shownLevel > 0.15 ? 1 : 0.85;
            double bloom = shownLevel > 0.15 ? 1 : 0;
            // A fade starts only when the glow has to change, so the same fade is not restarted on
            // every tick.
            if (Math.Abs(levelGlow!.Opacity - bloom) > 0.01)
                Motion.Fade(levelGlow, bloom, 0.18);
        };
        levelTimer.Start();
    }

    private void SetLevel(double fraction)
    {
        // The mic fills with green from the bottom up, and the level line under it grows
        // with the same level.
        if (micGreen is { ActualHeight: > 0 } g)
        {
            double w = g.ActualWidth, h = g.ActualHeight;
            // A floor above zero so any level shows some green.
            double drawn = Settings.RecordMicrophone && fraction > 0 ? Math.Clamp(0.15 + fraction * 0.85, 0, 1) : 0;
            // The clip keeps the bottom part of the glyph. Its top edge sits at h × (1 - drawn),
            // so green rises from the bottom as the level grows.
            g.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, h * (1 - drawn), w, h * drawn) };
        }
        // A centre point at x = 0 makes the horizontal scale grow from the left edge, not from the
        // middle.
        levelFill!.CenterPoint = new System.Numerics.Vector3(0, 1, 0);
        Motion.Spring(levelFill, "Scale", new System.Numerics.Vector3((float)fraction, 1, 1), 0.18, 0.82);
        levelGlow!.CenterPoint = new System.Numerics.Vector3(0, 3, 0);
        Motion.Spring(levelGlow, "Scale", new System.Numerics.Vector3((float)fraction, 1, 1), 0.18, 0.82);
    }

    private void StopMeter()
    {
        // A device still opening reads this generation when it completes, so it is not
        // turned into a meter nobody clears.
        meterGeneration++;
        levelTimer?.Stop();
        levelTimer = null;
        meter?.Dispose();
        meter = null;
        shownLevel = 0;
        // SetLevel needs the meter's elements, which exist only after MicrophoneButton has run. On
        // the unsupported path they are never built.
        if (levelFill is not null) SetLevel(0);
    }

    // The short name: what comes before the driver's parenthetical, e.g. "Microphone"
    // out of "Microphone (USB Audio)".
    private static string? Friendly(string? name) =>
        // A name already in its short form has nothing after it to trim.
        name is not null && name.IndexOf(" (", StringComparison.Ordinal) is > 3 and var p
            ? name[..p] : name;

    private MenuFlyout MicrophoneMenu()
    {
        var menu = HudMenu.Create();
        var mics = Alletra.App.Recording.AudioDevices.Microphones();
        string? chosen = Settings.RecordMicrophone
            ? (Settings.Microphone ?? mics.FirstOrDefault(m => m.IsDefault)?.Id) : null;

        // The chosen name is not repeated here: the button already shows it.
        HudMenu.Header(menu, "Microphone");
        foreach (var mic in mics)
        {
            string id = mic.Id; // a local the lambda can hold
            HudMenu.Choice(menu, mic.IsDefault ? $"{mic.Name} (default)" : mic.Name,
                Settings.RecordMicrophone && mic.Id == chosen, () =>
            {
                Settings.Microphone = id;
                Settings.RecordMicrophone = true; // picking one is what enables it
                micNameCache = null; // and the button reads it again
                Refresh();
                RestartMeter();
            });
        }
        if (mics.Count == 0) HudMenu.Note(menu, "No microphones found");

        HudMenu.Separator(menu);
        HudMenu.Choice(menu, "Don't record microphone", !Settings.RecordMicrophone, () =>
        {
            Settings.RecordMicrophone = false;
            Refresh();
            RestartMeter();
        });
        return menu;
    }

    private MenuFlyout SystemMenu()
    {
        var menu = HudMenu.Create();
        HudMenu.Header(menu, "System audio");
        HudMenu.Choice(menu, "Record system audio from all apps", Settings.RecordSystemAudio, () =>
        {
            Settings.RecordSystemAudio = true;
            Refresh();
        });
        HudMenu.Separator(menu);
        HudMenu.Choice(menu, "Don't record system audio", !Settings.RecordSystemAudio, () =>
        {
            Settings.RecordSystemAudio = false;
            Refresh();
        });
        return menu;
    }

    private MenuFlyout SettingsMenu()
    {
        var menu = HudMenu.Create();
        HudMenu.Header(menu, "While recording");
        HudMenu.Toggle(menu, "Hide desktop icons in recorded video", Settings.HideDesktopIcons, v => Settings.HideDesktopIcons = v);
        HudMenu.Toggle(menu, "Highlight recorded area during recording", Settings.HighlightArea, v => Settings.HighlightArea = v);
        HudMenu.Toggle(menu, "Capture keyboard shortcuts", Settings.CaptureKeys, v => Settings.CaptureKeys = v);

        HudMenu.Toggle(menu, "Transcribe while recording", Settings.LiveTranscription, v => Settings.LiveTranscription = v);

        HudMenu.Separator(menu);
        HudMenu.Submenu(menu, "Countdown", Settings.Countdown == 0 ? "Off" : $"{Settings.Countdown} seconds",
            new[] { (0, "No countdown"), (3, "3 seconds"), (5, "5 seconds"), (10, "10 seconds") }
                .Select(c => (c.Item2, Settings.Countdown == c.Item1, new Action(() => Settings.Countdown = c.Item1))));

        HudMenu.Separator(menu);
        HudMenu.Action(menu, "Integrations…", () => SettingsWindow.Show(SettingsSection.Integrations));
        HudMenu.Action(menu, "Permissions…", () =>
            Alletra.App.UI.Onboarding.OnboardingWindow.Show(Alletra.Core.OnboardingStep.Permissions, true));

        HudMenu.Action(menu, "Open Recordings Folder", () =>
        {
            // The folder is created first so that Explorer opens it even before any recording has
            // been made.
            Directory.CreateDirectory(RecordingSession.ProjectsFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"\"{RecordingSession.ProjectsFolder}\"") { UseShellExecute = true });
        });

        HudMenu.Separator(menu);
        HudMenu.Action(menu, "Quit Alletra", Shell.Quit);
        return menu;
    }

    public void Refresh()
    {
        foreach (var (_, button) in sources) HudChrome.Repaint(button);
        if (cameraTitle is not null)
        {
            var pickedCam = controller.SelectedCamera;
            bool camOn = Settings.Camera is not null;
            cameraTitle.Text = pickedCam?.Name ?? (camOn ? "Camera" : "No camera");
            cameraTitle.Foreground = HudChrome.White(camOn ? 0.85 : 0.68);
            cameraIcon!.Symbol = camOn ? "video" : "video.slash";
            cameraIcon.Foreground = HudChrome.White(camOn ? 0.85 : 0.68);
            Describe(cameraButton!, camOn ? $"Camera: {pickedCam?.Name ?? "on"}" : "Camera: off. Click to choose one");
        }

        if (micTitle is not null)
        {
            bool micOn = Settings.RecordMicrophone;
            string micLabel = micOn ? micNameCache ?? "Microphone" : "No microphone";
            // The flag keeps a single lookup in flight. Each lookup that finishes calls Refresh,
            // which would otherwise start another one.
            if (micOn && !lookingUpMic) LookUpMicName();
            micTitle.Text = micLabel;
            micTitle.Foreground = HudChrome.White(micOn ? 0.85 : 0.68);
            micIcon!.Symbol = micOn ? "mic.fill" : "mic.slash";
            bool micBad = micOn && micProblem;
            micIcon.Foreground = micBad ? Fixed(Color.FromArgb(255, 0xff, 0xb0, 0x20)) : HudChrome.White(micOn ? 0.85 : 0.68);
            Describe(micButton!, micBad ? "Windows won't let Alletra use this microphone. Check Settings > Privacy > Microphone, and that no other app has it to itself."
                : micOn ? $"Microphone: {micFullName ?? micLabel}" : "Microphone: off. Click to choose one");
            // The level line shows only while the microphone is the choice.
            levelTrack!.Visibility =
                micOn ? Visibility.Visible : Visibility.Collapsed;
        }

        if (systemTitle is not null)
        {
            bool sysOn = Settings.RecordSystemAudio;
            systemTitle.Text = sysOn ? "System audio" : "No system audio";
            systemTitle.Foreground = HudChrome.White(sysOn ? 0.85 : 0.68);
            systemIcon!.Symbol = sysOn ? "speaker.wave.2" : "speaker.slash";
            systemIcon.Foreground = HudChrome.White(sysOn ? 0.85 : 0.68);
            Describe(systemButton!, sysOn ? "System audio: recording what your PC plays" : "System audio: off");
        }
    }
    private static void Describe(FrameworkElement b, string text)
    {
        ToolTipService.SetToolTip(b, text);
        AutomationProperties.SetName(b, text);
    }

    // The slow read, off the UI thread: enumerating devices and reading the friendly name
    // takes long enough to feel. The result is applied back on the UI thread.
    private void LookUpMicName()
    {
        lookingUpMic = true;
        string? wanted = Settings.Microphone;
        _ = Task.Run(() =>
        {
            string? full = null;
            try
            {
                var mics = Alletra.App.Recording.AudioDevices.Microphones();
                // The saved device is tried first, then the default, then any device. If none is
                // found the name stays null.
                full = mics.FirstOrDefault(x => x.Id == wanted)?.Name
                    ?? mics.FirstOrDefault(m => m.IsDefault)?.Name ?? mics.FirstOrDefault()?.Name;
            }
            catch (Exception) { }

            Window.DispatcherQueue.TryEnqueue(() =>
            {
                lookingUpMic = false;
                string? name = Friendly(full) ?? "No microphone";
                // Refresh starts a new lookup whenever the microphone is on. Returning here when
                // nothing changed is what stops lookups and refreshes from chasing each other
                // forever.
                if (name == micNameCache && full == micFullName) return;
                micNameCache = name;
                micFullName = full;
                if (Settings.RecordMicrophone) Refresh();
            });
        });
    }

    public bool IsVisible => shown;

    public string TestLayout
    {
        get
        {
            double width = layoutRoot!.ActualWidth;
            double slack = width - bar.ActualWidth;
            string kids = string.Join(" ", bar.Children.OfType<FrameworkElement>()
                .Where(c => c.Visibility == Visibility.Visible)
                .Select(c => $"{c.ActualWidth + c.Margin.Left + c.Margin.Right:0}"));
            // Slack past half a pixel below zero counts as clipped, and past 1.5 pixels either way
            // counts as dead space. Anything in between is treated as rounding.
            return $"row {bar.ActualWidth:0} in {width:0} [{kids}]: " +
                (slack < -0.5 ? $"CLIPPED {-slack:0}" : Math.Abs(slack) > 1.5 ? $"DEAD SPACE {slack:0}" : "fits");
        }
    }

    public MenuFlyout? TestOpenMenu(string which)
    {
        (MenuFlyout? menu, FrameworkElement? at) pick = which switch
        {
            "camera" => (CameraMenu(), cameraButton),
            "mic" => (MicrophoneMenu(), micButton),
            "system" => (SystemMenu(), systemButton),
            "settings" => (SettingsMenu(), settingsButton),
            _ => (null, null),
        };
        if (pick.menu is null || pick.at is null) return null;
        ShowMenu(pick.at, pick.menu);
        return pick.menu;
    }

    public void TestReload()
    {
        micNameCache = null;
        micFullName = null;
        controller.RefreshCameras();
        Refresh();
        RestartMeter();
    }

    public void Show()
    {
        // With `shown` false, FitWidth snaps straight to the size instead of gliding, and
        // RestartMeter's guard only passes after `shown` is set below.
        shown = false; // lay out at full width first so FitWidth sizes the window at once
        Refresh();
        bar.UpdateLayout();
        FitWidth(bar.ActualWidth);
        shown = true;
        Window.Content.Opacity = 1;
        Windowing.PlaceBottomCenter(Window, ScreenMargin);
        HudChrome.Show(Window, true, null, 0.1);
        RestartMeter();
    }

    public void Hide()
    {
        // Clearing `shown` first means a microphone open that finishes after this point is
        // disposed instead of being kept.
        shown = false;
        StopMeter();
        HudChrome.Park(Window);
    }
}
