using Alletra.App.Render.Motion;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Alletra.App.Film;

/// <summary>
/// Brand-lock work that needs the renderer or the imaging stack: picture decoding and thumbnails, capture of the
/// approved boards, film profiles and the gold check.
/// </summary>
internal static class BrandLockRuntime
{
    public static void Install() => Alletra.Core.Film.BrandLock.ReadUi = MotionDirector.ReadUi;

    /// <summary>Decode to BGRA8 (optionally downscaled to <paramref name="width"/>), premultiplied, top-left. Null if it can't be decoded.</summary>
    public static async Task<(byte[] Bgra, int W, int H)?> DecodeAsync(string path, int? width = null)
    {
        try
        {
            using var ras = new InMemoryRandomAccessStream();
            await ras.WriteAsync((await File.ReadAllBytesAsync(path)).AsBuffer());
            ras.Seek(0);
            var dec = await BitmapDecoder.CreateAsync(ras);
            var w = width is int v && v < (int)dec.PixelWidth ? (uint)v : dec.PixelWidth;
            var h = (uint)Math.Max(1, Math.Round(dec.PixelHeight * (w / (double)dec.PixelWidth)));
            // Fant, not Linear/Cubic: character-by-character animated text must not shift tone as the phrase changes.
            var tx = w != dec.PixelWidth ? new BitmapTransform { ScaledWidth = w, ScaledHeight = h, InterpolationMode = BitmapInterpolationMode.Fant }
                                         : new BitmapTransform();
            return ((await dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, tx,
                ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage)).DetachPixelData(), (int)w, (int)h);
        }
        catch (Exception ex) when (ex is IOException or COMException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    static byte[] Rgba(byte[] bgra)
    {
        var o = new byte[bgra.Length];
        for (var i = 0; i + 3 < bgra.Length; i += 4) { o[i] = bgra[i + 2]; o[i + 1] = bgra[i + 1]; o[i + 2] = bgra[i]; o[i + 3] = bgra[i + 3]; }
        return o;
    }

    /// <summary>A picture as a 64x36 grayscale thumbnail, each cell the mean of a sparse sample of its pixels, together
    /// with the picture's aspect ratio. Null if it can't be decoded or is smaller than 2x2.</summary>
    public static Alletra.Core.Film.PictureThumb? Thumbnail(string path)
    {
        var d = Task.Run(() => DecodeAsync(path)).GetAwaiter().GetResult();
        if (d is null || d.Value.W < 2 || d.Value.H < 2) return null;
        const int cw = 64, ch = 36;                                    // 16:9
        var px = new byte[cw * ch];
        for (var cy = 0; cy < ch; cy++) for (var cx = 0; cx < cw; cx++)
        {
            var x0 = cx * d.Value.W / cw; var x1 = Math.Max(x0 + 1, (cx + 1) * d.Value.W / cw);
            var y0 = cy * d.Value.H / ch; var y1 = Math.Max(y0 + 1, (cy + 1) * d.Value.H / ch);
            double s = 0; var n = 0;
            for (var y = y0; y < y1 && y < d.Value.H; y += Math.Max(1, (y1 - y0) / 4))
                for (var x = x0; x < x1 && x < d.Value.W; x += Math.Max(1, (x1 - x0) / 4))
                {
                    var o = (y * d.Value.W + x) * 4;
                    s += 0.114 * d.Value.Bgra[o] + 0.587 * d.Value.Bgra[o + 1] + 0.299 * d.Value.Bgra[o + 2];
                    n++;
                }
            px[cy * cw + cx] = (byte)Math.Clamp(n == 0 ? 0 : s / n, 0, 255);
        }
        return new Alletra.Core.Film.PictureThumb(px, (double)d.Value.W / Math.Max(1, d.Value.H));
    }

    /// <summary>How much of a resolved lock's logo/illustration/UI budget this film uses.</summary>
    public static Alletra.Core.Film.LockCoverage Coverage(Alletra.Core.Film.FilmBrief b, Alletra.Core.Film.ResolvedLock r) =>
        Alletra.Core.Film.LockCoverage.Compute(b, r, Thumbnail);

    /// <summary>A board page's own CSS: its linked stylesheets, then its inline style blocks.</summary>
    static string PageCss(string html, string dir)
    {
        var sb = new StringBuilder();
        foreach (Match m in Regex.Matches(html, "<link[^>]+href=\"([^\"]+\\.css)\""))
            try { sb.Append(File.ReadAllText(Path.Combine(dir, m.Groups[1].Value))).Append('\n'); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        foreach (Match m in Regex.Matches(html, "<style[^>]*>([\\s\\S]*?)</style>")) sb.Append(m.Groups[1].Value).Append('\n');
        return sb.ToString();
    }

    static string Str(string v) => JsonSerializer.Serialize(v, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    static readonly HashSet<string> SkipDirs = new() { "previews", "renders", "inputs", "source" };

    /// <summary>
    /// The approved boards of a lock, rebuilt from the board pages in its source folder: every state of every board is
    /// opened in the renderer, its stage and world are captured, and the result is written as approved-boards.js
    /// (board definitions for the runtime) and approved-boards.json.
    /// </summary>
    public static async Task<List<Alletra.Core.Film.ApprovedBoard>> CompileApprovedBoards(string dir, CancellationToken cancel = default)
    {
        var savedBoards = Path.Combine(dir, "source");
        if (!Directory.Exists(savedBoards)) return [];
        var pages = Directory.GetFiles(savedBoards, "*.html").Select(Path.GetFileName).Where(n => !n!.StartsWith('.'))
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (pages.Count == 0) return [];
        var palette = Alletra.Core.Film.BrandLock.RenderManifest(savedBoards);
        var craft = File.Exists(Path.Combine(dir, "boards-shots.md")) ? File.ReadAllText(Path.Combine(dir, "boards-shots.md")) : "";
        var cards = Alletra.Core.Film.BrandLock.ShotCards(craft);
        var series = new SortedDictionary<int, (string Title, Dictionary<string, string> States)>();
        var seriesDir = Path.Combine(dir, "boards");
        if (Directory.Exists(seriesDir))
            foreach (var name in Directory.GetFiles(seriesDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)!)
                if (Alletra.Core.Film.BrandLock.BoardStill(name!) is { } still)
                {
                    var (n, title, state) = still;
                    if (!series.TryGetValue(n, out var acc)) series[n] = acc = (title, new Dictionary<string, string>());
                    acc.States[state] = name!;
                }
        var rank = new Dictionary<string, int> { ["start"] = 0, ["mid"] = 1, ["end"] = 9 };
        var boards = new List<Alletra.Core.Film.ApprovedBoard>();
        var js = new StringBuilder("// Approved boards of this brand's locked look (Model/BrandLock.swift): the brand's own designed screens, rebuilt from the\n// approved board pages. Animate with M.board(s, id, { at, times, dur }); never re-design them.\n");
        foreach (var (n, entry) in series)
        {
            var shotKeys = entry.States.Keys.OrderBy(k => rank.GetValueOrDefault(k, 5)).ThenBy(k => k, StringComparer.Ordinal).ToList();
            // Each state is captured under its own try; only the states that produced a capture are kept.
            var shots = new List<(string Key, JsonObject Shot)>();
            var css = "";
            foreach (var shotKey in shotKeys)
            {
                cancel.ThrowIfCancellationRequested();
                if (!palette.TryGetValue($"{n:00} {entry.Title} - {shotKey}", out var file))
                    if (pages.FirstOrDefault(p => p.StartsWith($"{n:00}-", StringComparison.Ordinal)) is { } bare) file = (bare, shotKey);
                    else continue;
                string html;
                try { html = File.ReadAllText(Path.Combine(savedBoards, file.Path)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (css.Length == 0) css = PageCss(html, savedBoards);
                var probe = $"s={file.State}";
                var head = $"window.M={{ready:false}};window.__mzError='';window.onerror=function(m){{window.__mzError+=m+'\\n'}};" +
                    "(function(){var U=window.URLSearchParams,Q=" + Str(probe) + ";window.URLSearchParams=function(x){return new U(x===undefined||x===''||x===location.search?Q:x)};window.URLSearchParams.prototype=U.prototype;})();";
                var ready = "<script>Promise.all([document.fonts.ready,new Promise(function(r){setTimeout(r,150)})]).then(function(){window.M.ready=true})</script>";
                var doc = html.Contains("<head>") ? html.Replace("<head>", "<head><script>" + head + "</script>") : "<script>" + head + "</script>" + html;
                var end = doc.LastIndexOf("</body>", StringComparison.Ordinal); doc = end >= 0 ? doc.Insert(end, ready) : doc + ready;
                var capture = $".capture-{n}-{shotKey}.html";
                var capturePath = Path.Combine(savedBoards, capture);
                try { await File.WriteAllTextAsync(capturePath, doc, cancel); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                try
                {
                    using var r = await MotionRenderer.OpenAsync(savedBoards, 1920, 1080, cancel, capture);
                    var text = JsonSerializer.Deserialize<string>(await r.Evaluate(CaptureJs, cancel));
                    var obj = text is null ? null : JsonNode.Parse(text) as JsonObject;
                    if (obj is not null && obj["error"] is null) shots.Add((shotKey, obj));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    CrashLog.Write($"approved board {n} {shotKey} couldn't be captured", ex);
                }
                finally { try { File.Delete(capturePath); } catch (IOException) { } }
            }
            if (shots.Count == 0) continue;
            var title = entry.Title;
            var b = new Alletra.Core.Film.ApprovedBoard { Id = "approved-" + System.Text.RegularExpressions.Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-'), N = n, Title = title, States = shots.Select(c => c.Key).ToList() };
            if (cards.TryGetValue(n, out var meta)) (b.Claim, b.Motion, b.Why) = meta;
            var mix = (title + " " + b.Why).ToLowerInvariant();
            b.Kind = mix.Contains("end card") ? "end" : mix.Contains("concept") ? "concept" : "product";
            b.Stills = shots.Where(c => entry.States.ContainsKey(c.Key)).ToDictionary(c => c.Key, c => entry.States[c.Key]);
            // Nodes present in every captured state of the board.
            var perShot = shots.Select(c => new HashSet<string>(System.Text.RegularExpressions.Regex.Matches(c.Shot["world"]?.GetValue<string>() ?? "", "data-node=\"([^\"]+)\"").Select(x => x.Groups[1].Value))).ToList();
            var inter = perShot.Count == 0 ? new HashSet<string>() : perShot.Skip(1).Aggregate(perShot[0], (acc, s) => { acc.IntersectWith(s); return acc; });
            b.Nodes = inter.OrderBy(x => x.Length).Take(24).OrderBy(x => x, StringComparer.Ordinal).ToList();
            var states = string.Join(",\n    ", shots.Select(c => $"{Str(c.Key)}: {{ stage: {JsField(c.Shot, "stage")}, stageStyle: {JsField(c.Shot, "stageStyle")}, world: {JsField(c.Shot, "world")}, " +
                $"worldStyle: {JsField(c.Shot, "worldStyle")}, camera: {JsField(c.Shot, "camera")}, over: {JsField(c.Shot, "over")} }}"));
            js.Append(
                $"M.board.define({Str(b.Id)}, {{ claim: {Str(b.Claim)}, motion: {Str(b.Motion)}, focal: \"\", kind: {Str(b.Kind)}, approved: true,\n" +
                $"  text: {{ copy: \"\", place: \"none\" }}, order: [{string.Join(", ", b.States.Select(Str))}], css: {Str(css)},\n  states: {{\n    {states}\n  }} }});\n\n");
            boards.Add(b);
        }
        if (boards.Count == 0) { return new(); }
        await File.WriteAllTextAsync(Path.Combine(dir, "approved-boards.js"), js.ToString(), cancel);
        await File.WriteAllTextAsync(Path.Combine(dir, "approved-boards.json"),
            JsonSerializer.Serialize(boards, Alletra.Core.Film.BrandLock.Json), cancel);
        return boards;
    }

    internal static string JsField(JsonObject c, string k) => Str(c[k]?.GetValue<string>() ?? "");

    internal static List<Alletra.Core.Film.BrandLock.BeatScene> BeatScenes(IEnumerable<SceneInfo> s) =>
        s.Select(x => new Alletra.Core.Film.BrandLock.BeatScene(x.Id, x.Start, x.Dur, x.Showpiece, x.Board)).ToList();

    const string CaptureJs = """
        (function () {
        const stage = document.querySelector("#stage, .stage"), world = document.querySelector("#world, .world, #w");
        if (!stage || !world) return JSON.stringify({ error: "no .stage / .world on the page" });
        const slug = (x) => String(x || "").replace(/^b-/, "").replace(/[^A-Za-z0-9]+/g, "-").replace(/^-|-$/g, "").toLowerCase();
        let count = 0;
        (function tag(el, key, depth) {
          const seen = {};
          for (const c of el.children) {
            const tn = c.tagName.toLowerCase();
            if (tn === "script" || tn === "style") continue;
            const k = slug(c.classList[0] || tn);
            const i = (seen[k] = (seen[k] || 0) + 1);
            const id = (key ? key + "-" : "") + k + (i > 1 ? i : "");
            if (!c.hasAttribute("data-node") && count < 500) { c.setAttribute("data-node", id.length > 60 ? id.slice(0, 40) + "-" + id.length + id.slice(-12) : id); count++; }
            if (depth < 6 && tn !== "svg") tag(c, id, depth + 1);
          }
        })(world, "", 0);
        const kids = Array.from(stage.children), wi = kids.indexOf(world);
        const under = [], above = [];
        kids.forEach((k, i) => { if (k === world || k.tagName === "SCRIPT") return; (wi >= 0 && i > wi ? above : under).push(k.outerHTML); });
        if (wi < 0) { const c = stage.cloneNode(true); c.querySelectorAll(".world, #world, #w").forEach((x) => x.remove()); under.length = 0; under.push(c.innerHTML); }
        for (const k of document.body.children) {
          if (k === stage || k.contains(stage) || /^(SCRIPT|STYLE|LINK)$/.test(k.tagName)) continue;
          above.push(k.outerHTML);
        }
        const cam = world.style.transform || "";
        const ws = world.style.cssText.replace(/transform(-origin)?\s*:[^;]*;?/g, "");
        return JSON.stringify({ stage: under.join(""), stageStyle: stage.style.cssText, world: world.innerHTML, worldStyle: ws, camera: cam, over: above.join("") });
        })()
        """;

    /// <summary>Copies a folder tree, leaving out videos, every "previews" folder and the working folders directly under "boards".</summary>
    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var entry in Directory.GetFileSystemEntries(from))
        {
            var name = Path.GetFileName(entry);
            var target = Path.Combine(to, name);
            if (Directory.Exists(entry))
            {
                if ((!SkipDirs.Contains(name) || Path.GetFileName(from) != "boards") && name != "previews") CopyTree(entry, target);
            }
            else if (!new[] { ".mp4", ".mov" }.Contains(Path.GetExtension(entry).ToLowerInvariant()))
            {
                try { File.Copy(entry, target, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    static void Copy(string from, string to)
    {
        try { if (File.Exists(from)) File.Copy(from, to, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>One time per scene, 60% into it, for at most 14 scenes spread evenly over the film.</summary>
    public static async Task<List<(double At, string Id)>> MidTimes(MotionRenderer r, CancellationToken cancel)
    {
        var list = (await FilmAgent.Scenes(r, cancel)).Where(s => !FilmAgent.IsSkip(s.Id) && s.Dur >= 0.5).ToList();
        if (list.Count <= 14) return list.Select(s => (s.Start + s.Dur * 0.6, s.Id)).ToList();
        return Enumerable.Range(0, 14).Select(i => list[(int)Math.Round(i * (list.Count - 1) / 13d)])
            .Select(s => (s.Start + s.Dur * 0.6, s.Id)).ToList();
    }

    const string QaJs = """
        (function () {
          const scenes = M.scenes.filter((s) => !String(s.id).startsWith("skip-") && s.duration >= 0.5);
          const first = scenes[0], last = scenes[scenes.length - 1];
          const out = { peak: 0, hook: 0, close: 0, ui: [] };
          const seen = { hook: new Set(), close: new Set() };
          for (let t = 0.05; t < M.duration - 0.02; t += 0.2) {
            M.seek(t);
            for (const sc of scenes) {
              if (sc.root.style.visibility === "hidden" || t < sc.start || t > sc.start + sc.duration) continue;
              sc.root.querySelectorAll("*").forEach((el) => {
                if (!Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.data.trim().length > 0)) return;
                let o = 1; for (let n = el; n && n !== document.body; n = n.parentElement) { const cs = getComputedStyle(n); if (cs.visibility === "hidden" || cs.display === "none") { o = 0; break; } o *= parseFloat(cs.opacity); }
                if (o < 0.5) return;
                const rg = document.createRange(); rg.selectNodeContents(el); const r = rg.getBoundingClientRect();
                if (r.width < 4 || r.height < 8 || r.right < 0 || r.left > (M.W || 1920) || r.bottom < 0 || r.top > (M.H || 1080)) return;
                out.peak = Math.max(out.peak, r.height);
                if (r.height < 48) out.ui.push(r.height);
                const key = el.textContent.trim().slice(0, 30);
                if (sc === first) seen.hook.add(key);
                if (sc === last && last !== first) seen.close.add(key);
              });
            }
          }
          out.hook = seen.hook.size; out.close = seen.close.size;
          out.ui.sort((a, b) => a - b);
          out.ui = out.ui.length ? out.ui[Math.floor(out.ui.length / 2)] : 0;
          return JSON.stringify(out);
        })()
        """;

    const string ScreensJs = """
        (function () {
          const W = M.W || 1920, H = M.H || 1080;
          const scenes = M.scenes.filter((s) => !String(s.id).startsWith("skip-") && s.duration >= 1);
          const out = { product: 0, rich: 0, flat: 0, live: 0, boards: 0 };
          const vis = (el) => {
            for (let n = el; n && n !== document.body; n = n.parentElement) { const cs = getComputedStyle(n); if (cs.display === "none" || cs.visibility === "hidden" || parseFloat(cs.opacity) < 0.3) return false; }
            const r = el.getBoundingClientRect();
            const w = Math.min(W, r.right) - Math.max(0, r.left), h = Math.min(H, r.bottom) - Math.max(0, r.top);
            return w > 0 && h > 0 && w * h > W * H * 0.04;
          };
          for (const sc of scenes) {
            let live = false, board = false, kit = false, flat = false;
            for (const f of [0.35, 0.6, 0.85]) {
              M.seek(sc.start + sc.duration * f);
              sc.root.querySelectorAll(".mz-ui").forEach((el) => { if (!live && vis(el)) live = true; });
              sc.root.querySelectorAll(".bd .b-world").forEach((el) => { if (!board && el.children.length && vis(el)) board = true; });
              sc.root.querySelectorAll("[data-sc]").forEach((el) => { if (!kit && vis(el)) kit = true; });
              sc.root.querySelectorAll(".mz-screen, .mz-asset, .mz-fragment").forEach((el) => { if (!flat && vis(el)) flat = true; });
            }
            const performed = (M.screens || []).some((scr) => scr && scr.log && (scr.s === sc || (scr.s && scr.s.id === sc.id)) &&
              (scr.log.focus.length + scr.log.click.length + scr.log.type.length) > 0);
            if (!(live || board || kit || flat)) continue;
            out.product++;
            if (live) out.live++;
            if (board) out.boards++;
            if (live || board || kit || performed) out.rich++; else out.flat++;
          }
          return JSON.stringify(out);
        })()
        """;

    /// <summary>
    /// A profile of one film: its colour families and stage, its type sizes and hook/close text, its product scenes,
    /// and how much subject its scenes put on stage.
    /// </summary>
    public static async Task<Alletra.Core.Film.BrandLock.Profile?> ProfileAsync(string dir, string? outDir, CancellationToken cancel)
    {
        var p = new Alletra.Core.Film.BrandLock.Profile();
        var film = File.Exists(Path.Combine(dir, "film.js")) ? File.ReadAllText(Path.Combine(dir, "film.js")) : "";
        var own = Alletra.Core.Film.BrandLock.OwnBoardsJs(dir);

        var code = Alletra.Core.Film.BrandLock.ReadCode(film);
        p.Stomps = code.Fx.GetValueOrDefault("stomp");
        p.Logo = code.Logo;

        var frames = new List<(byte[] Bgra, int W, int H)>();
        try
        {
            using var r = await MotionRenderer.OpenAsync(dir, 1920, 1080, cancel);
            foreach (var (t, _) in await MidTimes(r, cancel))
            {
                try { frames.Add((Rgba(await r.FramePixelsAsync(t, cancel)), r.Width, r.Height)); } catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            var px = Alletra.Core.Film.BrandLock.Pixels(frames);
            p.Families = new HashSet<string>(px.Families.Where(x => x.Value >= 0.004).Select(x => x.Key));
            foreach (var hex in Alletra.Core.Film.BrandLock.Hexes(film).Concat(Alletra.Core.Film.BrandLock.Hexes(own)))
                if (Alletra.Core.Film.BrandLock.Family(hex) is { } f) p.Families.Add(f);
            p.Stage = px.Stage;
            p.StageLuma = px.StageLuma;

            var hits = await r.Evaluate(QaJs, cancel);
            var h = JsonNode.Parse(JsonSerializer.Deserialize<string>(hits) ?? "{}") as JsonObject;
            if (h is not null)
            {
                p.PeakType = h["peak"]?.GetValue<double>() ?? 0; p.HookHits = (int)(h["hook"]?.GetValue<double>() ?? 0);
                p.CloseHits = (int)(h["close"]?.GetValue<double>() ?? 0); p.UiText = h["ui"]?.GetValue<double>() ?? 0;
            }
            var scR = await r.Evaluate(ScreensJs, cancel);
            var sc = JsonNode.Parse(JsonSerializer.Deserialize<string>(scR) ?? "{}") as JsonObject;
            int SceneCount(string k) => (int)(sc![k]?.GetValue<double>() ?? 0);
            if (sc is not null) { p.ProductScenes = SceneCount("product"); p.RichScenes = SceneCount("rich"); p.FlatScenes = SceneCount("flat"); p.LiveScenes = SceneCount("live"); p.BoardScenes = SceneCount("boards"); }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { CrashLog.Write("gold profile", ex, dir); return null; }

        // How much content each product scene actually puts on stage, against the frame's own size: mean and best.
        if (await FrameQA.Run(dir, cancel, outDir) is { } qa)
        {
            var prod = qa.Scenes.Where(s => s.MaxSubject >= 0.3).ToList();
            p.Subject = prod.Count == 0 ? 0 : prod.Average(s => s.MeanSubject);
            p.PeakSubject = qa.Scenes.Count == 0 ? 0 : qa.Scenes.Max(s => s.MaxSubject);
            p.ShowpieceSubject = qa.Scenes.FirstOrDefault(s => s.Showpiece)?.MaxSubject ?? -1;
            var dur = Math.Max(1, qa.Scenes.Sum(s => s.Dur));
            p.ProblemsPer30 = (Alletra.Core.Film.FrameQa.Problems(qa).Count + Alletra.Core.Film.FrameQa.SceneProblems(qa).Count) * 30 / dur;
        }
        return p;
    }

    public static async Task<List<string>> GoldMetrics(string dir, string? outDir, bool testCut, CancellationToken cancel)
    {
        var approved = Alletra.Core.Film.BrandLock.ApprovedFilm(dir);
        if (approved is null) return new();
        var fresh = await ProfileAsync(dir, outDir is null ? null : Path.Combine(outDir, "new"), cancel);
        var prior = await ProfileAsync(approved, outDir is null ? null : Path.Combine(outDir, "approved"), cancel);
        return fresh is null || prior is null ? ["gold check: a film didn't load"] : Alletra.Core.Film.BrandLock.CompareGold(fresh, prior, testCut);
    }

    /// <summary>The new build and the approved one, side by side, at every matched beat: what the gate is judging.</summary>
    public static async Task<List<System.Text.Json.Nodes.JsonObject>> GoldReviewContent(string dir, string? outDir, CancellationToken cancel)
    {
        var l = Alletra.Core.Film.BrandLock.ForComposition(dir);
        if (l is null) return new();
        var approved = Alletra.Core.Film.BrandLock.ApprovedFilm(dir);
        if (approved is null) return new();
        try
        {
            using var r = await MotionRenderer.OpenAsync(dir, 1920, 1080, cancel);
            using var ra = await MotionRenderer.OpenAsync(approved, 1920, 1080, cancel);
            var now = BeatScenes(await FilmAgent.Scenes(r, cancel));
            var was = BeatScenes(await FilmAgent.Scenes(ra, cancel));
            var pairs = Alletra.Core.Film.BrandLock.MatchBeats(now, was, FilmAgent.IsSkip);
            var previews = Path.Combine(outDir ?? dir, "previews");
            Directory.CreateDirectory(previews);
            var content = new List<System.Text.Json.Nodes.JsonObject> { Alletra.Core.ClaudeContent.Text(Alletra.Core.Film.BrandLock.GoldIntro(l)) };
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (var (label, tn, ta) in pairs)
            {
                try
                {
                    var before = await ra.FramePixelsAsync(ta, cancel); // approved: the bar
                    var png = await PairAsync(before, await r.FramePixelsAsync(tn, cancel), ra.Width, ra.Height,
                        $"{label} ({ta.ToString("0.0", inv)}s | {tn.ToString("0.0", inv)}s)");
                    if (png is null) continue;
                    await File.WriteAllBytesAsync(Path.Combine(previews, "gold-" + label.Replace(' ', '-') + ".png"), png, cancel);
                    if (await FilmImages.BlockFromPngAsync(png, 1600) is { } block) { content.Add(Alletra.Core.ClaudeContent.Text(label + ":")); content.Add(block); }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException)) { }
            }
            content.Add(Alletra.Core.ClaudeContent.Text(
                "Compare the NEW film with the APPROVED one, axis by axis: BRANDING (stage, palette, logo, " +
                "the brand's own look), TYPE (type system and energy — e.g. the stomp's hits, sizes and rhythm), " +
                "SCREENS (design quality, size and readability of the product, and RICHNESS: live product UI or " +
                "designed screens that perform vs flat screenshots that just sit there), COMPOSITION (balance, " +
                "air, alignment, nothing cramped or empty), WOW (the showpiece / biggest moment). The film FAILS " +
                "unless it is equal or better on every axis. Add to your JSON: \"gold\": {\"branding\": \"worse|equal|better\", " +
                "\"type\": …, \"screens\": …, \"composition\": …, \"wow\": …, \"worse\": [\"<axis>: what is worse (beat + time) " +
                "and exactly how to fix it\"]}."));
            return content;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { CrashLog.Write("gold review", ex, dir); return new(); }
    }

    /// <summary>
    /// One labelled approved|new pair of frames as a 1968x612 PNG, drawn with Direct2D.
    /// </summary>
    static async Task<byte[]?> PairAsync(byte[] approved, byte[] fresh, int width, int height, string label)
    {
        var device = Microsoft.Graphics.Canvas.CanvasDevice.GetSharedDevice();
        using var rt = new CanvasRenderTarget(device, 1968, 612, 96);
        using (var ds = rt.CreateDrawingSession())
        {
            ds.Clear(Windows.UI.Color.FromArgb(255, 20, 20, 23));
            using var a = CanvasBitmap.CreateFromBytes(device, approved, width, height, DirectXPixelFormat.B8G8R8A8UIntNormalized);
            using var b = CanvasBitmap.CreateFromBytes(device, fresh, width, height, DirectXPixelFormat.B8G8R8A8UIntNormalized);
            ds.DrawImage(a, new Rect(16, 56, 960, 540), new Rect(0, 0, width, height), 1, CanvasImageInterpolation.HighQualityCubic);
            ds.DrawImage(b, new Rect(992, 56, 960, 540), new Rect(0, 0, width, height), 1, CanvasImageInterpolation.HighQualityCubic);
            var fmt = new CanvasTextFormat { FontFamily = "Consolas", FontSize = 17, FontWeight = FontWeights.SemiBold };
            var col = Windows.UI.Color.FromArgb(217, 255, 255, 255);
            ds.DrawText("APPROVED · " + label, 16, 24, col, fmt);
            ds.DrawText("NEW · " + label, 992, 24, col, fmt);
        }
        using var ras = new InMemoryRandomAccessStream();
        await rt.SaveAsync(ras, CanvasBitmapFileFormat.Png);
        var bytes = new byte[ras.Size];
        ras.Seek(0);
        await ras.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        return bytes;
    }

    sealed class FilmProfile
    {
        public Alletra.Core.Film.BrandLock.Profile Profile = new();
    }
}
