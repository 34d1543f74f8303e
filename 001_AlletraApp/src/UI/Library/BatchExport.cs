using Alletra.App.Render;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Alletra.App.UI.Library;

/// <summary>
/// A queue of project exports, rendered one after another.
/// </summary>
internal sealed class BatchExport {
    public static BatchExport Shared { get; } = new();

    public IReadOnlyList<Item> Items { get; private set; } = Array.Empty<Item>();
    public bool Running { get; private set; }

    public sealed class Item {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Folder { get; init; }
        public required string Name { get; init; }
        public double Duration { get; init; }
        public Phase State { get; set; } = Phase.Waiting;
        public double Progress { get; set; }
        public DateTime? StartedAt { get; set; }
        public string? Output { get; set; }
        public long? Bytes { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Waiting items count as 0 and finished, failed or skipped ones as 1, so only the running
        /// item contributes partial progress.
        /// </summary>
        public double Fraction => State switch { Phase.Waiting => 0, Phase.Running => Progress, _ => 1 };
        public bool IsOpen => State is Phase.Waiting or Phase.Running;
    }

    public enum Phase { Waiting, Running, Done, Failed, Skipped }

    public int Total => Items.Count;
    public int Finished => Items.Count(i => !i.IsOpen);
    public int Succeeded => Items.Count(i => i.State == Phase.Done);
    public int Failed => Items.Count(i => i.State == Phase.Failed);
    /// <summary>
    /// Returns -1 when nothing is running.
    /// </summary>
    public int CurrentIndex => Items.ToList().FindIndex(i => i.State == Phase.Running);

    /// <summary>1-based, and it stays at the last item when the queue is done.</summary>
    public string Position => $"{(CurrentIndex >= 0 ? CurrentIndex : Finished) + 1} of {Total}";

    public double Progress {
        get {
            // Each project is weighted by its duration, with a floor of 1 so zero-length projects
            // still count. With durations 0 and 9, a finished first project and a half-done second
            // give (1 + 4.5) / 10 = 0.55.
            double sum = Items.Sum(i => Math.Max(i.Duration, 1));
            // Every weight is at least 1, so this is reached only for an empty queue.
            if (sum <= 0) return 0;
            return Items.Sum(i => Math.Max(i.Duration, 1) * i.Fraction) / sum;
        }
    }

    public DateTime? StartedAt { get; private set; }
    /// <summary>
    /// Extrapolates from the elapsed time: 30 s at 0.25 leaves 30 × 0.75 / 0.25 = 90 s. Below 2%
    /// the estimate is too jumpy, so it gives null.
    /// </summary>
    public double? SecondsLeft =>
        Running && StartedAt is { } t && Progress > 0.02 ? (DateTime.Now - t).TotalSeconds * (1 - Progress) / Progress : null;

    public void Dismiss() {
        // The list cannot be cleared while the loop is still walking it.
        if (Running) return;
        Items = Array.Empty<Item>();
        Changed?.Invoke();
    }

    /// <summary>What every selected project would take: size and time, before anything runs.</summary>
    public static (double Bytes, double Seconds) Estimate(IEnumerable<ProjectSummary> projects, ExportOptions o) {
        // Width follows from height at 16:9, so 1080 gives 1920 and 720 gives 1280.
        int height = o.OutputHeight, width = (int)Math.Round(height * 16.0 / 9);
        double bytes = 0, seconds = 0;
        foreach (var p in projects) {
            double d = Math.Max(p.Duration, 1);
            bytes += o.EstimatedBytes(width, height, d);
            seconds += ExportSpeed.Estimate(o, width, height, d);
        }
        return (bytes, seconds);
    }

    public ExportOptions Options { get; private set; } = new();
    public string? Folder { get; private set; }

    /// <summary>When the batch is one chosen file, that file's path.</summary>
    public string? SingleFile { get; private set; }

    /// <summary>Freezes the options and starts where these projects are; the render itself waits its turn.</summary>
    public void Start(IReadOnlyList<ProjectSummary> projects, ExportOptions options, string folder, string? singleFile = null) {
        // A second start while running, or an empty selection, is ignored.
        if (Running || projects.Count == 0) return;
        // Raise posts to this dispatcher, so Changed is always raised on the thread that started
        // the batch.
        ui = DispatcherQueue.GetForCurrentThread();
        Options = options;
        Folder = folder;
        SingleFile = singleFile;
        Items = projects.Select(p => new Item { Folder = p.Folder, Name = p.Name, Duration = p.Duration }).ToList();
        // Not awaited; RunQueue catches its own failures.
        _ = RunQueue();
    }

    /// <summary>Progress ticks arrive off the UI thread.</summary>
    private void Raise() => ui?.TryEnqueue(() => Changed?.Invoke());

    private async Task RunQueue() {
        if (Running || Folder is not { } folder) return;
        Running = true;
        // Clears any Stop left over from the previous run, so items put back with Retry actually
        // run.
        stopRequested = false;
        StartedAt = DateTime.Now;
        Changed?.Invoke();
        try {
            // Takes the first Waiting item on each pass, so an item retried mid-run is picked up
            // by this same loop.
            while (Items.FirstOrDefault(i => i.State == Phase.Waiting) is { } item) {
                if (stopRequested) { foreach (var rest in Items.Where(i => i.State == Phase.Waiting)) rest.State = Phase.Skipped; break; }
                await ExportItem(item, folder);
                Changed?.Invoke();
            }
        } catch (Exception ex) {
            CrashLog.Write("batch export", ex);
            // Keeps an error an item already has and adds the crash message only where none is
            // set.
            foreach (var item in Items.Where(i => i.IsOpen)) { item.State = Phase.Failed; item.Error ??= ex.Message; }
        }
        Running = false;
        Changed?.Invoke();
        MessageBeep(0x40); // MB_ICONINFORMATION: the batch is done, and the user may be elsewhere.
    }

    private async Task ExportItem(Item item, string folder) {
        // Cancellation ends as Skipped, as does any other failure while a skip or stop is pending;
        // any other failure is Failed with its message.
        try {
            // An older list still holding a Pro format must not get one rendered for the free plan.
            if (!Billing.Shared.AllowsExport(Options)) {
                item.State = Phase.Failed;
                item.Error = "Your plan exports up to " + PlanInfo.Resolution(Billing.ExportHeightLimit) + ".";
                return;
            }
            item.State = Phase.Running;
            item.StartedAt = DateTime.Now;
            item.Progress = 0;
            // Resets the flag for each item, so a skip aimed at the previous one does not carry
            // over.
            skipRequested = false;
            Changed?.Invoke();

            string ext = Options.Format == ExportOptions.FormatKind.Gif ? ".gif" : ".mp4";
            string path = SingleFile ?? UniqueFile(folder, ExportSheet.SafeName(item.Name), ext);
            var bundle = ProjectBundle.Load(item.Folder);
            if (!File.Exists(bundle.VideoPath)) { item.State = Phase.Failed; item.Error = "This project is empty: add a recording to it first."; return; }
            // A skip or stop that comes before the token source exists has nothing to cancel, so
            // it is checked here.
            if (skipRequested || stopRequested) { item.State = Phase.Skipped; return; }

            // Skip and Stop cancel through current, which is cleared in finally once this item
            // ends.
            using var cancel = current = new CancellationTokenSource();
            var options = Options;
            // The render runs off the UI thread, which is why progress goes through Raise.
            await Task.Run(async () => {
                // Branding is worked out for each item from the current plan and setting.
                var exporter = new Exporter(bundle, options with { Branding = FreeBranding.For(Billing.Current, Settings.Get("branding.opening", true)) });
                exporter.ProgressChanged += p => { item.Progress = p; Raise(); };   // the card's ring follows, per frame
                await exporter.ExportAsync(path, cancel.Token);
            });
            item.State = Phase.Done;
            item.Output = path;
            // The size is read from the file the render wrote.
            item.Bytes = new FileInfo(path).Length;
            ExportHistory.Record(item.Folder, path);
        } catch (OperationCanceledException) { item.State = Phase.Skipped; }
        catch (Exception) when (skipRequested || stopRequested) { item.State = Phase.Skipped; }
        catch (Exception ex) { item.State = Phase.Failed; item.Error = ex.Message; }
        finally { current = null; }
    }

    private static string UniqueFile(string folder, string name, string extension) {
        string path = Path.Combine(folder, name + extension);
        // Counts up until a name is free: "Clip.mp4", then "Clip 2.mp4", "Clip 3.mp4".
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} {n}{extension}");
        return path;
    }

    /// <summary>Moves this project on and leaves the rest running.</summary>
    public void Skip() { skipRequested = true; current?.Cancel(); }
    /// <summary>Abandons the whole queue, whatever is waiting behind.</summary>
    public void Stop() { stopRequested = true; Skip(); }

    /// <summary>Puts a skipped or failed project back in the queue.</summary>
    public void Retry(Item item) {
        if (item.IsOpen) return;
        item.State = Phase.Waiting; item.Bytes = null; item.Error = null;
        Changed?.Invoke();
        // While the queue is running, its loop will reach this item anyway.
        if (!Running) _ = RunQueue();
    }

    [DllImport("user32.dll")] private static extern bool MessageBeep(uint type);

    /// <summary>Raised whenever the batch changes: a project finishes, or ticks through its own render.</summary>
    public event Action? Changed;

    /// <summary>The dispatcher of the thread that started the batch.</summary>
    private DispatcherQueue? ui;

    private CancellationTokenSource? current;
    private bool stopRequested;
    private bool skipRequested;
}
