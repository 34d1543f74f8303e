/*
 * Runs one export of the open editor's project from a text command and reports how it ended. Run
 * parses `file|opts` into export options and starts an ExportJob. A thread-pool task optionally
 * cancels the job after a delay, then polls until it stops. It then sends one summary line through
 * `say`: the state, elapsed time, any error, a description of the output from Describe, and any
 * sibling files that share the output's name as a prefix.
 */
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Alletra.App;

/// Live-app check for the whole export pipeline: exports the open editor's
/// project with the given options and reports the result through `say`.
/// `{file}|{opts}`, opts comma separated from {h, fps, q, codec, gif, giffps,
/// subs, cancel=ms}.
static class ExportTest
{
    public static Task Run(string arg, Action<string> say)
    {
        var parts = arg.Split('|', 2);
        // Only the part before the first '|' is the file; any further '|' characters stay inside
        // the options text.
        string file = parts[0].Trim();
        // These are the starting values; each recognised option replaces one field through a
        // `with` copy, so later options win.
        var opts = new Alletra.Core.ExportOptions
        {
            Height = 540, Fps = 30,
        };
        int? cancelAfter = null;
        foreach (string o in (parts.Length > 1 ? parts[1] : "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = o.Split('=', 2);
            // A key with no '=' gets an empty value, so a numeric key written bare ("h", "fps",
            // "giffps", "cancel") makes int.Parse throw.
            string v = kv.Length > 1 ? kv[1] : "";
            // Unmatched values fall back to defaults: any quality other than the three names gives
            // Social, any codec but "hevc" gives H264, any subtitle value but "vtt" or "txt" gives
            // Srt. Unknown keys, including "cancel", leave the options unchanged.
            opts = kv[0] switch
            {
                "h" => opts with { Height = int.Parse(v) },
                "fps" => opts with { Fps = int.Parse(v) },
                "q" => opts with
                {
                    Quality = v switch { "studio" => Alletra.Core.ExportOptions.QualityKind.Studio,
                                         "web" => Alletra.Core.ExportOptions.QualityKind.Web,
                                         "weblow" => Alletra.Core.ExportOptions.QualityKind.WebLow,
                                         _ => Alletra.Core.ExportOptions.QualityKind.Social },
                },
                "codec" => opts with { Codec = v == "hevc" ? Alletra.Core.ExportOptions.CodecKind.Hevc : Alletra.Core.ExportOptions.CodecKind.H264 },
                "gif" => opts with { Format = Alletra.Core.ExportOptions.FormatKind.Gif },
                "giffps" => opts with { GifFps = int.Parse(v) },
                "subs" => opts with
                {
                    Subtitles = v switch { "vtt" => Alletra.Core.SubtitleFormat.Vtt,
                                           "txt" => Alletra.Core.SubtitleFormat.Txt,
                                           _ => Alletra.Core.SubtitleFormat.Srt },
                },
                _ => opts,
            };
            if (kv[0] == "cancel") cancelAfter = int.Parse(v);
        }

        // Needs an editor window to have been opened, since it reads the most recent one's model.
        var job = Alletra.App.UI.Editor.ExportJob.Start(
            Alletra.App.UI.Editor.EditorWindow.Last!.Model, opts, file,
            Alletra.App.UI.Editor.ExportJob.Destination.File);
        // A null job means the export was refused; the billing upgrade flag is printed alongside.
        if (job is null)
        {
            say($"exportx {Path.GetFileName(file)}: refused (upgrade={Alletra.Core.Billing.Shared.Upgrade})");
            return Task.CompletedTask;
        }
        return Task.Run(async () =>
        {
            // The clock starts before the cancel delay, so the reported time includes that wait.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            if (cancelAfter is { } cut)
            {
                await Task.Delay(cut);
                job.Cancel();
            }
            // Polls every 250 ms for at most 1200 rounds, about five minutes, and then reports
            // whatever state the job has reached.
            for (int i = 0; i < 1200 && job.IsRunning; i++) await Task.Delay(250);
            string output = job.OutputPath;
            string props = File.Exists(output) ? Describe(output) : "no file";
            // Matches files in the output's folder whose names begin with the output's full file
            // name, extension included, and leaves out the output itself.
            var others = Directory.Exists(Path.GetDirectoryName(output))
                ? Directory.GetFiles(Path.GetDirectoryName(output)!, Path.GetFileName(output) + "*")
                    .Where(f => f != output).Select(Path.GetFileName)
                : [];
            say($"exportx {Path.GetFileName(file)}: {job.State} in {clock.Elapsed.TotalSeconds:0.0}s"
                + (job.Error is { } err ? $" error={err}" : "")
                + $" · out {Path.GetFileName(output)} · {props}"
                + (others.Any() ? $" · other files {string.Join(",", others)}" : ""));
        });
    }

    /// Size plus, for a GIF, its dimensions and frame count; otherwise the
    /// video's dimensions and duration and the audio's duration and peak.
    static string Describe(string file)
    {
        // Sizes are reported in whole kilobytes by integer division, so 1536 bytes prints as 1 KB.
        long size = new FileInfo(file).Length;
        if (file.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
            return Task.Run(async () =>
            {
                var stream = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(file))
                    .AsTask().ConfigureAwait(false);
                using IRandomAccessStreamWithContentType read = await stream.OpenReadAsync().AsTask().ConfigureAwait(false);
                var decoder = await BitmapDecoder.CreateAsync(read).AsTask().ConfigureAwait(false);
                return $"{size / 1024} KB gif {decoder.PixelWidth}x{decoder.PixelHeight} {decoder.FrameCount} frames";
            }).GetAwaiter().GetResult();
        try
        {
            using var video = new Render.VideoReader(file);
            string audio = "no audio";
            // A null reader means the file has no readable audio, which is reported as "no audio".
            using (Render.AudioReader? reader = Render.AudioReader.Open(file, 0))
            {
                if (reader is not null)
                {
                    var sample = new float[48_000 * 2];
                    float peak = 0;
                    // The buffer holds 48 000 pairs, and the loop scans got*2 values, treating
                    // each count as frames of two interleaved samples; the peak is the largest
                    // absolute sample seen.
                    int got; while ((got = reader.Read(sample)) > 0)
                        for (int i=0; i<got*2; i++) peak = Math.Max(peak, Math.Abs(sample[i]));
                    audio = $"audio {reader.Duration:0.00}s peak {peak:0.00}";
                }
            }
            return $"{size / 1024} KB {video.Width}x{video.Height} {video.Duration:0.00}s {audio}";
        }
        catch (Exception ex) { return $"{size / 1024} KB unreadable: {ex.Message}"; }
    }
}
