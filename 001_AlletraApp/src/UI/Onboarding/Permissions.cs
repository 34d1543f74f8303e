/*
 * Holds two onboarding helpers. Permissions reports four grants to the onboarding pages, reading
 * microphone and camera from PermissionProbe and key capture from settings. After Start it takes a
 * snapshot each second and raises Changed only when some value differs from the last one.
 * OnboardingTest maps text commands from the test server onto the onboarding window and its tour
 * demos. It opens and closes the window, presses the same handlers as the controls, overrides
 * permissions and the clock, and reports state through the say callback, setting delay for
 * commands that change the screen.
 */
using System;
using System.Linq;
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Alletra.App.UI.Onboarding;

/// <summary>
///  The permissions onboarding shows, re-read on a timer so the pages follow changes made elsewhere.
/// </summary>
internal sealed class Permissions {
    /// <summary>
    /// Screen is reported as granted without a probe, so RequiredOk holds and Allowed is never
    /// below 1.
    /// </summary>
    public PermissionState Screen => PermissionState.Granted;
    public PermissionState Microphone => PermissionProbe.Read(PermissionProbe.Kind.Microphone);
    public PermissionState Camera => PermissionProbe.Read(PermissionProbe.Kind.Camera);
    /// <summary>
    /// Read from the capture setting alone: off reads as NotDetermined, never Denied.
    /// </summary>
    public PermissionState Keys => Settings.CaptureKeys ? PermissionState.Granted : PermissionState.NotDetermined;

    public bool RequiredOk => Screen == PermissionState.Granted;
    /// <summary>
    /// Counts granted values among the four. For example, granted microphone, denied camera and
    /// keys off give 2.
    /// </summary>
    public int Allowed => new[] { Screen, Microphone, Camera, Keys }.Count(s => s == PermissionState.Granted);

    public event Action? Changed;
    private UiTimer? timer;
    /// <summary>
    /// The last snapshot Poll saw, compared as one tuple.
    /// </summary>
    private (PermissionState, PermissionState, PermissionState, PermissionState) last;

    /// <summary>
    /// Each call adds the handler and takes a fresh baseline. A grant already in place at Start
    /// raises nothing; the first notification comes from a later difference.
    /// </summary>
    public void Start(DispatcherQueue queue, Action changed) {
        Changed += changed;
        last = Snapshot();
        // Grants can change outside the app, so they are polled once a second.
        timer = UiTimers.CreateWeakTimer(queue);
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.IsRepeating = true;
        timer.Tick += (_, _) => Poll();
        timer.Start();
    }

    /// <summary>
    /// Only the timer is stopped; handlers added by Start stay, so a direct Poll, as the test
    /// commands make, can still raise Changed.
    /// </summary>
    public void Stop() { timer?.Stop(); timer = null; }

    private (PermissionState, PermissionState, PermissionState, PermissionState) Snapshot()
        => (Screen, Microphone, Camera, Keys);

    /// <summary>
    /// Tuple equality compares the four states one by one, so Changed fires once per poll in which
    /// any of them differs, however many changed.
    /// </summary>
    public void Poll() {
        var now = Snapshot();
        if (now == last) return;
        last = now;
        Changed?.Invoke();
    }

    /// <summary>
    /// Only re-reads, since Screen is always granted and has nothing to request.
    /// </summary>
    public void RequestRequired() => Poll();
    /// <summary>
    /// The setting is written before the poll, so a change to Keys reaches listeners at once rather
    /// than at the next tick.
    /// </summary>
    public void AllowKeys() { Settings.CaptureKeys = true; Poll(); }
}

/// <summary>
///  Commands the test server uses to drive the onboarding window, so every control can also be
///  reached without pointer input.
/// </summary>
internal static class OnboardingTest {
    /// <summary>
    /// An ordinal prefix test, so any command starting with onboarding or play comes here; unknown
    /// ones end in Run's default reply.
    /// </summary>
    public static bool Handles(string command) => command.StartsWith("onboarding", StringComparison.Ordinal) || command.StartsWith("play", StringComparison.Ordinal);

    public static void Run(string command, string arg, Action<string> say,
                           Func<nint, string, string> capture, ref int delay) {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Splits on spaces, dropping empty and padded words, so "allow  camera " gives two words.
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var view = OnboardingWindow.View;
        switch (command) {
        case "onboarding":
            // The first word picks the step case-insensitively and falls back to Intent when it is
            // absent or unparsable; the word ident anywhere in arg asks for the ident.
            OnboardingWindow.Show(parts.Length > 0 && Enum.TryParse<OnboardingStep>(parts[0], true, out var opened)
                                      ? opened : OnboardingStep.Intent,
                                  withIdent: parts.Contains("ident"));
            delay = 1600;
            break;
        case "onboardingshot":
            // The whole arg goes to capture with the window's test handle, and capture's returned
            // text is reported.
            say(capture(OnboardingWindow.TestHandle, arg));
            break;
        case "onboardingclose":
            OnboardingWindow.Close();
            break;
        case "onboardingkey": {
            if (view is null) { say("no onboarding window"); break; }
            // Parses the key name case-insensitively and reports what TestKey returns for it.
            say($"key {parts[0]} used: {view.TestKey(Enum.Parse<Windows.System.VirtualKey>(parts[0], true))}");
            delay = 700;
            break;
        }
        case "onboardingtime":
            // off clears the test clock; any other arg is read in the invariant culture, so 1.5
            // means the same in every locale.
            Kit.TestClock = arg == "off" ? null : double.Parse(arg, inv);
            delay = 400;
            break;
        case "onboardingperm": {
            var kind = Enum.Parse<PermissionProbe.Kind>(parts[0], true);
            // allow and deny map to granted and denied; any other second word passes null. The
            // poll after it updates the pages without waiting for the timer.
            PermissionProbe.Override(kind, parts[1] switch { "allow" => PermissionState.Granted,
                                                             "deny" => PermissionState.Denied,
                                                             _ => null });
            view?.Permissions.Poll();
            delay = 600;
            break;
        }
        case "onboardingkeys":
            Settings.CaptureKeys = arg == "on";
            view?.Permissions.Poll();
            delay = 600;
            break;
        case "onboardingtree": {
            if (view?.CurrentPage is null) break;
            // An empty arg searches for BrandCover.
            Tree(view.CurrentPage, 0, arg.Length > 0 ? arg : "BrandCover", say);
            break;
        }
        case "onboardingstate":
            say(State(view));
            say(OnboardingWindow.Geometry);
            // A full collection first, so the numbers are of what is still held.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // Sizes are whole mebibytes by integer division, so 157,286,400 bytes prints as 150
            // MB; cpu is the processor time the process has used so far.
            say($"memory (after a full collection) working set {Environment.WorkingSet / (1 << 20)} MB, managed {GC.GetTotalMemory(false) / (1 << 20)} MB, handles {System.Diagnostics.Process.GetCurrentProcess().HandleCount}, cpu {System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds:0.00} s");
            break;
        case "onboardingdo": {
            if (view is null) { say("no onboarding window"); break; }
            Do(view, parts, say);
            delay = 800;
            break;
        }
        case "play": {
            // Only the tour page takes play commands; the first word names a Play value, parsed
            // case-insensitively.
            if (view?.CurrentPage is not PlaygroundPage page) { say("not on the tour"); break; }
            page.Show(Enum.Parse<Play>(parts[0], true), animated: true);
            delay = 500;
            break;
        }
        case "playmove":
            // The two words are x and y in the invariant culture; with no demo on screen nothing
            // happens.
            Demo(view)?.Move(new(float.Parse(parts[0], inv), float.Parse(parts[1], inv)));
            delay = 100;
            break;
        case "playleave":
            Demo(view)?.Leave();
            break;
        case "playtap":
            Demo(view)?.Tap(new(float.Parse(parts[0], inv), float.Parse(parts[1], inv)));
            delay = 100;
            break;
        // Moves the demo's own clock.
        case "playadvance":
            Demo(view)?.Advance(double.Parse(parts[0], inv));
            delay = 400;
            break;
        case "playdo": {
            var demo = Demo(view);
            // Each action runs only when the demo is the matching type; a wrong demo or an unknown
            // word is reported as nothing to do.
            switch (parts[0]) {
            case "toggle" when demo is PolishDemo p: p.Toggle(); break;
            case "ask" when demo is DirectorDemo dr: dr.Ask(int.Parse(parts[1])); break;
            case "start" when demo is FilmDemo f: f.Start(); break;
            default: say("nothing to do: " + parts[0]); break;
            }
            delay = 200;
            break;
        }
        case "playstate":
            say(DemoState(view));
            break;
        default:
            say("unknown onboarding command: " + command);
            break;
        }
    }

    /// <summary>
    ///  Every element under the node whose type name matches, with its position and size, for
    ///  finding where a control actually landed. Depth is shown because the same control appears
    ///  more than once.
    /// </summary>
    private static void Tree(DependencyObject node, int depth, string filter, Action<string> say) {
        // The root is reported whatever its type, as a reference point; below it, only elements
        // whose type name contains the filter, case-sensitively.
        if (node is FrameworkElement fe && (node.GetType().Name.Contains(filter) || depth == 0)) {
            // Positions are relative to the onboarding view, so numbers from different subtrees
            // compare directly.
            var at = fe.TransformToVisual(OnboardingWindow.View).TransformPoint(new Windows.Foundation.Point(0, 0));
            say($"{new string(' ', depth)}{node.GetType().Name} at ({at.X:0.#},{at.Y:0.#}) size {fe.ActualWidth:0.#}x{fe.ActualHeight:0.#}");
        }
        // Recursion goes on under nodes that don't match, so matches deep inside other controls
        // are still found.
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            Tree(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i), depth + 1, filter, say);
    }

    /// <summary>
    /// Null unless the current page is the tour.
    /// </summary>
    private static Demo? Demo(OnboardingView? view) => (view?.CurrentPage as PlaygroundPage)?.Demo;

    /// <summary>The same handlers the controls wire to, so a synthesised press is a real one.</summary>
    private static void Do(OnboardingView view, string[] parts, Action<string> say) {
        switch (parts[0]) {
        case "primary": view.TestAdvance(); break;
        case "back": view.TestBack(); break;
        case "skip": view.TestSkip(); break;
        case "dot": view.TestDot(int.Parse(parts[1])); break;
        case "goto": view.GoTo(Enum.Parse<OnboardingStep>(parts[1], true)); break;
        // The index counts MakeIntent values in declaration order.
        case "card": (view.CurrentPage as IntentPage)?.Choose(Enum.GetValues<MakeIntent>()[int.Parse(parts[1])]); break;
        case "startcard":
            // With no intent chosen, GetValueOrDefault gives the enum's default value, which picks
            // the order.
            view.Begin(MakeIntents.StartOrder(view.Intent.GetValueOrDefault())[int.Parse(parts[1])]);
            break;
        case "site": view.Site = string.Join(' ', parts.Skip(1)); break;
        case "build": view.StartBuild(); break;
        // The starter's name is reported before it is applied.
        case "starter": say("starter " + parts[1] + ": " + BrandStarters.All[int.Parse(parts[1])].Name);
                        view.TestStarter(int.Parse(parts[1])); break;
        default: say("unknown onboardingdo: " + parts[0]); break;
        }
    }

    private static string State(OnboardingView? v) {
        // Without a window, only the last choice is reported.
        if (v is null) return "no onboarding window (last choice: " + (OnboardingWindow.LastChoice?.ToString() ?? "none") + ")";
        var b = v.Builder;
        // One line of fields split by middle dots; each builder step shows as id:state.
        return $"step {v.Step} · intent {v.Intent?.ToString() ?? "none"} · "
             + $"primary \"{v.PrimaryText}\" enabled {v.PrimaryEnabled} · skip {v.SkipVisible} back {v.BackVisible} · pill {v.PillVisible} · "
             + $"builder {(b is null ? "none" : $"{b.Brand.Name} finished {b.Finished} steps [{string.Join(", ", b.Steps.Select(s => $"{s.Id}:{s.State}"))}]")} · "
             + $"permissions allowed {v.Permissions.Allowed}/4 (mic {v.Permissions.Microphone}, camera {v.Permissions.Camera}, keys {v.Permissions.Keys}) · "
             + $"saved intent {MakeIntentStore.Saved?.ToString() ?? "none"} · onboarded {OnboardingState.Done} · site \"{v.Site}\" · default brand {Brands.DefaultId ?? "none"}";
    }

    /// <summary>What every demonstration settles on, because these are what the user sees work.</summary>
    private static string DemoState(OnboardingView? v) {
        var page = v?.CurrentPage as PlaygroundPage;
        if (page is null) return "not on the tour";
        var d = page.Demo;
        // Fields chosen by demo type; any other demo adds nothing after the last separator.
        var extra = d switch {
            ZoomDemo z => $"zoomed {z.Zoomed} zoom {z.ZoomValue:0.00} cursor ({z.Smoothed.X:0},{z.Smoothed.Y:0}) cursorHidden {CursorHider.Hidden}",
            PolishDemo p => $"on {p.On} amount {p.Amount:0.00} switch {p.SwitchRect.X:0},{p.SwitchRect.Y:0},{p.SwitchRect.Width:0},{p.SwitchRect.Height:0}",
            DirectorDemo dr => $"asked {dr.Asked} typed {dr.Typed} working {dr.Working} landed {dr.Landed} count {dr.Count} chips {string.Join(" ", dr.Chips.Select(c => $"{c.X:0},{c.Y:0},{c.Width:0},{c.Height:0}"))}",
            FilmDemo f => $"started {f.Started} played {f.Played} t {f.Time:0.00}",
            _ => "",
        };
        return $"demo {page.Current} · tried [{string.Join(", ", page.Tried)}] · {extra}";
    }
}
