/*
 * Builds a modal export sheet over a host panel and drives it from the current ExportJob. Show
 * creates the scrim and sheet, and a local Rebuild swaps the content between a settings view (no
 * job) and a job view (running, finished, failed or stopped). Reconcile, hooked to the job's
 * Changed event, rebuilds only when the current job or its phase differs from what is on screen.
 * The settings controls read and write one ExportOptions value through get/set closures owned by
 * Show, and each change is saved to settings. Starting an export goes through a start callback,
 * and Close tears down the subscriptions once a short fade ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// The export sheet: the review, the formats, the size, then the export, all on one sheet
/// above the stage. The settings and the running export share the sheet, so choosing
/// the size and exporting are one motion.
internal static class ExportSheet
{
    /// <summary>
    /// The overlay currently on screen. Show uses it to avoid stacking a second sheet on the same
    /// host, and Close clears it only while it still points at the overlay being closed.
    /// </summary>
    private static Grid? openOverlay;

    /// The running export's progress, for anyone listening outside the sheet.
    public static event Action<double?>? ExportProgress;

    /// <summary>
    /// False when there is no current job, because the null-conditional yields null and null ==
    /// true is false.
    /// </summary>
    public static bool IsExporting => ExportJob.Current?.IsRunning == true;

    /// <summary>
    /// True only while the current job sits in the Finished phase; a dismissed job leaves Current
    /// without a finished state, so this reads false.
    /// </summary>
    public static bool JustFinished => ExportJob.Current?.State == ExportJob.Phase.Finished;

    /// <summary>
    /// With no subscribers the null-conditional makes this a no-op.
    /// </summary>
    internal static void RaiseProgress(double? p) => ExportProgress?.Invoke(p);

    /// <summary>
    /// Opens the sheet, unless one is already open on this very host. An overlay open on a
    /// different host does not block it; the new overlay simply replaces it in openOverlay.
    /// </summary>
    public static void Show(EditorModel model, Panel host)
    {
        // A second Show for the same host while the sheet is up returns without building anything.
        if (openOverlay is { } open && open.Parent == host) return;

        // Remembered options are clamped to the plan before any control sees them. For example, a
        // stored MP4 height of 2160 under a 1080 limit opens as 1080.
        var options = FitPlan(LoadOptions());
        var binder = new Binder();
        // Model changes refresh every control bound to this binder. The returned handle is
        // disposed in Close's timer, so a dismissed sheet stops following the model.
        var follow = model.Binder.Add(binder.Refresh);
        // Held in a local so Close removes exactly the handler that was added here.
        Action onBilling = binder.Refresh;
        Billing.Shared.Changed += onBilling;
        (ExportJob Job, ExportJob.Phase? State)? shown = null;

        // The scrim dims the stage at 30% black and catches taps that land outside the sheet.
        var overlay = new Grid { Background = Tokens.BlackAt(0.3) };
        openOverlay = overlay;

        var sheet = new Border
        {
            Width = 480,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(14),
            Background = Tokens.Panel,
            BorderBrush = Tokens.Hairline,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 32),
        };
        // The sheet's height follows the overlay, leaving 24px above and below but never dropping
        // below 240. A 600px-tall overlay allows 552px; a 200px one still allows 240.
        overlay.SizeChanged += (_, e) => sheet.MaxHeight = Math.Max(240, e.NewSize.Height - 48);
        // A click on the sheet must not reach the scrim and close it with the file half-chosen.
        sheet.Tapped += (_, e) => e.Handled = true;
        // A click off the sheet closes it, unless an export is running in it.
        overlay.Tapped += (_, _) => { if (!IsExporting) Close(); };
        overlay.Children.Add(sheet);
        // Spanning 100 rows and columns lets the overlay cover a Grid host whatever its row and
        // column layout.
        Grid.SetRowSpan(overlay, 100);
        Grid.SetColumnSpan(overlay, 100);
        host.Children.Add(overlay);

        // An export already running shows its progress here rather than offering a second one.
        if (ExportJob.Current is { } current) current.Changed += Reconcile;

        // Compares the current job and its phase with the pair last rendered. Progress ticks
        // within one phase leave both unchanged, so they don't rebuild the view; the running view
        // updates itself instead.
        void Reconcile()
        {
            // With no current job this gives the default tuple, a null job and a null phase. After
            // a dismissal that differs from any shown job, which sends the sheet back to the
            // settings view.
            var now = ExportJob.Current is { } c ? (c, (ExportJob.Phase?)c.State) : default;
            // A null shown means nothing has been rendered yet, so the sheet always rebuilds.
            if (shown is null || now.c != shown.Value.Job || now.Item2 != shown.Value.State) Rebuild();
        }

        // Picks the view for the current job. It records the job and phase it rendered, so
        // Reconcile can tell when they change.
        void Rebuild()
        {
            // Refreshers registered by the outgoing view are dropped first, so they no longer
            // touch controls that have left the sheet.
            binder.Clear();
            var job = ExportJob.Current;
            shown = (job, job?.State);
            sheet.Child = job is null
                ? SettingsView(model, binder, () => options, o => { options = o; SaveOptions(o); binder.Refresh(); }, Close, (dest, path) =>
                {
                    // A null job means the export could not start; the sheet then stays on the
                    // settings view unchanged.
                    var j = ExportJob.Start(model, options, path, dest);
                    if (j is null) return;
                    // Phase changes of the new job now reach Reconcile, which swaps between the
                    // running, finished and failed views.
                    j.Changed += Reconcile;
                    Rebuild();
                })
                : JobView(job, Close);
        }
        // The first build happens here, before Close and the key handling are wired up; the
        // closures resolve Close only when they run.
        Rebuild();

        // Closes the sheet. A running export is left running behind it.
        void Close()
        {
            // A finished film closes for good; another one could be in progress and still goes on.
            if (ExportJob.Current is { IsRunning: false }) ExportJob.Dismiss();
            // The fade takes 80ms and the timer below fires at 90ms. The overlay is therefore
            // removed only after it has visibly faded out.
            Motion.Fade(overlay, 0, 0.08);
            var dismiss = UiTimers.CreateWeakTimer(overlay.DispatcherQueue);
            dismiss.Interval = TimeSpan.FromMilliseconds(90);
            dismiss.IsRepeating = false;
            // Teardown runs after the fade: the overlay leaves the host, and the model
            // subscription, the billing handler and the binder refreshers are all released.
            dismiss.Tick += (_, _) =>
            {
                host.Children.Remove(overlay);
                follow.Dispose();   // nothing in the parked settings view follows the model anymore
                Billing.Shared.Changed -= onBilling;
                binder.Clear();
            };
            dismiss.Start();
            // Cleared at once rather than in the timer, so a Show during the fade can open a fresh
            // sheet on the same host.
            if (openOverlay == overlay) openOverlay = null;
            if (ExportJob.Current is { } running) running.Changed -= Reconcile;
        }

        // Escape follows the same rule as tapping the scrim: it does nothing while an export runs.
        overlay.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape && !IsExporting) { e.Handled = true; Close(); }
        };
        // The overlay must be able to take focus to receive KeyDown. It is focused
        // programmatically once it loads.
        overlay.IsTabStop = true;
        AutomationProperties.SetName(overlay, "Export");
        overlay.Loaded += (_, _) => overlay.Focus(FocusState.Programmatic);
    }

    // MARK: - The settings

    private static FrameworkElement SettingsView(EditorModel model, Binder b,
        Func<ExportOptions> get, Action<ExportOptions> set, Action close, Action<ExportJob.Destination, string> start)
    {
        // The settings form: a scrolling column of rows above a fixed footer with the two start
        // buttons. Every control reads through get and writes through set, and each refresher goes
        // into binder b, so one change redraws every dependent row.
        var col = UI.VStack(18);

        var closeIcon = UI.Icon("xmark", 11, Tokens.SecondaryText);
        closeIcon.HorizontalAlignment = HorizontalAlignment.Center;
        closeIcon.VerticalAlignment = VerticalAlignment.Center;
        var closeButton = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = Tokens.PrimaryAt(0.06),
            Child = closeIcon,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The hover tint steps from 6% to 11% of the primary colour and back.
        closeButton.PointerEntered += (_, _) => closeButton.Background = Tokens.PrimaryAt(0.11);
        closeButton.PointerExited += (_, _) => closeButton.Background = Tokens.PrimaryAt(0.06);
        // The tap is marked handled before closing, so it goes no further up the tree.
        closeButton.Tapped += (_, e) => { e.Handled = true; close(); };
        ToolTipService.SetToolTip(closeButton, "Close  Esc");
        UI.Accessible(closeButton, "Close", close);
        AutomationProperties.SetName(closeButton, "Close");

        col.Children.Add(UI.Row(UI.Text("Export", 20, UI.Bold), closeButton, 8));

        // The review comes first: you watch the film, then decide what to cut.
        if (!CoDirectorCoach.IsQuiet(new Claude.SettingsPreferences()))
            col.Children.Add(new Director.DirectorReview(model));

        // Only Mp4 is labelled MP4; every other format value shows as GIF.
        col.Children.Add(Row("Export as", UI.ChipPicker(b, Enum.GetValues<ExportOptions.FormatKind>(),
            f => f == ExportOptions.FormatKind.Mp4 ? "MP4" : "GIF",
            () => get().Format, f => set(get().WithFormat(f)))));

        // Which shapes to export: one, or several, exported one after another at the same size.
        col.Children.Add(InspectorParts.Region(b, () => (
                string.Join(",", model.Formats.Select(f => f.Aspect)),
                string.Join(",", model.ExportFormats.Select(a => a?.ToString() ?? "main"))),
            inner =>
            {
                // With no extra formats on the model there is nothing to choose between, so the
                // region gives no row.
                if (model.Formats.Count == 0) return null;
                var chips = new WrapPanel(6, 6);
                // The first chip is null, which stands for the main shape and is labelled with the
                // style's own aspect. One chip follows per extra format, so formats 9:16 and 1:1
                // give three chips.
                foreach (OutputAspect? a in new OutputAspect?[] { null }.Concat(model.Formats.Select(f => (OutputAspect?)f.Aspect)))
                {
                    var on = model.ExportFormats.Contains(a);
                    FrameworkElement mark = on
                        ? UI.Icon("checkmark.circle.fill", 12)
                        : new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 14, Height = 14, StrokeThickness = 1.4, Stroke = Tokens.PrimaryAt(0.55) };
                    var chip = new Border
                    {
                        Height = 28, CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 0, 10, 0),
                        Background = on ? Tokens.AccentAt(0.30) : Tokens.PrimaryAt(0.06),
                        Child = UI.HStack(6, mark, UI.Text(OutputAspectInfo.Short(a ?? model.Style.Aspect), 12, UI.Medium)),
                    };
                    Motion.Pressable(chip);
                    chip.Tapped += (_, _) =>
                    {
                        // Tapping an unselected chip adds it. Tapping a selected one removes it
                        // only if another stays selected, so the last chosen shape can't be turned
                        // off.
                        if (!on) model.ExportFormats.Add(a);
                        else if (model.ExportFormats.Count > 1) model.ExportFormats.Remove(a);
                        // The region's key joins the formats and the selection, so this refresh
                        // yields a new key and redraws the chips.
                        b.Refresh();
                    };
                    chips.Children.Add(chip);
                }
                // The caption counts the selected shapes, e.g. "Exports 3 videos" once three chips
                // are on.
                var many = model.ExportFormats.Count;
                return Row("Formats", UI.VStack(6,
                    chips,
                    UI.Wrap(UI.Text(many > 1 ? $"Exports {many} videos, one after another." : "Pick more to export every shape at once.",
                        11, foreground: Tokens.SecondaryText))));
            }));

        // GIF and MP4 keep separate rates, GifFps and Fps. Switching format restores the rate last
        // chosen for that format, and the region key rebuilds the picker on each switch.
        col.Children.Add(Row("Frame rate",
            InspectorParts.Region(b, () => get().Format,
                inner => get().Format == ExportOptions.FormatKind.Gif
                    ? UI.ChipPicker(inner, ExportOptions.GifRates, r => $"{r} FPS", () => get().GifFps, r => set(get() with { GifFps = r }))
                    : UI.ChipPicker(inner, ExportOptions.Mp4Rates, r => $"{r} FPS", () => get().Fps, r => set(get() with { Fps = r })))));

        var sizeCaption = UI.Text("", 11.5, null, Tokens.TertiaryText, true);

        // Maps the chosen height to pixels through the model's planner. Being on the binder, the
        // caption follows every option change.
        void Recaption()
        {
            var (width, height) = model.Planner.OutputSize(get().OutputHeight);
            sizeCaption.Text = $"{width}px × {height}px";
        }
        b.Add(Recaption);

        // Heights above the plan's limit get a lock, and choosing one for MP4 is ignored unless
        // billing allows it. The key includes the limit, and billing changes refresh the binder,
        // so the locks redraw when the plan changes.
        col.Children.Add(Row("Output size", UI.VStack(4,
            InspectorParts.Region(b, () => (Billing.ExportHeightLimit, get().Format),
                inner => UI.ChipPicker(inner, get().OfferedHeights, h =>
                {
                    // The limit is read once for the lock test; the size label reads it again.
                    var limit = Billing.ExportHeightLimit;
                    return (limit is { } cap && h > cap ? "🔒 " : "") + ExportOptions.SizeLabel(h, Billing.ExportHeightLimit);
                },
                () => get().OutputHeight,
                h =>
                {
                    // A GIF is not held to the plan's size limit.
                    if (get().Format == ExportOptions.FormatKind.Gif || Billing.Shared.AllowsExport(h))
                        set(get() with { Height = h });
                })),
            sizeCaption)));

        if (BrandLooks.CanKeepLook(model)) col.Children.Add(BrandLooks.KeepLookRow(model, b));

        // Offered when the chosen size is above what the film was rendered at, or while the master renders.
        col.Children.Add(InspectorParts.Region(b,
            () => (CanRender: model.CanRenderMaster && model.SourceVideoHeight > 0
                       && (get().OutputHeight > model.SourceVideoHeight || model.MasterProgress is not null),
                   Percent: (int)((model.MasterProgress ?? -1) * 100)),
            inner =>
            {
                // This is the same test as the key's CanRender. It shows the panel only when the
                // chosen size exceeds the source height, or while a master render is under way.
                if (!model.CanRenderMaster || model.SourceVideoHeight <= 0
                    || (get().OutputHeight <= model.SourceVideoHeight && model.MasterProgress is null)) return null;

                var lines = UI.VStack(3);
                if (model.MasterProgress is { } progress)
                {
                    // The percent is truncated, so 0.999 shows 99% until the render reports 1.
                    lines.Children.Add(UI.Text($"Rendering the 4K master… {(int)(progress * 100)}%", 12.5, UI.Medium));
                    lines.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = progress, Foreground = Tokens.AccentText, Height = 4 });
                }
                else
                {
                    lines.Children.Add(UI.Text($"This film was rendered at {model.SourceVideoHeight}p", 12.5, UI.Medium));
                    lines.Children.Add(UI.Wrap(UI.Text("Render a 4K master for a truly sharp export. It re-renders every frame, so it takes a while (about an hour for 45 seconds).",
                        11, foreground: Tokens.SecondaryText)));
                }

                // Three columns: the 4K badge at its natural width, the text filling the middle,
                // and the button at its natural width.
                var panel = new Grid
                {
                    ColumnSpacing = 12, Padding = new Thickness(12), CornerRadius = new CornerRadius(10),
                    Background = Tokens.AccentAt(0.08),
                };
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var badge = UI.Icon("4k.tv", 15, Tokens.AccentBrush);
                badge.Width = 22;
                panel.Children.Add(badge);
                Grid.SetColumn(lines, 1);
                panel.Children.Add(lines);
                // The button starts a master render when none is running and cancels the one in
                // progress otherwise.
                var button = model.MasterProgress is null
                    ? UI.SecondaryButton("Render 4K master", model.RenderMaster)
                    : UI.SecondaryButton("Cancel", model.CancelMaster);
                Grid.SetColumn(button, 2);
                panel.Children.Add(button);
                // Every child is centred vertically, so badge, text and button line up whatever
                // the text's height.
                foreach (var child in panel.Children.OfType<FrameworkElement>())
                    child.VerticalAlignment = VerticalAlignment.Center;
                return panel;
            }));

        // Quality and codec apply to MP4 only.
        col.Children.Add(InspectorParts.Region(b, () => get().Format, inner =>
        {
            // A GIF gets no quality or codec row.
            if (get().Format != ExportOptions.FormatKind.Mp4) return null;

            // Declared before it is assigned so the refresher lambda can capture it. The refresher
            // rewrites the quality description each time the binder refreshes.
            TextBlock detail = null!;
            detail = UI.Wrap(UI.Text("", 11.5, foreground: Tokens.TertiaryText));
            inner.Add(() => detail.Text = ExportOptions.Detail(get().Quality));
            return UI.VStack(18,
                Row("Quality", UI.VStack(4, UI.ChipPicker(inner, Enum.GetValues<ExportOptions.QualityKind>(),
                    ExportOptions.Title, () => get().Quality, q => set(get() with { Quality = q })), detail)),
                Row("Codec", UI.ChipPicker(inner, Enum.GetValues<ExportOptions.CodecKind>(),
                    c => c == ExportOptions.CodecKind.H264 ? "H.264" : "HEVC",
                    () => get().Codec, c => set(get() with { Codec = c }))));
        }));

        // The words as their own file: for YouTube, LinkedIn, players.
        col.Children.Add(InspectorParts.Region(b, () => (get().Format, Words: model.Words.Count > 0),
            inner =>
            {
                // Subtitles are offered only for MP4, and only when the model has words to put in
                // a file.
                if (get().Format != ExportOptions.FormatKind.Mp4 || model.Words.Count == 0) return null;
                // Index 0 is null, meaning no subtitle file; the picker works on the indices 0 to
                // 3 into this array.
                var formats = new SubtitleFormat?[] { null, SubtitleFormat.Srt, SubtitleFormat.Vtt, SubtitleFormat.Txt };
                TextBlock detail = null!;
                detail = UI.Wrap(UI.Text("", 11.5, foreground: Tokens.TertiaryText));
                // A subtitle format chosen gives the file note. With none, the text depends on
                // whether the style burns captions into the video.
                inner.Add(() => detail.Text = get().Subtitles is null ? model.Style.ShowCaptions
                    ? "Captions are burned into the video."
                    : "Add a subtitle file for YouTube, LinkedIn or players."
                    : "Saved next to the video with the same name.");
                // The selection is found with Array.IndexOf on the stored value. Choosing index 2,
                // for example, stores SubtitleFormat.Vtt.
                return Row("Subtitles", UI.VStack(4, UI.ChipPicker<int>(inner,
                    [0, 1, 2, 3],
                    i => formats[i]?.Title() ?? "None",
                    () => Array.IndexOf(formats, get().Subtitles),
                    i => set(get() with { Subtitles = formats[i] })), detail));
            }));

        // Estimated before it starts: length and size.
        var time = UI.Text("", 13, UI.Semibold, null, true);
        var size = UI.Text("", 13, UI.Semibold, null, true);
        // Both estimates use the planner's pixel size for the chosen height and the model's
        // duration. They are recomputed on every refresh of the binder.
        void Refresh()
        {
            var o = get();
            var (width, height) = model.Planner.OutputSize(o.OutputHeight);
            time.Text = "About " + FormatDuration(ExportSpeed.Estimate(o, width, height, model.Duration));
            size.Text = FormatBytes(o.EstimatedBytes(width, height, model.Duration));
        }
        b.Add(Refresh);

        if (BrandingRow.Needed) col.Children.Add(BrandingRow.Build(b));

        col.Children.Add(new Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(10),
            Background = Tokens.PrimaryAt(0.05),
            Child = UI.HStack(18, Estimate("clock", "Estimated export time", time), Estimate("internaldrive", "Estimated size", size)),
        });

        // Renders into an Alletra folder under the system temp path, named after the document with
        // the format's extension. The folder is created first so the export has somewhere to
        // write.
        var copyButton = UI.Button(UI.HStack(6, UI.Icon("doc.on.clipboard", 12), UI.Text("Copy to clipboard", 13, UI.Medium)),
            () =>
            {
                var tmp = Path.Combine(Path.GetTempPath(), "Alletra");
                Directory.CreateDirectory(tmp);
                start(ExportJob.Destination.Clipboard,
                    Path.Combine(tmp, SafeName(model.Document.Name) + Extension(get())));
            }, Tokens.Clear, Tokens.PrimaryAt(0.07), 10, 36, new Thickness(12, 0, 12, 0), 0.97, "Copy to clipboard  Ctrl+Enter");
        // Declared before it is assigned so the click handler can pass the button itself as the
        // anchor whose window owns the file picker.
        Border export = null!;
        export = UI.AccentButton("Export to file", () => PickAndStart(model, export, get(), start), 36);
        export.Padding = new Thickness(28, 0, 28, 0);
        copyButton.HorizontalAlignment = HorizontalAlignment.Left;
        var footer = UI.Row(copyButton, export, 8);

        // The 4px padding and the matching negative margin give the scroll bar room without
        // narrowing the rows.
        var scroll = new ScrollViewer
        {
            Content = col,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 4, 0),
            Margin = new Thickness(0, 0, -4, 0),
        };
        // The star row takes the remaining height and scrolls; the auto row keeps the footer
        // pinned below it.
        var layout = new Grid { RowSpacing = 18 };
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(scroll);
        Grid.SetRow(footer, 1);
        layout.Children.Add(footer);
        // Enter exports to a file; Ctrl+Enter copies the film.
        layout.KeyDown += (_, e) =>
        {
            // Any other key passes on unhandled; Enter is consumed whether it copies or opens the
            // picker.
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            // Control is read from the live keyboard state at the moment Enter arrives.
            var copy = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
            if (copy) start(ExportJob.Destination.Clipboard,
                Path.Combine(Path.GetTempPath(), "Alletra", SafeName(model.Document.Name) + Extension(get())));
            else PickAndStart(model, export, get(), start);
        };
        return layout;
    }

    /// <summary>
    /// Asks for a target file and starts the export there. The only file type offered matches the
    /// chosen format.
    /// </summary>
    private static async Task PickAndStart(EditorModel model, FrameworkElement anchor, ExportOptions o,
        Action<ExportJob.Destination, string> start)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
            SuggestedFileName = SafeName(model.Document.Name),
        };
        if (o.Format == ExportOptions.FormatKind.Gif)
            picker.FileTypeChoices.Add("GIF animation", new List<string> { ".gif" });
        else
            picker.FileTypeChoices.Add("MPEG-4 video", new List<string> { ".mp4" });
        // In a desktop WinUI app the picker needs an owner window handle. Without a XamlRoot it is
        // not initialized.
        if (anchor.XamlRoot is { } root)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, InspectorWindow.Handle(root));

        var file = await picker.PickSaveFileAsync();
        // A cancelled picker returns null, and nothing starts.
        if (file is null) return;

        // Check the space before the render starts: an export that can't fit fails minutes in.
        if (!await EnoughRoom(model, anchor, o, file.Path)) return;
        start(ExportJob.Destination.File, file.Path);
    }

    /// May the export start? Needed = estimated output × number of formats, against the space
    /// on the target's drive. Unknown space, or no window to ask in → yes.
    internal static async Task<bool> EnoughRoom(EditorModel model, FrameworkElement anchor, ExportOptions o, string path)
    {
        // The estimate uses the same pixel size the export will use.
        var (width, height) = model.Planner.OutputSize(o.OutputHeight);
        // If the free space on the target's folder can't be read, the export goes ahead.
        if (DiskSpace.Free(Path.GetDirectoryName(Path.GetFullPath(path))) is not { } free) return true;
        // The needed space is worked out by DiskSpace.Needed from the per-video estimate and the
        // number of shapes, with the count held at least at 1.
        var needed = DiskSpace.Needed(o.EstimatedBytes(width, height, model.Duration),
            Math.Max(1, model.ExportFormats.Count));
        // Without a window the question can't be asked, so the export goes ahead.
        if (needed <= free || anchor.XamlRoot is not { } root) return true;

        // The default button is Cancel, so only an explicit "Export Anyway" returns true.
        return await new ContentDialog
        {
            Title = "Not enough disk space for this export",
            Content = $"It needs about {DiskSpace.Format(needed)}, and {DiskSpace.Format(free)} is free on that drive. Free up space, choose another drive, or pick a smaller size or quality.",
            PrimaryButtonText = "Export Anyway",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
            RequestedTheme = Tokens.ElementTheme,
        }.ShowAsync() == ContentDialogResult.Primary;
    }

    // MARK: - A row

    private static FrameworkElement Row(string title, FrameworkElement content)
    {
        // A fixed 84px label column keeps the controls of every row aligned.
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = UI.Text(title, 13, foreground: Tokens.SecondaryText);
        // The label sits next to the first line of the chips, not the middle of a wrap of rows.
        label.VerticalAlignment = VerticalAlignment.Top;
        label.Margin = new Thickness(0, 4, 0, 0);
        grid.Children.Add(label);
        Grid.SetColumn(content, 1);
        // The control is as wide as its values need; stretching it only buys clicking past the end.
        content.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Pairs an icon with a small title above a live value; the caller's refresher fills in the
    /// value.
    /// </summary>
    private static FrameworkElement Estimate(string symbol, string title, TextBlock value) => UI.HStack(8,
        UI.Icon(symbol, 13, Tokens.SecondaryText),
        UI.VStack(1, UI.Text(title, 10, foreground: Tokens.SecondaryText), value));

    // MARK: - While exporting, and after

    private static FrameworkElement JobView(ExportJob job, Action close)
    {
        // One view per phase. Running follows the job live; the others are drawn once, and a phase
        // change makes Reconcile build the next one.
        switch (job.State)
        {
            case ExportJob.Phase.Running:
                var percent = UI.Text("", 12.5, UI.Semibold, Tokens.SecondaryText, true);
                var bar = new ProgressBar { Maximum = 1, Foreground = Tokens.AccentText, Height = 6, MinHeight = 6, CornerRadius = new CornerRadius(3), Background = Tokens.PrimaryAt(0.08) };
                var left = UI.Text("", 12.5, null, Tokens.SecondaryText, true);
                var path = UI.Text(Path.GetFileName(job.OutputPath), 12.5, foreground: Tokens.TertiaryText);
                path.TextTrimming = TextTrimming.CharacterEllipsis;
                ToolTipService.SetToolTip(path, job.OutputPath);
                var status = UI.Text(job.Step ?? "", 12, foreground: Tokens.SecondaryText);
                // Redraws the step, percent, bar and remaining time from the job. A null Step
                // collapses the status line so it takes no space.
                void Refresh()
                {
                    status.Text = job.Step ?? "";
                    status.Visibility = job.Step is null ? Visibility.Collapsed : Visibility.Visible;
                    // Rounded to a whole percent: a progress of 0.427 reads 43%.
                    percent.Text = $"{Math.Round(job.Progress * 100)}%";
                    bar.Value = job.Progress;
                    // With no remaining-time estimate yet, the line reads "starting…".
                    left.Text = "· " + (job.SecondsLeft is { } _left ? "about " + FormatDuration(_left) + " left" : "starting…");
                }
                Refresh();
                job.Changed += Refresh;
                // The handler is removed when the bar unloads, so a replaced or closed view isn't
                // updated through the job.
                bar.Unloaded += (_, _) => job.Changed -= Refresh;   // this view's lifetime is the sheet's

                // Stop calls job.Cancel. The Changed event then leads Reconcile to the phase the
                // job reports next.
                var stop = UI.Button(UI.Text("Stop", 12.5, UI.Medium, Tokens.Fixed(Tokens.Hex(0xFF453A, 1), 1)),
                    job.Cancel, Tokens.Clear, Tokens.Fixed(Tokens.Hex(0xFF453A, 1), 0.10), 8, 32, new Thickness(12, 0, 12, 0), 0.96);
                // The export keeps going behind a closed sheet, so closing is a shortcut away from it.
                var keep = UI.AccentButton("Keep Editing", close, 28);
                ToolTipService.SetToolTip(keep, "The export continues in the background");

                // The heading is plural when the job covers more than one video.
                return UI.VStack(12,
                    UI.Text(job.Count > 1 ? "Exporting videos" : "Exporting video", 16, UI.Bold),
                    bar,
                    UI.HStack(6, percent, left, UI.Text("·", 12.5, foreground: Tokens.TertiaryText), path),
                    status,
                    UI.Row(new Grid(), UI.HStack(8, stop, keep), 8));

            case ExportJob.Phase.Finished:
                // The result rewards the wait: the check eases in with a spring rather than appearing cut.
                var check = UI.Icon("checkmark.circle.fill", 36, Tokens.Fixed(Tokens.Hex(0x30D158, 1), 1));
                // The icon starts at 60% scale around its centre (18,18, half of 36) and springs
                // to full size once it is on screen.
                check.Loaded += (_, _) =>
                {
                    check.CenterPoint = new Vector3(18, 18, 0);
                    check.Scale = new Vector3(0.6f, 0.6f, 1);
                    Motion.Spring(check, "Scale", Vector3.One, 0.35, 0.45, 0);
                };
                // A clipboard export says so. A file export names the count when there are several
                // videos.
                return UI.VStack(16,
                    UI.HStack(14, check, UI.VStack(2,
                        UI.Text(job.Target == ExportJob.Destination.Clipboard ? "Copied to clipboard" : job.Count > 1 ? $"Your {job.Count} videos are ready" : "Your video is ready", 16, UI.Semibold),
                        UI.Text(Path.GetFileName(job.OutputPath), 12, foreground: Tokens.SecondaryText))),
                    UI.Row(
                        UI.HStack(8,
                            UI.SecondaryButton("Show in Explorer", () => System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{job.OutputPath}\"")),
                            UI.SecondaryButton("Open", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(job.OutputPath) { UseShellExecute = true }))),
                        UI.AccentButton("Done", () => { ExportJob.Dismiss(); close(); }, 28), 8));

            // A null error falls back to a generic message.
            case ExportJob.Phase.Failed:
                return UI.VStack(12,
                    new Border
                    {
                        Padding = new Thickness(14), CornerRadius = new CornerRadius(10),
                        Background = Tokens.Fixed(Tokens.Hex(0xFF453A, 1), 0.10),
                        Child = UI.HStack(12, UI.Icon("exclamationmark.triangle.fill", 18, Tokens.Fixed(Tokens.Hex(0xFF453A, 1), 1)),
                            UI.VStack(3, UI.Text("Export failed", 14, UI.Semibold), UI.Wrap(UI.Text(job.Error ?? "Something went wrong.", 12, foreground: Tokens.SecondaryText)))),
                    },
                    UI.Row(new Grid(), UI.SecondaryButton("Close", () => { ExportJob.Dismiss(); close(); }), 8));

            // Any other phase, for instance after Stop, shows a plain stopped notice. Close here
            // dismisses the job first.
            default:
                return UI.VStack(12,
                    UI.Text("Export stopped", 16, UI.Semibold),
                    UI.Row(new Grid(), UI.SecondaryButton("Close", () => { ExportJob.Dismiss(); close(); }), 8));
        }
    }

    // MARK: - The numbers a person reads

    private static string Extension(ExportOptions o) => o.Format == ExportOptions.FormatKind.Gif ? ".gif" : ".mp4";

    /// <summary>
    /// Each character Windows forbids in a file name becomes '-', and the result is trimmed. "Q3:
    /// plan" becomes "Q3- plan", while a name that trims to nothing becomes "Alletra export".
    /// </summary>
    internal static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
        return safe.Length > 0 ? safe : "Alletra export";
    }

    /// <summary>
    /// Under a minute the value is rounded; from 60 up, whole minutes and two-digit seconds are
    /// shown. For example, 45.4 gives "45 seconds" and 125.7 gives "2 min 05 s".
    /// </summary>
    public static string FormatDuration(double s) => s < 60
        ? $"{Math.Round(s)} seconds"
        : $"{(int)s / 60} min " + ((int)s % 60).ToString("00") + " s";

    /// <summary>
    /// Decimal units: 2.5e9 gives "2.5 GB", 12,400,000 gives "12 MB", and 300 bytes rounds up to
    /// the 1 KB floor.
    /// </summary>
    internal static string FormatBytes(double bytes)
    {
        if (bytes >= 1e9) return $"{bytes / 1e9:0.0} GB";
        if (bytes >= 1e6) return $"{bytes / 1e6:0} MB";
        return $"{Math.Max(1, bytes / 1000):0} KB";
    }

    // A remembered size the plan no longer allows falls back to the plan's limit; a GIF keeps its size.
    internal static ExportOptions FitPlan(ExportOptions o) =>
        o.Format == ExportOptions.FormatKind.Gif || Billing.ExportHeightLimit is not { } max || o.Height <= max
            ? o
            : o with { Height = max };

    // The sheet remembers what you last chose — and nothing else.
    internal static ExportOptions LoadOptions()
    {
        // Each field starts from the default options. A stored enum name that no longer parses
        // falls back to the default, and subtitles are not restored, so every open starts without
        // a subtitle file.
        var fresh = new ExportOptions();
        return fresh with
        {
            Format = Enum.TryParse<ExportOptions.FormatKind>(Settings.Get<string>("export.format", "Mp4"), out var f) ? f : fresh.Format,
            Codec = Enum.TryParse<ExportOptions.CodecKind>(Settings.Get<string>("export.codec", "H264"), out var c) ? c : fresh.Codec,
            Quality = Enum.TryParse<ExportOptions.QualityKind>(Settings.Get<string>("export.quality", "Social"), out var q) ? q : fresh.Quality,
            Height = Settings.Get("export.height", fresh.Height),
            Fps = Settings.Get("export.fps", fresh.Fps),
            GifFps = Settings.Get("export.gifFps", fresh.GifFps),
        };
    }

    /// <summary>
    /// Enums are stored by name, which LoadOptions parses back. Subtitles are not stored.
    /// </summary>
    internal static void SaveOptions(ExportOptions o)
    {
        Settings.Set("export.format", o.Format.ToString());
        Settings.Set("export.codec", o.Codec.ToString());
        Settings.Set("export.quality", o.Quality.ToString());
        Settings.Set("export.height", o.Height);
        Settings.Set("export.fps", o.Fps);
        Settings.Set("export.gifFps", o.GifFps);
    }
}
