using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Render.Motion;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>
/// Run the automatic frame QA and show its worst in-between frames. It costs a full page
/// render and, with scene fill, a render per sample.
/// </summary>
internal static class FrameQA
{
    /// <summary>Whether the automatic frame QA runs.</summary>
    public static bool On => DirectorFlags.ShowcaseFrameQA;

    /// <summary>
    /// Scene-fill check: also render a frame every 0.25 s (outside the skip windows) and
    /// record its whole-stage luma detail.
    /// </summary>
    public static bool SceneFillOn => DirectorFlags.ShowcaseSceneFill;

    /// <summary>Reports by a hash of the film's sources and the QA script: same inputs → REUSE the last report.</summary>
    private static readonly Dictionary<string, FrameQaReport> cache = new();
    public static string Key(string dir)
    {
        // The key covers the film's source files plus the QA script, so editing either invalidates
        // both the in-memory and the on-disk report.
        using var hash = SHA256.Create();
        void Add(byte[] data) => hash.TransformBlock(data, 0, data.Length, null, 0);
        foreach (var f in new[] { "film.js", "index.html", "boards/boards.js", "assets.js", "brandkit.js" })
        {
            // A missing source file adds nothing to the hash, so absent and never-existing files
            // give the same key.
            try { Add(File.ReadAllBytes(Path.Combine(dir, f))); } catch (IOException) { }
        }
        if (FilmFrames.Runtime("showcase/qa.js") is { } qa) Add(Encoding.UTF8.GetBytes(qa));
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // The key keeps the first 20 hex characters (80 bits) for short file names such as
        // qa-<key>.json.
        return Convert.ToHexString(hash.Hash!).ToLowerInvariant()[..20];
    }

    /// <summary>Run (or reuse) the report. outDir, when given, holds the cached report
    /// (previews/qa-KEY.json) instead of the project folder.</summary>
    public static async Task<FrameQaReport?> Run(string dir, CancellationToken cancel = default, string? outDir = null)
    {
        var key = Key(dir);
        // The in-memory hit is checked first and skips the disk read entirely.
        if (cache.TryGetValue(key, out var memo)) return memo;
        // Cache on disk too: an unchanged project shouldn't render the film again on
        // every review loop pass.
        var file = Path.Combine(outDir ?? dir, "previews", "qa-" + key + ".json");
        try
        {
            // A disk report that fails to parse is ignored, and the film is rendered again.
            if (File.Exists(file) && FrameQa.Parse(File.ReadAllText(file)) is { } onDisk &&
                // a cached report from before scene-fill has no pixel data — re-run once
                (onDisk.Pixels != null || !SceneFillOn))
                return cache[key] = onDisk;
        }
        catch (IOException) { }
        // Without the QA script there is nothing to evaluate. The method returns null and caches
        // nothing.
        var script = FilmFrames.Runtime("showcase/qa.js"); if (script == null) return null;
        MotionRenderer? r = null;
        try
        {
            r = await FilmChecks.Open(dir, cancel);
            // Appending ";1" makes the evaluation end on a plain value rather than whatever the
            // script's last statement returns.
            await r.Evaluate(script + "\n;1", cancel);
            var duration = await r.DurationAsync(cancel);
            // A zero or negative duration means there is no timeline to sample, so no report is
            // produced.
            if (duration <= 0) return null;
            var skips = await Skips(r, cancel);
            // Sampling starts at 0.05 s and stops 0.02 s before the end, so the very first and
            // last instants are never sampled.
            var t = 0.05;
            while (t < duration - 0.02)
            {
                cancel.ThrowIfCancellationRequested();
                // FirstOrDefault returns (0, 0) when no window matches. The To > 0 test tells a
                // real skip window from that default.
                if (skips.FirstOrDefault(s => t >= s.From && t < s.To) is var skip && skip.To > 0)
                {
                    // Sampling jumps 0.02 s past the window's end, so a scene boundary is not
                    // sampled exactly.
                    t = skip.To + 0.02;
                    continue;
                }
                var motion = 0.0;
                // If sampling fails or returns a non-number, motion stays 0 and NextSample still
                // advances t, so the loop always moves forward.
                try { _ = double.TryParse(Unquote(await r.Evaluate($"__mzQA.sample({t.ToString(CultureInfo.InvariantCulture)})", cancel)), NumberStyles.Float, CultureInfo.InvariantCulture, out motion); }
                catch (Exception e) when (e is TimeoutException or InvalidOperationException) { }
                t = FrameQa.NextSample(t, motion);
            }
            var report = FrameQa.Parse(Unquote(await r.Evaluate("__mzQA.report({})", cancel)));
            // An unparsable report is not cached, so the next call renders again.
            if (report == null) return null;
            // --- scene-fill: render a frame every 0.25 s and record its whole-stage
            // luma detail on a 192×108 grey.
            if (SceneFillOn)
            {
                var px = new List<double[]>();
                // Scene-fill samples start at 0.15 s and step every 0.25 s. After a skip window
                // they resume 0.15 s past its end.
                var sp = 0.15;
                while (sp < duration - .05)
                {
                    cancel.ThrowIfCancellationRequested();
                    var inSkip = skips.FirstOrDefault(s => sp >= s.From && sp < s.To);
                    if (inSkip.To > 0) { sp = inSkip.To + .15; continue; }
                    // A frame that fails to render is left out, so Pixels can have gaps in time.
                    try { var f = await r.FramePixelsAsync(sp, cancel, true); px.Add(new[] { sp, FrameQa.Detail(FilmFrames.Gray(f, r.OutWidth, r.OutHeight, 192, 108)) }); }
                    catch (Exception e) when (e is TimeoutException or InvalidOperationException) { }
                    sp += .25;
                }
                report.Pixels = px;
            }
            // A failed disk write still returns and memoizes the report. Only the on-disk cache is
            // lost.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, JsonSerializer.Serialize(report)); } catch (IOException) { }
            return cache[key] = report;
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or JsonException) { return null; }
        finally { r?.Dispose(); }
    }

    private static string Unquote(string json)
    {
        // Evaluate results arrive JSON-encoded. Text that isn't a JSON string falls back to
        // stripping the outer quotes.
        try { return JsonSerializer.Deserialize<string>(json) ?? ""; }
        catch (JsonException) { return json.Trim('"'); }
    }

    /// <summary>One contact sheet of the report's worst frames, each with its boxes marked
    /// in red and labelled with time, scene and flags. The frames render in a fresh page:
    /// nothing is kept from the Run that found them.</summary>
    public static async Task<(string? Report, byte[]? Png)> Sheet(string dir, FrameQaReport rep, CancellationToken cancel = default)
    {
        MotionRenderer? r = null;
        try
        {
            r = await FilmChecks.Open(dir, cancel);
            var cells = new List<(string Label, byte[] Bgra, int W, int H)>();
            var scenes = await FilmChecks.Scenes(r, cancel);
            var legend = new StringBuilder();
            foreach (var w in rep.Worst)
            {
                byte[] p;
                // A frame that fails to render is dropped from the sheet rather than aborting it.
                try { p = await r.FramePixelsAsync(w.T, cancel, false); }
                catch (Exception e) when (e is InvalidOperationException or TimeoutException) { continue; }
                // Markers are drawn into the pixel buffer before it goes into the sheet, so they
                // become part of the image.
                FilmFrames.Annotate(p, r.OutWidth, r.OutHeight, w.Boxes);
                // Scenes are half-open intervals [Start, Start + Dur). A time in no scene gets an
                // empty label.
                var scene = scenes.FirstOrDefault(s => w.T >= s.Start && w.T < s.Start + s.Dur)?.Id ?? "";
                // the distinct flag kinds (the part before ':') of this frame's boxes
                var flags = string.Join(",", w.Boxes.Where(b => b.Count > 0).Select(b => FrameQaWorst.Str(b[^1]).Split(':')[0]).Where(x => x.Length > 0).Distinct().OrderBy(x => x, StringComparer.Ordinal));
                var time = w.T.ToString("0.00", CultureInfo.InvariantCulture);
                cells.Add(($"{time}s · {scene} · {(flags.Length == 0 ? $"mid-motion {w.Motion} px/s" : flags)}", p, r.OutWidth, r.OutHeight));
                var whys = w.Boxes.Where(b => b.Count > 0).Select(b => FrameQaWorst.Str(b[^1])).Where(x => x.Length > 0);
                legend.Append($"  {time}s {scene}{(w.Boxes.Count == 0 ? " — fastest motion" : " — " + string.Join("; ", whys))}\n");
            }
            // If every worst frame failed to render, no sheet file is written.
            if (cells.Count == 0) return ("No in-between frames to show.", null);
            var png = await FilmAgent.ContactSheet(cells);
            var name = Path.Combine(dir, "previews", FilmAgent.SheetName("qa"));
            Directory.CreateDirectory(Path.GetDirectoryName(name)!);
            await File.WriteAllBytesAsync(name, png, cancel);
            return ($"wrote previews/{Path.GetFileName(name)} ({cells.Count} worst in-between frames; red boxes = what the QA flags) — Read it now\n" + legend, png);
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException) { return ("The page didn't load: " + e.Message, null); }
        finally { r?.Dispose(); }
    }

    /// <summary>The review content for the QA sheet: a header (up to six findings) plus the
    /// resized image block. Empty when the QA is off, found nothing to run or made no picture.</summary>
    public static async Task<List<JsonObject>> ReviewContent(string dir, CancellationToken cancel = default)
    {
        // An empty list tells the caller there is nothing to add to the review.
        if (!On) return new List<JsonObject>();
        var rep = await Run(dir, cancel);
        if (rep == null) return new List<JsonObject>();
        var (_, png) = await Sheet(dir, rep, cancel);
        if (png is null || await FilmImages.BlockFromPngAsync(png, 1600) is not { } image) return new List<JsonObject>();
        // Only the first six findings go into the header. The picture still shows every worst
        // frame.
        var problems = string.Join("\n", FrameQa.Problems(rep).Take(6).Select(p => "- " + p));
        return new List<JsonObject>
        {
            ClaudeContent.Text("THE WORST IN-BETWEEN FRAMES (the automatic in-motion QA picked them: mid-move, mid-transition; red boxes = what it flags):\r\n"
                + (problems.Length == 0 ? "(no automatic findings — these are the fastest-moving frames)" : problems)
                + "\r\nEvery frame must be top-notch, mid-motion included: no collisions or crowding, no half-cut cards or headlines, no pops, no clipped labels, smeared blurs or empty back faces, no lopsided frames. Sign these off too (inBetweens in your reply)."),
            image,
        };
    }

    // --- the skip windows: scenes whose id starts with 'skip-', as [start, end]
    private static async Task<List<(double From, double To)>> Skips(MotionRenderer r, CancellationToken cancel)
    {
        var list = new List<(double From, double To)>();
        try
        {
            // Each window is emitted as [start, end] straight from the page's scene list.
            using var arr = JsonDocument.Parse(Unquote(await r.Evaluate(
                "JSON.stringify(M.scenes.filter(s => String(s.id).startsWith('skip-')).map(s => [s.start, s.start + s.duration]))", cancel)));
            foreach (var x in arr.RootElement.EnumerateArray()) list.Add((x[0].GetDouble(), x[1].GetDouble()));
        }
        catch (Exception e) when (e is JsonException or TimeoutException or InvalidOperationException) { }
        return list;
    }
}
