using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.App.UI.Library;
using Alletra.Core;
using Microsoft.UI.Dispatching;

namespace Alletra.App.UI.Editor;

/// <summary>
/// A clip being rendered in the background, with its progress and outcome.
/// The most recently started one is <see cref="Current"/>.
/// </summary>
internal sealed class ExportJob
{
    public enum Phase { Running, Finished, Failed, Cancelled }

    /// <summary>
    /// Replaced by each Start and cleared only by Dismiss once that job has stopped running.
    /// </summary>
    public static ExportJob? Current { get; private set; }

    /// <summary>What to do with the finished file.</summary>
    public enum Destination { File, Clipboard }

    ExportJob(string path, Destination target, string name)
    {
        OutputPath = path;
        Target = target;
        ProjectName = name;
        // Taken on the calling thread, so Start must be called from the UI thread; every property
        // change and Changed event is posted back through it.
        ui = DispatcherQueue.GetForCurrentThread();
    }

    public Phase State { get; private set; } = Phase.Running;
    public double Progress { get; private set; }

    /// <summary>Which file is rendering right now, for the title line.</summary>
    public string? OutputPath { get; private set; }
    /// <summary>"1 of 2 · 9:16": the part we're on, when a project makes more than one clip.</summary>
    public string? Step { get; private set; }
    public int Count { get; private set; } = 1;
    public Destination Target { get; }
    public string? Error { get; private set; }
    public string ProjectName { get; }
    public double? SecondsLeft { get; private set; }
    public EditorModel? Model { get; private set; }

    public event Action? Changed;

    readonly CancellationTokenSource cancel = new();
    readonly DispatcherQueue ui;
    readonly Stopwatch clock = new();
    /// <summary>
    /// Clock milliseconds at the last forwarded progress report, read and written with Interlocked
    /// because progress arrives off the UI thread.
    /// </summary>
    long lastReport;

    /// <summary>Where each file goes. The project's own format keeps the chosen name; any other gains its aspect,
    /// or they would overwrite one another. The clipboard takes only one.</summary>
    static List<(OutputAspect? Aspect, string File)> Targets(
        EditorModel model, ProjectDocument doc, string path, Destination target, ExportOptions options)
    {
        var aspects = new List<OutputAspect?>();
        // A null entry stands for the project's own format and always comes first, so it keeps the
        // chosen path.
        if (model.ExportFormats.Contains(null)) aspects.Add(null);
        aspects.AddRange((doc.Formats ?? new()).Select(f => (OutputAspect?)f.Aspect).Where(a => model.ExportFormats.Contains(a)));
        // With nothing ticked a single null entry remains, so one render of the project's own
        // format still happens; the clipboard also takes just the first entry.
        if (aspects.Count == 0 || target == Destination.Clipboard) aspects = [aspects.FirstOrDefault()];

        var folder = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);

        // Only the first entry, and only when it is the project's own format, keeps the path as
        // given. Every other entry gets a name like "Clip (9x16).mp4".
        return aspects.Select((aspect, n) => (aspect, n != 0 || aspect is not null
            ? Unique(folder, stem + " (" + OutputAspectInfo.Short(aspect ?? doc.Style.Aspect).Replace(':', 'x') + ")", extension, target == Destination.File)
            : path)).ToList();
    }

    static string Unique(string folder, string stem, string extension, bool check)
    {
        var file = Path.Combine(folder, stem + extension);
        // Tries "Clip (9x16) 2.mp4", then 3, and so on. It stops at 999 and returns that name even
        // if it exists. The clipboard skips the check, so its name is not tested on disk.
        for (var n = 2; check && File.Exists(file) && n < 1000; n++)
            file = Path.Combine(folder, $"{stem} {n}{extension}");
        return file;
    }

    /// <summary>Starts the render, or returns null if the plan doesn't allow this export.
    /// <paramref name="path"/> is where the project's own format ends up;
    /// every further ticked format adds its own, suffixed with its aspect
    /// ("Clip (16x9)"), so formats never overwrite each other.</summary>
    public static ExportJob? Start(EditorModel model, ExportOptions options, string path, Destination target)
    {
        if (!Billing.Shared.AllowsExport(options)) return null;
        // Saves before the snapshot below, so the render matches what is on disk.
        model.SaveNow();

        options = options with { Branding = FreeBranding.For(Billing.Current, Settings.Get("branding.opening", true)) };

        // The document is encoded and decoded into a separate copy, so edits made while the render
        // runs don't reach this export.
        var doc = ProjectBundle.DecodeDocument(ProjectBundle.EncodeDocument(model.Document))!;
        var bundle = new ProjectBundle(model.Bundle.Folder, doc, model.Bundle.Input);
        var job = new ExportJob(path, target, doc.Name) { Model = model };
        // Current is set before the task starts, so the RaiseProgress(0) handler finds this job.
        Current = job;
        ExportSheet.RaiseProgress(0);

        // The frame count for the whole project. It feeds the speed learning for every target,
        // whatever its aspect.
        var frames = model.Duration * options.FrameRate;
        var targets = Targets(model, doc, path, target, options);
        job.Count = targets.Count;
        // A subtitle goes out beside each clip, paired by name with its video.
        var subtitles = (target == Destination.File && options.Format == ExportOptions.FormatKind.Mp4 &&
            options.Subtitles is { } fmt && model.Words.Count > 0)
            ? (fmt, model.Subtitles(fmt, options.Branding?.Lead(options.FrameRate) ?? 0))
            : ((SubtitleFormat, string)?)null;

        job.clock.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                // Noise search still running? The exporter would see "not ready" and refuse, which is right
                // but wasteful if it finishes in the next second. Wait for it instead.
                if (doc.Style.RemoveNoise && model.NoiseStatus is not null)
                {
                    job.ui.TryEnqueue(() => { job.Step = "Export starts once background noise is removed"; job.Changed?.Invoke(); });
                    // This gives up after 30 minutes; the exporter then decides for itself whether
                    // noise removal is ready.
                    var give_up = DateTime.UtcNow.AddMinutes(30);     // never, in practice, but no loops
                    while (model.NoiseStatus is not null && DateTime.UtcNow < give_up)
                        await Task.Delay(250, job.cancel.Token);
                }

                for (var n = 0; n < targets.Count; n++)
                {
                    var (aspect, file) = targets[n];
                    var version = FormatVersions.Version(doc, aspect);
                    var step = targets.Count > 1 ? $"{n + 1} of {targets.Count} · {OutputAspectInfo.Short(aspect ?? doc.Style.Aspect)}" : null;

                    job.ui.TryEnqueue(() => { job.OutputPath = file; job.Step = step; job.Progress = 0; job.Changed?.Invoke(); });

                    var renderer = new Exporter(bundle, options, version);
                    renderer.ProgressChanged += p => job.OnProgress(p);
                    // Restarted for each target, so the speed learned and the time left refer to
                    // this file alone.
                    job.clock.Restart();
                    await renderer.ExportAsync(file, job.cancel.Token);

                    if (target == Destination.Clipboard)
                    {
                        // The clipboard gets the rendered file itself as a storage item, not its
                        // contents.
                        var item = await StorageFile.GetFileFromPathAsync(file);
                        job.ui.TryEnqueue(() =>
                        {
                            var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
                            package.SetStorageItems(new[] { item });
                            SafeClipboard.Set(package);
                        });
                    }

                    // Each finished render teaches the machine's speed, for the next estimate.
                    var (w, h) = new CanvasLayout(FormatVersions.StyleFor(doc, version), bundle.Input.Cropped(doc.Crop).AreaSize)
                        .PixelSize(options.OutputHeight);
                    // For example, 1080×1920 at 30 fps for 60 s is about 3.7 billion pixel·frames;
                    // if that took 20 s the rate is about 187 million per second.
                    ExportSpeed.Learn(options.Format, (double)w * h * frames, job.clock.Elapsed.TotalSeconds);

                    // A sidecar subtitle file beside every clip; a failure here must not fail an export
                    // whose video succeeded.
                    if (subtitles is { } srt) try
                    {
                        // The subtitle takes the video's name with its own extension, so each clip
                        // gets a matching pair.
                        await File.WriteAllTextAsync(Path.ChangeExtension(file, SubtitleFormatInfo.Extension(srt.Item1)), srt.Item2);
                    }
                    catch (IOException) { }

                    if (target == Destination.File) ExportHistory.Record(bundle.Folder, file);
                }
                job.Finish(Phase.Finished, null);
            }
            catch (OperationCanceledException) { job.Finish(Phase.Cancelled, null); }
            catch (Exception) when (job.cancel.IsCancellationRequested) { job.Finish(Phase.Cancelled, null); }
            catch (Exception ex)
            {
                CrashLog.Write("export", ex);
                // A disk-space explanation comes first when there is one; otherwise Explain gives
                // the message.
                job.Finish(Phase.Failed, DiskSpace.Describe(ex, path) ?? Explain(ex));
            }
        });
        return job;
    }

    /// <summary>What a failed export is told to do about it, in plain words.</summary>
    static string Explain(Exception e)
    {
        // Also catches the long-path error that arrives only as an HResult, not as a
        // PathTooLongException.
        if (e is PathTooLongException || e.HResult == unchecked((int)0x800700CE))
            return "That file name and folder are too long for Windows. Choose a shorter name or a folder closer to the top of the drive.";
        if (e is UnauthorizedAccessException)
            return "Alletra can't write there. Choose another folder, or check the file isn't read-only or open in another app.";
        if (e is DirectoryNotFoundException)
            return "That folder isn't available (a drive that's gone, or a network folder that's offline). Choose another folder.";
        return string.IsNullOrWhiteSpace(e.Message) ? $"The video couldn't be written ({e.GetType().Name}, 0x{e.HResult:X8})." : e.Message;
    }

    void OnProgress(double p)
    {
        Progress = p;
        var now = clock.ElapsedMilliseconds;
        // Sends at most about 30 updates a second, but the final value 1 is always sent.
        if (now - Interlocked.Read(ref lastReport) < 33 && p < 1) return;
        Interlocked.Exchange(ref lastReport, now);

        var elapsed = clock.Elapsed.TotalSeconds;
        // No estimate for the first 2% or the first second. For example, 40% done after 20 s
        // leaves 20/0.4×0.6 = 30 s.
        SecondsLeft = p > 0.02 && elapsed > 1 ? elapsed / p * (1 - p) : null;

        ui.TryEnqueue(() => { ExportSheet.RaiseProgress(p); Changed?.Invoke(); });
    }

    void Finish(Phase phase, string? error)
    {
        ui.TryEnqueue(() =>
        {
            // State and Error change only on the UI thread, after every progress update already
            // queued there.
            State = phase;
            Error = error;
            if (phase == Phase.Finished) Progress = 1;
            ExportSheet.RaiseProgress(null);
            Changed?.Invoke();
        });
    }

    public bool IsRunning => State == Phase.Running;
    public void Cancel() => cancel.Cancel();

    /// <summary>Forgets a finished or cancelled job; the Done/Stop pill
    /// reverts to the plain Export pill.</summary>
    public static void Dismiss()
    {
        // A running job is never dismissed.
        if (Current is { IsRunning: false }) Current = null;
    }
}

/// <summary>Remembered render speed, per format, for export time estimates.</summary>
internal static class ExportSpeed
{
    static string Key(ExportOptions.FormatKind f) => "export.pixelRate." + f;

    /// <summary>Pixel·frames per second, what the box said it could last, or the slow fallback.</summary>
    public static double PixelsPerSecond(ExportOptions.FormatKind f) =>
        Settings.Get(Key(f), f == ExportOptions.FormatKind.Gif ? 25_000_000.0 : 140_000_000.0);

    public static void Learn(ExportOptions.FormatKind f, double pixels, double seconds)
    {
        // Renders under 2 s are too short to time reliably and are ignored.
        if (seconds < 2 || pixels <= 0) return;   // too little to time
        var rate = pixels / seconds;
        // Moves 40% toward each new measurement. For example, a stored 140M and a measured 190M
        // become 160M.
        Settings.Set(Key(f), PixelsPerSecond(f) * 0.6 + rate * 0.4);
    }

    public static double Estimate(ExportOptions o, int w, int h, double duration) => (double)w * h * duration * o.FrameRate / PixelsPerSecond(o.Format);
}
