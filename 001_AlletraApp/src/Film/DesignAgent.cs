/*
 * Runs a model-driven design pass for a film and turns its output into a DesignOutcome. Run lays
 * out a boards folder under the input folder: screenshots in src/, gold boards in inputs/gold/,
 * site captures in inputs/site/, the logo and support files. It writes brief.md, then either
 * restores a cached design, keyed by a hash of everything that shapes it, or drives DeskLoop for
 * up to two passes. During the loop, OnTool turns tool calls into progress messages and
 * bookkeeping, Gate feeds back the storyboard review and pending work, and Custom serves render
 * through RenderTool, which logs each render with LogRender. One DesignGate.Desk instance is
 * shared by these callbacks, StoryboardGate and the closing stats, and every planned board is then
 * rendered again to final stills.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>The studio's creative director at a computer. It reads the brief and the product's real screenshots, writes its
/// own system and boards, renders each shot to real frames with DesignBoards.RenderAsync, looks at its own work (gold boards
/// at its elbow), and returns a DesignOutcome for the compiler. The boards stay in the output folder.</summary>
internal static class DesignAgent
{
    /// <summary>Part of the design cache key: bump it whenever the rules the agent's desk is built from change, so stale
    /// designs are never reused.</summary>
    public const string Version = "agent-2";

    /// <summary>Appended to the agent's instructions: the desk's tool names, and which instructions they stand in for.</summary>
    public const string ApiDeskNote = "\r\n\r\nON THIS DESK THE TOOLS ARE: list_inputs, view_image(path), read_file(path), write_file(path, content), edit_file(path, old,\r\n" +
                                      "new), render(shot, states) — it returns the PNGs directly — and finish(summary). Use them wherever the instructions say Read,\r\n" +
                                      "Write, Edit, Glob or ./render.sh. Paths are relative to the desk.";

    /// <summary>
    /// Formats with no decimals in the invariant culture, so the value is rounded to a whole
    /// number, e.g. 23.0 gives "23" whatever the machine's locale.
    /// </summary>
    private static string Inv(double v) => v.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>The desk's file tools (DeskLoop) plus render: the model renders and looks at a shot's frames in one step —
    /// renders are recorded in renders/log.jsonl and returned inline for the model to judge.</summary>
    private static JsonArray Tools()
    {
        // The file tools come first; render is added to them below.
        var tools = DeskLoop.FileTools();
        // Only shot is required in the schema; states is an optional array of strings that
        // RenderTool falls back from when it is empty.
        var render = DeskLoop.Tool("render",
            "Renders shot-<shot>.js for the given states (default: the plan's states) and returns the PNGs (also saved in renders/) plus the automatic checks. Use shot \"kit\" for the UI-kit specimen.",
            new JsonObject { ["shot"] = new JsonObject { ["type"] = "string" },
                             ["states"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } } },
            new[] { "shot" });
        // keep finish last
        var finish = tools[^1];
        // Removes finish from the end of the list so that render can be added ahead of it.
        tools.RemoveAt(tools.Count - 1);
        tools.Add(render);
        tools.Add(finish);
        return tools;
    }

    /// <summary>
    /// A per-user cache folder under LocalApplicationData; Run keeps each design under
    /// agent/&lt;key&gt; inside it.
    /// </summary>
    private static string CacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "DesignPass");

    private static string Read(string dir, string file)
    {
        // A missing file or folder raises FileNotFoundException or DirectoryNotFoundException,
        // both IOExceptions, so an absent file reads as "" and callers treat "" as "not there".
        // Other exceptions, such as access errors, still propagate.
        try { return File.ReadAllText(Path.Combine(dir, file)); } catch (IOException) { return ""; }
    }

    /// <summary>Append a RenderEvent to the boards' render log (renders/log.jsonl) — one line per render.</summary>
    public static void LogRender(string boards, string id, BoardRender r, bool viewed)
    {
        // The hash covers the shot's JS and CSS joined by a \x1 separator, so renders of unchanged
        // source share a hash; Run later counts distinct hashes per shot as its rounds. The
        // runtime error is cut to 200 characters and listed before the automatic issues, and
        // Viewed is null rather than false when not viewed.
        var evt = new DesignGate.RenderEvent
        {
            Id = id, Hash = DesignPassRules.Hash(Read(boards, $"shot-{id}.js") + "\x1" + Read(boards, $"shot-{id}.css")),
            Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
            Errors = (r.Error.Length > 0 ? new[] { "runtime error: " + (r.Error.Length > 200 ? r.Error[..200] : r.Error) } : Array.Empty<string>())
                .Concat(r.Issues).ToList(),
            Viewed = viewed ? true : null,
        };
        // A failure to write the log is swallowed, so logging never stops a render from being
        // returned.
        try
        {
            // The renders folder is created first because AppendAllText doesn't create missing
            // directories.
            Directory.CreateDirectory(Path.Combine(boards, "renders"));
            File.AppendAllText(Path.Combine(boards, "renders", "log.jsonl"), DesignGate.LogLine(evt) + "\n");
        }
        catch (IOException) { }
    }

    /// <summary>The director's review of the storyboard (plan.json — no board needed): a StoryboardReview writes a verdict,
    /// and its notes go back to the desk as the follow-up (at most two rounds). Null when the review is off, already done,
    /// the desk keeps existing boards, or there is no plan yet.</summary>
    private static async Task<string?> StoryboardGate(string dir, DesignGate.Desk desk, Action<string> progress, CancellationToken cancel)
    {
        // Returns null while any kept boards exist, so a refinement that keeps existing boards
        // never reopens the storyboard.
        if (!DirectorFlags.ShowcaseStoryboardReview || desk.StoryboardDone || desk.Keep.Count > 0) return null;
        DesignPlan? plan = null;
        // A missing plan.json raises an IOException, which leaves plan null and skips the review.
        try { plan = DesignPassRules.ParsePlan(File.ReadAllText(Path.Combine(dir, "plan.json"))); } catch (IOException) { }
        if (plan == null || plan.Shots.Count == 0) return null;
        // The round counter is raised before the review, so the first review is round 1.
        int round = ++desk.StoryboardRounds;
        progress("Reviewing the storyboard…");
        var verdict = await StoryboardReview.Review(dir, round, cancel);
        // Example: round 1 not approved returns follow-up notes and leaves StoryboardDone false;
        // the next call is round 2, which marks it done whatever the verdict, so there are at most
        // two reviews.
        if (verdict == null) { desk.StoryboardDone = true; return null; } // review unavailable: don't keep asking
        if (verdict.Approved || round >= 2) desk.StoryboardDone = true;   // approved or out of attempts
        return DesignGate.StoryboardFollowUp(verdict, round);
    }

    /// <summary>The extra instructions for a brand whose look is locked: reuse or extend the approved system and boards.</summary>
    private static string LockedInstructions(ResolvedLock? locked, LockCoverage? coverage) =>
        locked == null ? "" :
        "\n\nTHIS BRAND'S LOOK IS LOCKED (brief.md \"LOCKED BRAND LOOK\"; everything approved is in inputs/lock/). direction.json and direction.md on your desk ARE the locked motion language — read them, don't rewrite them (write understanding.md and " +
        $"plan.json as usual; skip creative direction). {(BrandLock.Read(locked, "system.css").Length == 0 ? "Build system.css/js FROM the approved boards and sources in inputs/lock/ (same stage, window material, type, colours) — not a new look." : "system.css/js on your desk are the approved board system: extend them, never restyle them.")} " +
        $"{(coverage != null ? $"COVERAGE (brief.md): design exactly the {coverage.DesignCount} shot{(coverage.DesignCount == 1 ? "" : "s")} under DESIGN NEW — new features and new screenshots, in the locked look — and nothing the approved boards already show. " : "")}" +
        $"{(BrandLock.ApprovedBoards(locked).Count == 0 ? "Reuse the approved boards (inputs/lock/shot-*.js, inputs/lock/boards/*.png, inputs/lock/source/) for every shot they cover — copy and adapt them; design new boards only where none fits, in the same system." : "The approved boards are ALREADY in the film as compiled boards (brief.md lists their approved-… ids; key frames in inputs/lock/boards/): don't plan, copy or re-design those shots — plan.json lists only the shots none of them shows, designed in the same system.")} " +
        "Look at inputs/lock/stills/ first: every board must look like that film. Every product shot is a designed board in this system — never a raw screenshot on its own.";

    /// <summary>
    /// Returns the finished design. The order is: lay out the desk and write brief.md, restore the
    /// cache or run the agent, restore a locked direction, require a plan, render every board again
    /// to final stills, then record history and stats.
    /// </summary>
    public static async Task<DesignOutcome> Run(DesignPassInput input, Action<string> progress, CancellationToken cancel)
    {
        var start = DateTime.UtcNow;
        var brief = input.Brief;
        // A non-empty Delta marks a refinement of an existing desk rather than a fresh design.
        bool delta = input.Delta.Length > 0;
        // A refinement gets a fixed budget of 100 turns and 25 minutes; a fresh pass takes both
        // from DesignGate using MaxShots.
        int maxTurns = delta ? 100 : DesignGate.MaxTurns(input.MaxShots);                                         // a refinement is small; a fresh pass scales with the shot plan
        double minutes = delta ? 25 : DesignGate.Minutes(input.MaxShots, DirectorFlags.ShowcaseStoryboardReview);
        // The desk is <film folder>/boards, and RenderTool derives the film folder back from this
        // path.
        var dir = Path.Combine(input.Folder, "boards");
        // the full desk layout up front
        Directory.CreateDirectory(Path.Combine(dir, "src"));
        // The gold and renders folders are created up front so later copies and logs can write
        // into them directly.
        Directory.CreateDirectory(Path.Combine(dir, "inputs", "gold"));
        Directory.CreateDirectory(Path.Combine(dir, "renders"));
        // Screenshots are copied by file name only, and an existing copy is never overwritten, so
        // of two screenshots sharing a name the first one wins.
        var shots = DesignPassRules.Screenshots(brief);
        foreach (var s in shots)
        {
            var to = Path.Combine(dir, "src", Path.GetFileName(s));
            if (!File.Exists(to)) try { File.Copy(s, to); } catch (IOException) { }
        }
        // the product's logo beside the screenshots: the user's, else the locked look's
        (int, int)? logoSize = null;
        // The brief's own logo is preferred; the locked look's logo.png is used only when the
        // brief has none.
        var locked = BrandLock.Find(brief);
        string? lockedLogo = locked != null && File.Exists(Path.Combine(locked.Folder, "logo.png")) ? Path.Combine(locked.Folder, "logo.png") : null;
        var logoSrc = brief.Logo ?? lockedLogo;
        // The logo is copied, overwriting any earlier one, only if SizeOf reports a positive
        // width. Otherwise logoSize stays null and brief.md tells the agent no logo was provided.
        if (logoSrc != null && File.Exists(logoSrc) && FilmImages.SizeOf(logoSrc) is var sz && sz.Item1 > 0)
            try { File.Copy(logoSrc, Path.Combine(dir, "logo.png"), true); logoSize = sz; } catch (IOException) { }

        // The support files are written with the logo size, or null when there is no logo.
        DesignBoards.WriteSupport(dir, input.Folder, input.Brand, logoSize);
        // The gold boards are found in the film folder; each is copied by file name into
        // inputs/gold/ and never overwritten. The same list is later passed to the board critic.
        var golds = DesignBoards.GoldBoards(input.Folder);
        foreach (var (_, gp) in golds)
        {
            var goldCopy = Path.Combine(dir, "inputs", "gold", Path.GetFileName(gp));
            if (!File.Exists(goldCopy)) try { File.Copy(gp, goldCopy); } catch (IOException) { }
        }

        var siteDir = Path.Combine(dir, "inputs", "site");
        // Site screenshots already on the desk are reused in ordinal name order; new captures are
        // taken only when none exist and the brief has a URL.
        var siteShots = Directory.Exists(siteDir)
            ? Directory.EnumerateFiles(siteDir, "*.png").Select(Path.GetFileName).OfType<string>().OrderBy(x => x, StringComparer.Ordinal).ToList()
            : new List<string>();
        if (siteShots.Count == 0 && brief.Url.Length > 0)
        {
            progress("Looking at your website…");
            siteShots = await SiteShots.CaptureAsync(brief.Url, siteDir, 3, cancel);
        }
        var packs = StyleHistoryStore.Load();
        // A summary of the studio's recent films for this product, which brief.md asks the agent
        // to vary from.
        string history = StyleHistory.Summary(packs, brief.Product);
        // Effects passed in with the input take precedence; the catalogue is built only when none
        // were given.
        string effects = input.Effects.Length > 0 ? input.Effects
            : await DesignBoards.EffectCatalogAsync(input.Folder, cancel);
        // Takes up to 12 entries of the brand's voice array, each in curly quotes. A missing or
        // non-array voice gives "", which brief.md shows as "-".
        string voice = string.Join(", ", (input.Brand["voice"] as JsonArray)?.Select(v => $"“{v}”").Take(12) ?? Enumerable.Empty<string>());

        // The locked brand's desk payload and its brief coverage.
        var root = locked == null ? "" : BrandLock.PrepareDesk(locked, dir, input.Folder);
        // Coverage passed in with the input is used as given; it is computed from the brief only
        // when absent.
        var coverage = locked == null ? null : input.Coverage ?? BrandLockRuntime.Coverage(brief, locked);
        // brief.md is assembled as sections: brief, brand kit, voice, logo, website, music,
        // optional input log, effect catalogue, recent films, then the lock's payload and coverage
        // when present. Its exact text is part of the cache key.
        var brief_md =
            $"# Brief\r\n{DesignPassRules.BriefText(brief, shots)}\r\n\r\n# Brand kit (window.BRAND in brand.js)\r\n{ShowcaseBrand.Summary(input.Brand)}\r\n" +
            $"Brand voice (its own words): {(voice.Length == 0 ? "-" : voice)}\r\n" +
            $"Logo: {(logoSize.HasValue ? $"logo.png ({logoSize.Value.Item1}×{logoSize.Value.Item2}) — the ONLY logo you may use" : "none provided — logo() sets the product name in the display font; never draw a mark")}" +
            $"\r\n\r\n# The product's website (its own marketing visual language)\r\n{(siteShots.Count == 0 ? "(not available — derive the stage from the product's UI and brand kit)" : string.Join(", ", siteShots.Select(s => "inputs/site/" + s)) + " — Read them: the film's stage system (backgrounds, light, texture, type surfaces) should feel like THIS product's own site.")}" +
            $"\r\n\r\n# Music\r\n{(input.MusicText.Length == 0 ? "unknown — assume a mid-tempo launch track" : input.MusicText)}\r\n{(input.InputLog.Length == 0 ? "" : "\n# The recording's input log\n" + input.InputLog)}\r\n\r\n# Effect catalogue (the motion engine's presets)\r\n{effects}\r\n\r\n# The studio's recent films (vary from them)\r\n{(history.Length == 0 ? "(none yet)" : history)}\r\n{(root.Length == 0 ? "" : "\n" + root)}\r\n{(coverage == null ? "" : "\n" + coverage.DesignText)}";
        // brief.md is rewritten on every run, including refinements and cache hits.
        File.WriteAllText(Path.Combine(dir, "brief.md"), brief_md);

        // The run's cache: everything that shapes a design's files. Deltas edit an existing desk, so they aren't served from it.
        string key = DesignPassRules.Hash(string.Join("\x1", new[] { Version, input.MaxShots.ToString(CultureInfo.InvariantCulture), brief_md, DesignPromptTexts.DesignAgentSystem,
            ShowcaseBrand.Js(input.Brand), string.Join(",", shots.Select(s => $"{Path.GetFileName(s)}:{new FileInfo(s).Length}")) }));
        // The key hashes Version, MaxShots, brief.md, the system prompt, the brand JS and each
        // screenshot's name and byte length. A change to any of these gives a new cache folder
        // instead of reusing an old design.
        var cache = Path.Combine(CacheRoot, "agent", key);

        // The desk's files a cache keeps: the design outputs plus the shot boards and their CSS.
        var outputs = new[] { "understanding.md", "direction.md", "direction.json", "plan.json", "system.css", "system.js", "notes.md" };
        // Only the listed outputs and files starting with "shot-" (boards, CSS, the kit) move
        // between the desk and the cache.
        bool KeepFile(string f) => outputs.Contains(f) || f.StartsWith("shot-", StringComparison.Ordinal);

        (int, int, double, string)? stats = null;
        // desk stays null on a cache hit. The callbacks and stats that dereference it with ! run
        // only in the agent branch.
        DesignGate.Desk? desk = null;
        // A cache hit needs UseCache, a non-refinement run and a cached plan.json. It overwrites
        // the desk's files and leaves stats null, so no run-log line is written.
        if (input.UseCache && !delta && File.Exists(Path.Combine(cache, "plan.json")))
        {
            foreach (var f in Directory.EnumerateFiles(cache).Where(f => KeepFile(Path.GetFileName(f))))
            {
                var to = Path.Combine(dir, Path.GetFileName(f));
                try { File.Copy(f, to, true); } catch (IOException) { }
            }
        }
        else
        {
            progress("Understanding your product…");
            // A fresh Desk per run holds the state shared by OnTool, Gate, StoryboardGate and the
            // closing stats.
            desk = new DesignGate.Desk();
            // For a refinement, Keep is the set of planned shot ids that already have shot-<id>.js
            // on the desk. A non-empty Keep also switches off the storyboard gate.
            if (delta)
                // a refinement keeps the planned shots that already have a board
                if (DesignPassRules.ParsePlan(Read(dir, "plan.json")) is { } priorPlan)
                    desk.Keep = priorPlan.Shots.Select(s => s.Id).Where(id => File.Exists(Path.Combine(dir, $"shot-{id}.js"))).ToHashSet();

            // The stated budget leaves headroom below the real limits, e.g. 25 minutes and 100
            // turns are told as "about 23 minutes and 90 tool calls". MaxShots of zero or less
            // means no test-run limit.
            string firstMsg =
                $"Design the boards for this film. Your working folder holds everything: brief.md (start there), src/ " +
                $"(the product's real screenshots: {string.Join(", ", shots.Select(Path.GetFileName))}), inputs/gold/ (gold boards: the craft bar), brand.js, fonts.css" +
                $"{(logoSize.HasValue ? ", logo.png" : "")} and the render tool. You have about {Inv(minutes - 2)} minutes and " +
                $"{maxTurns - 10} tool calls. Work through the process in your instructions and end with DONE." +
                $"{(DirectorFlags.ShowcaseStoryboardReview ? "\n\nSTORYBOARD FIRST: write understanding.md, direction.md/json and plan.json, then reply PLANNED and stop — an executive\r\n" +
                $"creative director reviews the storyboard against the studio's gold films before any board is designed. Design boards only\r\n" +
                $"after the storyboard is signed off. The bar: a story with a turn and a payoff (not a feature list), every claim followed by\r\n" +
                $"the product DOING it, rhythm on the music (type beats 2–3 beats, proofs 4–9), words that move, one unmistakable wow on the\r\n" +
                $"drop, concept visuals for abstract lines, camera and carried objects linking shots. Brand restraint shapes the look, never\r\n" +
                $"lowers the energy." : "")}{LockedInstructions(locked, coverage)}" +
                (input.MaxShots <= 0 ? "" : $"\n\nTHIS IS A SHORT TEST RUN: keep understanding.md and direction.md short (≤ 40 lines each); plan.json lists only the " +
                    $"{(coverage == null ? $"{input.MaxShots} strongest product shot{(input.MaxShots == 1 ? "" : "s")} (the features that best prove the launch)" : $"{input.MaxShots} new shot{(input.MaxShots == 1 ? "" : "s")} from DESIGN NEW in brief.md (the first ones when it lists more)")}" +
                    ", START and END. Still build and verify the UI kit first." +
                    (locked == null ? "" : " Locked brand: approved boards that fit are reused as they are (they don't count against the limit), so no scene of the test cut is left without a board in the locked system."));
            // The opening message is text followed by the product's screenshots as images.
            var firstContent = new JsonArray { ClaudeContent.Text(firstMsg) };
            if (delta)
            {
                // a refinement opens with the change it was asked for instead
                var baseContent = new JsonArray { ClaudeContent.Text(
                    "This desk already holds a finished design pass for this film (understanding.md, direction.md/json, plan.json, the UI kit system.css/js and shot-*.js boards). " +
                    $"DON'T redesign the existing boards. Do only this, under your current instructions: {input.Delta}\r\n" +
                    $"Read brief.md, direction.json and plan.json first. You have about {Inv(minutes - 2)} minutes and " +
                    $"{maxTurns - 10} tool calls. New boards still get the draft + 2 render → look → fix rounds. End with DONE.") };
                // A refinement replaces the opening text with the requested change; the
                // screenshots below are still appended after it.
                firstContent = baseContent;
            }
            // the product's real screens, as images
            foreach (var s in shots.Take(delta ? 3 : 8))
            {
                firstContent.Add(ClaudeContent.Text("src/" + Path.GetFileName(s) + (brief.AssetNotes.TryGetValue(s, out var note) ? " — “" + note + "”" : "") + ":"));
                if (await FilmImages.BlockAsync(s, 1568) is JsonObject img) firstContent.Add(img);
            }
            // The time budget counts from the start of Run, so the desk setup before this point
            // also uses it.
            var maxSeconds = minutes * 60;
            int turnsSoFar = 0;
            var system = DesignPromptTexts.DesignAgentSystem + ApiDeskNote;
            (string Text, int Turns, bool Stopped) run = ("", 0, false);
            for (int pass = 0; pass < 2; pass++)  // a second pass resumes the desk when it still has something to attend to
            {
                var left = maxSeconds - (DateTime.UtcNow - start).TotalSeconds;
                // No pass starts with 240 seconds or less left, or once maxTurns - 12 turns are
                // used; e.g. with 100 turns, a second pass is skipped after 88.
                if (left <= 240 || turnsSoFar >= maxTurns - 12) break;
                var content = firstContent;
                if (pass > 0)
                {
                    // between rounds, does the desk have anything new to attend to? None → the design stands
                    var next = DesignGate.Pending(dir, desk, start, maxSeconds, turnsSoFar, maxTurns);
                    // A null from Pending means nothing is left to attend to, so the design stands
                    // and no second pass runs.
                    if (next == null) break;
                    // A second pass starts a fresh conversation, so it tells the agent the desk is
                    // already written and passes on what Pending reported.
                    content = new JsonArray { ClaudeContent.Text("You are resuming a design session at this desk: understanding.md, direction.md/json, plan.json, the UI kit (system.css/js) and shot-*.js are already written — read them first, keep them, and continue.\n\n" + next) };
                    progress("Refining the shots…");
                }
                // Each pass gets only the turns and seconds still left in the run.
                var result = await DeskLoop.RunAsync(new DeskLoop.Options
                {
                    Claude = FilmServices.Claude, System = system, Tools = Tools(), Dir = dir,
                    MaxTurns = maxTurns - turnsSoFar, Seconds = left, Purpose = "designAgent",
                    OnTool = (name, args) =>
                    {
                        // Accepts either a file_path or a path argument, and normalises forward
                        // slashes before taking the file name.
                        var path = args["file_path"]?.ToString() ?? args["path"]?.ToString() ?? "";
                        var file = Path.GetFileName(path.Replace('/', Path.DirectorySeparatorChar));
                        var cmd = args["command"]?.ToString() ?? "";
                        string? msg = null;
                        if (name is "Write" or "Edit")
                        {
                            if (file.StartsWith("understanding", StringComparison.Ordinal)) msg = "Understanding your product…";
                            else if (file.StartsWith("direction", StringComparison.Ordinal)) msg = "Choosing this film's motion language…";
                            else if (file == "plan.json") msg = "Planning the shots…";
                            else if (file.StartsWith("system.", StringComparison.Ordinal) || file.StartsWith("shot-kit", StringComparison.Ordinal)) msg = "Building your product's UI kit…";
                            else if (file.StartsWith("shot-", StringComparison.Ordinal))
                            {
                                // "shot-hero.js" or "shot-hero.css" both give id "hero". Ids join
                                // desk.Shots in order of first write, so n follows write order,
                                // not plan order.
                                var id = file[5..].Split('.')[0];
                                if (!desk!.Shots.Contains(id)) desk.Shots.Add(id);
                                // The total is read from plan.json only once, the first time it is
                                // needed, and stays 0 while there is no plan.
                                if (desk.Total == 0 && DesignPassRules.ParsePlan(Read(dir, "plan.json")) is { } plan) desk.Total = plan.Shots.Count;
                                int n = desk.Shots.IndexOf(id) + 1;
                                msg = desk.Total > 0 ? (desk.FollowUps > 0 ? $"Refining shot {n} of {desk.Total}…" : $"Designing shot {n} of {desk.Total}…") : $"Designing shot {n}…";
                            }
                        }
                        else if (name == "Read" && path.Contains("inputs/gold/", StringComparison.Ordinal)) desk!.GoldViews.Add(file);
                        // self-checking: every frame the desk reads back from renders/ (its own work, not the final stills)
                        else if (name == "Read" && path.Contains("renders/", StringComparison.Ordinal) && file.EndsWith(".png", StringComparison.Ordinal) && !file.StartsWith("final-", StringComparison.Ordinal))
                        {
                            // "hero-start.png" gives stem "hero-start", cut at the last '-', so
                            // the read time is recorded under "hero". Stems with no '-' or only a
                            // leading one are skipped.
                            if (file[..^4] is var stem && stem.LastIndexOf('-') is var cut && cut > 0)
                                (desk!.Views.TryGetValue(stem[..cut], out var times) ? times : desk.Views[stem[..cut]] = new()).Add(
                                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
                        }
                        // a render through render.sh: the shot id is its argument
                        else if (name == "Bash" && cmd.Contains("render.sh", StringComparison.Ordinal))
                        {
                            // "./render.sh hero start" splits to " hero start", and the first
                            // token "hero" is the shot id; a command with nothing after render.sh
                            // gives "".
                            var id = cmd.Split("render.sh").Last().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                            if (id == "kit") msg = "Checking the UI kit against your screens…";
                            else if (System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9_-]+$"))
                            {
                                if (desk!.Total == 0 && DesignPassRules.ParsePlan(Read(dir, "plan.json")) is { } plan) desk.Total = plan.Shots.Count;
                                // n is 0 for an id never written, which falls back to the "Looking
                                // at <id>…" message.
                                int n = desk.Shots.IndexOf(id) + 1;
                                msg = n > 0 && desk.Total > 0 ? (desk.FollowUps > 0 ? $"Refining shot {n} of {desk.Total}…" : $"Looking at shot {n} of {desk.Total}…") : $"Looking at {id}…";
                            }
                        }
                        // Tool calls that match no case send no progress message.
                        if (msg != null) progress(msg);
                    },
                    Gate = async turns =>
                    {
                        // the storyboard review first, then anything else the desk still has to attend to
                        var notes = await StoryboardGate(dir, desk!, progress, cancel);
                        // Storyboard notes take precedence; pending work is checked only after the
                        // storyboard needs nothing more.
                        if (notes != null) return notes;
                        // The turns used in this pass are added to the earlier passes' total, so
                        // Pending sees the whole run's turn count.
                        var pending = DesignGate.Pending(dir, desk!, start, maxSeconds, turnsSoFar + turns, maxTurns);
                        if (pending == null) return null;
                        progress("Refining the shots…");
                        return pending;
                    },
                    Custom = async (name, a) =>
                    {
                        // the render tool: views inline and records the log
                        if (name != "render") return null;
                        // A missing shot argument gives id "", which RenderTool answers with its
                        // no-board message.
                        var id = a["shot"]?.ToString() ?? "";
                        // Empty or null state entries are dropped; an empty list makes RenderTool
                        // use the plan's states.
                        var states = (a["states"] as JsonArray)?.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0).ToList() ?? new List<string>();
                        return await RenderTool(dir, id, states, cancel);
                    },
                    Image = p => FilmImages.Block(p, 1568),
                    Cancel = cancel
                }, content);
                // turnsSoFar accumulates across passes and feeds both the next pass's limits and
                // the stats.
                turnsSoFar += result.Turns;
                // Replies from both passes are joined with a newline; Stopped comes from the
                // latest pass and ends the loop.
                run = (run.Text + (run.Text.Length == 0 ? "" : "\n") + result.Text, turnsSoFar, result.Stopped);
                if (result.Stopped) break;
            }
            // Cancellation throws here, before the stats and the cache write, so a cancelled run
            // is never cached.
            cancel.ThrowIfCancellationRequested();
            // For each planned shot, the rounds string pairs its id with the first value
            // DesignGate.Rounds returns from the render log and the times its frames were looked
            // at.
            var finalLog = DesignGate.ParseLog(Read(dir, Path.Combine("renders", "log.jsonl")));
            var cachedPlan = DesignPassRules.ParsePlan(Read(dir, "plan.json"));
            var rounds = string.Join(", ", (cachedPlan?.Shots ?? new List<DesignShot>()).Select(s =>
                $"{s.Id} {DesignGate.Rounds(s.Id, finalLog, desk!.Views.GetValueOrDefault(s.Id) ?? new List<double>()).Item1}"));
            // Stats are turns, follow-ups, elapsed seconds and the per-shot rounds string, written
            // to the run log at the end of Run.
            stats = (run.Turns, desk.FollowUps, (DateTime.UtcNow - start).TotalSeconds, rounds);
            try
            {
                // A cache-write IOException is swallowed, so the design is still returned when the
                // cache can't be written.
                Directory.CreateDirectory(cache);
                foreach (var f in Directory.EnumerateFiles(dir).Where(f => KeepFile(Path.GetFileName(f))))
                    File.Copy(f, Path.Combine(cache, Path.GetFileName(f)), true);
                File.WriteAllText(Path.Combine(cache, "agent-reply.txt"), run.Text);
            }
            catch (IOException) { }
        }

        // Runs after both the cache and the agent path, so a locked brand's direction files are
        // restored even if the agent rewrote them.
        if (locked != null) BrandLock.RestoreDirection(locked, dir);
        // Whether restored or designed, the run must leave a plan with at least one shot;
        // otherwise Run throws.
        if (DesignPassRules.ParsePlan(Read(dir, "plan.json")) is not { Shots.Count: > 0 } shotPlan)
            throw new InvalidOperationException("The designer didn't produce a shot plan.");
        // Shots are numbered 1, 2, 3… in plan order, whatever their ids.
        for (int i = 0; i < shotPlan.Shots.Count; i++) shotPlan.Shots[i].N = i + 1;
        string understanding = Read(dir, "understanding.md"), direction = Read(dir, "direction.md"), directionJson = Read(dir, "direction.json");
        // The final renders of every board; the board critic scores them only when ALLETRA_BOARD_CRITIC is set.
        progress("Reviewing the boards…");
        // The critic runs only when the variable is exactly "1".
        bool runCritic = Environment.GetEnvironmentVariable("ALLETRA_BOARD_CRITIC") == "1";
        // The log is read once, before the final renders; those renders are not logged, so they
        // don't change the round counts.
        var renderLog = DesignGate.ParseLog(Read(dir, Path.Combine("renders", "log.jsonl")));
        var boards = new List<DesignBoard>();
        var stills = new Dictionary<string, List<(string name, string path)>>();
        // Only planned shots with a board file are rendered; a shot whose render yields no images
        // is absent from both boards and stills.
        foreach (var shot in shotPlan.Shots.Where(s => File.Exists(Path.Combine(dir, $"shot-{s.Id}.js"))))
        {
            cancel.ThrowIfCancellationRequested();
            var r = await DesignBoards.RenderAsync(shot, input.Folder, cancel);
            if (r?.Images == null || r.Images.Count == 0) continue;
            var shown = new List<(string, string)>();
            // Images are paired with captures by index, up to the shorter of the two lists.
            for (int ci = 0; ci < r.Images.Count && ci < r.Captures.Count; ci++)
            {
                // The final- prefix keeps these stills out of the self-check view tracking in
                // OnTool.
                var stillPath = Path.Combine(dir, "renders", $"final-{shot.Id}-{r.Captures[ci].Name}.png");
                File.WriteAllBytes(stillPath, r.Images[ci]);
                shown.Add((r.Captures[ci].Name, stillPath));
            }
            stills[shot.Id] = shown;
            // The default review has no scores, a mean of 0, a passing gate and no verdict, so
            // with the critic off a board's Gate depends only on its issues.
            var review = (new Dictionary<string, int>(), 0.0, true, "");
            if (runCritic)
            {
                // The critic compares against the screenshots the shot lists in Screens, matched
                // by file name, or the first two screenshots when none match.
                var changed = shots.Where(s => (shot.Screens ?? new List<string>()).Contains(Path.GetFileName(s))).ToList();
                var rv = await BoardCritic.RunAsync(shot, r.Images, changed.Count == 0 ? shots.Take(2).ToList() : changed, golds, r.Issues,
                    cancel);
                review = (rv.Item1, rv.Item2, rv.Item3, rv.Item5);
            }
            // Example: three logged renders where the JS changed once between them give 2 distinct
            // hashes, so 2 rounds.
            int rounds = renderLog.Where(e => e.Id == shot.Id).Select(e => e.Hash).Distinct().Count();
            // Unlike the log, which puts the runtime error first, the issues here list render
            // issues first, then the shortened runtime error; Key is left empty.
            boards.Add(new DesignBoard
            {
                Shot = shot, Js = Read(dir, $"shot-{shot.Id}.js"), Css = Read(dir, $"shot-{shot.Id}.css"),
                Captures = r.Captures, Scores = review.Item1, Mean = review.Item2,
                Gate = review.Item3 && r.Issues.Count == 0, Rounds = rounds,
                Issues = r.Issues.Concat(r.Error.Length > 0 ? new[] { "runtime error: " + (r.Error.Length > 200 ? r.Error[..200] : r.Error) } : Array.Empty<string>()).ToList(),
                Verdict = review.Item4, Key = ""
            });
        }
        // The style history is recorded only when RecordStyle is set.
        if (input.RecordStyle) StyleHistoryStore.Record(brief.Product, directionJson, shotPlan);
        // stats is null on a cache hit, so only runs of the agent append a line to run-log.txt.
        if (stats is { } st)
        {
            var line = $"design agent: {st.Item1} tool calls, {st.Item2} follow-ups, {st.Item3:0}s · looked-at versions per board: {st.Item4}\n";
            try { File.AppendAllText(Path.Combine(input.Folder, "run-log.txt"), line); } catch (IOException) { }
        }
        // Seconds covers the whole run, including setup and the final renders.
        return new DesignOutcome
        {
            Understanding = understanding, Plan = shotPlan, Direction = direction, DirectionJson = directionJson,
            SystemCss = Read(dir, "system.css"), SystemJs = Read(dir, "system.js"), SystemNotes = Read(dir, "notes.md"),
            Boards = boards, Stills = stills, Seconds = (DateTime.UtcNow - start).TotalSeconds
        };
    }

    /// <summary>The desk's render tool: renders shot-<id>.js for the given states (default: the plan's states), records a
    /// RenderEvent in renders/log.jsonl, and returns the frames as content blocks followed by the automatic checks.</summary>
    private static async Task<List<JsonObject>> RenderTool(string boards, string id, List<string> states, CancellationToken cancel)
    {
        // The trailing separator is trimmed so GetDirectoryName returns the film folder, e.g.
        // ".../film/boards/" gives ".../film".
        var folder = Path.GetDirectoryName(boards.TrimEnd(Path.DirectorySeparatorChar))!;
        // the plan's shot, restricted to the requested states — unknown shots still render as start
        var shot = new DesignShot { Id = id };
        // The plan's shot for this id is used when one exists; otherwise a bare shot with only the
        // id is rendered.
        if (DesignPassRules.ParsePlan(Read(boards, "plan.json")) is { } plan && plan.Shots.FirstOrDefault(s => s.Id == id) is { } p) shot = p;
        // Requested states replace the plan's states for this render.
        if (states.Count > 0) shot.States = states.Select(s => new DesignStatePlan { Name = s }).ToList();
        // A shot with no states at all renders a single "start" state.
        if (shot.States.Count == 0) shot.States = new() { new DesignStatePlan { Name = "start" } };
        // A missing board gets a text reply instead of a render and nothing is logged.
        if (!File.Exists(Path.Combine(boards, $"shot-{id}.js"))) return new() { ClaudeContent.Text($"No shot-{id}.js.") };
        var r = await DesignBoards.RenderAsync(shot, folder, cancel);
        // A null render result is also answered with text and is not logged.
        if (r == null) return new() { ClaudeContent.Text($"The page didn't render.") };
        // Every successful render through the tool is logged with viewed set, since its frames go
        // straight back to the model.
        LogRender(boards, id, r, true);
        var output = new List<JsonObject>();
        // Runtime errors come before the frames so they are the first thing the model reads.
        if (r.Error.Length > 0) output.Add(ClaudeContent.Text("ERRORS:\n" + r.Error));
        for (int k = 0; k < r.Images.Count && k < r.Captures.Count; k++)
        {
            // each frame both ways: saved as renders/<shot>-<state>.png and returned as an image block
            var name = $"renders/{id}-{r.Captures[k].Name}.png";
            // Saved as <id>-<state>.png, overwriting the previous render of the same state.
            var micro = Path.Combine(boards, "renders", $"{id}-{r.Captures[k].Name}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(micro)!);
            await File.WriteAllBytesAsync(micro, r.Images[k], cancel);
            output.Add(ClaudeContent.Text(name + ":"));
            // When BlockFromPngAsync returns null, only the frame's label is added.
            if (await FilmImages.BlockFromPngAsync(r.Images[k], 1600) is { } img) output.Add(img);
        }
        // The automatic checks come after all frames, as the last block of the reply.
        output.Add(ClaudeContent.Text(DesignBoards.ChecksText(r)));
        return output;
    }
}
