using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.Control;
using Alletra.Core;
using Vortice.Direct3D11;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Alletra.App;

/// <summary>
/// Memory and speed measurements that do not need someone to click through the app.
/// Every command hands its result line back through <c>say</c>.
///
/// snap -> one line of every memory number the process has: managed heap, private bytes, working set,
///         handles, GDI/USER objects, threads, and what the shared Direct3D context and the preview
///         are holding.
/// gc   -> compacts the managed heap properly and reports again.
/// gfx  -> creates the shared Direct3D context if nothing has yet and reports.
/// video &lt;path&gt; -> opens the native video decoder on a file, seeks to one second, and reports.
/// videofree -> disposes the decoder that <c>video</c> kept open and reports again.
/// flush -> flushes the shared D3D context's command queue (ID3D11DeviceContext.Flush) and reports again.
/// The other commands open, close and exercise windows and editors and count what they leave behind.
/// </summary>
static class PerfTest
{
    /// <summary>The decoder `perf video` opened and kept, so `videofree` can take it back.</summary>
    static VideoReader? keptVideo;

    static long windowsTracked;

    [DllImport("user32.dll")]
    private static extern uint GetGuiResources(nint process, uint flags);

    public static Task Run(string arg, Action<string> say)
    {
        // Only the first space splits: the command name is before it, and everything after stays
        // together as one argument, so paths may contain spaces.
        var parts = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
        var rest = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "snap":
                say(Snap(rest));
                return Task.CompletedTask;
            case "startup":
                // ms since the process started, next to the startup clock's own report.
                say("perf startup (ms since the process was created): " + StartupClock.Report() +
                    $", now {(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:0}");
                return Task.CompletedTask;
            case "frames":
            {
                // How many timeline frame callbacks arrive in one second.
                long before = Alletra.App.UI.Editor.TimelineView.FrameCalls;
                return Task.Delay(1000).ContinueWith(_ =>
                    say($"perf frames: {Alletra.App.UI.Editor.TimelineView.FrameCalls - before} timeline frame callbacks in 1 s, editors open {Alletra.App.UI.Editor.EditorWindow.TestOpenCount}"));
            }
            case "winloop":
                // Show and close the settings and brands windows, over and over, then count what is left.
                return Guard(WinLoop(int.Parse(rest, CultureInfo.InvariantCulture), say), say);
            case "partleak":
                // Which parts of the editor's content survive when their window closes.
                return Guard(PartLeak(rest, say), say);
            case "barewin":
                // Creates N windows of one kind, closes each, and reports once they are all gone.
                return Guard(BareWin(rest, say), say);
            case "makemotion":
                // Asks the library window to run its motion test, with motion forced on ("on") or off ("off").
                say("perf makemotion: running " + UI.Library.LibraryWindow.Test?.TestMotion(rest == "on" ? true : rest == "off" ? false : null));
                return Task.CompletedTask;
            case "partmem":
                // One editor part over and over, and what it costs in native memory.
                return Guard(PartMem(rest, say), say);
            case "idle":
                return Guard(Idle(int.Parse(rest, CultureInfo.InvariantCulture), say), say);
            case "export":
                return Guard(Export(rest, say), say);
            case "modelleak":
                return Guard(ModelLeak(rest, say), say);
            case "winleak":
                return Guard(WinLeak(say), say);
            case "timerleak":
                return Guard(TimerLeak(say), say);
            case "alive":
            {
                // Which tracked objects are still referenced after a few forced collections, by type.
                say("perf alive (still referenced / created): " + Alive());
                return Task.CompletedTask;
            }
            case "gfx":
                // Reading Canvas is enough to create the shared context if it does not exist yet.
                _ = Interop.Graphics.Shared.Canvas;
                say(Snap("gfx"));
                return Task.CompletedTask;
            case "video":
            {
                // The decoder is kept in a static field so videofree can dispose it later; issuing
                // video twice drops the earlier reader without disposing it.
                keptVideo = new VideoReader(rest);
                keptVideo.Seek(1.0);
                say(Snap("video decoder open"));
                return Task.CompletedTask;
            }
            case "videofree":
            {
                keptVideo?.Dispose();
                keptVideo = null;
                say(Snap("video decoder freed"));
                return Task.CompletedTask;
            }
            case "flush":
            {
                Interop.Graphics.Shared.WithContext(c => c.Flush());
                say(Snap("after context flush"));
                return Task.CompletedTask;
            }
            case "gc":
            {
                // The first collection queues finalizers, the wait runs them, and the second
                // collects what they let go.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                say(Snap("after gc"));
                return Task.CompletedTask;
            }
            case "cycle":
                // Open and close the project `count` times and watch what sticks.
                return Guard(Cycle(rest, say), say);
            case "leakcheck":
                return Guard(LeakCheck(rest, say), say);
            case "wincycle":
                // Open and then close one kind of window many times in a row and watch GDI.
                return Guard(WinCycle(rest, say), say);
            case "gdicheck":
                return Guard(GdiCheck(rest, say), say);
            case "close":
                return Guard(CloseEditor(say), say);
            case "panels":
                return Guard(Panels(int.Parse(rest, CultureInfo.InvariantCulture), say), say);
            case "scrub":
                return Guard(Scrub(int.Parse(rest, CultureInfo.InvariantCulture), say), say);
            case "play":
                return Guard(Play(double.Parse(rest, CultureInfo.InvariantCulture), say), say);
            default:
                say($"perf: unknown command {parts[0]}");
                return Task.CompletedTask;
        }
    }

    // -------------------------------------------------- leaks that do not show in the total

    /// <summary>
    /// Every object handed to <see cref="Track"/>, as weak references: type name -> ref. Reading this
    /// table is how a leak that does not show in the GDI/handle total gets found.
    /// </summary>
    static readonly List<(string Type, WeakReference Ref)> tracked = new();

    public static void Track(params object[] things)
    {
        // The list is locked on every read and write because Track may be called from several
        // places while a report reads it.
        lock (tracked)
            foreach (var thing in things)
                tracked.Add((thing.GetType().Name, new WeakReference(thing)));
    }

    /// <summary>Opens and closes the settings window and the brands window many times under one process
    /// and reports how many tracked objects are still referenced afterwards.</summary>
    static async Task WinLoop(int n, Action<string> say)
    {
        // The value read here is not used.
        Interlocked.Read(ref windowsTracked);
        for (int i = 0; i < n; i++)
        {
            Alletra.App.UI.SettingsWindow.Show();
            await Task.Delay(500);
            Alletra.App.UI.SettingsWindow.TestClose();
            await Task.Delay(300);
            Alletra.App.UI.BrandViews.BrandsWindow.Show();
            await Task.Delay(500);
            Alletra.App.UI.BrandViews.BrandsWindow.TestClose();
            await Task.Delay(300);
        }
        say("perf winloop: " + Alive());
    }

    /// <summary>Builds one part of an editor's content for a project inside a window of its own, closes
    /// it, disposes the model, and hands back weak references to the part and the model.</summary>
    static async Task<(WeakReference, WeakReference)> PartOnly(string folder, string part)
    {
        var model = new EditorModel(ProjectBundle.Load(folder));
        var window = Alletra.App.Theme.Windowing.Create("part", 900, 600, 300, 200);
        // A part name containing "-nowindow" builds only a CanvasCard and never puts it in the
        // window, to tell apart what the window keeps from what the card keeps.
        if (part.Contains("-nowindow"))
        {
            var card = new Alletra.App.UI.Editor.CanvasCard(model);
            var weakCard2 = new WeakReference(card);
            var weakModel2 = new WeakReference(model);
            await Task.Delay(500);
            model.Dispose();
            // Names ending in "release" also call Release on the card before the references are
            // handed back.
            if (part.EndsWith("release")) card.Release();
            window.Close(); // no Content was ever set; nothing to wait for
            return (weakCard2, weakModel2);
        }
        UIElement element = part switch
        {
            "TopBar" => new Alletra.App.UI.Editor.TopBar(model, window),
            "Sidebar" => new Alletra.App.UI.Editor.Sidebar(model),
            "CanvasCard" or "CanvasCard+Release" or "CanvasCard+ContentNull" => new Alletra.App.UI.Editor.CanvasCard(model),
            "FormatBar" => new Alletra.App.UI.Editor.FormatBar(model),
            "MaskFrame" => new Alletra.App.UI.Editor.MaskFrame(model),
            "OverlayFrame" => new Alletra.App.UI.Editor.OverlayFrame(model),
            "DirectorStage" => new Alletra.App.UI.Director.DirectorStage(model),
            "DirectorTip" => new Alletra.App.UI.Director.DirectorTip(model, null),
            "bare panel" => new Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel(),
            // The same panel, but attached to the preview.
            "panel+Attach" => AttachedPanel(model),
            "TransportBar" => new Alletra.App.UI.Editor.TransportBar(model),
            "TimelineView" or "TimelineView+Release" => new Alletra.App.UI.Editor.TimelineView(model),
            "CommentsPanel" => new Alletra.App.UI.Share.CommentsPanel(model),
            _ => new Grid(),
        };
        window.Content = new Grid { Children = { element } };
        window.AppWindow.MoveAndResize(UiTest.Offscreen);
        window.AppWindow.Show(false);
        await Task.Delay(1500);
        // The weak reference is taken before any release or close, so it tracks the element itself
        // whatever those steps do.
        var weak = new WeakReference(element);
        if (part == "CanvasCard+Release") ((Alletra.App.UI.Editor.CanvasCard)element).Release();
        if (part == "TimelineView+Release") ((Alletra.App.UI.Editor.TimelineView)element).Release();
        // The ContentNull variant detaches the content and gives the window half a second before
        // it is closed.
        if (part == "CanvasCard+ContentNull") { window.Content = null; await Task.Delay(500); }
        window.Close();
        await Task.Delay(500);
        // The model is disposed only after the window has closed, so the part never sees a
        // disposed model while it is shown.
        var weakModel = new WeakReference(model);
        model.Dispose();
        return (weak, weakModel);
    }

    /// <summary>A CanvasSwapChainPanel attached to the model's preview.</summary>
    static Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel AttachedPanel(EditorModel model)
    {
        var panel = new Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel();
        model.Preview.Attach(panel);
        return panel;
    }

    /// <summary>For each part (a comma-separated list after '|', or CanvasCard+Release when none is given),
    /// opens it once in a window of its own, closes it, and after a few forced collections reports
    /// whether the part and its model are still referenced.</summary>
    static async Task PartLeak(string arg, Action<string> say)
    {
        // "folder|a,b" splits into the folder and the list of parts; without a '|' the whole
        // argument is the folder.
        var parts = arg.Contains('|') ? arg.Split('|')[1] : null;
        if (parts is not null) arg = arg.Split('|')[0];
        var refs = new List<(string Part, WeakReference Weak, WeakReference Model)>();
        foreach (var part in parts is not null ? parts.Split(',') : new[] { "CanvasCard+Release" })
        {
            var (weak, weakModel) = await PartOnly(arg, part);
            refs.Add((part, weak, weakModel));
        }
        // Several rounds of collection with pauses let finalizers and anything released on the UI
        // thread run before IsAlive is read.
        for (int i = 0; i < 5; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(300); }
        say("perf partleak: " + string.Join("; ", refs.Select(r =>
            $"{r.Part}: part {(r.Weak.IsAlive ? "ALIVE" : "freed")}, model {(r.Model.IsAlive ? "ALIVE" : "freed")}")));
    }

    /// <summary>"count folder|part,part,...": builds each part `count` times and reports the private
    /// bytes and handles each build left behind.</summary>
    static async Task PartMem(string arg, Action<string> say)
    {
        var halves = arg.Split('|');
        var head = halves[0].Split(' ', 2);
        int n = int.Parse(head[0], CultureInfo.InvariantCulture);
        string folder = head[1].Trim();
        foreach (var part in halves[1].Split(','))
        {
            // The process is settled before the first reading so garbage from earlier parts is not
            // charged to this one.
            for (int i = 0; i < 2; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(200); }
            Interop.Graphics.ReleaseDeferred();
            var self = Process.GetCurrentProcess();
            self.Refresh();
            long private0 = self.PrivateMemorySize64;
            int handles0 = self.HandleCount;
            for (int i = 0; i < n; i++) await PartOnly(folder, part);
            for (int i = 0; i < 4; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(300); }
            Interop.Graphics.ReleaseDeferred();
            self.Refresh();
            // Growth is divided by n; for example 40 MB more private bytes over 20 builds is
            // reported as +2.0 MB each.
            say($"perf partmem {part} x{n}: private +{(self.PrivateMemorySize64 - private0) / 1048576.0 / n:0.0} MB each, handles +{(double)(self.HandleCount - handles0) / n:0.0} each; {Snap(part)}");
        }
    }

    static async Task<WeakReference> OpenAndClose(int kind)
    {
        // One window per kind, closed after half a second; the caller reports them together.
        var window = kind is 2 or 3 or (>= 14 and <= 17) ? Alletra.App.Theme.Windowing.Create("leak", 400, 300, 300, 200) : new Window();
        if (kind == 4) window.SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base };
        if (kind == 5) window.ExtendsContentIntoTitleBar = true;
        if (kind == 6)
        {
            window.ExtendsContentIntoTitleBar = true;
            window.AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Alletra.ico"));
            window.AppWindow.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
            window.AppWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
        }
        if (kind == 7) window.Closed += (_, _) => _ = window.Title; // closure over the window only
        if (kind == 8) window.Activated += (_, _) => _ = window.Title;
        // The same closures capturing a wrapper object that holds the window rather than the window itself.
        if (kind == 9)
        {
            var wrapper = new Wrapper(window);
            window.Closed += (_, _) => wrapper.Touch();
        }
        if (kind == 10) window.Closed += (_, _) => { };
        // Both events capturing the window, with `Closed` removing both handlers.
        if (kind == 11)
        {
            TypedEventHandler<object, WindowActivatedEventArgs> activated = (_, _) => _ = window.Title;
            TypedEventHandler<object, WindowEventArgs>? closed = null;
            // The handler removes itself and the Activated handler, so after closing neither event
            // still holds the window through its closures.
            closed = (_, _) => { window.Closed -= closed; window.Activated -= activated; };
            window.Activated += activated;
            window.Closed += closed;
        }
        if (kind == 12)
        {
            var wrapper = new Wrapper(window);
            TypedEventHandler<object, WindowEventArgs>? closed = null;
            closed = (_, _) => { wrapper.Touch(); window.Closed -= closed; };
            window.Closed += closed;
        }
        // A third event on the AppWindow with its handler naming the window, with Closed removing all three.
        if (kind == 13)
        {
            TypedEventHandler<Microsoft.UI.Windowing.AppWindow, Microsoft.UI.Windowing.AppWindowClosingEventArgs> closing =
                (_, _) => _ = window.Title;
            window.AppWindow.Closing += closing;
            TypedEventHandler<object, WindowActivatedEventArgs> activated = (_, _) => _ = window.Title;
            TypedEventHandler<object, WindowEventArgs>? closed = null;
            closed = (_, _) => { window.Closed -= closed; window.Activated -= activated; window.AppWindow.Closing -= closing; };
            window.Activated += activated;
            window.Closed += closed;
        }
        if (kind == 14) { window.Content = new Grid(); window.SetTitleBar(new Grid { Height = 40 }); }
        if (kind == 15)
        {
            var panel = new Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel();
            panel.SwapChain = new Microsoft.Graphics.Canvas.CanvasSwapChain(Interop.Graphics.Shared.Canvas, 300, 200, 96);
            window.Content = panel;
        }
        if (kind == 16)
        {
            // Fill plus a Loaded handler on a Grid as the content.
            Alletra.App.Theme.Windowing.FillWorkArea(window);
            var content = new Grid();
            content.Loaded += (_, _) => _ = content.ActualWidth;
            window.Content = content;
        }
        if (kind == 17)
        {
            // The whole shape: title bar plus a canvas panel in the content.
            var bar = new Grid { Height = 40 };
            var content = new Grid { Children = { bar, new Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel
            {
                SwapChain = new Microsoft.Graphics.Canvas.CanvasSwapChain(Interop.Graphics.Shared.Canvas, 300, 200, 96),
            } } };
            window.Content = content;
            window.SetTitleBar(bar);
        }
        // Kinds 1 to 6 get a simple text content; kind 0 stays empty as the bare baseline.
        if (kind >= 1 && kind < 7) window.Content = new Grid { Children = { new TextBlock { Text = "x" } } };
        window.AppWindow.MoveAndResize(UiTest.Offscreen);
        window.AppWindow.Show(false);
        await Task.Delay(500);
        // The weak reference is taken after the window has been shown, so it covers everything
        // attached while it was open.
        var weak = new WeakReference(window);
        // kind 3 clears the backdrop before the close.
        if (kind == 3) window.SystemBackdrop = null;
        window.Close();
        await Task.Delay(500);
        return weak;
    }

    static async Task TimerLeak(Action<string> say)
    {
        // Four timer owners on the UI thread's queue, one per way of leaving the timer, and whether each
        // survives a forced collection.
        var dq = DispatcherQueue.GetForCurrentThread();
        var refs = new List<(string, WeakReference)>();
        string[] kinds = { "timer never started", "timer started and left running", "timer started then stopped", "weak handler, left running" };
        // Each TimerOwner is built inside the call, so only the weak reference is kept and
        // anything else keeping it alive points at how its timer was left.
        for (int k = 0; k < 4; k++) refs.Add((kinds[k], new WeakReference(new TimerOwner(dq, k))));
        for (int i = 0; i < 5; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(300); }
        say("perf timerleak: " + string.Join(", ", refs.Select(r => $"{r.Item1}: {(r.Item2.IsAlive ? "STILL ALIVE" : "collected")}")));
    }

    /// <summary>An editor model and its preview, with no window at all, disposed after a short wait:
    /// weak references to both.</summary>
    static async Task<WeakReference[]> MakeModel(string folder)
    {
        var model = new EditorModel(ProjectBundle.Load(folder));
        await Task.Delay(1500);
        var refs = new[] { new WeakReference(model), new WeakReference(model.Preview) };
        model.Dispose();
        return refs;
    }

    static async Task ModelLeak(string folder, Action<string> say)
    {
        var refs = await MakeModel(folder);
        for (int i = 0; i < 5; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(300); }
        say($"perf modelleak: EditorModel {(refs[0].IsAlive ? "STILL ALIVE" : "collected")}, PreviewEngine {(refs[1].IsAlive ? "STILL ALIVE" : "collected")}; {Snap("after")}");
    }

    static async Task WinLeak(Action<string> say)
    {
        var refs = new List<(string Label, WeakReference Ref)>();
        string[] names = {
            "bare window", "window with content", "Windowing.Create window",
            "Create + backdrop cleared before close", "bare window with Mica",
            "bare window extending into the title bar",
            "bare window with icon + title bar colours",
            "Closed handler capturing the window",
            "Activated handler capturing the window",
            "Closed handler capturing a wrapper that holds the window",
            "Closed handler capturing nothing",
            "Closed+Activated handlers capturing the window, both removed in Closed",
            "wrapper handler removed in Closed",
            "capturing handlers + AppWindow.Closing, removed in Closed",
            "Create + SetTitleBar(element)",
            "Create + CanvasSwapChainPanel with a swap chain",
            "Create + FillWorkArea + Loaded handler on content",
            "Create + title bar + content (the editor shape)",
        };
        // Kinds run one after another, each shown and closed before the next, so windows do not
        // overlap; the name index is the kind number OpenAndClose switches on.
        for (int kind = 0; kind < names.Length; kind++) refs.Add((names[kind], await OpenAndClose(kind)));
        for (int i = 0; i < 5; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(300); }
        say("perf winleak: " + string.Join(", ", refs.Select(r => $"{r.Label} {(r.Ref.IsAlive ? "STILL ALIVE" : "collected")}")));
    }

    /// <summary>Closes the last opened editor and says whether it is out of the editor registry
    /// within five seconds.</summary>
    static async Task CloseEditor(Action<string> say)
    {
        Alletra.App.UI.Editor.EditorWindow.Last?.TestClose();
        // Waits at most 100 x 50 ms, about five seconds, for the registry to empty.
        for (int w = 0; w < 100 && Alletra.App.UI.Editor.EditorWindow.TestOpenCount > 0; w++)
            await Task.Delay(50);
        say($"perf close: editors open {Alletra.App.UI.Editor.EditorWindow.TestOpenCount}");
    }

    /// <summary>Walks every inspector tab and selection of the last opened editor and shows the settings
    /// and brands windows, many times over, reporting memory every five rounds.</summary>
    static async Task Panels(int n, Action<string> say)
    {
        var editor = Alletra.App.UI.Editor.EditorWindow.Last ?? throw new InvalidOperationException("open a project first");
        say(Snap("panels start"));
        for (int i = 1; i <= n; i++)
        {
            foreach (var tab in Enum.GetValues<InspectorTab>())
            {
                editor.TestTab(tab);
                await Task.Delay(120);
            }
            foreach (var pick in new[] { "zoom 0", "layout 0", "clip 0", "layer 0", "audio 0", "none" })
            {
                // A selection that does not apply to this project throws, and is skipped so the
                // round goes on.
                try { editor.TestSelect(pick); await Task.Delay(100); } catch { }
            }
            Alletra.App.UI.SettingsWindow.Show();
            await Task.Delay(500);
            Alletra.App.UI.SettingsWindow.TestClose();
            await Task.Delay(300);
            Alletra.App.UI.BrandViews.BrandsWindow.Show();
            await Task.Delay(500);
            Alletra.App.UI.BrandViews.BrandsWindow.TestClose();
            await Task.Delay(300);
            // Reports every fifth round and always the last, so a count that is not a multiple of
            // five still ends with a report.
            if (i % 5 == 0 || i == n) say(Snap($"panels {i}/{n}"));
        }
    }

    static async Task Scrub(int n, Action<string> say)
    {
        var editor = Alletra.App.UI.Editor.EditorWindow.Last ?? throw new InvalidOperationException("open a project first");
        // At least one second, so a project with zero duration still gets seeks spread over a
        // range.
        double duration = Math.Max(1, editor.Model.Duration);
        var clock = Stopwatch.StartNew();
        var cpu0 = Process.GetCurrentProcess().TotalProcessorTime;
        // A fixed seed makes every run seek to the same sequence of times, so results are
        // comparable.
        var random = new Random(7);
        for (int i = 0; i < n; i++)
        {
            editor.Model.Seek(random.NextDouble() * duration);
            // A pause every now and then lets the render loop actually run.
            if (i % 4 == 0) await Task.Delay(1);
        }
        // CPU is read after a short wait so rendering caused by the last seeks is counted.
        await Task.Delay(300);
        var cpu = Process.GetCurrentProcess().TotalProcessorTime - cpu0;
        say($"perf scrub: {n} seeks in {clock.ElapsedMilliseconds} ms, cpu {cpu.TotalMilliseconds:0} ms");
        say(Snap("after scrub"));
    }

    static async Task Play(double seconds, Action<string> say)
    {
        var editor = Alletra.App.UI.Editor.EditorWindow.Last ?? throw new InvalidOperationException("open a project first");
        var self = Process.GetCurrentProcess();
        // Playback starts from zero after a pause, so the playhead position reported afterwards is
        // how far it moved in the given time.
        editor.Model.Seek(0);
        await Task.Delay(300);
        var cpu0 = self.TotalProcessorTime;
        var wall = Stopwatch.StartNew();
        editor.Model.TogglePlay();
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        var moved = editor.Model.CurrentTime;
        editor.Model.TogglePlay();
        self.Refresh();
        var burned = self.TotalProcessorTime - cpu0;
        // CPU seconds over wall seconds; for example 1.5 s of CPU over 3.0 s is 50% of one core,
        // and more than 100% means several cores were busy.
        say($"perf play: {wall.Elapsed.TotalSeconds:0.0} s wall, playhead moved to {moved:0.00} s, cpu {burned.TotalSeconds:0.00} s ({burned.TotalSeconds / wall.Elapsed.TotalSeconds * 100:0}% of one core)");
        say(Snap("after play"));
    }

    static async Task Idle(int ms, Action<string> say)
    {
        var self = Process.GetCurrentProcess();
        // Half a second of settling before the readings, so work triggered by the command itself
        // is left out.
        await Task.Delay(500);
        var cpu0 = self.TotalProcessorTime;
        var wall = Stopwatch.StartNew();
        long frames = Alletra.App.UI.Editor.TimelineView.FrameCalls;
        await Task.Delay(ms);
        self.Refresh();
        var used = self.TotalProcessorTime - cpu0;
        say($"perf idle: {used.TotalMilliseconds:0} ms of processor in {wall.Elapsed.TotalSeconds:0.0} s = {used.TotalSeconds / wall.Elapsed.TotalSeconds * 100:0.0}% of one core, {Alletra.App.UI.Editor.TimelineView.FrameCalls - frames} timeline frame callbacks, editors open {Alletra.App.UI.Editor.EditorWindow.TestOpenCount}");
    }

    /// <summary>"height path": exports the last opened editor's project to a file at that height and
    /// 30 fps, waiting up to four minutes, and reports time, size and processor use.</summary>
    static async Task Export(string arg, Action<string> say)
    {
        var parts = arg.Split(' ', 2);
        var model = (Alletra.App.UI.Editor.EditorWindow.Last ?? throw new InvalidOperationException("open a project first")).Model;
        var wall = Stopwatch.StartNew();
        var self = Process.GetCurrentProcess();
        var cpu0 = self.TotalProcessorTime;
        Alletra.App.UI.Editor.ExportJob.Start(model, new ExportOptions { Height = int.Parse(parts[0], CultureInfo.InvariantCulture), Fps = 30 }, parts[1], Alletra.App.UI.Editor.ExportJob.Destination.File);
        // Polls every 250 ms until the job stops running or four minutes pass; a job still running
        // at the timeout is reported in its current state.
        while (wall.Elapsed < TimeSpan.FromMinutes(4) && Alletra.App.UI.Editor.ExportJob.Current is { IsRunning: true })
            await Task.Delay(250);
        self.Refresh();
        var job = Alletra.App.UI.Editor.ExportJob.Current;
        string? path = job?.OutputPath;
        // Size is 0 when there is no path or no file was written.
        double mb = path is not null && System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length / 1048576.0 : 0;
        say($"perf export {parts[0]}p: {job?.State} in {wall.Elapsed.TotalSeconds:0.0} s, {mb:0.0} MB, cpu {(self.TotalProcessorTime - cpu0).TotalSeconds:0.0} s, peak ws so far {self.PeakWorkingSet64 / 1048576} MB");
        say(Snap("after export"));
    }

    /// <summary>Tracked windows that still have content and an AppWindow.</summary>
    public static List<Microsoft.UI.Xaml.Window> LiveWindows()
    {
        lock (tracked)
        {
            // Dead references have a null Target and are dropped by OfType; a window whose
            // properties throw after closing is left out rather than failing the list.
            return tracked.Select(t => t.Ref.Target).OfType<Microsoft.UI.Xaml.Window>()
                .Where(w => {
                    try { return w.Content is not null && w.AppWindow is not null; }
                    catch (System.Exception) { return false; }
                }).ToList();
        }
    }

    /// <summary>The last tracked window that has content, is visible and carries <paramref name="title"/>.</summary>
    internal static Window? ShownWindow(string title)
    {
        lock (tracked)
        {
            return tracked.Select(t => t.Ref.Target).OfType<Window>()
                .LastOrDefault(w => {
                    // The last match is taken, so the newest window with this title wins when
                    // older ones are still tracked.
                    try { return w.Content is not null && w.AppWindow.IsVisible && w.Title == title; }
                    catch (Exception) { return false; }
                });
        }
    }

    /// <summary>"count kind": opens and closes <c>count</c> windows of one kind (plain, pool, hud, hudglass,
    /// swap, title, pooltitle, naked..., with <c>big</c> variants holding a large bitmap) and reports the
    /// process's numbers before and after.</summary>
    private static async Task BareWin(string arg, Action<string> say)
    {
        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int n = int.Parse(p[0], CultureInfo.InvariantCulture);
        string kind = p.Length > 1 ? p[1] : "plain";
        say("perf barewin start: " + Snap("start"));
        for (int i = 0; i < n; i++)
        {
            // `naked` kinds are plain Window instances, not made by Windowing.
            bool naked = kind.StartsWith("naked");
            // naked kinds are plain Window; hud kinds come from Windowing.Hud, with hudglass
            // turning on glass; all others come from Windowing.Create, with a backdrop for pool
            // kinds.
            var w = !naked ? kind.StartsWith("hud")
                ? Alletra.App.Theme.Windowing.Hud(300, 200, glass: kind == "hudglass")
                : Alletra.App.Theme.Windowing.Create("bare", 400, 300, 300, 200,
                    backdrop: kind.StartsWith("pool")) : new Window { Title = "bare" };
            if (kind == "nakedicon") w.AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Alletra.ico"));
            if (kind == "nakedmica") w.SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base };
            if (kind.StartsWith("nakedtitle")) w.ExtendsContentIntoTitleBar = true;
            if (kind.Contains("big"))
            {
                // 2400 x 2500 BGRA, about 24 MB of pixels behind one image.
                var image = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(2400, 2500);
                w.Content = new Grid { Children = { new Microsoft.UI.Xaml.Controls.Image { Source = image, Width = 200, Height = 200 } } };
            }
            if (kind == "nakedtall")
            {
                w.ExtendsContentIntoTitleBar = true;
                w.AppWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
                w.AppWindow.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
            }
            if (kind == "swap")
                w.Content = new Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel
                {
                    SwapChain = new Microsoft.Graphics.Canvas.CanvasSwapChain(Interop.Graphics.Shared.Canvas, 300, 200, 96),
                };
            else if (kind is "pooltitle" or "title")
            {
                // A Grid title bar inside a Grid content.
                var bar = new Grid { Height = 40 };
                w.Content = new Grid { Children = { bar } };
                w.SetTitleBar(bar);
            }
            else if (!kind.Contains("big")) w.Content = new Grid { Children = { new TextBlock { Text = "x" } } };
            w.AppWindow.MoveAndResize(UiTest.Offscreen);
            w.AppWindow.Show(false);
            await Task.Delay(400);
            // Clears the content before the window closes.
            if (kind == "nakedbig-clear" || kind == "nakedtitlebig-clear")
            {
                w.Content = null;
                await Task.Delay(100);
            }
            // Clears the content from the close events instead.
            if (kind == "nakedbig-closedsync") w.Closed += (_, _) => { try { w.Content = null; } catch { } };
            if (kind == "nakedbig-closing") w.AppWindow.Closing += (_, _) => { try { w.Content = null; } catch { } };
            if (kind == "nakedbig-enqueue") w.Closed += (_, _) => w.DispatcherQueue.TryEnqueue(() => { try { w.Content = null; } catch { } });
            // Clears the content after the window has closed, through a reference kept to it.
            if (kind == "nakedbig-late") { var keep = w; w.Close(); await Task.Delay(300); keep.Content = null; await Task.Delay(300); }
            else
            {
                if (kind == "nakedtitle-off")
                {
                    // Turns the title bar extension back off before closing.
                    w.ExtendsContentIntoTitleBar = false;
                    await Task.Delay(100);
                }
                if (kind == "nakedtitle-clear")
                {
                    // SetTitleBar(null), extension off and no content before closing.
                    w.SetTitleBar(null);
                    w.ExtendsContentIntoTitleBar = false;
                    w.Content = null;
                    await Task.Delay(100);
                }
                if (kind == "nakedtitle-destroy")
                {
                    // Closes, then destroys the AppWindow explicitly.
                    var aw = w.AppWindow;
                    w.Close();
                    await Task.Delay(100);
                    // The AppWindow is fetched before the close so it can still be destroyed
                    // afterwards.
                    aw.Destroy();
                    await Task.Delay(300);
                }
                else { w.Close(); await Task.Delay(300); }
            }
        }
        // Collections run before the final snapshot so only what is still referenced counts
        // against the windows.
        for (int i = 0; i < 3; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(300); }
        say($"perf barewin {kind} x{n}: " + Snap("end"));
    }

    /// <summary>"kind count [folder]": opens and closes one kind of window (settings, brands, signin,
    /// upgrade, creator, ready, moments, batch) <c>count</c> times, sampling GDI after each close from the
    /// fifth cycle on; reports the median GDI growth per cycle and the growth after the warm-up.</summary>
    static async Task WinCycle(string arg, Action<string> say)
    {
        var q = arg.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string kind = q[0];
        int n = int.Parse(q[1], CultureInfo.InvariantCulture);
        string folder = q.Length > 2 ? q[2] : "";
        // How each kind is opened, and the title its window carries.
        var (open, title) = kind switch
        {
            "settings" => ((Action)(() => Alletra.App.UI.SettingsWindow.Show()), "Settings"),
            "brands" => ((Action)(() => UI.BrandViews.BrandsWindow.Show()), "Brands"),
            "signin" => ((Action)(() => Alletra.App.Accounts.SignInWindow.Show(null, Alletra.App.Accounts.SignInView.Start.SignIn)), "Sign in to Alletra"),
            "upgrade" => ((Action)(() => Alletra.Core.Billing.Shared.Upgrade = new Alletra.Core.UpgradeReason.ForFeature(Alletra.Core.Feature.Export4K)), "Alletra"),
            "creator" => ((Action)(() => Alletra.App.UI.Launch.LaunchCreatorWindow.Show()), "New Launch Film"),
            "ready" => ((Action)(() => Alletra.App.UI.Recorder.ReadyWindow.Show(folder)), "Your recording is ready"),
            "moments" => ((Action)(() => Alletra.App.UI.Recorder.RecordingLaunchWindow.Show(folder)), "Make a Launch Film"),
            "batch" => ((Action)(() => Alletra.App.UI.Library.BatchExportWindow.Show()), "Batch Export"),
            _ => throw new ArgumentException("perf wincycle: unknown kind " + kind),
        };
        await Task.Delay(300);
        var start = Counts();
        var mid = start;
        var after = new List<long>();
        for (int i = 1; i <= n; i++)
        {
            open();
            int w = 0;
            while (w++ < 60 && ShownWindow(title) is null) await Task.Delay(50);
            await Task.Delay(500);
            var window = ShownWindow(title);
            // A window that never appeared ends the whole run, so later counts are not measured
            // against a cycle that did nothing.
            if (window is null) { say($"FAILED perf wincycle {kind}: no window after open {i}"); return; }
            // The ready window is closed through its own test hook.
            if (kind == "ready" && UI.Recorder.ReadyWindow.Current is { } ready) ready.TestClose();
            else window.Close();
            w = 0;
            while (w++ < 60 && ShownWindow(title) is not null) await Task.Delay(50);
            await Task.Delay(250);
            // The fifth cycle, or the last if there are fewer than five, ends the warm-up: its
            // counts become the baseline for the per-cycle averages, and GDI is sampled from then
            // on.
            if (i == Math.Min(5, n)) { mid = Counts(); after.Add(mid.Gdi); }
            else if (i > Math.Min(5, n)) after.Add(Counts().Gdi);
        }
        await Task.Delay(500);
        var end = Counts();
        // The number of cycles after warm-up, never below 1 so the division cannot be by zero; for
        // example n = 20 gives 15, and n = 3 gives 1.
        int e = Math.Max(1, n - Math.Min(5, n));
        double perCycle = ((double)end.Gdi - mid.Gdi) / e;
        // The median of the cycle-to-cycle deltas, so one stray read does not decide the verdict.
        var deltas = after.Zip(after.Skip(1), (a, b) => (double)(b - a)).OrderBy(d => d).ToList();
        // With deltas sorted, the middle element is the median; with an even count this takes the
        // upper of the two middle values. If fewer than two samples were taken there is no delta,
        // and the average after warm-up stands in.
        double measured = deltas.Count == 0 ? perCycle : deltas[deltas.Count / 2];
        // A run fails when the median growth is above 6 GDI objects per cycle or the average after
        // warm-up is above 15, so a steady small leak and one large jump are both caught.
        say($"{(measured > 6 || perCycle > 15 ? "FAILED " : "")}perf wincycle {kind} x{n}: median {measured:0.0} GDI per cycle · gdi {start.Gdi} -> {end.Gdi} ({perCycle:0.0} per cycle after warm-up), handles {start.Handles} -> {end.Handles} ({((double)end.Handles - mid.Handles) / e:0.0} per cycle), pool {Alletra.App.Theme.WindowPool.ParkedCount} parked/{Alletra.App.Theme.WindowPool.Reused} reused");
    }

    /// <summary>"count folder": opens and closes one editor as a warm-up, then runs <see cref="Cycle"/>
    /// and fails if GDI objects grew by more than 200.</summary>
    static async Task GdiCheck(string arg, Action<string> say)
    {
        var q = arg.Split(' ', 2, StringSplitOptions.None);
        int n = int.Parse(q[0], CultureInfo.InvariantCulture);
        // One editor is opened and closed before the start counts are taken, so what the first
        // open creates once and keeps is not counted as growth.
        Shell.OpenProject(q[1]);
        int w = 0;
        while (w++ < 100 && Alletra.App.UI.Editor.EditorWindow.TestOpenCount == 0) await Task.Delay(50);
        await Task.Delay(900);
        Alletra.App.UI.Editor.EditorWindow.Last?.TestClose();
        w = 0;
        while (w++ < 100 && Alletra.App.UI.Editor.EditorWindow.TestOpenCount > 0) await Task.Delay(50);
        await Task.Delay(600);
        var start = Counts();
        await Cycle($"{n} {q[1]}", say);
        await Task.Delay(500);
        var end = Counts();
        // Widened to long before subtracting, because the counts are unsigned and a drop in GDI
        // objects would otherwise wrap around to a huge number.
        long grew = (long)end.Gdi - start.Gdi;
        // The check allows up to 200 GDI objects of growth across all editors, not per editor.
        say(grew <= 200
            ? $"perf gdicheck: ok, gdi {start.Gdi} -> {end.Gdi} (+{grew}) over {n} editors, handles {start.Handles} -> {end.Handles}"
            : $"FAILED perf gdicheck: gdi {start.Gdi} -> {end.Gdi} (+{grew}) over {n} editors, handles {start.Handles} -> {end.Handles}");
    }

    /// <summary>The counts the way the total sees them: GDI objects and handles.</summary>
    static (uint Gdi, int Handles) Counts()
    {
        var self = Process.GetCurrentProcess();
        self.Refresh();
        // Flag 0 asks GetGuiResources for the GDI object count of this process; Snap also asks
        // with flag 1 for USER objects.
        return (GetGuiResources(self.Handle, 0), self.HandleCount);
    }

    /// <summary>Open and close the project <c>n</c> times, reporting memory every five cycles and how long
    /// the opens took. A cycle opens an editor on the project, seeks, and closes it.</summary>
    static async Task Cycle(string arg, Action<string> say)
    {
        var q = arg.Split(' ', 2, StringSplitOptions.None);
        int n = int.Parse(q[0], CultureInfo.InvariantCulture);
        string folder = q[1];
        var clock = Stopwatch.StartNew();
        var opens = new List<long>();
        say(Snap("cycle start"));
        for (int i = 1; i <= n; i++)
        {
            long before = clock.ElapsedMilliseconds;
            Shell.OpenProject(folder);
            int w = 0;
            while (w++ < 100 && Alletra.App.UI.Editor.EditorWindow.Last is null) await Task.Delay(50);
            await Task.Delay(900);
            // The fixed 900 ms wait is taken off again so the figure is the time until the editor
            // appeared plus any polling overshoot; note that Last may still point at an earlier
            // editor, in which case the poll ends at once.
            opens.Add(clock.ElapsedMilliseconds - before - 900);
            // Move the playhead somewhere before closing.
            Alletra.App.UI.Editor.EditorWindow.Last?.Model.Seek(1 + i % 3);
            await Task.Delay(200);
            Alletra.App.UI.Editor.EditorWindow.Last?.TestClose();
            w = 0;
            while (w++ < 100 && Alletra.App.UI.Editor.EditorWindow.TestOpenCount > 0) await Task.Delay(50);
            await Task.Delay(300);
            if (i % 5 == 0 || i == n) say(Snap($"cycle {i}/{n}"));
        }
        // opens is never empty here only when n is at least 1; with n = 0, Average and opens[0]
        // throw, and Guard reports the exception.
        say($"perf cycle: open took {opens.Average():0} ms on average (first {opens[0]} ms, last {opens[^1]} ms)");
    }

    /// <summary>Runs <see cref="Cycle"/>, collects, and fails if more than two closed editors are still
    /// referenced.</summary>
    static async Task LeakCheck(string arg, Action<string> say)
    {
        await Cycle(arg, say);
        await Task.Delay(500);
        for (int i = 0; i < 3; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); await Task.Delay(200); }
        int alive, total;
        lock (tracked)
        {
            var editors = tracked.Where(t => t.Type == "EditorWindow").ToList();
            alive = editors.Count(t => t.Ref.IsAlive);
            total = editors.Count;
        }
        // Up to two closed editors may still be referenced, since the tracked list includes every
        // EditorWindow ever tracked, not only the ones this run opened.
        say(alive <= 2
            ? $"perf leakcheck: ok, {alive} of {total} closed editors still referenced"
            : $"FAILED perf leakcheck: {alive} of {total} closed editors still referenced ({Alive()})");
    }

    /// <summary>After three forced collections, each tracked type as "name alive/created".</summary>
    static string Alive()
    {
        for (int i = 0; i < 3; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
        lock (tracked)
            return string.Join(", ", tracked.GroupBy(t => t.Type).Select(g => $"{g.Key} {g.Count(t => t.Ref.IsAlive)}/{g.Count()}"));
    }

    /// <summary>Reports a failing measurement instead of letting its exception escape.</summary>
    static async Task Guard(Task task, Action<string> say)
    {
        try { await task; }
        catch (Exception ex) { say("perf FAILED: " + ex); }
    }

    /// <summary>One line of the process's memory, handle, GDI/USER, thread and CPU numbers, plus the shared
    /// graphics context and the open preview when there are any.</summary>
    public static string Snap(string label)
    {
        var self = Process.GetCurrentProcess();
        self.Refresh();
        long before = GC.GetTotalMemory(false) / (1024 * 1024);
        // The managed size is read once before and once after a forced full collection, so "before
        // -> after" shows how much of the heap was only waiting to be collected; the second
        // Refresh makes the process numbers below reflect the collected state too.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        self.Refresh();
        long after = GC.GetTotalMemory(false) / (1024 * 1024);
        var info = GC.GetGCMemoryInfo();
        string line = $"perf {label}: ws {self.WorkingSet64 / 1048576} MB, private {self.PrivateMemorySize64 / 1048576} MB, " +
            $"peak ws {self.PeakWorkingSet64 / 1048576} MB, " +
            $"managed {before} MB -> {after} MB (committed {info.TotalCommittedBytes / 1048576} MB), gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}, " +
            $"handles {self.HandleCount}, gdi {GetGuiResources(self.Handle, 0)}, user {GetGuiResources(self.Handle, 1)}, " +
            $"threads {self.Threads.Count}, cpu {self.TotalProcessorTime.TotalSeconds:0.0} s, " +
            $"editors {Alletra.App.UI.Editor.EditorWindow.TestOpenCount}, pool {Alletra.App.Theme.WindowPool.ParkedCount} parked/{Alletra.App.Theme.WindowPool.Reused} reused";
        string gpu = Interop.Graphics.IsCreated ? ", gpu " + Interop.Graphics.Shared.MemoryReport() : "";
        var editor = Alletra.App.UI.Editor.EditorWindow.Last;
        // Preview details are added only while an editor is open, since Last can still point at a
        // closed one.
        return line + gpu + (editor is not null && Alletra.App.UI.Editor.EditorWindow.TestOpenCount > 0 ? ", " + editor.Model.Preview.TestInfo() : "");
    }
}
