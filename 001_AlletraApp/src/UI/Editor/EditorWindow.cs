/*
 * Opens and runs the editor window for one project folder. Open normalizes the folder path, brings
 * an already-open editor forward or loads the project into an EditorModel, and registers the new
 * window in the static open dictionary, which the static lookups (Of, ForFolder, OverlaysOf,
 * SaveAll) read. The constructor builds the view tree and subscribes the views to model events.
 * Keyboard, pointer and wheel input from the root goes through OnKey, Handle and OnWheel, which
 * call the model and the views. Closing runs OnClosing first, which can hold the window open while
 * an export runs; the Closed handler unregisters the window and releases its views and model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Rect = Windows.Foundation.Rect;
using Point = Windows.Foundation.Point;
using Windows.Graphics;
using Windows.System;
using VirtualKey = Windows.System.VirtualKey;

namespace Alletra.App.UI.Editor;

/// <summary>One open project: a frame preview, the rail of panels, the spine, and the transport below them.</summary>
internal sealed class EditorWindow
{
    /// <summary>
    /// Hooks that outside code assigns, read only by OnClosing; each is invoked with ?. so while
    /// IsExporting is unset a close goes straight through without the export prompt.
    /// </summary>
    public static Func<EditorModel, bool> IsExporting;
    public static Action<EditorModel> ExportInBackground;
    public static Action<EditorModel> StopExport;

    /// <summary>
    /// Windows virtual-key codes for the punctuation keys named here, which have no named
    /// VirtualKey member, so they are cast for use as case labels in Handle.
    /// </summary>
    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemComma = (VirtualKey)188;
    private const VirtualKey OemMinus = (VirtualKey)189;
    private const VirtualKey OemPeriod = (VirtualKey)190;
    private const VirtualKey OemSlash = (VirtualKey)191;

    private readonly Window window;
    private readonly EditorModel model;
    private readonly UserControl focusRoot;
    private readonly Grid root;
    private readonly Grid body;
    private readonly Grid mainColumn;
    private readonly TopBar top;
    private readonly Sidebar sidebar;
    private readonly CanvasCard canvas;
    private readonly TransportBar transport;
    private readonly TimelineView timeline;
    private readonly ScrollViewer timelineScroll;
    private readonly Border timelineCard;
    private RecordingCapBanner capBanner;
    /// <summary>
    /// The normalized folder path this window is stored under in open; Reload and the Closed
    /// handler use it to take the entry out.
    /// </summary>
    private readonly string key;
    /// <summary>
    /// True while TogglePresenting has the window full screen; Escape and TestRunCommand read it to
    /// leave that mode.
    /// </summary>
    private bool presenting;
    /// <summary>
    /// Set just before a programmatic Close so OnClosing lets the close through instead of asking
    /// about a running export again.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// The forward shuttle rate set by L: 0 means no shuttle, otherwise 1, 2, 4 or 8; OnPlayState
    /// and K set it back to 0 and the rate back to 1.
    /// </summary>
    private double shuttle;
    /// <summary>
    /// Set when Open plays the zoom from a library card, so GrowIn does not add its own scale-up on
    /// top of it.
    /// </summary>
    private bool zoomed;
    /// <summary>
    /// The last film-change session; BeginFilmChange shows it again while it is still working
    /// rather than starting a new one.
    /// </summary>
    private Launch.FilmChangeSession filmChange;
    /// <summary>
    /// The window bounds and maximized state saved when presenting starts, restored by
    /// PresentWindow(false).
    /// </summary>
    private RectInt32 beforePresenting;
    private bool wasMaximized;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hwnd, string text, string caption, uint type);

    /// <summary>
    /// The project model this window shows; Of and the static lookups compare against it by
    /// reference.
    /// </summary>
    public EditorModel Model => model;

    /// <summary>
    /// Does nothing when the project cannot be loaded: in tests it leaves the reason in OpenError,
    /// otherwise it shows a message box, and in both cases no window is registered.
    /// </summary>
    public static void Open(string folder, Rect? fromCard = null, string thumbnail = null)
    {
        ExportGlue.Install();
        // Both spellings of a folder map to one key, e.g. "C:\\proj\\" and "c:\\proj" end up as
        // the same entry, since trailing separators are trimmed and the dictionary ignores case.
        string key = Path.GetFullPath(folder).TrimEnd('\\', '/');
        // A second open of the same folder only brings the existing window forward; the project is
        // not loaded again.
        if (open.TryGetValue(key, out var existing)) { Theme.Windowing.BringToFront(existing.window); return; }
        // Times the steps of opening for the trace lines written by Step.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        EditorModel model;
        try
        {
            model = new EditorModel(ProjectBundle.Load(folder));
        }
        catch (Exception error)
        {
            // The device loss may arrive wrapped in other exceptions, so each inner one is checked.
            bool deviceLost = false;
            // Walks the InnerException chain from the outermost exception and stops at the first
            // one GpuReset recognizes as a device loss.
            for (var inner = error; inner != null && !deviceLost; inner = inner.InnerException)
            {
                if (!Interop.GpuReset.IsDeviceLost(inner)) continue;
                deviceLost = true;
                // The first device loss is reported and Open returns with no message box; once a
                // restart has already been offered, the loop ends and the device-loss text below
                // is used instead.
                if (!Interop.GpuReset.AlreadyOffered)
                {
                    Interop.GpuReset.Report(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread(), inner);
                    if (UiTest.Active) OpenError = "Windows restarted the graphics driver; Alletra saved and offered a restart.";
                    return;
                }
            }
            // The first condition that holds picks the text. For example, a folder that exists,
            // has project.json and failed with a JsonException gets the damaged-file text even if
            // its recording is also gone, because the JSON check comes before the recording check.
            string reason = deviceLost
                ? "Windows restarted the graphics driver, so Alletra can't show video until it restarts. Quit and open Alletra again."
                : !Directory.Exists(folder)
                    ? "It can't be found: it may have been moved, renamed or deleted. Open it from its new place with Open… (Ctrl+O)."
                : !File.Exists(Path.Combine(folder, "project.json"))
                    ? "This folder isn't a Alletra project (it has no project.json)."
                : error is JsonException
                    ? "The project's file is damaged and can't be read."
                : !File.Exists(Path.Combine(folder, "recording.mp4")) && !File.Exists(Path.Combine(folder, "recording.mov"))
                    ? "The project's recording (recording.mp4) is missing: it may have been moved or deleted."
                : error.Message;

            if (UiTest.Active)
            {
                OpenError = reason;
                return;
            }

            // The box has no owner window (IntPtr.Zero) because no editor window exists yet when
            // loading fails.
            MessageBox(IntPtr.Zero, "Alletra couldn't open this project.\n\n" + folder + "\n\n" + reason, "Couldn't open the project", 0x10);
            return;
        }
        // Local trace helper; it captures clock, so each line shows the milliseconds since Open
        // started.
        void Step(string what)
        {
            // Timing lines are written only when ALLETRA_TRACE is exactly "1".
            if (Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1")
                CrashLog.Write("editor-open", null, $"{clock.ElapsedMilliseconds,5} ms  {what}");
        }

        Step("project loaded, model built");
        var window = new EditorWindow(model, key);
        Step("window and views built");
        // The window is registered before it is shown, so a second Open of this folder during the
        // entrance animation finds it and does not build another one.
        open[key] = window;
        Last = window;

        // Runs only when a card rectangle and a thumbnail were passed and entrance animation is on
        // and not reduced. It marks the window as zoomed, shortens its fade, holds it hidden, and
        // hands the hold and the window's current rectangle and scale to OpenZoom.Play.
        void ZoomFromCard()
        {
            if (fromCard != null && Theme.WindowEntrance.Enabled && !Theme.WindowEntrance.Reduced && thumbnail != null)
            {
                window.zoomed = true;
                Theme.WindowEntrance.SetFade(window.window, 0.2);
                var hide = Theme.WindowEntrance.Hold(window.window, 2.5);
                var now = window.window.AppWindow;
                OpenZoom.Play(fromCard.Value, thumbnail, new RectInt32(now.Position.X, now.Position.Y, now.Size.Width, now.Size.Height),
                              Theme.Windowing.Scale(window.window), hide);
            }
        }

        // Under UI tests the window is moved to UiTest.Offscreen and shown without activating it.
        if (UiTest.Active)
        {
            window.window.AppWindow.MoveAndResize(UiTest.Offscreen);
            ZoomFromCard();
            // No Activate(): it takes the real keyboard focus in tests.
            window.window.AppWindow.Show(false);
        }
        else
        {
            // The zoom is set up before Activate so the hold and fade are already in place when
            // the window first appears.
            ZoomFromCard();
            window.window.Activate();
            Step("activated");
            // Traces when the content has loaded; this handler is added after Activate, so in
            // tests, where Activate is not called, no such line is written.
            window.focusRoot.Loaded += (_, _) => Step("content loaded");
        }
    }

    /// <summary>A slight scale-up of the top bar and the body as the window is revealed; skipped after the zoom from a card.</summary>
    private void GrowIn()
    {
        // Skipped after the card zoom, when motion is reduced, and before the root has been laid
        // out (width 0), since the centre point would be wrong.
        if (zoomed || Theme.WindowEntrance.Reduced || root.ActualWidth <= 0) return;
        float w = (float)root.ActualWidth, h = (float)root.ActualHeight;

        // CenterPoint is in each element's own coordinates, and the body starts 52 pixels down
        // (the top bar row), so both parts scale about the window's centre. For a window 840 high
        // the top bar uses y = 420 and the body y = 368; each grows from 0.95 to 1.
        foreach (var (part, below) in new (UIElement, float)[] { (top, 0f), (body, 52f) })
        {
            part.CenterPoint = new Vector3(w / 2, h / 2 - below, 0);
            part.Scale = new Vector3(0.95f, 0.95f, 1);
            Theme.Motion.ScaleTo(part, 1f, 0.34, 0);
        }
    }

    /// <summary>The editor opened last.</summary>
    public static EditorWindow Last { get; private set; }

    /// <summary>Why the last <see cref="Open"/> did nothing; tests read this instead of a dialog.</summary>
    public static string OpenError { get; set; }

    /// <summary>
    /// The native window handle, from Theme.Windowing.
    /// </summary>
    public IntPtr WindowHandle => Theme.Windowing.Handle(window);

    /// <summary>Runs a shortcut as if the key had been pressed here.</summary>
    public void TestKey(VirtualKey key, bool ctrl, bool shift, bool alt) => Handle(key, ctrl, shift, alt);

    /// <summary>Turns on the default click sound without an export running, so the preview probe sees exactly what export appends.</summary>
    public void TestClickSoundsOn() => model.EditStyle(s => { s.ClickSound = ClickSound.Snap; s.ClickVolume = 1.0; });

    /// <summary>The first few cursor presses on the output timeline and the preview mixer's peak around each, for the end-to-end click probe.</summary>
    public string TestClickProbe()
    {
        // Looks at up to the first three recorded clicks. A click whose source time maps to no
        // output time (ToOutput gives null) is reported as cut out. Otherwise it reports the mix
        // peak over the 50 ms after the click and over a window from 0.3 to 0.25 s before it, with
        // both ends clamped at 0, so a click at 0.1 s measures 0 to 0 before it.
        var words = new List<string>();
        foreach (var click in model.Bundle.Input.Clicks.Take(3))
        {
            if (model.Map.ToOutput(click.T) is not double at) { words.Add($"click at source {click.T:0.00}: cut out"); continue; }
            words.Add($"click at {at:0.00}s: mix peak {model.Preview.TestPeak(at, at + 0.05):0.000}, before it {model.Preview.TestPeak(Math.Max(0, at - 0.3), Math.Max(0, at - 0.25)):0.000}");
        }
        return string.Join(" | ", words);
    }

    /// <summary>The panes a test measures: TestParts[0] is the top bar.</summary>
    public (string Name, UIElement Element)[] TestParts =>
        [("top", top), ("sidebar", sidebar), ("canvas", canvas), ("timeline", timelineCard), ("body", body)];

    /// <summary>The whole editor surface, so a test can walk its buttons with an app-made InputInjector.</summary>
    public FrameworkElement TestRootElement => root;
    /// <summary>Fires when the growth reveal ends, or immediately when the window never grows.</summary>
    public void TestWhenRevealed(Action done) => Theme.WindowEntrance.WhenRevealed(window, done);

    /// <summary>What arrow keys will do: over the sidebar they move between sections, and Escape gives them back to the editor.</summary>
    public void TestRailFocus() => model.RailFocused = true;

    /// <summary>Lets closing through, for tests that don't go through the toolbar.</summary>
    public void TestClose(){ allowClose = true; window.Close(); }

    /// <summary>How many editors are open, in this process.</summary>
    public static int TestOpenCount => open.Count;

    // The crash page is shown by another window; it still has to save his edits.
    public static int OpenCount => open.Count;

    /// <summary>
    /// Iterates over a copy of the open windows, so saving cannot trip over changes to the
    /// dictionary. Each save has its own try, so one failing project is logged and the rest are
    /// still saved.
    /// </summary>
    public static void SaveAll()
    {
        foreach (var editor in open.Values.ToList())
            try { editor.model.SaveNow(); } catch (Exception e) { CrashLog.Write("saving before quit", e); }
    }

    /// <summary>The monitor's work area, inset by 8 pixels and capped at 1910×1010.</summary>
    public RectInt32 TestWorkArea()
    {
        // The work area of the display the window is on, or of the primary display if that cannot
        // be found.
        var rect = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(window.AppWindow.Id,
            Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
        // For a 1920×1040 work area at 0,0 this gives 8,8 with width min(1910, 1904) = 1904 and
        // height min(1010, 1024) = 1010.
        return new RectInt32(rect.X + 8, rect.Y + 8, Math.Min(1910, rect.Width - 16), Math.Min(1010, rect.Height - 16));
    }

    /// <summary>Moves and sizes the window outright.</summary>
    public void TestPlace(RectInt32 rect) => window.AppWindow.MoveAndResize(rect);

    /// <summary>The dialogs, for tests: a screenshot answers whether the sheet fits the window and how two controls line up.</summary>
    public void TestOpenCrop() => CropSheet.Show(overlays, this.model);
    public void TestOpenShortcuts() => ShortcutsSheet.Show(overlays);
    /// <summary>Shows a toast the way the model does.</summary>
    public void TestToast(string text) => model.ShowToast(text);

    /// <summary>Scrolls the lanes to a vertical offset.</summary>
    public void TestScrollLanes(double y) => timelineScroll.ChangeView(null, y, null, disableAnimation: true);

    /// <summary>
    /// One line of layout heights for tests; the rasterization scale is empty until the root has a
    /// XamlRoot.
    /// </summary>
    public string TestLayoutInfo() =>
        $"scale {root.XamlRoot?.RasterizationScale} column {mainColumn.ActualHeight:0} canvas {canvas.ActualHeight:0} card {timelineCard.ActualHeight:0} scroll {timelineScroll.ActualHeight:0}/{timelineScroll.Height:0} desired {timeline.DesiredTimelineHeight:0}";

    /// <summary>
    /// Falls back to 1 when the root is not yet in a XamlRoot.
    /// </summary>
    public double TestScale => root.XamlRoot?.RasterizationScale ?? 1;
    /// <summary>One activation handle, window coordinates. The interface review presses these to prove the handles respond.</summary>
    public Point TestMaskPoint(int handle) => canvas.MaskFramePoint(handle);

    /// <summary>Tests select the way a click does, and read back what the toolbox bound.</summary>
    public TimelineView TestTimeline => timeline;
    public EditorModel TestModel => model;
    public XamlRoot TestXamlRoot => root.XamlRoot;

    /// <summary>Where the selected blur is, with the pointer events the mask frame has seen.</summary>
    public string TestMaskRect() => model.SelectedMask is { } m
        ? $"{m.Rect.X:0.000},{m.Rect.Y:0.000} {m.Rect.Width:0.000}x{m.Rect.Height:0.000} (pointer events: {MaskFrame.Presses} presses, {MaskFrame.Moves} moves)"
        : "no mask selected";

    /// <summary>Opens a marker's name for typing, as a double-click does.</summary>
    public void TestRenameMarker() => timeline.TestRenameFirstMarker();
    public string TestAutoScroll(double x, int moves) => timeline.TestAutoScroll(x, moves);

    /// <summary>Sets the zoom through the same arithmetic as the buttons and the ctrl+wheel handler.</summary>
    public void TestTimelineZoom(double zoom)
    {
        // Clamped to 1…MaxTimelineZoom, then Binder.Refresh so every bound view redraws at the new
        // zoom.
        model.TimelineZoom = Math.Clamp(zoom, 1, model.MaxTimelineZoom);
        model.Binder.Refresh();
    }

    public void TestAudioGesture(int index, string kind, double seconds, double rows) => timeline.TestAudioGesture(index, kind, seconds, rows);
    public void TestOverlayDrag(string part, double a, double b) => canvas.TestOverlayDrag(part, a, b);
    public void TestLayerGesture(int index, string kind, double seconds, double rows) => timeline.TestLayerGesture(index, kind, seconds, rows);
    /// <summary>
    /// A one-line snapshot of playback, marks, tab, selection, lane toggles, layers, sounds, clips,
    /// masks, markers and captions for tests to compare; an unset mark prints as "-".
    /// </summary>
    public string TestState() => $"duration {model.Duration:0.00}s · playhead {model.Playhead:0.00}s · playing {model.IsPlaying} · marks {model.MarkIn?.ToString("0.00") ?? "-"}…{model.MarkOut?.ToString("0.00") ?? "-"} · tab {model.Tab} · selection {model.Selection.Kind} · rail {model.RailFocused} · lanes zooms {model.IsTrackOn("zooms")} layouts {model.IsTrackOn("layouts")} shortcuts {model.IsTrackOn("shortcuts")} masks {model.IsTrackOn("masks")} · layers {string.Join(" ", model.Editor.Layers.Select(o => $"[{o.Title} t{o.Track} {o.Start:0.00}+{o.Duration:0.00}{(o.InMain == true ? " main" : "")}{(o.IsEnabled ? "" : " off")}]"))} · sounds {string.Join(" ", model.Editor.Sounds.Select(a => $"[{a.Name} t{a.Track} {a.Start:0.00}+{a.Duration:0.00} v{a.Volume:0.##} f{a.FadeIn:0.#}/{a.FadeOut:0.#}{(a.IsEnabled ? "" : " off")}]"))} · clips {model.Editor.Slices.Count} (holds {model.Editor.Slices.Count(s => s.IsHold)}) · masks {model.Document.Masks?.Count ?? 0} · markers {string.Join(",", (model.Document.Markers ?? new List<TimelineMarker>()).Select(m => m.Name))} · captions {model.Words.Count}{(model.Transcribing ? " (transcribing)" : "")}";

    /// <summary>
    /// Brings the window forward and opens a sidebar tab. Any selection is cleared first, because
    /// OpenTab and the library and captions handlers count a tab as showing only while nothing is
    /// selected.
    /// </summary>
    public void ShowSection(InspectorTab tab)
    {
        window.Activate();
        model.Tab = tab;
        if (model.Selection.Kind != SelectionKind.None) model.Select(Selection.None);
        sidebar.SetInspectorVisible(true);
        sidebar.Rebuild(animate: true);
    }

    /// <summary>
    /// Like ShowSection but without activating the window, clearing the selection or animating the
    /// rebuild.
    /// </summary>
    public void TestTab(InspectorTab tab) { model.Tab = tab; sidebar.SetInspectorVisible(true); sidebar.Rebuild(false); }

    public void TestSelect(string what)
    {
        // The text is a kind word and an optional index, e.g. "mask 1" selects Masks[1] and "zoom"
        // selects Zooms[0]; an unknown word selects nothing, and an index out of range throws.
        var parts = what.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int index = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        model.Select(parts[0] switch
        {
            "zoom" => new Selection(SelectionKind.Zoom, model.Document.Zooms[index].Id),
            "layout" => new Selection(SelectionKind.Layout, model.Document.Layouts[index].Id),
            "mask" => new Selection(SelectionKind.Mask, model.Document.Masks[index].Id),
            "audio" => new Selection(SelectionKind.Audio, model.Editor.Sounds[index].Id),
            "layer" => new Selection(SelectionKind.Overlay, model.Editor.Layers[index].Id),
            "clip" => new Selection(SelectionKind.Clip, model.Editor.Slices[index].Id),
            _ => Selection.None,
        });
    }

    /// <summary>
    /// A linear search by model reference; null when no open editor shows that model.
    /// </summary>
    public static EditorWindow Of(EditorModel model) => open.Values.FirstOrDefault(w => w.model == model);
    /// <summary>
    /// Trims the same trailing characters as Open (on Windows the separator is '\\'), so a folder
    /// given either way finds its window.
    /// </summary>
    public static EditorWindow ForFolder(string folder) => open.TryGetValue(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, '/'), out var w) ? w : null;
    /// <summary>The bar on the Export button; a project without an open editor silently keeps no badge, which never stops an export.</summary>
    public static void SetExportProgress(EditorModel model, ExportBadge state, double progress = 0) => Of(model)?.top.SetExportProgress(state, progress);
    /// <summary>The share bar in the top bar.</summary>
    public Share.ShareBar TestShareBar() => top.ShareBar;
    /// <summary>
    /// The overlay host of the editor showing this model, or null.
    /// </summary>
    public static OverlayHost OverlaysOf(EditorModel model) => Of(model)?.overlays;
    /// <summary>The centred-panel host; null when no editor is open for the project.</summary>
    public static SheetLayer SheetsOf(EditorModel model) => Of(model)?.sheets;
    public static Share.ShareBar ShareBarOf(EditorModel model) => Of(model)?.top.ShareBar;
    /// <summary>
    /// Field initializers run before the constructor body, so these hosts already exist when the
    /// constructor adds them to the root grid.
    /// </summary>
    private readonly OverlayHost overlays = new OverlayHost();
    private readonly SheetLayer sheets = new SheetLayer();
    private readonly Toast toast = new Toast();
    /// <summary>
    /// The selection last handled by OnSelection; the model's Changed handler compares against it
    /// to catch selection changes that came without a SelectionChanged event.
    /// </summary>
    private Selection lastSelection = Selection.None;
    /// <summary>
    /// Builds the views and lays them out, then wires model events, input handlers and the window's
    /// Closing and Closed events. It only builds and hooks; Open registers and shows the window.
    /// </summary>
    private EditorWindow(EditorModel model, string key)
    {
        this.model = model;
        this.key = key;
        window = Theme.Windowing.Create(model.Document.Name, 1320, 840, 1040, 700, true);
        Theme.Windowing.FillWorkArea(window, 4);

        top = new TopBar(model, window);
        sidebar = new Sidebar(model);
        // Model requests to show the inspector or a tab are routed to the sidebar.
        model.InspectorRequested += () => sidebar.SetInspectorVisible(true);
        model.TabRequested += tab => OpenTab(tab);
        // Stores the requested library page for InspectorView. If the library tab is already on
        // screen with nothing selected, the sidebar is rebuilt in place to show the page;
        // otherwise Select switches to the tab.
        model.LibraryRequested += page =>
        {
            InspectorView.LibraryPage = page;
            if (model.InspectorVisible && model.Tab == InspectorTab.Library && model.Selection.Kind == SelectionKind.None) sidebar.Rebuild(animate: true);
            else sidebar.Select(InspectorTab.Library);
        };
        // The same pattern as the library handler, for the captions tab and its page.
        model.CaptionsRequested += page =>
        {
            InspectorView.CaptionsPage = page;
            if (model.InspectorVisible && model.Tab == InspectorTab.Captions && model.Selection.Kind == SelectionKind.None) sidebar.Rebuild(animate: true);
            else sidebar.Select(InspectorTab.Captions);
        };
        canvas = new CanvasCard(model);
        transport = new TransportBar(model);

        timeline = new TimelineView(model);
        // When the lanes change height the scroller is resized to match, within the cap in
        // SizeTimeline.
        timeline.DesiredHeightChanged += SizeTimeline;

        // Only vertical scrolling is enabled here; horizontal movement is left to the timeline
        // view itself.
        timelineScroll = new ScrollViewer
        {
            Content = timeline,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            // The lane area takes the wheel: a tall timeline is something to scroll, not a reason to resize the card.
            HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Three rows: the 52-pixel transport, a one-pixel divider and the lane scroller;
        // SizeTimeline's 53 is these first two rows added together.
        var timelineBody = new Grid();
        timelineBody.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        timelineBody.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        // Auto, not star: star needs a finite, not infinite, pane.
        timelineBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        timelineBody.Children.Add(transport);
        var divider = Theme.UI.Divider(false, double.NaN);
        Grid.SetRow(divider, 1);
        timelineBody.Children.Add(divider);
        Grid.SetRow(timelineScroll, 2);
        timelineBody.Children.Add(timelineScroll);
        timelineCard = Theme.UI.Card(timelineBody, 14);
        // Keeps the ruler pinned at the top of the visible lanes as they scroll vertically.
        timelineScroll.ViewChanged += (_, _) => timeline.PinRuler(timelineScroll.VerticalOffset);

        // Row 0 takes all the height left over for the canvas; row 1 is as tall as the timeline
        // card, which SizeTimeline keeps within its cap.
        mainColumn = new Grid { RowSpacing = 8 };
        mainColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        mainColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainColumn.Children.Add(canvas);
        // The comments panel is given no row, so it sits in row 0 together with the canvas.
        var comments = new Share.CommentsPanel(model);
        mainColumn.Children.Add(comments);
        model.HistoryRequested += () => Share.VersionHistory.Show(model, overlays, sheets);
        Grid.SetRow(timelineCard, 1);
        mainColumn.Children.Add(timelineCard);

        // The sidebar column sizes to its content and the main column takes the rest.
        body = new Grid { ColumnSpacing = 8, Padding = new Thickness(8, 0, 8, 8) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(sidebar);
        Grid.SetColumn(mainColumn, 1);
        body.Children.Add(mainColumn);

        // Children added later draw above earlier ones, so the order here sets the stacking: top
        // bar and body, then toast, recording-cap banner, overlays, sheets, and the update overlay
        // on top of everything.
        root = new Grid { Background = Theme.Tokens.Window };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(top);
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        // Overlays and the toast span both rows so they can cover the top bar as well as the body.
        Grid.SetRowSpan(overlays, 2);
        Grid.SetRowSpan(toast, 2);
        root.Children.Add(toast);

        // The recording-cap banner sits in the body row only, so the top bar stays uncovered.
        capBanner = new RecordingCapBanner(model.Bundle.Folder);

        Grid.SetRow(capBanner, 1);
        root.Children.Add(capBanner);

        root.Children.Add(overlays);

        Grid.SetRowSpan(sheets, 2);

        root.Children.Add(sheets);
        // Added last and spanning both rows, so it lies above every other layer of the editor.
        var freezer = new UpdateRequiredOverlay();
        Grid.SetRowSpan(freezer, 2);
        root.Children.Add(freezer);

        // A focusable UserControl wraps the root so the editor itself can hold keyboard focus and
        // receive PreviewKeyDown while no text field has it.
        focusRoot = new UserControl
        {
            Content = root,
            IsTabStop = true, UseSystemFocusVisuals = false,
            RequestedTheme = Theme.Tokens.ElementTheme,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(focusRoot, "Editor");
        window.Content = focusRoot;
        // The top bar serves as the window's title bar area.
        window.SetTitleBar(top);
        // The window fades in, each pane gets its own entrance, and GrowIn runs once the window is
        // revealed.
        if (Theme.WindowEntrance.Enabled)
        {
            Theme.WindowEntrance.SetFade(window, 0.34);
            new Theme.EntranceSet().AddFade(top, 0.3, 0.18)
                .Add(sidebar, -18, 0, 0.5, 0.86, 0.14, 1)
                .Add(canvas, 0, 0, 0.55, 0.82, 0.08, 0.975)
                .Add(timelineCard, 0, 22, 0.55, 0.86, 0.2, 1)
                .With(window);

            Theme.WindowEntrance.OnReveal(window, GrowIn);
        }

        // The top bar, sidebar and canvas call back into this window for actions that need the
        // overlays, the palette or the window frame.
        top.ToggleInspector = sidebar.ToggleInspector;
        top.InspectorVisible = () => model.InspectorVisible;
        top.OpenPalette = OpenPalette;
        top.OpenExport = OpenExport;
        top.OpenShortcuts = () => ShortcutsSheet.Show(overlays);
        top.TrackHover();
        sidebar.OpenShortcuts = () => ShortcutsSheet.Show(overlays);
        canvas.OpenCrop = () => CropSheet.Show(overlays, model);
        canvas.OpenFilmChange = () => BeginFilmChange();
        canvas.ToggleFullScreen = TogglePresenting;

        model.Toast += toast.Show;
        model.SelectionChanged += OnSelection;
        // Runs on every model change: it checks for a selection change that was not announced,
        // resizes the timeline and keeps the window title in step with the project name.
        model.Changed += save =>
        {
            // Edits that don't announce a selection change still come through here, so the selection is compared.
            if (model.Selection != lastSelection) OnSelection();
            SizeTimeline();
            window.Title = model.Document.Name;
        };
        // Every Binder.Refresh also re-runs SizeTimeline.
        model.Binder.Add(SizeTimeline);
        // Height changes only, so a width change leaves the timeline alone.
        mainColumn.SizeChanged += (_, e) => { if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > 0.5) SizeTimeline(); };
        model.PlayStateChanged += OnPlayState;
        // The preview (tunneling) event, so shortcuts are seen before child controls consume the
        // keys.
        focusRoot.PreviewKeyDown += OnKey;
        // Registered with handledEventsToo, so a press outside the sidebar rail turns rail focus
        // off even when a child control handled the press.
        focusRoot.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        { if (!sidebar.IsInRail(e.OriginalSource as DependencyObject)) model.RailFocused = false; }), true);
        // After a press, focus returns to focusRoot so shortcuts keep working after clicking a
        // button; a TextBox being pressed or already focused is left with focus so typing
        // continues.
        root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            if (e.OriginalSource is not TextBox && FocusManager.GetFocusedElement(root.XamlRoot) is not TextBox)
                focusRoot.Focus(FocusState.Programmatic);
        }), true);
        // Also registered with handledEventsToo, so ctrl+wheel zooms even over controls that
        // handle the wheel themselves.
        root.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnWheel), true);
        focusRoot.Loaded += (_, _) => focusRoot.Focus(FocusState.Programmatic);

        if (UiTest.Active) PerfTest.Track(this, window, model, model.Preview, top, sidebar, canvas, transport, timeline, overlays, comments, sheets, toast, root);
        window.Hooks().Closing += OnClosing;
        // Removes the entry only if it still points at this window, because Reload registers a new
        // window under the same key before closing this one. It then unhooks the per-frame
        // handler, releases the views and disposes the model.
        window.Hooks().Closed += (_, _) =>
        {
            if (open.TryGetValue(key, out var existing) && existing == this) open.Remove(key);
            if (renderingHooked) Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
            timeline.Release();
            model.Dispose();
            canvas.Release();
            // When the last editor closes outside tests, and the app is not quitting and the
            // recorder toolbar is hidden, the library is shown again.
            if (open.Count == 0 && !UiTest.Active && !Shell.IsQuitting && !Recorder.RecorderController.Shared.ToolbarVisible) Shell.ShowLibrary();
        };
    }

    /// <summary>Called when the timeline's layout changes and whenever the column's own height does.</summary>
    private void SizeTimeline()
    {
        // With a 700-pixel column the cap is 700 × 0.45 − 53 = 262; 300 pixels gives 82, raised to
        // 170; 1000 gives 397, lowered to 360; before layout (0) it is 360. The lanes get their
        // desired height up to that cap.
        double available = mainColumn.ActualHeight;
        double cap = available > 0 ? Math.Clamp(available * 0.45 - 53, 170, 360) : 360; // the card takes at most 45% of the column beside the canvas
        double height = Math.Min(timeline.DesiredTimelineHeight, cap);
        // Set only on the first call (Height still NaN) or a real change, so repeated calls cause
        // no new layout passes.
        if (double.IsNaN(timelineScroll.Height) || Math.Abs(timelineScroll.Height - height) > 0.5)
            timelineScroll.Height = height;
        // The scrollbar appears only when the lanes want more than the cap; otherwise it is
        // hidden.
        timelineScroll.VerticalScrollBarVisibility =
            timeline.DesiredTimelineHeight > cap ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
    }

    /// <summary>Remembers the selection, shows the inspector for a selected item and rebuilds the sidebar.</summary>
    private void OnSelection()
    {
        lastSelection = model.Selection;
        if (model.Selection.Kind != SelectionKind.None) sidebar.SetInspectorVisible(true); // clicking a clip or a sound row is asking to edit it
        sidebar.Rebuild(animate: true);
    }

    /// <summary>Edit controls are dimmed during playback; render polling starts with play and stops with pause.</summary>
    private bool renderingHooked;

    /// <summary>
    /// Dims the top bar and sidebar during playback and adds or removes the per-frame handler,
    /// using renderingHooked so it is never added twice. On stop it sets a shuttle rate back to 1×
    /// and refreshes bound views, then updates the transport.
    /// </summary>
    private void OnPlayState()
    {
        bool playing = model.IsPlaying;
        top.SetDimmed(playing); sidebar.SetDimmed(playing);
        if (playing && !renderingHooked)
        { Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering; renderingHooked = true; }
        if (!playing && renderingHooked)
        { Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering; renderingHooked = false; }
        if (!playing)
        {
            if (shuttle != 0) { shuttle = 0; model.SetPlaybackRate(1); }
            model.Binder.Refresh();
        }
        transport.Tick();
    }

    /// <summary>
    /// Updates the transport each frame while playing; once the model reports it is not playing,
    /// OnPlayState runs and removes this handler.
    /// </summary>
    private void OnRendering(object sender, object e) { transport.Tick(); if (!model.IsPlaying) OnPlayState(); }

    /// <summary>Opens the export sheet; a second trigger while one is open does nothing.</summary>
    public void TestOpenExport() => OpenExport();
    /// <summary>The overlay host.</summary>
    public FrameworkElement TestOverlays => overlays;
    /// <summary>The film-change sheet last shown.</summary>
    public FrameworkElement TestChangeSheet { get; private set; }

    /// <summary>
    /// The current film-change session, for tests.
    /// </summary>
    public Launch.FilmChangeSession TestChange => filmChange;
    public FrameworkElement TestRoot => window.Content as FrameworkElement;
    public RecordingCapBanner CapBanner => capBanner;

    /// <summary>
    /// Does nothing for a project with no Launch data or when billing does not allow film revision.
    /// The focus point is the playhead's source time unless a range is given and the playhead lies
    /// outside it: with range (10, 20), a playhead at source 15 gives 15 and at 25 gives null.
    /// </summary>
    public void BeginFilmChange((double, double)? range = null)
    {
        var doc = model.Document;
        if (doc.Launch == null) return;
        // A session still working whose sheet was closed is shown again rather than replaced by a
        // new one.
        if (filmChange is { Current: Launch.FilmChangeSession.Stage.Working } working && changeSheet == null) { ShowChangeSheet(working); return; }
        if (!Billing.Shared.Allows(Feature.FilmRevision)) return;
        double playheadSource = model.Map.ToSource(model.Playhead);
        double? focusSource = range is { } around && !(playheadSource >= around.Item1 && playheadSource <= around.Item2)
            ? null : playheadSource;
        filmChange = new Launch.FilmChangeSession(model.Bundle.Folder, range, focusSource, model);
        ShowChangeSheet(filmChange);
    }

    /// <summary>
    /// Shows nothing while any sheet is open. The sheet can close itself through changeSheet and
    /// calls Reload when it finishes.
    /// </summary>
    void ShowChangeSheet(Launch.FilmChangeSession session)
    {
        if (overlays.HasSheet) return; // Escape takes one layer at a time
        TestChangeSheet = new Launch.FilmChangeSheet(
            session,
            () => changeSheet?.Close(),
            Reload);
        // The closed callback clears changeSheet, which is what lets BeginFilmChange show a
        // working session again later.
        changeSheet = overlays.Present(TestChangeSheet, 868, null, session.Current == Launch.FilmChangeSession.Stage.Working,
                                       0.3, () => changeSheet = null);
    }

    Sheet changeSheet;

    /// <summary>Everything on the timeline changed; the current pane cannot be patched piecemeal without leaving stale geometry.</summary>
    public void Reload()
    {
        string folder = model.Bundle.Folder;
        open.Remove(key);
        Open(folder);
        allowClose = true;
        window.Close();
    }

    /// <summary>The commands the palette offers before a query has been typed; a test reads them to prove none is a stub.</summary>
    public IReadOnlyList<string> TestCommandTitles => Commands().Select(c => c.Title).ToList();

    /// <summary>Runs one command the way choosing it in the palette does, then reports whether it opened something that wasn't there before.</summary>
    public string TestRunCommand(int index)
    {
        // An index outside the list throws. After the run, up to four open sheets are closed and
        // presenting is left, so the next command starts from a plain editor.
        var command = Commands()[index];
        try { command.Run(); }
        catch (Exception e) { return $"{command.Title}: THREW {e.GetType().Name}: {e.Message}"; }
        bool opened = overlays.HasSheet;
        for (int i = 0; i < 4 && overlays.HasSheet; i++) overlays.CloseTop();
        if (presenting) TogglePresenting();
        return command.Title + ": ok" + (opened ? " (sheet closed)" : "");
    }

    /// <summary>
    /// The command list is built again each time the palette opens.
    /// </summary>
    private void OpenPalette()
    {
        if (overlays.HasSheet) return;
        CommandPalette.Show(overlays, Commands());
    }

    /// <summary>
    /// Not while another sheet is open; playback is paused before the export sheet appears.
    /// </summary>
    private void OpenExport()
    {
        if (overlays.HasSheet) return;
        model.Preview.Pause();
        ExportSheet.Show(model, overlays);
    }

    /// <summary>
    /// The palette's commands with their icon names and shortcut labels; the labels are display
    /// text only, since the real key handling is in Handle.
    /// </summary>
    private IReadOnlyList<PaletteCommand> Commands()
    {
        var commands = new List<PaletteCommand>
        {
            new("Play/Pause", "play.fill", "Space", model.TogglePlay),
            new("Add text", "textformat", "T", model.AddText),
            new("Add zoom at playhead", "plus.magnifyingglass", "Z", model.AddZoomAtPlayhead),
            new("Zoom in on every click", "wand.and.stars", null, () => model.Editor.RegenerateAutoZooms(Settings.AutoZoomLevel)),
            new("Remove all zooms", "minus.magnifyingglass", null, model.Editor.RemoveAllZooms),
            new("Blur sensitive data", "eye.slash", "M", () => model.AddMaskAtPlayhead(MaskKind.Blur)),
            new("Highlight area", "light.max", "H", () => model.AddMaskAtPlayhead(MaskKind.Highlight)),
            new("Freeze frame", "pause.rectangle", "Shift+F", model.FreezeFrameAtPlayhead),
            new("Split clip at playhead", "square.split.2x1", "C", model.SplitAtPlayhead),
            new("Toggle cut tool", "scissors", "B", () => transport.SetCut(!model.CutMode)),
            new("Crop recording", "crop", null, () => CropSheet.Show(overlays, model)),
            new("Copy frame as image", "photo", "Ctrl+Shift+C", () => canvas.CopyFrame()),
            new("Export", "square.and.arrow.up", "Ctrl+E", OpenExport),
            new("Play full screen", "arrow.up.left.and.arrow.down.right", "F", TogglePresenting),
            new("Toggle cursor", "cursorarrow", null, () => model.EditStyle(s => s.ShowCursor = !s.ShowCursor)),
            new("Toggle motion blur", "wind", null, () => model.EditStyle(s => s.MotionBlurAmount = s.MotionBlurAmount > 0 ? 0 : 0.8)),
            new("Undo", "arrow.uturn.backward", "Ctrl+Z", model.Undo),
            new("Redo", "arrow.uturn.forward", "Ctrl+Shift+Z", model.Redo),
            new("Keyboard shortcuts", "keyboard", "Ctrl+/", () => ShortcutsSheet.Show(overlays)),
            new("Ask Director", "sparkles", "Ctrl+J", () => OpenTab(InspectorTab.Copilot)),
            new("Pin a note for Director", "mappin.and.ellipse", "N", model.PinNote),
            new("Create with AI", "sparkles", null, () => AiCreate.AiCreateWindow.Show(model, null)),
            new("Settings", "gearshape", "Ctrl+,", () => SettingsWindow.Show()),
            new("Change the film…", "sparkles", null, () => BeginFilmChange()),
            new("New Launch Film", "sparkles.tv", "Ctrl+Shift+L", () => Launch.LaunchCreatorWindow.Show()),
            new("New recording", "record.circle", HotKeys.RecordLabel, Shell.StartRecorder),
            new("Add marker", "bookmark.fill", "Shift+M", () => model.Editor.AddMarker(model.Playhead)),
            new("Go to time…", "clock", "Ctrl+G", transport.BeginTimecodeEdit),
        };
        // The foreach variable is new on each pass, so each "Open" command's lambda opens its own
        // tab.
        foreach (var (tab, icon, shortcut) in new[]
        {
            (InspectorTab.Library, "square.stack", "Ctrl+2"), (InspectorTab.Brand, "swatchpalette", "Ctrl+3"),
            (InspectorTab.Style, "paintpalette", "Ctrl+4"), (InspectorTab.Cursor, "cursorarrow.rays", "Ctrl+5"),
            (InspectorTab.Camera, "person.crop.square", "Ctrl+6"), (InspectorTab.Motion, "point.topleft.down.to.point.bottomright.curvepath", "Ctrl+7"), (InspectorTab.Captions, "captions.bubble", "Ctrl+8"), (InspectorTab.Audio, "speaker.wave.2", "Ctrl+9"),
        }) commands.Add(new($"Open {tab}", icon, shortcut, () => OpenTab(tab)));
        // Captions are generated from the captions tab, so this command only opens it.
        commands.Add(new("Generate captions", "captions.bubble", null, () => OpenTab(InspectorTab.Captions)));
        // One command per OutputAspect value, each capturing its own aspect.
        foreach (var aspect in Enum.GetValues<OutputAspect>())
            commands.Add(new($"Aspect ratio: {OutputAspectInfo.Title(aspect)}", "aspectratio", null,
                         () => model.EditStyle(s => s.Aspect = aspect)));
        return commands;
    }

    /// <summary>
    /// Does nothing when that tab is already on screen with nothing selected; otherwise the sidebar
    /// switches to it.
    /// </summary>
    private void OpenTab(InspectorTab tab)
    {
        if (model.InspectorVisible && model.Tab == tab && model.Selection.Kind == SelectionKind.None) return;
        sidebar.Select(tab);
    }

    /// <summary>
    /// Cloaks the window, then flips presenting: the frame is reshaped, the top bar, sidebar and
    /// timeline collapse and the padding and spacing drop to 0. Entering also starts playback;
    /// leaving does not pause it.
    /// </summary>
    private void TogglePresenting()
    {
        presenting = !presenting;
        var hwnd = Theme.Windowing.Handle(window);
        // The window stays cloaked while it changes shape, until the timer below uncloaks it.
        Interop.Native.Cloak(hwnd, true); bool shown = false; Action nudge = () => { if (!shown) { shown = true; Interop.Native.Cloak(hwnd, false); } };
        root.Background = presenting ? Theme.Tokens.Black : Theme.Tokens.Window;
        PresentWindow(presenting);
        top.Visibility = sidebar.Visibility = timelineCard.Visibility = presenting ? Visibility.Collapsed : Visibility.Visible;
        // The top bar row shrinks to 0 so the canvas can take the full height.
        root.RowDefinitions[0].Height = new GridLength(presenting ? 0 : 52);
        body.Padding = presenting ? new Thickness(0) : new Thickness(8, 0, 8, 8);
        body.ColumnSpacing = presenting ? 0 : 8;
        mainColumn.RowSpacing = presenting ? 0 : 8;
        canvas.SetPresenting(presenting);
        if (presenting && !model.IsPlaying) model.TogglePlay();
        // A one-shot 140 ms timer on the window's dispatcher uncloaks the window after the new
        // shape has been laid out.
        var fallback = window.DispatcherQueue.CreateTimer();
        fallback.Interval = TimeSpan.FromMilliseconds(140); fallback.IsRepeating = false;
        fallback.Tick += (_, _) => nudge();
        fallback.Start();
    }

    /// <summary>A bare composition root has no alt+enter or fullscreen of its own; present on the window frame instead.</summary>
    private void PresentWindow(bool on)
    {
        // Entering saves whether the window was maximized, restores it so the saved rectangle is
        // the normal one, removes the border and title bar, keeps it on top and fills the nearest
        // display. Leaving reverses each step and maximizes again if it had been maximized.
        var aw = window.AppWindow;
        if (on)
        {
            if (aw.Presenter is OverlappedPresenter op) wasMaximized = op.State == OverlappedPresenterState.Maximized;
            if (wasMaximized && aw.Presenter is OverlappedPresenter restore) restore.Restore();
            beforePresenting = new RectInt32(aw.Position.X, aw.Position.Y, aw.Size.Width, aw.Size.Height);
            var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(aw.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);
            if (aw.Presenter is OverlappedPresenter presenter)
            { presenter.SetBorderAndTitleBar(false, false); presenter.IsAlwaysOnTop = true; }
            // A height short of the screen, so the window isn't fullscreen in the mode-change sense.
            Interop.Native.SetCorners(Theme.Windowing.Handle(window), 1);
            Interop.Native.HideBorder(Theme.Windowing.Handle(window));
            // The display's outer bounds rather than its work area, so the window also covers the
            // taskbar area.
            aw.MoveAndResize(new RectInt32(area.OuterBounds.X, area.OuterBounds.Y, area.OuterBounds.Width, area.OuterBounds.Height - 1));
        }
        else
        {
            if (aw.Presenter is OverlappedPresenter op) { op.IsAlwaysOnTop = false; op.SetBorderAndTitleBar(true, true); }
            Interop.Native.SetCorners(Theme.Windowing.Handle(window), 0);
            Interop.Native.DefaultBorder(Theme.Windowing.Handle(window));
            aw.MoveAndResize(beforePresenting);
            if (wasMaximized && aw.Presenter is OverlappedPresenter restored) restored.Maximize();
        }
    }

    /// <summary>
    /// Modifier state is read from the thread's keyboard state. Handled is set only when a shortcut
    /// ran, so other keys keep their normal routing.
    /// </summary>
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        if (FocusManager.GetFocusedElement(root.XamlRoot) is TextBox) return; // don't steal keys from text fields
        bool ctrl = Down(VirtualKey.Control), shift = Down(VirtualKey.Shift), alt = Down(VirtualKey.Menu);
        e.Handled = Handle(e.Key, ctrl, shift, alt);
    }

    /// <summary>
    /// Checks only the Down flag of the key state.
    /// </summary>
    private static bool Down(VirtualKey k) => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(k) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    /// <summary>
    /// Returns whether the key was used. While a sheet is open only Escape counts, and it closes
    /// just the top sheet. Ctrl combinations are checked next, with or without Alt or Shift; then
    /// keys without Ctrl or Alt. Alt without Ctrl is never handled. Cases with when guards are
    /// tried in order, so the first whose guard holds wins.
    /// </summary>
    private bool Handle(VirtualKey key, bool ctrl, bool shift, bool alt)
    {
        if (overlays.HasSheet) return key == VirtualKey.Escape && overlays.CloseTop();
        if (ctrl && alt && key == VirtualKey.I) { sidebar.ToggleInspector(); return true; }
        if (ctrl) switch (key)
        {
            case VirtualKey.Tab: sidebar.OpenSection(shift ? -1 : 1); return true;
            // Ctrl+Shift+Z falls into the Y case and redoes; plain Ctrl+Z undoes.
            case VirtualKey.Z when shift:
            case VirtualKey.Y: model.Redo(); return true; case VirtualKey.Z: model.Undo(); return true;
            case VirtualKey.K: OpenPalette(); return true;
            case VirtualKey.L when shift: Launch.LaunchCreatorWindow.Show(); return true;
            case VirtualKey.E: OpenExport(); return true;
            case OemSlash: ShortcutsSheet.Show(overlays); return true;
            case OemComma: SettingsWindow.Show(); return true;
            // Ctrl+. counts as handled only when StopDirectorTurn reports that it stopped
            // something.
            case OemPeriod when model.StopDirectorTurn(): return true;
            case VirtualKey.G: transport.BeginTimecodeEdit(); return true;
            case VirtualKey.B: model.SplitAtPlayhead(); return true;
            // Ctrl+Shift+C copies the frame. Plain Ctrl+C copies the selection if CopySelection
            // succeeds, copies the frame when nothing is selected, and is otherwise left
            // unhandled.
            case VirtualKey.C when shift: canvas.CopyFrame(); return true;
            case VirtualKey.C when model.CopySelection(): return true;
            case VirtualKey.C when model.Selection.Kind == SelectionKind.None: canvas.CopyFrame(); return true;
            // Ctrl+X is handled only when CutSelection reports success.
            case VirtualKey.X: return model.CutSelection();
            case VirtualKey.V when ProjectEditor.HasClipboard: model.PasteItems(); return true;
            case VirtualKey.A when model.Editor.AllItems.Count > 0: model.SelectAll(); return true;
            // Ctrl+Alt+O goes to the library and Ctrl+O to the project file picker.
            case VirtualKey.O: if (alt) Shell.ShowLibrary(); else Shell.OpenProjectFileAsync(window); return true;
            case VirtualKey.Number1: OpenTab(InspectorTab.Copilot); return true;
            case VirtualKey.J: OpenTab(InspectorTab.Copilot); return true;
            case VirtualKey.Number2: OpenTab(InspectorTab.Library); return true;
            case VirtualKey.D when model.Selection.Kind == SelectionKind.Overlay: model.DuplicateOverlay(model.Selection.Id); return true;
            case VirtualKey.Number3: OpenTab(InspectorTab.Brand); return true;
            case VirtualKey.Number4: OpenTab(InspectorTab.Style); return true;
            case VirtualKey.Number5: OpenTab(InspectorTab.Cursor); return true;
            case VirtualKey.Number6: OpenTab(InspectorTab.Camera); return true;
            case VirtualKey.Number7: OpenTab(InspectorTab.Motion); return true;
            case VirtualKey.Number8: OpenTab(InspectorTab.Captions); return true;
            case VirtualKey.Number9: OpenTab(InspectorTab.Audio); return true;
            // Each press multiplies the timeline zoom by 1.4 up to 12: 5 becomes 7, and 10 becomes
            // 12. Zooming out divides by 1.4 without a floor of its own here.
            case VirtualKey.Add: case OemPlus: transport.SetZoom(Math.Min(12, model.TimelineZoom * 1.4)); return true;
            case VirtualKey.Subtract: case OemMinus: transport.SetZoom(model.TimelineZoom / 1.4); return true;
        }
        else if (!alt)
        {
            if (key == VirtualKey.F1 && !shift) { Sidebar.OpenHelpSite(); return true; }
            // While the rail has focus, Up and Down move between sidebar sections and Escape gives
            // the arrows back; any other key falls through to the switch below.
            if (model.RailFocused && !shift) switch (key)
            {
                case VirtualKey.Up: sidebar.OpenSection(-1); return true;
                case VirtualKey.Down: sidebar.OpenSection(1); return true;
                case VirtualKey.Escape: model.RailFocused = false; return true;
            }
            switch (key)
            {
                // Shift+Space plays the marked range only when one exists; otherwise Space toggles
                // playback.
                case VirtualKey.Space when shift && model.MarkedRange.HasValue: model.PlayRange(); return true;
                case VirtualKey.Space: model.TogglePlay(); return true;
                // Shift makes a step 60 times larger in either direction.
                case VirtualKey.Left: model.Step(shift ? -60 : -1); return true;
                case VirtualKey.Right: model.Step(shift ? 60 : 1); return true;
                case VirtualKey.Home: model.Seek(0); return true;
                case VirtualKey.End: model.Seek(model.Duration); return true;
                case VirtualKey.Up: JumpEdit(next: false); return true;
                case VirtualKey.Down: JumpEdit(next: true); return true;
                // A marked range is deleted in preference to the selection.
                case VirtualKey.Back: case VirtualKey.Delete: if (model.MarkedRange.HasValue) model.DeleteRange(); else model.DeleteSelection(); return true;
                // Each Escape undoes only the first of these states that holds, in this order:
                // multi-selection, presenting, camera placement, marks, cut mode, selection. With
                // a mark set and cut mode on, the first press clears the marks and the second
                // leaves cut mode.
                case VirtualKey.Escape when model.Multi.Count > 0: model.ClearMulti(); return true;
                case VirtualKey.Escape when presenting: TogglePresenting(); return true;
                case VirtualKey.Escape when model.PlacingCamera: model.SetPlacingCamera(false); return true;
                case VirtualKey.Escape when model.MarkIn != null || model.MarkOut != null: model.ClearRange(); return true;
                case VirtualKey.Escape when model.CutMode: transport.SetCut(false); return true;
                case VirtualKey.Escape when model.Selection.Kind != SelectionKind.None: model.Select(Selection.None); return true;
                case VirtualKey.C: model.SplitAtPlayhead(); return true; // cut under the playhead
                // Shift+Z sets the timeline zoom back to 1, while plain Z adds a zoom at the
                // playhead.
                case VirtualKey.Z when shift: transport.SetZoom(1.0); return true; // actual size, 100% of the timeline
                case VirtualKey.Z: model.AddZoomAtPlayhead(); return true;
                case VirtualKey.B: transport.SetCut(true); return true;
                case VirtualKey.A: transport.SetCut(false); return true;
                case VirtualKey.T: model.AddText(); return true;
                case VirtualKey.N: model.PinNote(); return true;
                case VirtualKey.M when shift: model.Editor.AddMarker(model.Playhead); model.ShowToast("Marker added"); return true;
                case VirtualKey.M: model.AddMaskAtPlayhead(MaskKind.Blur); return true;
                case VirtualKey.H: model.AddMaskAtPlayhead(MaskKind.Highlight); return true;
                case VirtualKey.F when shift: model.FreezeFrameAtPlayhead(); return true;
                case VirtualKey.F: TogglePresenting(); return true;
                case VirtualKey.I: model.MarkInPoint(); return true;
                case VirtualKey.O: model.MarkOutPoint(); return true;
                case VirtualKey.Number1: model.ToggleTrack("zooms"); return true;
                case VirtualKey.Number2: model.ToggleTrack("layouts"); return true;
                case VirtualKey.Number3: model.ToggleTrack("shortcuts"); return true;
                case VirtualKey.Number4: model.ToggleTrack("masks"); return true;
                // Q and W trim the clip at the playhead on its start or end side.
                case VirtualKey.Q: model.Editor.TrimToPlayhead(model.Playhead, start: true); return true;
                case VirtualKey.W: model.Editor.TrimToPlayhead(model.Playhead, start: false); return true;
                case VirtualKey.J: Shuttle(-1); return true;
                case VirtualKey.K: Shuttle(0); return true;
                case VirtualKey.L: Shuttle(1); return true;
                // Comma and period nudge the selection by 1, or 10 with Shift; when NudgeSelection
                // does nothing, the playhead moves that many frames instead.
                case OemComma: if (!model.NudgeSelection(shift ? -10 : -1)) Nudge(shift ? -10 : -1); return true;
                case OemPeriod: if (!model.NudgeSelection(shift ? 10 : 1)) Nudge(shift ? 10 : 1); return true;
            }
        }
        return false;
    }

    /// <summary>J backs up, K stops and snaps back to 1×, L goes forward.</summary>
    private void Shuttle(int direction)
    {
        // K pauses if playing and sets the rate and shuttle back to 1× and 0.
        if (direction == 0) { if (model.IsPlaying) model.TogglePlay(); shuttle = 0; model.SetPlaybackRate(1); return; }
        if (direction < 0)
        {
            // No reverse playback: J pauses and steps back one second.
            if (model.IsPlaying) model.TogglePlay(); shuttle = 0; model.SetPlaybackRate(1);
            model.Seek(model.Playhead - 1);
            model.ShowToast("◀\uFE0E 1 s");
            return;
        }
        // Successive L presses go 1×, 2×, 4×, 8× and stay at 8×; the first press after a pause or
        // a J starts again at 1×.
        shuttle = shuttle <= 0 ? 1 : Math.Min(8, shuttle * 2);
        model.SetPlaybackRate(shuttle);
        if (!model.IsPlaying) model.TogglePlay();
        model.ShowToast(shuttle == 1 ? "▶\uFE0E" : $"▶\uFE0E {shuttle}×");
    }

    /// <summary>
    /// Frames are counted at 30 per second: a nudge of 10 moves the playhead by 0.333 s.
    /// </summary>
    private void Nudge(int frames) => model.Seek(model.Playhead + frames / 30.0);

    /// <summary>Up/Down between layout edges: cuts, zoom and layout ends, mask ends, both ends of the marked range, and every marker.</summary>
    private void JumpEdit(bool next)
    {
        // Collects edit points in output time; the SortedSet drops duplicates, so an edge shared
        // by two items is visited once.
        var edits = new SortedSet<double> { 0, model.Duration };
        foreach (var segment in model.Map.Segments) { edits.Add(segment.OutStart); edits.Add(segment.OutEnd); }
        // OutputRange gives null for a zoom, layout or mask with no output range, and such an item
        // adds no points.
        foreach (var zoom in model.Document.Zooms) if (model.Map.OutputRange(zoom.Start, zoom.End) is { } r) { edits.Add(r.Item1); edits.Add(r.Item2); }
        foreach (var layout in model.Document.Layouts ?? []) if (model.Map.OutputRange(layout.Start, layout.End) is { } lr) { edits.Add(lr.Item1); edits.Add(lr.Item2); }
        foreach (var mask in model.Document.Masks ?? []) if (model.Map.OutputRange(mask.Start, mask.End) is { } mr) { edits.Add(mr.Item1); edits.Add(mr.Item2); }
        if (model.MarkIn is double mi) edits.Add(mi);
        if (model.MarkOut is double mo) edits.Add(mo);
        foreach (var marker in model.Document.Markers ?? []) edits.Add(marker.Time);
        double playhead = model.Playhead;
        // The 0.001 s tolerance skips the point the playhead already sits on: with points {0, 2.5,
        // 4, 10} and the playhead at 4, Down goes to 10 and Up to 2.5. When there is no further
        // point, it goes to the end or to 0.
        double target = next
            ? edits.Where(p => p > playhead + 0.001).DefaultIfEmpty(model.Duration).Min()
            : edits.Where(p => p < playhead - 0.001).DefaultIfEmpty(0).Max();
        model.Seek(target);
    }

    /// <summary>Ctrl+wheel zooms the timeline, like a map; the transport's slider is the non-mouse way to do the same. Every other wheel turn falls through to the lane scroller beneath.</summary>
    private void OnWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // The low two bits of VirtualKeyModifiers are Control and Menu (Alt), so a turn with
        // either held zooms; any other turn is left to the lane scroller.
        if (((int)e.KeyModifiers & 3) == 0) return;
        // One wheel notch is 120 units of delta, so turns counts notches and can be fractional on
        // fine-grained wheels.
        double turns = e.GetCurrentPoint(root).Properties.MouseWheelDelta / 120.0;
        if (Math.Abs(turns) < 0.001) return;
        // Each notch scales the zoom by e^0.35 ≈ 1.42, clamped to 1…16: zoom 4 becomes 5.68 after
        // one notch up, and 1.42 after one notch down from 2.
        transport.SetZoom(Math.Clamp(model.TimelineZoom * Math.Exp(turns * 0.35), 1, 16));
        // Marking it handled keeps the same turn from also scrolling the lanes.
        e.Handled = true;
    }

    /// <summary>Closing during an export asks whether to keep it running in the background or to stop it.</summary>
    private async void OnClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // Cancel is set before the await, because the close decision is taken when the handler
        // returns at its first await. After a choice, allowClose lets the second Close pass
        // straight through this handler.
        if (!allowClose && IsExporting?.Invoke(model) == true)
        {
            args.Cancel = true;
            var choice = await new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "An export is still running",
                Content = "It can finish in the background; Alletra shows the file in Explorer when it's done.",
                PrimaryButtonText = "Keep Exporting", SecondaryButtonText = "Stop Export", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary, RequestedTheme = Theme.Tokens.ElementTheme,
            }.ShowAsync();
            // Cancel or dismissing the dialog keeps the window open with the export untouched.
            if (choice == ContentDialogResult.None) return;
            if (choice == ContentDialogResult.Primary) ExportInBackground?.Invoke(model);
            else StopExport?.Invoke(model);
            allowClose = true;
            window.Close();
        }
    }

    /// <summary>
    /// The open editors keyed by normalized folder path, compared without regard to case.
    /// </summary>
    private static readonly Dictionary<string, EditorWindow> open = new(StringComparer.OrdinalIgnoreCase);
}
