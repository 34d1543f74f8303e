using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Render;
using Alletra.App.Render.Motion;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>
/// Play-gate: run the real runtime sequence in an offscreen page and prove every scene
/// builds clean, the clock is alive, and the whole film plays front to back.
/// </summary>
internal static class FilmChecks
{
    static readonly FilmQuality Look = FilmQuality.Classic;

    /// <summary>Open a film for the grabber: the real runtime, front to back.</summary>
    public static Task<MotionRenderer> Open(string folder, CancellationToken cancel = default)
        => FilmRenderer.OpenAsync(folder, Look, cancel: cancel);

    /// <summary>
    /// Invariant culture with up to three decimals, so 3.5 prints "3.5" on every locale.
    /// </summary>
    static string Inv(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Null when the film runs; otherwise what's wrong with it.</summary>
    public static async Task<string?> Check(string folder, CancellationToken cancel = default)
    {
        MotionRenderer? r = null;
        try
        {
            // Only load failures become a message. Cancellation and other exceptions propagate,
            // and finally still disposes the renderer.
            try { r = await Open(folder, cancel); }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException)
            { return e.Message.Length > 0 ? e.Message : "The film page didn't load."; }
            // Checked before reading the duration, so a page that died on load reports its own
            // error.
            var dead = await PageError(r, cancel);
            if (dead is not null) return dead;
            var dur = await r.DurationAsync(cancel);
            // Films under 4s fail outright, before any sweep.
            if (dur < 4) return $"The film is only {Inv(dur)}s long — scenes are missing or durations are wrong.";
            // A seek every 0.5s from zero: a 10s film gets 20 seeks, 0 through 9.5, and never
            // seeks to the exact end.
            for (double t = 0; t < dur; t += 0.5)
            {
                cancel.ThrowIfCancellationRequested();
                // A failing seek is not judged here; the page error read after the sweep is.
                try { await r.SeekAsync(t, cancel); }
                catch (Exception e) when (e is InvalidOperationException or TimeoutException) { }
            }
            return await PageError(r, cancel); // a clean sweep can still conceal a seated death
        }
        finally { r?.Dispose(); }
    }

    /// <summary>The error the runtime recorded on the page, or null when there is none.</summary>
    public static async Task<string?> PageError(MotionRenderer page, CancellationToken cancel = default)
    {
        try
        {
            // The `|| ''` always yields a string, and empty means no error. A read that fails
            // counts as no error too, so only an error recorded on the page fails a film.
            var e = JsonSerializer.Deserialize<string>(await page.Evaluate("window.__mzError || ''", cancel)) ?? "";
            return e.Length > 0 ? e : null;
        }
        catch (Exception e) when (e is JsonException or TimeoutException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// Everything the runtime's own audits report about the film (its scene audit and the
    /// board's claim audit). Empty when nothing is reported or the page doesn't open.
    /// </summary>
    public static async Task<List<string>> Audit(string folder, CancellationToken cancel = default)
    {
        MotionRenderer? r = null;
        try
        {
            r = await Open(folder, cancel);
            return await Strings(r,
                "JSON.stringify((M.audit ? M.audit() : []).concat(M.board && M.board.claimAudit ? M.board.claimAudit() : []))",
                cancel);
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException) { return []; }
        finally { r?.Dispose(); }
    }

    /// <summary>Evaluate a script that returns an array of strings (JSON-encoded); empty entries
    /// are dropped and a failure gives an empty list.</summary>
    public static async Task<List<string>> Strings(MotionRenderer page, string script, CancellationToken cancel = default)
    {
        try
        {
            using var o = JsonDocument.Parse(await page.Evaluate(script, cancel));
            // A non-string result, such as null from the page, gives an empty list rather than an
            // exception.
            return o.RootElement.ValueKind != JsonValueKind.String ? []
                : (JsonSerializer.Deserialize<List<string>>(o.RootElement.GetString()!) ?? [])
                    .Where(s => !string.IsNullOrEmpty(s)).ToList();
        }
        catch (Exception e) when (e is JsonException or TimeoutException or InvalidOperationException) { return []; }
    }

    /// <summary>
    /// Act metadata straight from the runtime's scene list — id, start, duration, entry
    /// transition, background, stage, signature, whether body type is mounted, showpiece.
    /// </summary>
    public static async Task<List<SceneInfo>> Scenes(MotionRenderer page, CancellationToken cancel = default)
    {
        var list = new List<SceneInfo>();
        // One entry per scene: [id, start, dur, transition, bg, stage, signature, has body type, showpiece].
        try
        {
            // On live-UI films the type also mounts as .mz-ui elements.
            var prove = DirectorFlags.ShowcaseLiveUI ? ".bd, .mz-ui" : ".bd";
            // The script resets window.__mzPrev on every call. JSON.stringify makes the page
            // return a string, so the result is JSON inside a JSON string and needs two parses.
            using var o = JsonDocument.Parse(await page.Evaluate(
                "window.__mzPrev = new WeakMap(); JSON.stringify(M.scenes.map(s => [s.id, s.start, s.duration, s.transition || 'cut', s.bg || 'none', s.stage || '', s.signature || '', !!s.root.querySelector('" + prove + "'), s.showpiece || '']))",
                cancel));
            // Anything but a string, such as an undefined result, leaves the list empty.
            if (o.RootElement.ValueKind == JsonValueKind.String)
            {
                using var rows = JsonDocument.Parse(o.RootElement.GetString()!);
                foreach (var row in rows.RootElement.EnumerateArray())
                {
                    // Rows with fewer than 8 entries are dropped. The showpiece at index 8 is
                    // optional, and Str gives "" for it when absent.
                    if (row.GetArrayLength() >= 8)
                        list.Add(new SceneInfo(Str(0), row[1].GetDouble(), row[2].GetDouble(),
                            Str(3), Str(4), Str(5), Str(6), row[7].ValueKind == JsonValueKind.True, Str(8)));
                    // Any missing or non-string entry reads as "", never null.
                    string Str(int i) => row.GetArrayLength() > i && row[i].ValueKind == JsonValueKind.String
                        ? row[i].GetString() ?? "" : "";
                }
            }
        }
        catch (Exception e) when (e is JsonException or TimeoutException or InvalidOperationException
                                       or InvalidCastException) { }
        return list;
    }

    /// <summary>
    /// The film's own still grid: one frame per scene at its money beat (72% in, at least 1.1s,
    /// no later than 0.25s before its end), at most 24. With the reading audit on, also a frame
    /// just after each transitioned scene starts.
    /// </summary>
    public static async Task<StillSet> Stills(string folder, CancellationToken cancel = default)
    {
        // Open sits outside the try; if it throws there is no page to dispose.
        var page = await Open(folder, cancel);
        try
        {
            var scenes = await Scenes(page, cancel);
            // Money beat is 72% in, raised to 1.1s, then capped at 0.25s before the end, and the
            // cap wins. A 4s scene gives 2.88s; a 1s scene gives 0.75s, not 1.1s.
            var times = scenes.Select(s => s.Start + Math.Min(s.Dur - 0.25, Math.Max(1.1, s.Dur * 0.72))).ToList();
            if (times.Count == 0) // no scene list: evenly spaced grabs across the film
            {
                var dur = await page.DurationAsync(cancel);
                // The step is at least 1.5s and otherwise a sixteenth of the film. A 40s film
                // gives grabs at 0.8, 3.3, 5.8 and so on, about 16 of them; a 10s film gives 0.8
                // to 9.8 every 1.5s. A film of 0.8s or less gives no grabs.
                for (double t = 0.8; t < dur; t += Math.Max(1.5, dur / 16)) times.Add(t);
            }
            var frames = new List<(double Time, byte[] Px, int W, int H)>();
            // Only the per-scene or even-spaced grabs are capped at 24. Transition frames come on
            // top, so a set can hold up to 32 frames.
            foreach (var t in times.Take(24)) // stills are static boards, not motion references (budget)
            {
                var px = await page.FramePixelsAsync(t, cancel);
                frames.Add((t, px, page.OutWidth, page.OutHeight));
            }
            var mid = new HashSet<double>();
            if (DirectorFlags.ReadingAudit)
            {
                // Scenes starting at or before 0.1s have no incoming transition to catch. Each
                // frame is grabbed 0.12s after the cut point.
                foreach (var t in scenes.Where(s => s.Transition != "cut" && s.Start > 0.1)
                             .Select(s => s.Start + 0.12).Take(8))
                {             // transition moments: mid-dissolve ghosting must earn its way in here
                    frames.Add((t, await page.FramePixelsAsync(t, cancel), page.OutWidth, page.OutHeight));
                    mid.Add(t);
                }
                // Sorting interleaves transition frames by time. Mid keeps the very same doubles,
                // so StillBlocks can label them by exact lookup.
                frames.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            return new StillSet(frames, mid);
        }
        finally { page?.Dispose(); }
    }

    public sealed record StillSet(List<(double Time, byte[] Px, int W, int H)> Frames, HashSet<double> Mid);

    /// <summary>Build the content blocks for a chosen set of stills: text label + image per still.</summary>
    public static async Task<List<JsonObject>> StillBlocks(StillSet stills, int maxSide,
        string midLabel, Func<double, bool>? include = null)
    {
        var blocks = new List<JsonObject>();
        foreach (var f in stills.Frames)
        {
            // With no filter, every frame is included.
            if (include is not null && !include(f.Time)) continue;
            blocks.Add(ClaudeContent.Text(
                $"Frame at {f.Time.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}s" +
                (stills.Mid.Contains(f.Time) ? midLabel : "") + ":"));
            var img = await FilmImages.BlockAsync(f.Px, f.W, f.H, maxSide);
            // When no image block comes back, the label is still kept, so the text stays in time
            // order.
            if (img is not null) blocks.Add(img);
        }
        return blocks;
    }
}

/// <summary>
/// Which showcase layers this film plays with. Each flag switches one on; the design pass,
/// film agent and live UI each build on the one before.
/// </summary>
internal sealed record FilmMode(bool Showcase, bool Designer, bool DesignPass, bool FilmAgent, bool LiveUI)
{
    public static FilmMode Classic { get; } = new(false, false, false, false, false);

    public static FilmMode For(string folder)
    {
        var showcase = DirectorFlags.ShowcaseKit
                       && File.Exists(Path.Combine(folder, "motion", "showcase", "kit.js"));
        var designer = showcase && DirectorFlags.ShowcaseDesigner;
        var design = showcase && DirectorFlags.ShowcaseDesignPass;
        // Each layer needs the one before: live UI needs the film agent, the agent needs the
        // design pass, and all of them need the showcase kit on disk.
        var agent = design && DirectorFlags.ShowcaseFilmAgent;
        return new FilmMode(showcase, designer, design, agent, agent && DirectorFlags.ShowcaseLiveUI);
    }
}

internal static class FilmPage
{
    /// <summary>The showcase film effects that are switched on, as one script tag.</summary>
    public static string FxHead(FilmMode mode)
    {
        // A non-showcase page gets nothing added here.
        if (!mode.Showcase) return ""; // the classic contract stays untouched and byte-for-byte
        var flags = new List<string>();
        if (DirectorFlags.ShowcaseContinuity) flags.Add("continuity:true");
        if (DirectorFlags.ShowcaseStomp) flags.Add("stomp:true");
        if (DirectorFlags.ShowcaseWow3D) flags.Add("wow3d:true");
        // With no effect flag on, no script tag is emitted at all.
        return flags.Count == 0 ? "" : "<script>window.MZ_FX={" + string.Join(",", flags) + "}</script>";
    }

    public static string ShowcaseHead(string folder, FilmMode mode, bool film = true)
    {
        bool Has(string p) => File.Exists(Path.Combine(folder, p));
        var sb = new System.Text.StringBuilder();
        if (DirectorFlags.ShowcaseOptics) sb.Append("<script>window.MZ_OPTICS=true</script>");
        // layers.js loads when either showcase or optics is on.
        if (mode.Showcase || DirectorFlags.ShowcaseOptics)                    // optics layer alone is legacy-safe
            if (Has("motion/showcase/layers.js"))
                sb.Append("<script src=\"motion/showcase/layers.js\"></script>");
        if (!mode.Showcase) return sb.ToString();
        sb.Append("<script>window.MZ_SHOWCASE=true</script>");
        if (Has("motion/showcase/kit.css"))
            sb.Append("<link rel=\"stylesheet\" href=\"motion/showcase/kit.css\">");
        if (Has("motion/showcase/kit.js")) sb.Append("<script src=\"motion/showcase/kit.js\"></script>");
        if (Has("motion/showcase/shots.js")) sb.Append("<script src=\"motion/showcase/shots.js\"></script>");
        if (Has("motion/showcase/showpieces.js")) sb.Append("<script src=\"motion/showcase/showpieces.js\"></script>");
        // Pages built with film false never get the brand kit or the boards.
        if (film && Has("brandkit.js")) sb.Append("<script src=\"brandkit.js\"></script>");
        // The boards layer needs both its runtime script and the film's own boards file present.
        if (film && mode.DesignPass && Has("motion/showcase/boards.js") && Has("boards/boards.js"))
            sb.Append("<link rel=\"stylesheet\" href=\"boards/fonts.css\">" +
                      "<script src=\"motion/showcase/boards.js\"></script>");
        return sb.ToString();
    }

    public static void Write(FilmBrief b, MusicPlan music, string code, string folder, FilmMode mode,
        IReadOnlyList<double>? energy = null)
    {
        bool Has(string p) => File.Exists(Path.Combine(folder, p));
        Directory.CreateDirectory(folder);
        var canvasPath = Path.Combine(folder, "canvas.json");
        var head = ""; // canvas sizing and fix flags for the page head
        if (b.IsWide)
        {
            // A canvas.json left by an earlier non-wide film in this folder would keep its frame.
            if (File.Exists(canvasPath)) File.Delete(canvasPath);
        }
        else
        {
            // The casts truncate, so a width of 1080.9 is written as 1080, both in canvas.json and
            // in the page head.
            var cw = (int)b.CanvasWidth;
            var ch = (int)b.CanvasHeight;
            File.WriteAllText(canvasPath, "{\"width\": " + cw + ", \"height\": " + ch + "}");
            head = "<script>window.MZ_CANVAS={w:" + cw + ",h:" + ch + "}</script>" +
                   "<style>:root{--W:" + cw + "px;--H:" + ch + "px}</style>";
        }
        // These flags are appended after the canvas sizing, so they are set for wide films as
        // well.
        if (DirectorFlags.AutoFixes) head += "<script>window.MZ_AUTOFIX=true</script>";
        if (DirectorFlags.ReadingAudit) head += "<script>window.MZ_READING=true</script>";
        var light = b.Light
            ? "--bg:#F6F8FC;--bg-2:#EAF0FB;--text:#0A0F1C;--muted:rgba(10,15,28,.55);--surface-solid:#FFFFFF;--border:rgba(10,20,40,.08);"
            : "";
        // Order matters: every layer reads state off the stage BEFORE film.js starts cuing.
        var designScript = mode.Designer && Has("designs.js") ? "\n<script src=\"designs.js\"></script>" : "";
        var boardScript = mode.DesignPass && Has("boards/boards.js") ? "\n<script src=\"boards/boards.js\"></script>" : "";
        // Stomp reaches the schedule only on showcase films, matching the gate in FxHead.
        var schedule = music.ToScript(DirectorFlags.AudioReactive,
            mode.Showcase && DirectorFlags.ShowcaseStomp, energy);
        var html =
            "<!doctype html><html><head><meta charset=\"utf-8\"><link rel=\"stylesheet\" href=\"motion/runtime.css\">" + head + "\r\n" +
            "<style>:root{--accent:" + b.Accent + ";--accent-2:" + b.Accent2 + ";" + light + "}</style>\r\n" +
            FxHead(mode) +
            "<script src=\"motion/anime.min.js\"></script><script src=\"motion/runtime.js\"></script>" +
            ShowcaseHead(folder, mode) + "</head>\r\n" +
            // The audio schedule must land BEFORE the runtime arms live audio (input binding) or the
            // music bed (stage bed) — both run at DOMContentLoaded, so a script at the bottom of
            // <body> would reach them last and silently inert the whole audio-reactive layer.
            "<body><div id=\"stage\"></div>\r\n" +
            "<script>" + schedule + "</script>\r\n" +
            // ui.js/assets.js before the scene: live UI (M.ui) and film assets (M.assets).
            "<script src=\"ui.js\"></script>\r\n" +
            "<script src=\"assets.js\"></script>" + designScript + boardScript + "\r\n" +
            "<script src=\"film.js\"></script>\r\n<script>M.start()</script></body></html>";
        File.WriteAllText(Path.Combine(folder, "index.html"), html);
        File.WriteAllText(Path.Combine(folder, "film.js"), code);
        // Stubs give M.assets and M.ui a defined empty value, so index.html's script tags always
        // resolve. Files already present are kept.
        if (!Has("assets.js")) File.WriteAllText(Path.Combine(folder, "assets.js"), "M.assets = {};\n");
        if (!Has("ui.js")) File.WriteAllText(Path.Combine(folder, "ui.js"), "M.ui = {};\n");
    }

    /// <summary>Write (or refresh) the film folder's shared motion runtime layer.</summary>
    public static void InstallRuntime(string folder, bool keepExisting)
    {
        var motion = Path.Combine(folder, "motion");
        // keepExisting trusts the presence of runtime.js alone and does not look at the rest of
        // the folder.
        if (keepExisting && File.Exists(Path.Combine(motion, "runtime.js"))) return;
        var bundled = Path.Combine(AppContext.BaseDirectory, "Assets", "motion");
        if (!Directory.Exists(bundled)) throw new InvalidOperationException("Motion runtime missing from the app.");
        // Deleting first means files dropped from the bundled runtime don't linger from an earlier
        // install.
        if (Directory.Exists(motion)) Directory.Delete(motion, true);
        CopyDirectory(bundled, motion, name => name == "screens" && false);
    }

    private static void CopyDirectory(string from, string to, Func<string, bool> skip)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.EnumerateDirectories(from))
            if (!skip(Path.GetFileName(d))) CopyDirectory(d, Path.Combine(to, Path.GetFileName(d)), skip);
    }
}
