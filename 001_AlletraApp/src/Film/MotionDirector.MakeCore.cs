using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.Core;
using Alletra.Core.Film;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using NAudio.Wave;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using CanvasAlphaMode = Microsoft.Graphics.Canvas.CanvasAlphaMode;
using CanvasBitmap = Microsoft.Graphics.Canvas.CanvasBitmap;
using CanvasDevice = Microsoft.Graphics.Canvas.CanvasDevice;

namespace Alletra.App.Film;

public static partial class MotionDirector
{
    static async Task<Film> MakeCore(FilmBrief b, string folder, Func<string, Task<string>>? review, Action<string, string, double>? preview, Action<string> report, CancellationToken cancel)
    {
        var run = new Run();
        var key = ResumeKey(b);
        var resuming = FilmResume.CanResume(folder, key, "progress.json");
        if (!resuming && Directory.Exists(folder))
        {
            // A clean start — anything from an earlier run of this film is stale.
            Directory.Delete(folder, true);
        }
        Directory.CreateDirectory(folder);
        if (b.BrandId is not null) { File.WriteAllText(Path.Combine(folder, "brand-id"), b.BrandId); }
        var resume = new FilmResume(folder, key, "progress.json");
        var runLog = new RunLog(Path.Combine(folder, "run-log.txt"));
        if (resuming)
        {
            runLog.Note("RESUMING an interrupted run — finished steps: "
                + string.Join(", ", FilmResume.Order.Where(resume.Current.Steps.ContainsKey)));
            report("Picking up where the film left off…");
        }
        FilmPage.InstallRuntime(folder, resuming);

        if (DirectorFlags.PrivacyScrub)
        {
            b = await Scrubbed(b, Path.Combine(folder, "source"), report, runLog, cancel);
        }

        var lockFound = BrandLock.Find(b);
        if (lockFound is not null)
        {
            runLog.Note($"brand lock: {lockFound.Lock.Brand} — approved look from {lockFound.Lock.Source}");
            report($"Using your approved {lockFound.Lock.Brand} look…");
        }

        LockCoverage? lockCoverage = null;
        if (lockFound is not null)
        {
            lockCoverage = await Task.Run(() => BrandLockRuntime.Coverage(b, lockFound), cancel);
            LockCoverage.Save(lockCoverage, folder);
            runLog.Note($"brand lock coverage: {string.Join("\n  ", lockCoverage.Report)}");
        }

        File.WriteAllText(Path.Combine(folder, "film-brief.json"),
            JsonSerializer.Serialize(b, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));

        var mode = run.Mode = FilmMode.For(folder);
        runLog.Note($"switches: {DirectorFlags.Summary}");

        if (mode.Showcase)
        {
            report("Loading the showcase kit…");
            run.Catalog = await LoadCatalog(folder, mode, cancel);
        }
        var lean = mode.FilmAgent;
        var siteKit = mode.Showcase ? FilmServices.Studio.SiteKit(b.Url) : Task.FromResult<JsonObject?>(null);

        report("Listening to the music…");
        var music = await PlaceMusic(b, cancel);

        var voWords = new List<CaptionWord>();
        if (b.Voiceover is not null) { report("Listening to the voiceover…"); voWords = await Words(b.Voiceover, cancel); }

        var components = new List<JsonObject>();
        Task<List<JsonObject>>? liveUi = null;
        if (mode.LiveUI)
        {
            var kept = resuming ? ReadUi(folder) : new List<JsonObject>();
            if (kept.Count == 0 && b.Screenshots.Count + b.Assets.Count > 0)
            {
                report("Rebuilding your product UI as live components…");
            }
            liveUi = kept.Count > 0 ? Task.FromResult(kept) : RebuildLive(b, cancel);
            runLog.Note($"live UI: {(kept.Count > 0 ? $"resumed ({kept.Count} components kept)" : "screens rebuilt in parallel")}");
        }
        else
        {
            for (var i = 0; i < b.Screenshots.Count; i++)
            {
                report($"Rebuilding your product UI ({i + 1} of {b.Screenshots.Count})…");
                components.AddRange(await FilmServices.Studio.RebuildUi(b.Screenshots[i], i, b, null));
            }
        }
        components.AddRange(b.Captured.Select(c => new JsonObject { ["id"] = c.Id, ["description"] = c.Description, ["width"] = c.Width, ["height"] = c.Height, ["html"] = c.Html }));
        WriteUi(components, folder);

        var assetDir = Path.Combine(folder, "assets");
        Directory.CreateDirectory(assetDir);
        var assetJs = new System.Text.StringBuilder("M.assets = {\n");
        var assetList = new List<AssetInfo>();
        var screenModels = new Dictionary<string, List<JsonObject>>();
        if (!lean)
        {
            report("Mapping your product UI…");
        }
        var maps = new Dictionary<int, List<UiRegion>>();
        for (var i = 0; i < b.Assets.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            maps[i] = await FilmServices.Studio.MapRegions(b.Assets[i]);
        }
        if (!lean)
        {
            for (var i = 0; i < b.Assets.Count; i++)
            {
                components.AddRange(await FilmServices.Studio.RebuildUi(b.Assets[i], 100 + i, b, AssetId(b.Assets[i])));
            }
        }
        var models = new Dictionary<int, (List<JsonObject> Screens, JsonObject? Logical)>();
        async Task<(int, (List<JsonObject>, JsonObject?))> DesignProductScreens(int i) =>
            (i, await FilmServices.Studio.ScreenModels(b.Assets[i], maps.GetValueOrDefault(i) ?? new(), b.Product, run.Catalog.Item1,
                b.AssetNotes.GetValueOrDefault(b.Assets[i]), mode.Designer));
        if (mode.Showcase && b.Assets.Count > 0 && !lean)
        {
            report("Designing your product screens…");
            foreach (var (i, designed) in await Task.WhenAll(Enumerable.Range(0, b.Assets.Count).Select(DesignProductScreens)))
            {
                models[i] = designed;
            }
        }
        WriteUi(components, folder);
        for (var i = 0; i < b.Assets.Count; i++)
        {
            var src = b.Assets[i];
            var id = AssetId(src);
            try { File.Copy(src, Path.Combine(assetDir, Path.GetFileName(src)), true); } catch (IOException) { }
            var (assetW, assetH) = FilmImages.SizeOf(src);
            var regions = maps.GetValueOrDefault(i) ?? new List<UiRegion>();
            var regionJs = new JsonObject();
            foreach (var r in regions)
            {
                var entry = new JsonObject { ["box"] = new JsonArray(r.Box.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()), ["name"] = r.Name, ["role"] = r.Role };
                if (r.Bg is not null) { entry["bg"] = r.Bg; }
                if (r.Fg is not null) { entry["fg"] = r.Fg; }
                if (r.Text is not null) { entry["text"] = new JsonArray(r.Text.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()); }
                regionJs[r.Id] = entry;
            }
            assetJs.Append($"  \"{id}\": {{ src: \"assets/{Path.GetFileName(src)}\", width: {Math.Min(1500, assetW)}, pixelWidth: {assetW}, pixelHeight: {assetH}, regions: {regionJs.ToJsonString()} }},\n");
            var note = (b.AssetNotes.TryGetValue(src, out var n) ? "The user says this screen is: “" + n + "”. " : "")
                + string.Join("; ", regions.Select(r => $"{r.Id} ({r.Role} “{r.Name}”, {(int)r.Box[2]}×{(int)r.Box[3]}px)"));
            if (mode.Showcase && models.GetValueOrDefault(i).Screens is { Count: > 0 } built)
            {
                screenModels[id] = built;
                note += ScreenModels.Note(id, built);
            }
            assetList.Add(new AssetInfo(id, assetW, assetH, note));
        }
        assetJs.Append("};\n");
        if (b.Logo is not null && await WriteLogoPng(b.Logo, assetDir) is { } size)
        {
            assetJs.Append($"M.logo = \"assets/logo.png\"; M.logoSize = {{ width: {size.Item1}, height: {size.Item2} }};\n");
        }
        if (mode.Showcase && screenModels.Count > 0)
        {
            assetJs.Append(ScreenModels.Js(screenModels));
        }
        File.WriteAllText(Path.Combine(folder, "assets.js"), assetJs.ToString());

        if (mode.Showcase)
        {
            report("Reading your brand's design system…");
            run.BrandSummary = ShowcaseBrand.Make(b, await siteKit, models.Keys.OrderBy(k => k)
                .Select(k => models[k].Logical).Where(st => st is not null).Select(st => st!).ToList(), folder);
            if (mode.Designer && !lean)
            {
                if (ShowcaseDesignerCore.BrandIn(folder) is { } designerBrand
                    && ShowcaseDesignerCore.ConceptNeeds(b) is { Count: > 0 } conceptNeeds)
                {
                    report("Designing bespoke screens…");
                    run.Designs = await ShowcaseDesigner.DesignAll( conceptNeeds,
                        designerBrand, DesignContextOf(b, folder), report, cancel);
                }
            }
        }
        cancel.ThrowIfCancellationRequested();

        if (mode.DesignPass && resume.Valid("design") is { } keptBoards
            && keptBoards.TryGetValue("boardList", out var keptList) && keptList.Length > 0
            && File.Exists(Path.Combine(folder, "boards", "boards.js")))
        {
            run.BoardList = keptList;
            report("Keeping the designed boards from before…");
            runLog.Note("design pass: resumed (boards kept)");
        }
        else if (mode.DesignPass && lockFound is not null && lockCoverage is not null
            && ApprovedCount(lockFound, lockCoverage) > 0 && lockCoverage.DesignCount == 0)
        {
            // The look is approved and covers every moment — make zero design
            // calls and put the approved boards in.
            resume.Invalidate("design");
            report($"Using your approved {lockFound.Lock.Brand} boards…");
            run.BoardList = UseApproved(lockFound, lockCoverage, folder, "", true, runLog);
            if (run.BoardList.Length > 0)
            {
                resume.Finish("design", new[] { "boards/boards.js" },
                    new Dictionary<string, string> { ["boardList"] = run.BoardList });
            }
        }
        else if (mode.DesignPass && ShowcaseBrand.Read(folder) is { } sysNode
            && DesignPass is { } designPass)
        {
            resume.Invalidate("design");
            if (lockCoverage is not null) { runLog.Note(lockCoverage.Summary); report($"{lockCoverage.Summary}…"); }
            try
            {
                var beatFacts = $"{Inv(music.Grid.Bpm, "0")} BPM, beat {Inv(music.Grid.BeatLength, "0.000")}s, film {Inv(music.Length, "0.0")}s; " +
                    $"drops at {string.Join(", ", music.Drops.Select(d => Inv(d, "0.0") + "s"))}; " +
                    $"sections {string.Join(" | ", music.Sections.Select(s => $"{s.name} {Inv(s.start, "0.0")}–{Inv(s.end, "0.0")}s"))}";
                var pass = await designPass.Run(new DesignPassInput(b, folder, sysNode, beatFacts, "", true, "", true, 0, "", lockCoverage),
                    report, cancel);
                if (pass is not null && pass.Boards > 0)
                {
                    run.BoardList = pass.BoardList;
                    if (lockFound is not null)
                    {
                        run.BoardList = UseApproved(lockFound, lockCoverage, folder, run.BoardList, false, runLog);
                    }
                    resume.Finish("design", new[] { "boards/boards.js", "boards/plan.json" },
                        new Dictionary<string, string> { ["boardList"] = run.BoardList });
                    runLog.Note($"design pass: {pass.Boards} boards in {Inv(pass.Seconds, "0")}s");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                cancel.ThrowIfCancellationRequested();
                // The designed shots are a plus — a run that crashes without
                // them is a failed film, so say what happened and carry on.
                runLog.Note("design pass FAILED: " + e.Message);
                report("Designing the shots didn't work (" + e.Message + ") — making the film without designed boards…");
            }
        }
        if (run.BoardList.Length == 0 && mode.DesignPass && lockFound is not null
            && lockCoverage is not null && ApprovedCount(lockFound, lockCoverage) > 0)
        {
            run.BoardList = UseApproved(lockFound, lockCoverage, folder, "", true, runLog);
            if (run.BoardList.Length > 0)
            {
                resume.Finish("design", new[] { "boards/boards.js" },
                    new Dictionary<string, string> { ["boardList"] = run.BoardList });
            }
        }
        if (mode.FilmAgent && run.BoardList.Length == 0)
        {
            run.Mode = mode = mode with { FilmAgent = false, LiveUI = false, DesignPass = false };
            runLog.Note("no boards — the classic writer makes the film");
        }
        cancel.ThrowIfCancellationRequested();

        var voiceover = b.Voiceover;
        var voLines = new List<VoiceLine>();
        if (b.Voice is { } voice && b.Voiceover is null)
        {
            if (FilmServices.MakeVoiceover is null)
            {
                throw new InvalidOperationException("The AI voice isn't available on this PC yet. Pick a recording to use as the voiceover, or turn the voice off.");
            }
            if (resume.Valid("voiceover") is { } keptVo
                && keptVo.TryGetValue("file", out var keptVoFile) && keptVo.TryGetValue("lines", out var keptVoLines)
                && JsonSerializer.Deserialize<List<VoiceLine>>(keptVoLines, JsonOptions) is { } keptVoList)
            {
                voiceover = Path.Combine(folder, keptVoFile!);
                voLines = keptVoList;
                runLog.Note("voiceover: resumed");
            }
            else
            {
                (voiceover, voLines) = await FilmServices.MakeVoiceover(b.Script, b.Product, music.Length, voice, Path.Combine(folder, "voiceover"), report, cancel);
                var rel = Path.GetRelativePath(folder, voiceover).Replace('\\', '/');
                resume.Invalidate("film");
                resume.Finish("voiceover", new[] { rel },
                    new Dictionary<string, string> { ["file"] = rel, ["lines"] = JsonSerializer.Serialize(voLines, JsonOptions) });
            }
            report("Listening to the voiceover…");
            voWords = await Words(voiceover, cancel);
        }
        var voiceText = voLines.Count == 0 ? "" : VoiceLed(voLines);
        if (liveUi is not null)
        {
            var built = await liveUi;
            cancel.ThrowIfCancellationRequested();
            // Built screens first — they are what the ad assembles a design
            // from. Stock ships behind them as the palette library.
            var kit = new List<JsonObject>(built.Count + components.Count);
            kit.AddRange(built);
            kit.AddRange(components);
            components = kit;
            WriteUi(components, folder);
            runLog.Note($"live UI: {built.Count} components in ui.js");
        }
        var code = "";
        var agentMade = false;
        IReadOnlyList<double> energy = await Energy(music, cancel);
        if (resume.Valid("film") is not null && File.Exists(Path.Combine(folder, "film.js"))
            && File.ReadAllText(Path.Combine(folder, "film.js")) is { } keptFilm
            && keptFilm.Contains("M.scene")
            && await FilmChecks.Check(folder, cancel) is null)
        {
            code = keptFilm;
            agentMade = true;
            report("Keeping the animated film from before…");
            runLog.Note("film: resumed (film.js kept)");
        }
        else
        {
            resume.Invalidate("film");
        }
        string Context() =>
            $"{(string.IsNullOrWhiteSpace(b.Script) ? "" : b.Script + "\n")}" +
            $"{(string.IsNullOrWhiteSpace(b.Product) ? "" : "Product: " + b.Product + "\n")}" +
            $"{(string.IsNullOrWhiteSpace(b.Url) ? "" : "App: " + b.Url + "\n")}" +
            $"{(b.Features.Count == 0 ? "" : "Features: " + string.Join(", ", b.Features) + "\n")}" +
            $"{"Brand colors (use them): " + b.Accent + ", " + b.Accent2 + "\n"}" +
            $"{(DirectorFlags.PosterAndCaption ? "There is a separate writing pass for the final poster after you — just tell and show; do not put the slogan, the product line or the video url on screen." : "")}";
        if (!agentMade && mode.FilmAgent && run.BoardList.Length > 0)
        {
            try
            {
                FilmPage.Write(b, music, "// The film agent writes the film here.\n", folder, mode, energy);
                code = await FilmAgent.Run(new FilmAgentInput(
                    b, folder, music.Length, Context() + AssetText(assetList), voiceText, run.System(folder),
                    review is null ? null : u => review(u),
                    ""), report, cancel);
                agentMade = true;
                runLog.Note("film agent: done");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                cancel.ThrowIfCancellationRequested();
                runLog.Note("film agent FAILED: " + e.Message);
                report("Animating with the agent didn't work (" + e.Message + ") — writing the film the classic way…");
            }
        }
        if (agentMade)
        {
            for (var fix = 0; fix < 3; fix++)
            {
                var problem = await FilmChecks.Check(folder, cancel);
                if (problem is null) { break; }
                var ctx = Context() + AssetText(assetList) + voiceText;
                report($"Fixing a problem ({fix + 1})…");
                var fixedCode = await Fix(run, code, problem, b, ctx, "", cancel);
                if (KeepsContent(fixedCode, code, b))
                {
                    code = fixedCode;
                    FilmPage.Write(b, music, code, folder, mode, energy);
                }
            }
            var residual = await FilmChecks.Check(folder, cancel);
            if (residual is not null)
            {
                throw new InvalidOperationException("The film doesn't run: " + Truncate(residual, 300));
            }
        }
        else
        {
            code = await ClassicFilm(run, b, music, components, assetList, voWords, voLines,
                voiceText, review, folder, energy, report, cancel);
        }
        cancel.ThrowIfCancellationRequested();
        if (resume.Valid("film") is null)
        {
            resume.Finish("film", new[] { "film.js", "index.html" });
        }
        double? posterT = null;
        if (DirectorFlags.PosterAndCaption)
        {
            if (resume.Valid("poster") is { } keptPoster)
            {
                if (keptPoster.TryGetValue("t", out var keptPosterT)
                    && double.TryParse(keptPosterT, NumberStyles.Float, CultureInfo.InvariantCulture, out var keptT))
                {
                    posterT = keptT;
                }
            }
            else
            {
                posterT = await PosterAndCaption(run, folder, b, cancel);
                resume.Finish("poster", new[] { "film.js" },
                    posterT is { } pt ? new Dictionary<string, string> { ["t"] = pt.ToString(CultureInfo.InvariantCulture) } : new());
            }
        }
        preview?.Invoke(Path.Combine(folder, "index.html"), music.File, music.Offset);

        report("Rendering…");
        var quality = FilmQuality.Current;
        runLog.Note($"render: {quality.Fps} fps, scale {Inv(quality.Scale, "0.#")}, {(quality.Hevc ? "hevc" : "h264")}, optics {quality.Optics}");
        var video = Path.Combine(folder, "film.mp4");
        if (resume.Valid("render") is null || resume.Valid("mix") is null)
        {
            await RenderFilm(folder, video, quality, music, voiceover, voWords, posterT,
                t => report($"Rendering… {(int)(t * 100)}%"), cancel);
            resume.Finish("render", new[] { "film.mp4", "film.js", "index.html" });
            report("Mixing sound…");
            resume.Finish("mix", new[] { "film.mp4" });
        }
        resume.Complete();
        runLog.Step("Done");
        return new Film(folder, video);
    }
}
