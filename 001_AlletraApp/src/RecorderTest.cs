using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using static Alletra.App.Interop.Native;
using Alletra.App.Recording;
using Alletra.App.UI.Recorder;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
 using System.IO;
namespace Alletra.App;

/// <summary>
/// Automation for the recorder HUDs, same idea as UiTest: "rec bar recorderToolbar.png"
/// captures the real toolbar, widget, and countdown into documents/shots.
/// </summary>
static class RecorderTest
{
    static RecordingWidget widget;
    static bool lightBackdrop;
    static CountdownHud countdown;
    static NoticeHud notice;
    static Microsoft.UI.Xaml.Window iconWindow;

    public static Task Run(string arg, System.Action<string> say)
    {
        string[] a = arg.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // Every command reads at least its first word; most also index a[1] and later words
        // without checking the count.
        if (a.Length == 0) { say("rec: what?"); return Task.CompletedTask; }
        switch (a[0])
        {
            case "bar": return Shot(RecorderController.Shared.TestToolbarContent, a[1], Zoom(a, 2), say);
            case "widget": return Widget(a, say);
            case "countdown": return Countdown(a, say);
            case "notice": return Notice(a, arg, say);
            case "probe": return Probe(say);
            case "devices": return Devices(a, say);
            case "level": return Level(a, say);
            case "set": return Set(a, say);
            case "menu": return Menu(a, say);
            case "icons": return Icons(a, say);
            case "picker": return Picker(a, say);
            case "launch": return Launch(a, arg, say);
            case "backdrop": return Task.Run(() =>
            {
                // Any word other than "light", or none, selects the dark backdrop.
                lightBackdrop = a.Length > 1 && a[1] == "light";
                say("rec backdrop " + (lightBackdrop ? "light" : "dark"));
            });
            case "chrome":
                // toggle which chrome bar we capture while iterating:
                //   rec chrome legacy -> the legacy HudChrome bar
                //   rec chrome current -> the current bar (default)
                return Task.Run(() =>
                {
                    HudChrome.Legacy = a.Length > 1 && a[1] == "legacy";
                    say("rec chrome " + (HudChrome.Legacy ? "legacy" : "current"));
                });
            case "fixture":
                // regenerate a recording session to open and look at:
                // rec fixture [name] [tall]
                return Task.Run(() => say("fixture " + RecordingFixture.Make(
                    a.Length > 1 ? a[1] : "Fixture",
                    a.Contains("tall"))));
            default: return Unknown(a[0], say);
        }
    }

    /// <summary>
    /// Replaces what the recorder sees as its microphones and cameras, so
    /// the shots are stable and show what NAMES look like: typical ones, an
    /// unusually short pair, a long crowded pair, or none at all.
    /// </summary>
    static Task Devices(string[] a, System.Action<string> say)
    {
        var (mics, cameras) = (a.Length > 1 ? a[1] : "typical") switch
        {
            "short" => (new List<AudioDevice> { new("m1", "Mic", true) },
                        new List<CameraDevice> { new("c1", "Webcam") }),
            "long" => (new List<AudioDevice>
                        {
                            new("m1", "Microphone Array (Intel® Smart Sound Technology for Digital Microphones)", true),
                            new("m2", "Elgato Wave:3 Professional USB Condenser Microphone", false),
                            new("m3", "Headset Microphone (Bose QuietComfort 45)", false),
                        },
                        new List<CameraDevice>
                        {
                            new("c1", "Logitech BRIO 4K Pro Ultra HD Webcam with HDR"),
                            new("c2", "OBS Virtual Camera"),
                        }),
            "none" => (new List<AudioDevice>(), new List<CameraDevice>()),
            _ => (new List<AudioDevice>
                    {
                        new("m1", "Microphone Array (Realtek(R) Audio)", true),
                        new("m2", "Headset Microphone (Jabra Evolve2 65)", false),
                    },
                    new List<CameraDevice>
                    {
                        new("c1", "Integrated Webcam"),
                        new("c2", "Logitech BRIO"),
                    }),
        };
        DeviceFakes.Microphones = mics;
        DeviceFakes.Cameras = cameras;
        // The microphone always follows the first fake device, and becomes null when the list is
        // empty.
        Settings.Microphone = mics.FirstOrDefault()?.Id;
        // The camera is only reset when the current choice no longer exists in the fake list; with
        // an empty list it becomes null. A null camera (off) is left off.
        if (Settings.Camera != null && cameras.All(c => c.Id != Settings.Camera))
            Settings.Camera = cameras.FirstOrDefault()?.Id;
        RecorderController.Shared.TestToolbar?.TestReload();
        say($"devices: {mics.Count} mics, {cameras.Count} cameras");
        return Task.Delay(600);
    }

    /// <summary>Moves the (fake) microphone level meter: "level 0.6".</summary>
    static Task Level(string[] a, System.Action<string> say)
    {
        DeviceFakes.Level = float.Parse(a[1], CultureInfo.InvariantCulture);
        say($"level {DeviceFakes.Level}");
        return Task.Delay(700);
    }

    /// <summary>A toolbar option as the SETTINGS do it: "set camera off" /
    /// "set mic off". Set through the same Settings the recorder reads, then
    /// asks the bar to reload its own body.</summary>
    static Task Set(string[] a, System.Action<string> say)
    {
        // A missing third word means "on", so "set mic" turns the microphone on; any word other
        // than "on" turns it off.
        bool on = a.Length < 3 || a[2] == "on";
        switch (a[1])
        {
            // Turning the camera on picks the first fake camera; with no fakes it stays null,
            // which reads as off.
            case "camera": Settings.Camera = on ? DeviceFakes.Cameras?.FirstOrDefault()?.Id : null; break;
            case "mic": Settings.RecordMicrophone = on; break;
            case "system": Settings.RecordSystemAudio = on; break;
        }
        RecorderController.Shared.TestToolbar?.TestReload();
        say($"{a[1]} {(on ? "on" : "off")}; {RecorderController.Shared.TestToolbarLayout}");
        return Task.Delay(600);
    }

    /// <summary>Opens one of the option menus under the toolbar and captures
    /// the flyout: "rec menu camera sh.png".</summary>
    static async Task Menu(string[] a, System.Action<string> say)
    {
        var bar = RecorderController.Shared.TestToolbar;
        var menu = bar?.TestOpenMenu(a[1]);
        if (bar == null || menu == null)
        {
            say("rec menu: no " + a[1] + " menu");
            return;
        }
        // The delay gives the flyout time to open and lay out before its popup is looked up.
        await Task.Delay(900);
        // Find the open flyout where WinUI puts it and draw it, as its own
        // small shot.
        var roots = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(bar.Window.Content.XamlRoot);
        // Only the first open popup for this XamlRoot is taken, which assumes the menu is the sole
        // popup open.
        var fly = roots.FirstOrDefault()?.Child as FrameworkElement;
        if (fly == null)
        {
            say("rec menu: it didn't open");
            // The menu is hidden on every exit after it opened, so a failed capture does not leave
            // a flyout on screen.
            menu.Hide();
            return;
        }
        say($"menu {a[1]}: {fly.ActualWidth:0}x{fly.ActualHeight:0}, {menu.Items.Count} items, placement {menu.Placement}");
        await Shot(fly, a[2], Zoom(a, 3), say);
        menu.Hide();
        await Task.Delay(300);
    }

    /// <summary>
    /// The bar's own icons, one by one on dark, captured as a single row.
    /// </summary>
    static async Task Icons(string[] a, System.Action<string> say)
    {
        string[] names =
        {
            "play.circle", "pause.circle", "stop.circle",
            "arrow.counterclockwise", "trash", "folder", "gearshape", "chevron.down",
            "video", "mic.fill", "speaker.wave.2", "menubar.dock.rectangle", "macwindow", "rectangle.dashed",
            "flag", "checkmark.circle.fill", "xmark.circle.fill", "sparkles"
        };
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 14,
            Padding = new Microsoft.UI.Xaml.Thickness(16) };
        foreach (var name in names)
            row.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Background = Alletra.App.Theme.Tokens.WhiteAt(0.06),
                // The actual glyph, the same call the app icons use.
                Child = Alletra.App.UI.Recorder.HudChrome.Icon(name, 18, 0.9),
                Padding = new Microsoft.UI.Xaml.Thickness(0),
                Width = 18,
                Height = 18
            });
        var host = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Alletra.App.Theme.Tokens.BlackAt(0.4),
            Child = row,
            RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark
        };
        // The icon window is made once and reused, so repeated runs replace its content rather
        // than open new windows.
        iconWindow ??= Alletra.App.Theme.Windowing.Hud(560, 56, false, false);
        iconWindow.Content = host;
        // Same mount the real HUDs use.
        Alletra.App.UI.Recorder.HudChrome.Show(iconWindow, false, null, 0);
        await Task.Delay(1200);
        await Shot(host, a[1], Zoom(a, 2), say);
    }

    /// <summary>
    /// Drives a picker and captures it, which is the only way to see the draggable
    /// thing in the middle of being dragged. "rec picker display /tmp/d.png 1",
    /// "rec picker window /tmp/w.png", "rec picker area /tmp/a.png".
    /// </summary>
    static async Task Picker(string[] a, System.Action<string> say)
    {
        var kind = a[1] switch
        {
            "window" => SourceKind.Window,
            "area" => SourceKind.Area,
            _ => SourceKind.Display
        };
        var controller = RecorderController.Shared;
        controller.Choose(kind);
        await Task.Delay(700);
        var picker = SourcePickerOverlay.Last;
        var display = Sources.Displays()[0];
        // The area probe covers the middle half of the display's width and from a fifth to three
        // fifths of its height; on 1920x1080 that is 480,216 to 1440,648.
        var probe = kind == SourceKind.Area
            ? new RECT
              {
                  Left = display.Bounds.Width / 4, Top = display.Bounds.Height / 5,
                  Right = display.Bounds.Width * 3 / 4, Bottom = display.Bounds.Height * 3 / 5
              }
            : (RECT?)null;
        // A window picker gets a fixed title pair and an area picker a fixed rectangle, so the
        // shot is repeatable; a display picker gets neither.
        var slab = picker?.TestRoot(probe, kind == SourceKind.Window ? ("Acme", "Dashboard") : ((string, string)?)null);
        await Task.Delay(400);
        await Shot(slab, a[2], Zoom(a, 3), say);
        // So the next picker OPENS rather than toggling this one away.
        controller.Choose(kind);
    }

    /// <summary>
    /// Drives the launch-window list the way a user does, and screenshots it.
    /// "rec launch shot /path" captures the window itself; "rec launch state"
    /// reports what the list and the model hold; "rec launch toggle N" flips a
    /// row; "rec launch continue" is what Send does. Any other verb, like
    /// "rec launch video", stubs the describer with a fixed line per moment
    /// and opens the window on the rest of the line.
    /// </summary>
    static Task Launch(string[] a, string arg, System.Action<string> say)
    {
        var window = RecordingLaunchWindow.Current;
        switch (a[1])
        {
            case "shot":
                say(window == null ? "no launch window" : UiTest.CaptureWindow(window.Handle, a[2]));
                break;
            case "view":
                // The review window, for a moment, captured as it stands.
                window?.TestOpenViewer(int.Parse(a[2]));
                if (a.Length > 3 && window != null) window.TestView(a[3]);
                break;
            case "toggle":
                if (window != null)
                    window.Model.Toggle(window.Model.Moments[int.Parse(a[2])]);
                break;
            case "continue":
                // Send hands the result to this sink instead of the creator.
                RecordingLaunchWindow.OpenCreator = (brief, words, labels) =>
                    say($"creator: {brief.FilmType}, {brief.Screenshots.Count} screens, labels [{string.Join(", ", labels)}], notes {(brief.Notes ?? "").Length} chars");
                window?.TestContinue();
                break;
            case "state":
                say(window == null ? "no launch window" :
                    $"launch: {window.Model.Phase}, {window.Model.Moments.Count} moments ({window.Model.SelectedCount} selected): " +
                    string.Join(" | ", window.Model.Moments.Select(m => $"{m.Time:0.0}s {m.Title} change {m.Change:0.000}")));
                break;
            default:
                RecordingLaunchModel.TestLabels = moments =>
                {
                    // Canned labels in place of the describer's:
                    // short noun phrases, never a sentence.
                    string[] canned = { "Opens Analytics", "Starts a new project", "Creates the project", "Shows the toast" };
                    // Moments past the last canned label all reuse the final one, so any number of
                    // moments gets a label without going out of range.
                    for (int i = 0; i < moments.Count; i++) moments[i].Label = canned[Math.Min(i, canned.Length - 1)];
                    return Task.Delay(600);
                };
                // The window opens on the whole line after the first word, so the verb itself is
                // part of what it receives, e.g. "video" in "launch video".
                RecordingLaunchWindow.Show(arg[(arg.IndexOf(' ') + 1)..].Trim());
                break;
        }
        return Task.CompletedTask;
    }

    static Task Unknown(string what, System.Action<string> say)
    {
        say("rec: unknown " + what);
        return Task.CompletedTask;
    }

    static double Zoom(string[] a, int index) =>
        a.Length > index && double.TryParse(a[index], CultureInfo.InvariantCulture, out var z) ? z : 1;

    static async Task Widget(string[] a, System.Action<string> say)
    {
        // The widget is built once and kept across runs; only its state is updated on later calls.
        if (widget == null)
        {
            widget = new RecordingWidget(Sources.Displays()[0], () => { }, () => { }, () => { }, () => { });
            say("rec widget built");
            await Task.Delay(700);
        }
        bool paused = a.Contains("paused");
        // The first token that parses as a number is the elapsed time; with none, 83 seconds is
        // shown. The file name token normally does not parse, so only a bare number counts.
        double start = a.Select(x => double.TryParse(x, CultureInfo.InvariantCulture, out var d) ? (double?)d : null)
            .FirstOrDefault(v => v.HasValue) ?? 83;
        // "limit" sets a 300 second limit; without it no limit is passed.
        widget.Update(start, paused, a.Contains("limit") ? 300 : null);
        if (a.Contains("flag")) widget.ShowFlag();
        // With a flag the shot is taken after 120 ms, while the flag is still on screen; otherwise
        // 1500 ms lets the widget settle.
        await Task.Delay(a.Contains("flag") ? 120 : 1500);
        await Shot(widget.Window.Content, a[1], 3, say);
    }

    static async Task Countdown(string[] a, System.Action<string> say)
    {
        // The countdown HUD is reused across runs; a[2] is the number it shows.
        countdown ??= new CountdownHud(Sources.Displays()[0]);
        countdown.Show(int.Parse(a[2]));
        await Task.Delay(900);
        await Shot(countdown.TestContent, a[1], 2, say);
    }

    static async Task Notice(string[] a, string arg, System.Action<string> say)
    {
        // The notice text is everything after the file name token in the raw argument, so spacing
        // inside the text is kept; an empty remainder falls back to "Flag added".
        string text = arg[(arg.IndexOf(a[1], System.StringComparison.Ordinal) + a[1].Length)..].Trim();
        notice = new NoticeHud(text.Length > 0 ? text : "Flag added", Sources.Displays()[0], 60, 76, null);
        await Task.Delay(900);
        await Shot(notice.TestContent, a[1], 1, say);
    }

    /// <summary>
    /// Walks the toolbar's visual tree and reports every visible element that
    /// is clipped by the canvas edge. For finding a control that renders off
    /// screen, which is what you have to know before you can fix it.
    /// </summary>
    static Task Probe(System.Action<string> say)
    {
        UIElement content = RecorderController.Shared.TestToolbarContent;
        var root = content as FrameworkElement;
        void Walk(Microsoft.UI.Xaml.DependencyObject o, int depth)
        {
            // Collapsed and zero-width elements are skipped, but their children are still walked.
            if (o is FrameworkElement fe && fe.Visibility == Microsoft.UI.Xaml.Visibility.Visible && fe.ActualWidth > 0)
            {
                // Positions are measured in the toolbar root's coordinates, so the check is
                // against the root's own width.
                var p = fe.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0));
                double right = p.X + fe.ActualWidth;
                // Half a pixel of slack on each side keeps subpixel rounding from being reported
                // as clipping.
                if (right > root.ActualWidth + 0.5 || p.X < -0.5)
                    say($"CLIPPED {o.GetType().Name} x {p.X:0.#}..{right:0.#} of {root.ActualWidth:0.#}");
            }
            int n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < n; i++) Walk(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(o, i), depth + 1);
        }
        // The local Walk is declared before this check but only called after it, so root is never
        // null inside it.
        if (root == null) { say("rec probe: no toolbar"); return Task.CompletedTask; }
        say($"toolbar content {root.ActualWidth:0.#}x{root.ActualHeight:0.#}; {RecorderController.Shared.TestToolbarLayout}");
        Walk(root, 0);
        say("probe done");
        return Task.CompletedTask;
    }

    public static async Task Shot(UIElement content, string path, double zoom, System.Action<string> say)
    {
        try
        {
            var host = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    lightBackdrop ? Windows.UI.Color.FromArgb(255, 232, 228, 240) : Windows.UI.Color.FromArgb(255, 22, 22, 26)),
                Child = content,
                RequestedTheme = ElementTheme.Dark
            };
            ((Microsoft.UI.Xaml.FrameworkElement)content).UpdateLayout();
            // The 4 extra pixels leave room around the content so its edges are not cut off by the
            // host backdrop.
            double hostWidth = ((Microsoft.UI.Xaml.FrameworkElement)content).ActualWidth + 4;
            double hostHeight = ((Microsoft.UI.Xaml.FrameworkElement)content).ActualHeight + 4;
            // Both sides are clamped to at least 1 so an element not yet laid out still renders.
            // Example: content 200x40 at zoom 2 gives a 408x88 bitmap, since the host adds 4 to
            // each side.
            int w = Math.Max(1, (int)(hostWidth * zoom)), h = Math.Max(1, (int)(hostHeight * zoom));
            var rtb = new RenderTargetBitmap();
            await rtb.RenderAsync(host, w, h);
            var pixels = await rtb.GetPixelsAsync();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "shots");
            Directory.CreateDirectory(dir);
            // A relative path keeps only its file name and lands in documents/shots, so "a/b.png"
            // becomes shots/b.png; a rooted path is written exactly where given.
            string file = Path.IsPathRooted(path) ? path : Path.Combine(dir, Path.GetFileName(path));
            using var stream = File.Create(file);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream.AsRandomAccessStream());
            // The pixels from RenderTargetBitmap are BGRA8 premultiplied, so the encoder is told
            // the same layout; the size must match the pixel size the render target reports.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)rtb.PixelWidth, (uint)rtb.PixelHeight,
                96, 96, pixels.ToArray());
            await encoder.FlushAsync();
            say($"rec {path} {w}x{h} -> {file}");
        }
        catch (System.Exception e)
        {
            say("rec error: " + e.Message);
        }
    }
}
