/*
 * Drives a model tool loop (DeskLoop) in the film folder until film.js passes the check. Run
 * writes film-brief.md, then adds Bash, check and frames tools to the file tools. All three are
 * answered in-process by Check and Frames; nothing is run in a shell. Frames records the scenes
 * the model has viewed in a `looked` set that lasts the whole run, and Check demands that every
 * non-skip scene was viewed. An outer loop sends the desk back with Check's problems, or with up
 * to two creative-review notes. All runs share 150 turns and one hour. The result is film.js.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using Alletra.App.Render.Motion;
using Alletra.Core;
using Alletra.Core.Film;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.Graphics.DirectX;
using Windows.Storage.Streams;

namespace Alletra.App.Film;

/// <summary>The animation desk (FilmAgentSystem): the model writes film.js, runs ./check.sh and ./frames.sh, and finishes only when clean.</summary>
internal static class FilmAgent
{
    public static Task<List<SceneInfo>> Scenes(MotionRenderer r, CancellationToken cancel) => FilmChecks.Scenes(r, cancel);

    public static bool IsSkip(string id) => RuleScene.IsSkip(id);

    /// <summary>A contact sheet's file name under previews/, e.g. sheet-qa-142233.png.</summary>
    public static string SheetName(string kind) =>
        $"sheet-{kind}-{DateTime.Now.ToString("HHmmssfff", CultureInfo.InvariantCulture)}.png";

    /// <summary>Runs the desk to a film that passes the check; its film.js.</summary>
    public static async Task<string> Run(FilmAgentInput input, Action<string> report, CancellationToken cancel)
    {
        var dir = input.Folder;
        // Read returns "" on any IO failure, so a missing file reads as empty.
        string Read(string name) { try { return File.ReadAllText(Path.Combine(dir, name)); } catch (IOException) { return ""; } }
        // The target length is written with two invariant decimals, so 12.5 appears as "12.50s".
        File.WriteAllText(Path.Combine(dir, "film-brief.md"),
            $"# Film brief\n\nTarget length: exactly {input.Length.ToString("0.00", CultureInfo.InvariantCulture)}s\n\n{input.BriefText}\n\n{input.Voice}\n\n" +
            $"# Boards\n{Read(Path.Combine("boards", "list.txt"))}\n");
        // Scene ids the model has viewed through frames; "*" means it viewed every scene with
        // `all`.
        var looked = new HashSet<string>();
        bool reviewed = false;
        var bash = DeskLoop.Tool("Bash", "Runs ./check.sh or ./frames.sh <spec> (scene:<id> · all · cuts · qa · times like 3.2,7.85).",
            DeskLoop.Props(("command", "string")), "command");
        var check = DeskLoop.Tool("check", "What ./check.sh prints.", new JsonObject());
        var frames = DeskLoop.Tool("frames", "What ./frames.sh <spec> prints, with the sheet image.", DeskLoop.Props(("spec", "string")), "spec");
        var tools = DeskLoop.FileTools();
        // Each tool is inserted before the list's last entry, so the file tools' final tool stays
        // last and bash, check and frames keep their order ahead of it.
        foreach (var tool in new[] { bash, check, frames }) tools.Insert(tools.Count - 1, tool);
        report("Animating the film…");
        var start = DateTime.UtcNow;
        // turns adds up the turns of every desk run, for the shared budget; reviews counts
        // creative reviews given.
        int turns = 0, reviews = 0;
        // Gate adds earlier runs' turns to the current count. A rerun after 100 turns therefore
        // gets 50 more before the stop message, and any run stops an hour after start.
        var desk = new DeskLoop.Options
        {
            Claude = FilmServices.Claude, Dir = dir, Tools = tools, Purpose = "filmAgent", MaxTurns = 150, Seconds = 3600,
            System = input.System + "\n\n" + FilmPromptTexts.FilmAgentSystem + "\n" + FilmPrompts.FilmAgentSwitches(),
            Image = p => FilmImages.Block(p, 1568),
            Cancel = cancel,
            // The desk's returns after the gate or a review share its 150 turns and its hour.
            Gate = turn => Task.FromResult(turns + turn > 150 || DateTime.UtcNow > start.AddHours(1) ? "(the desk clock ran out)" : null),
            Custom = async (name, a) =>
            {
                // A missing path argument reads as "".
                var path = a["path"]?.ToString() ?? "";
                // Only the first write of shots.md, and only when a storyboard callback exists, is
                // intercepted here. Later writes fall through and return null like any other
                // non-desk tool.
                if (name == "write_file" && path == "shots.md" && input.Storyboard is { } storyboard && !reviewed)
                {
                    // The shot list is shown for review once, before any animation is written.
                    File.WriteAllText(Path.Combine(dir, "shots.md"), a["content"]?.ToString() ?? "");
                    report("Writing the shot list…");
                    // The callback receives the file as written to disk, and reviewed is set only
                    // after the callback finishes.
                    await storyboard(Read("shots.md"));
                    reviewed = true;
                    return [ClaudeContent.Text("ok — shots.md is written and signed off; now write film.js")];
                }
                if (name == "finish")
                {
                    // finish is let through (null) only when Check is clean; otherwise the model
                    // gets the gate's problems and keeps working.
                    var (clean, text) = await Check(dir, input.Length, looked, cancel);
                    return clean ? null : [ClaudeContent.Text("You can't finish yet — the gate isn't met:\n" + text)];
                }
                if (name is not ("Bash" or "check" or "frames")) return null;
                // check and frames map to the same command strings as Bash, so all three share one
                // path. frames with no spec becomes "./frames.sh", an empty spec, which prints the
                // usage line.
                var command = (name == "check" ? "./check.sh" : name == "frames" ? "./frames.sh " + a["spec"] : a["command"]?.ToString() ?? "").Trim();
                // This is an ordinal prefix match, so anything after ./check.sh is ignored and the
                // check runs as usual.
                if (command.StartsWith("./check.sh", StringComparison.Ordinal))
                {
                    report("Checking the cut…");
                    return [ClaudeContent.Text((await Check(dir, input.Length, looked, cancel)).Text)];
                }
                if (command.StartsWith("./frames.sh", StringComparison.Ordinal))
                {
                    report("Watching the film…");
                    // Everything after the script name, trimmed, becomes the frames spec.
                    return await Frames(dir, command["./frames.sh".Length..].Trim(), looked, cancel);
                }
                return [ClaudeContent.Text("DENIED: Bash runs only ./check.sh and ./frames.sh")];
            },
        };
        // The test text is appended only when it is non-empty.
        var ask = "Your desk is ready: start with film-brief.md." + (input.Test.Length > 0 ? "\n\n" + input.Test : "");
        DeskLoop.Result result;
        while (true)
        {
            result = await DeskLoop.RunAsync(desk, [ClaudeContent.Text(ask)]);
            turns += result.Turns;
            // THE GATE: a desk that ends itself, with finish or a DONE reply, runs the check and goes back with its problems;
            // finish has already passed the same check inside the desk.
            if (result.Stopped && !result.Text.Contains("DONE", StringComparison.Ordinal)) break;
            // The pair (true, "") skips a second check for a desk that did not stop itself.
            var (clean, problems) = result.Stopped ? await Check(dir, input.Length, looked, cancel) : (true, "");
            // The desk reruns with its files untouched, and the problems become its next opening
            // message.
            if (!clean) ask = "Back at your desk, film.js as you left it. You can't finish yet — the gate isn't met:\n" + problems;
            else if (DirectorFlags.ShowcaseFinishToBar && reviews < 2 && await Review(dir, cancel) is { } notes)
                ask = $"Back at your desk, film.js as you left it. CREATIVE REVIEW {++reviews} of 2 — the cut doesn't hold up yet. Address these notes, most important first, then check again:\n" + notes;
            else break;
        }
        var code = Read("film.js");
        // A stopped desk whose film.js has no M.scene( call throws with the desk's last text. A
        // desk that did not stop returns whatever film.js holds, even "".
        if (result.Stopped && !code.Contains("M.scene(", StringComparison.Ordinal))
            throw new InvalidOperationException(result.Text);
        return code;
    }

    /// <summary>./check.sh: whether the film is clean, and what it found with the scene table.</summary>
    static async Task<(bool Clean, string Text)> Check(string dir, double length, HashSet<string> looked, CancellationToken cancel)
    {
        // A runtime error returns at once: no audit, length check, scene table or look rule.
        if (await FilmChecks.Check(dir, cancel) is { } broken) return (false, "RUNTIME ERROR: " + broken);
        var issues = await FilmChecks.Audit(dir, cancel);
        List<SceneInfo> scenes;
        using (var r = await FilmChecks.Open(dir, cancel))
        {
            scenes = await Scenes(r, cancel);
            // The total is the latest scene end. Scenes at (0, 4) and (4, 3.5) give 7.5 s, which
            // must be within 0.05 s of the target.
            double total = scenes.Count == 0 ? 0 : scenes.Max(s => s.Start + s.Dur);
            // Inserted at the front, so the length problem heads the list.
            if (Math.Abs(total - length) > 0.05) issues.Insert(0, $"the film is {Inv(total)}s — the target is exactly {Inv(length)}s");
            if (DirectorFlags.ShowcaseEnergy)
            {
                // The energy scan reuses the renderer that is already open, before the using block
                // disposes it.
                var (_, samples) = await Scan(r, total, cancel);
                issues.AddRange(await EnergyLines(r, dir, samples, total, cancel));
            }
        }
        if (FrameQA.On && await FrameQA.Run(dir, cancel) is { } qa) issues.AddRange(FrameQa.Problems(qa));
        // A viewing of `all` ("*") waives the per-scene look rule; skip scenes are always exempt
        // from it.
        if (!looked.Contains("*"))
            foreach (var s in scenes.Where(s => !IsSkip(s.Id) && !looked.Contains(s.Id)))
                issues.Add($"you never looked at scene “{s.Id}” — ./frames.sh scene:{s.Id}");
        var table = string.Join("\n", scenes.Select(s => $"  {s.Id}  {Inv(s.Start)}  {Inv(s.Dur)}  {s.Transition}  {s.Stage}{(s.Signature.Length > 0 ? "  signature " + s.Signature : "")}{(s.Showpiece.Length > 0 ? "  showpiece " + s.Showpiece : "")}"));
        // The check is clean only when no issue of any kind was found. The scene table is appended
        // in both cases.
        return (issues.Count == 0, (issues.Count == 0 ? "CLEAN" : "PROBLEMS:\n- " + string.Join("\n- ", issues)) +
            "\n\nscenes (id, start, duration, transition, stage):\n" + table);
    }

    /// <summary>The creative review: a frame of every scene beside the studio's gold, to a director with fresh eyes; their notes when the cut doesn't hold up, else null.</summary>
    static async Task<string?> Review(string dir, CancellationToken cancel)
    {
        // A fresh empty set is passed, so frames rendered for the review never count as the model
        // having looked.
        var content = await Frames(dir, "all", [], cancel);
        foreach (var (name, path) in DesignBoards.GoldBoards(dir)) { content.Add(ClaudeContent.Text("GOLD " + name)); content.Add(await FilmImages.BlockAsync(path, 1024)); }
        content.Add(ClaudeContent.Text("Does this cut hold up next to the studio's best film (GOLD) for a top brand's launch? Reply with JSON only: " +
            "{\"holdsUp\": true or false, \"engagement\": 1-10, \"craft\": 1-10, \"notes\": [\"the changes it needs, most important first\"]}"));
        string reply;
        try { reply = await FilmServices.Claude.SendAsync("You are the creative director of a launch-film studio, watching a finished cut with fresh eyes.", content, maxTokens: 4000, purpose: "filmReview", cancel: cancel); }
        catch (Exception e) when (e is ClaudeFailure or FallbackFailure or HttpRequestException) { return null; }
        // Notes come back only when holdsUp is an explicit boolean false; a missing or unreadable
        // reply gives null. If the notes array is missing, the result is a bare "- ".
        return CopilotBrain.ReadObject(reply) is { } o && o["holdsUp"] is JsonValue h && h.TryGetValue<bool>(out var holds) && !holds
            ? "- " + string.Join("\n- ", (o["notes"] as JsonArray ?? []).Select(n => n?.ToString())) : null;
    }

    /// <summary>./frames.sh: renders the asked frames into one contact sheet under previews/ and shows it.</summary>
    static async Task<List<JsonObject>> Frames(string dir, string spec, HashSet<string> looked, CancellationToken cancel)
    {
        Directory.CreateDirectory(Path.Combine(dir, "previews"));
        // qa renders no frames itself; it returns the frame scan's text and, when there is one,
        // its sheet.
        if (spec == "qa")
        {
            if (await FrameQA.Run(dir, cancel) is not { } rep) return [ClaudeContent.Text("The frame scan didn't run.")];
            var (text, png) = await FrameQA.Sheet(dir, rep, cancel);
            return png is null ? [ClaudeContent.Text(text ?? "")] : [ClaudeContent.Text(text ?? ""), ClaudeContent.Image(png, "image/png")];
        }
        using var r = await FilmChecks.Open(dir, cancel);
        var scenes = await Scenes(r, cancel);
        var times = new List<double>();
        // The id must match exactly. An unknown id falls through to the time list, where it parses
        // to nothing and produces the usage line.
        if (spec.StartsWith("scene:", StringComparison.Ordinal) && scenes.FindIndex(s => s.Id == spec[6..]) is var i and >= 0)
        {
            var s = scenes[i];
            // Five frames inside the scene plus one just past the cut. For start 4 and duration 2
            // that is 4.04, 4.5, 5, 5.5 and 5.95, plus 6.2 when a next scene starts at 6.
            times.AddRange(new[] { 0.02, 0.25, 0.5, 0.75 }.Select(f => s.Start + s.Dur * f));
            times.Add(s.Start + s.Dur - 0.05);
            if (i + 1 < scenes.Count) times.Add(scenes[i + 1].Start + 0.2);
            looked.Add(s.Id);
        }
        else if (spec == "all") { times.AddRange(scenes.Select(s => s.Start + s.Dur * 0.6)); looked.Add("*"); }
        else if (spec == "cuts") times.AddRange(scenes.Skip(1).SelectMany(s => new[] { s.Start - 0.1, s.Start + 0.15 }));
        else times.AddRange(spec.Split(',').Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : -1).Where(t => t >= 0));
        if (times.Count == 0) return [ClaudeContent.Text("usage: ./frames.sh scene:<id> | all | cuts | qa | 3.2,7.85")];
        var cells = new List<(string Label, byte[] Bgra, int W, int H)>();
        // At most the first 24 times are rendered.
        foreach (var t in times.Take(24))
        {
            // Scenes are matched on a half-open range. A time past every scene, or in a gap, gets
            // an empty scene name.
            var scene = scenes.FirstOrDefault(s => t >= s.Start && t < s.Start + s.Dur)?.Id ?? "";
            cells.Add(($"{Inv(t)}s · {scene}", await r.FramePixelsAsync(t, cancel), r.OutWidth, r.OutHeight));
        }
        var sheet = await ContactSheet(cells);
        // The sheet's kind is the part before ':' with commas turned to '-'. "scene:intro" gives
        // "scene"; "3.2,7.85" gives "3.2-7.85".
        var name = SheetName(spec.Split(':')[0].Replace(',', '-'));
        await File.WriteAllBytesAsync(Path.Combine(dir, "previews", name), sheet, cancel);
        return [ClaudeContent.Text($"wrote previews/{name} ({cells.Count} frames)"), ClaudeContent.Image(sheet, "image/png")];
    }

    /// <summary>The frames in a grid of three columns, each 640 wide under its label, as a PNG.</summary>
    public static async Task<byte[]> ContactSheet(List<(string Label, byte[] Bgra, int W, int H)> cells)
    {
        const int Cols = 3, Width = 640, Label = 28;
        // Cell height comes from the first frame's aspect ratio at 640 wide; 1920×1080 gives 360.
        // Every cell uses that height. Math.Max guards against a zero width.
        int height = cells.Count == 0 ? 360 : (int)Math.Round(Width * (double)cells[0].H / Math.Max(1, cells[0].W));
        // Rows are rounded up: 7 cells need 3 rows. An empty list still gets one black row.
        int rows = Math.Max(1, (cells.Count + Cols - 1) / Cols);
        var device = CanvasDevice.GetSharedDevice();
        // At 96 DPI, drawing units equal pixels, so the sheet is exactly 1920 wide.
        using var target = new CanvasRenderTarget(device, Cols * Width, rows * (height + Label), 96);
        using (var ds = target.CreateDrawingSession())
        {
            ds.Clear(Windows.UI.Color.FromArgb(255, 0, 0, 0));
            using var format = new CanvasTextFormat { FontSize = 16 };
            for (int i = 0; i < cells.Count; i++)
            {
                var (label, px, w, h) = cells[i];
                // Cells fill rows left to right. Cell 4 sits at x 640 in the second row, at y =
                // height + 28.
                float x = i % Cols * Width, y = i / Cols * (height + Label);
                // The frame bytes are read as BGRA, matching FramePixelsAsync's output.
                using var frame = CanvasBitmap.CreateFromBytes(device, px, w, h, DirectXPixelFormat.B8G8R8A8UIntNormalized);
                ds.DrawImage(frame, new Windows.Foundation.Rect(x, y + Label, Width, height));
                ds.DrawText(label, x + 8, y + 4, Windows.UI.Color.FromArgb(255, 255, 255, 255), format);
            }
        }
        using var stream = new InMemoryRandomAccessStream();
        await target.SaveAsync(stream, CanvasBitmapFileFormat.Png);
        // The encoded PNG is copied out of the stream into an array of the stream's size.
        var png = new byte[stream.Size];
        stream.Seek(0);
        await stream.ReadAsync(png.AsBuffer(), (uint)png.Length, InputStreamOptions.None);
        return png;
    }

    /// <summary>The film sampled every 0.1 s: each sample's share of moving pixels against the one before.</summary>
    public static async Task<(List<SceneInfo> Scenes, List<(double At, double Mot)> Samples)> Scan(MotionRenderer r, double total, CancellationToken cancel)
    {
        var samples = new List<(double At, double Mot)>();
        byte[]? previous = null;
        // Frames are shrunk to 192×108 grey before comparing. The first sample has no previous
        // frame, so its motion is 0.
        for (double t = 0; t < total; t += 0.1)
        {
            var gray = FilmFrames.Gray(await r.FramePixelsAsync(t, cancel), r.OutWidth, r.OutHeight, 192, 108);
            samples.Add((t, previous is null ? 0 : MotionQa.Moving(previous, gray)));
            previous = gray;
        }
        return (await Scenes(r, cancel), samples);
    }

    /// <summary>The energy findings: scenes that stand still, runs of plain cuts, and type that only fades.</summary>
    public static async Task<List<string>> EnergyLines(MotionRenderer r, string folder, List<(double At, double Mot)> samples, double total, CancellationToken cancel)
    {
        // Skip scenes are left out of the energy findings.
        var scenes = (await Scenes(r, cancel)).Where(s => !IsSkip(s.Id))
            .Select(s => MotionQa.Scene(s.Id, s.Start, s.Dur, s.Transition, samples)).ToList();
        // Without a film.js, the cut and type rules run on "".
        var code = File.Exists(Path.Combine(folder, "film.js")) ? File.ReadAllText(Path.Combine(folder, "film.js")) : "";
        var lines = new List<string>();
        foreach (var s in scenes)
        {
            // A scene that is live under half the time is flagged with its still share: Live 0.3
            // reads "still 70%".
            if (s.Live < 0.5) lines.Add($"scene “{s.Id}” is still {Inv((1 - s.Live) * 100)}% of the time — keep it moving in space");
            // Mid-film only: the first and last seconds may settle.
            if (s.Frozen > 1.0 && s.FrozenAt > 1 && s.FrozenAt < total - 1.5) lines.Add($"scene “{s.Id}” stands still for {Inv(s.Frozen)}s from {Inv(s.FrozenAt)}s");
        }
        var (_, run, _) = MotionQa.CutFacts(scenes, code);
        // Only the run of plain cuts is used; three in a row is enough to flag.
        if (run >= 3) lines.Add($"{run} plain cuts in a row — carry something across a cut or use a transition");
        lines.AddRange(MotionQa.Problems(code));
        return lines;
    }

    /// <summary>
    /// Up to two invariant decimals with no trailing zeros: 7.5 gives "7.5" and 3.456 gives "3.46".
    /// </summary>
    static string Inv(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
