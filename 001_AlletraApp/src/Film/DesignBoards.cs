using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Render.Motion;
using Alletra.Core.Film;
using Microsoft.Win32;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Alletra.App.Film;

/// <summary>
/// Renders the designer's screen boards in a hidden <see cref="MotionRenderer"/> (WebView2) pointed at the motion host, with the
/// film's fonts and brand, and checks each state's composition: what the design loop reviews is what the engine renders.
/// </summary>
static class DesignBoards
{
    public static readonly (int Width, int Height) Frame = (1920, 1080);

    /// <summary>The timeout scale: the waits double on a machine with 12 GiB or less of memory available to the process.</summary>
    public static double Patience => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes > 12L * 1024 * 1024 * 1024 ? 1 : 2;

    static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>The page that boards draw on: the engine's fonts/system/brand support files, the shot's screen file, and a driver
    /// (<c>window.BOARD_SHOW</c>) the producer calls per state. <paramref name="css"/> is the shot's own type file, when it has one.</summary>
    public static string Page(string script, string css, string body) =>
        "<!doctype html><html><head><meta charset=\"utf-8\">\n" +
        "<style>" +
        // World coordinates are authored at the frame's size and fill exactly one frame: the page is the frame, fixed and unscrollable.
        $"html,body{{margin:0;padding:0;width:{Frame.Width}px;height:{Frame.Height}px;overflow:hidden}}\n" +
        "#stage{position:absolute;inset:0;overflow:hidden}#world{position:absolute;left:0;top:0;width:1920px;height:1080px;transform-origin:0 0}\n" +
        "#over{position:absolute;inset:0;pointer-events:none;overflow:hidden}</style>\n" +
        "<link rel=\"stylesheet\" href=\"boards/fonts.css\"><link rel=\"stylesheet\" href=\"boards/system.css\">" +
        (css == null ? "" : $"<link rel=\"stylesheet\" href=\"{css}\">") + "\n" +
        "<script>window.M={ready:false};window.__mzError='';window.onerror=function(m,s,l){window.__mzError+=m+(l?' (line '+l+' of '+String(s||'').split('/').pop()+')':'')+'\\n'};</script>\n</head><body>" +
        "<div id=\"stage\" class=\"stage\"></div><div id=\"world\" class=\"world\"></div><div id=\"over\" class=\"over\"></div>\n" +
        "<script src=\"boards/brand.js\"></script><script src=\"boards/system.js\"></script>" +
        (script == null ? "" : $"<script src=\"{script}\"></script>") + "\n" +
        $"<script>{body}</script>\n" +
        $"<script>{
            """
            (function () {
              const $ = (id) => document.getElementById(id);
              window.BOARD_SHOW = function (S, fn) {
                $("stage").innerHTML = ""; $("world").innerHTML = ""; $("over").innerHTML = "";
                $("stage").removeAttribute("style"); $("world").removeAttribute("style"); $("over").removeAttribute("style");
                document.documentElement.dataset.s = S;
                try { (fn || window.draw)(S, $("world"), $("stage"), $("over")); } catch (e) { window.__mzError += "draw(" + S + "): " + e.message + "\n"; }
              };
              window.BOARD_CAPTURE = function (S) {
                const w = $("world"), cam = w.style.transform || "";
                const ws = w.style.cssText.replace(/transform(-origin)?\s*:[^;]*;?/g, "");
                return { name: S, stage: $("stage").innerHTML, stageStyle: $("stage").style.cssText, world: w.innerHTML, worldStyle: ws, camera: cam, over: $("over").innerHTML };
              };
              window.BOARD_CHECK = function () {
                const out = [], W = $("world");
                if (!W.children.length) out.push("the world is empty in this state");
                const ids = {};
                W.querySelectorAll("[data-node]").forEach((n) => { const k = n.getAttribute("data-node"); ids[k] = (ids[k] || 0) + 1; });
                const dup = Object.keys(ids).filter((k) => ids[k] > 1);
                if (dup.length) out.push("duplicate data-node ids in one state: " + dup.slice(0, 6).join(", "));
                if (Object.keys(ids).length < 6) out.push("only " + Object.keys(ids).length + " data-node ids — mark every element that persists or changes (8–40)");
                const vis = (el) => { for (let e = el; e && e !== document.body; e = e.parentElement) { const cs = getComputedStyle(e); if (cs.display === "none" || cs.visibility === "hidden" || parseFloat(cs.opacity) < 0.15) return false; } return true; };
                const texts = [...W.querySelectorAll("*")].filter((el) => [...el.childNodes].some((t) => t.nodeType === 3 && t.textContent.trim().length > 1) && vis(el));
                let tiny = 0, tinyEx = "";
                const runs = [];
                for (const el of texts) {
                  const rg = document.createRange(); rg.selectNodeContents(el);
                  const r = rg.getBoundingClientRect();
                  if (r.width < 2 || r.bottom < 0 || r.top > 1080 || r.right < 0 || r.left > 1920) continue;
                  runs.push({ el, r });
                  if (el.closest("[data-content]") || el.closest("svg")) continue;
                  const fs = parseFloat(getComputedStyle(el).fontSize) || 16;
                  const k = el.offsetWidth ? el.getBoundingClientRect().width / el.offsetWidth : 1;
                  if (fs * k < 15) { tiny++; tinyEx = tinyEx || el.textContent.trim().slice(0, 28); }
                }
                if (tiny) out.push(tiny + " UI text run(s) render under 15 px on screen (e.g. \"" + tinyEx + "\") — enlarge them, or mark an embedded content area (a recorded app, a document preview) with data-content");
                let over = 0, overEx = "";
                const R = runs.slice(0, 240);
                for (let i = 0; i < R.length; i++) for (let j = i + 1; j < R.length; j++) {
                  const a = R[i], b = R[j];
                  if (a.el.contains(b.el) || b.el.contains(a.el)) continue;
                  const w = Math.min(a.r.right, b.r.right) - Math.max(a.r.left, b.r.left), h = Math.min(a.r.bottom, b.r.bottom) - Math.max(a.r.top, b.r.top);
                  if (w > 4 && h > 4 && w * h > 0.2 * Math.min(a.r.width * a.r.height, b.r.width * b.r.height)) { over++; overEx = overEx || ('"' + a.el.textContent.trim().slice(0, 20) + '" / "' + b.el.textContent.trim().slice(0, 20) + '"'); }
                }
                if (over) out.push(over + " pair(s) of text overlap (" + overEx + ")");
                const notes = [];
                COMPOSITION(W, runs, vis, out, notes);
                return { issues: out, notes, ids: Object.keys(ids), geo: window.__geo };
              };
              // Composition checks (the founder's crop rules), fed back to the designer after every render. Errors go in `out` (the
              // agent's gate); advice in `notes`. window.SHOT_PLAN = { place, kind, last } (the planned title side, the key state).
              function COMPOSITION(W, runs, vis, out, notes) {
                const FW = 1920, FH = 1080, FA = FW * FH, plan = window.SHOT_PLAN || {};
                const key = !plan.last || document.documentElement.dataset.s === plan.last;
                const clipA = (r) => { const x0 = Math.max(0, r.left), y0 = Math.max(0, r.top), x1 = Math.min(FW, r.right), y1 = Math.min(FH, r.bottom); return x1 > x0 && y1 > y0 ? (x1 - x0) * (y1 - y0) : 0; };
                const alpha = (c) => { if (!c || c === "transparent") return 0; const m = /rgba?\(([^)]+)\)/.exec(c); if (!m) return 1; const p = m[1].split(/[,\s/]+/).filter(Boolean); return p.length > 3 ? parseFloat(p[3]) : 1; };
                const short = (el) => "\"" + el.textContent.trim().replace(/\s+/g, " ").slice(0, 28) + "\"";
                // 1. Text cut by, or touching, the frame edge.
                let edge = 0, edgeEx = "";
                for (const { el, r } of runs) {
                  if (el.closest("[data-content]")) continue;
                  if (r.left < 24 || r.top < 24 || r.right > FW - 24 || r.bottom > FH - 24) { edge++; edgeEx = edgeEx || short(el); }
                }
                if (edge) out.push(edge + " text run(s) cut by or touching the frame edge (e.g. " + edgeEx + ") — every text sits ≥ 40 px inside the frame; reframe the camera or the layout, never crop words");
                // 2. Text clipped by a container (overflow hidden/clip on the element or an ancestor).
                let clipped = 0, clipEx = "";
                for (const { el, r } of runs) {
                  if (el.closest("[data-content]")) continue;
                  for (let a = el; a && a !== W; a = a.parentElement) {
                    const cs = getComputedStyle(a);
                    if (cs.textOverflow === "ellipsis") break;
                    if (cs.overflowX === "visible" && cs.overflowY === "visible") continue;
                    const b = a.getBoundingClientRect();
                    if (r.left < b.left - 2 || r.right > b.right + 2 || r.top < b.top - 2 || r.bottom > b.bottom + 2) { clipped++; clipEx = clipEx || short(el); break; }
                  }
                }
                if (clipped) out.push(clipped + " text run(s) cut off by their container's overflow (e.g. " + clipEx + ") — give the text room, shorten it, or use the product's real truncation (text-overflow: ellipsis)");
                // 3. The app window cropped by the frame: zooms happen INSIDE the canvas, never by pushing the whole app past the frame.
                const wins = [...W.querySelectorAll("[data-window]")].filter((w) => vis(w));
                for (const w of wins) {
                  const r = w.getBoundingClientRect();
                  if (r.width < 80 || r.height < 80) continue;
                  const off = Math.max(0, -r.left, -r.top, r.right - FW, r.bottom - FH);
                  if (off > 12) out.push("the window " + (w.getAttribute("data-node") ? "\"" + w.getAttribute("data-node") + "\" " : "") + "is cropped by the frame (" + Math.round(off) + " px off-frame) — never zoom by enlarging or pushing the whole app past the frame; keep its chrome whole and zoom INSIDE it (scale the canvas/content area within the window), or lift the proving region out as its own card");
                }
                if (!wins.length) notes.push("mark the app window's root element with data-window (the crop check needs it)");
                // 4. The focal element: one, big enough to read, not the whole frame.
                const foc = [...W.querySelectorAll("[data-focal]")].filter((f) => vis(f));
                window.__geo = null;
                if (!foc.length) out.push("no visible element carries data-focal — mark the ONE focal element of this state (the region the claim is about)");
                else {
                  const a = clipA(foc[0].getBoundingClientRect()) / FA;
                  if (a < 0.15 || a > 0.7) (key ? out : notes).push("the focal element covers " + Math.round(a * 100) + "% of the frame" + (key ? " in the key state" : "") + " — aim for 15–70% (too small: zoom inside the window or enlarge the component; too big: pull back so it has context)");
                  if (foc.length > 1) notes.push(foc.length + " elements carry data-focal — one idea, one focal");
                  // The proof must be readable at film scale: text inside the focal element ≥ 22 px on screen in the key state.
                  if (key && plan.kind !== "end") {
                    let small = 0, ex = "", minPx = 99;
                    for (const { el } of runs) {
                      if (!foc[0].contains(el) || el.closest("[data-content]")) continue;
                      const fs = parseFloat(getComputedStyle(el).fontSize) || 16;
                      const k = el.offsetWidth ? el.getBoundingClientRect().width / el.offsetWidth : 1;
                      const px = fs * k;
                      if (px < 21.5) { small++; minPx = Math.min(minPx, px); ex = ex || short(el); }
                    }
                    if (small) out.push(small + " text run(s) inside the focal element render under 22 px in the key state (smallest " + Math.round(minPx) + " px, e.g. " + ex + ") — the proof must read at film scale: zoom inside the window or enlarge the focal component (context may stay smaller)");
                  }
                  // Hero framing: the product fills the frame (≥ 60% of its width) unless the plan calls the shot a deliberate wide.
                  if (key && plan.framing !== "wide" && plan.kind !== "end") {
                    const ww = Math.max(0, ...wins.map((w) => Math.min(FW, w.getBoundingClientRect().right) - Math.max(0, w.getBoundingClientRect().left)),
                                        Math.min(FW, foc[0].getBoundingClientRect().right) - Math.max(0, foc[0].getBoundingClientRect().left));
                    if (ww < 0.6 * FW) out.push("the product spans only " + Math.round(100 * ww / FW) + "% of the frame width in the key state — hero shots fill ≥ 60% (bigger window, or the proving region as a big card); set \"framing\": \"wide\" in plan.json only for a deliberate wide");
                  }
                  window.__geo = { focal: (() => { const r = foc[0].getBoundingClientRect(); return [r.left, r.top, r.width, r.height]; })(),
                                   window: wins.length ? (() => { const r = wins[0].getBoundingClientRect(); return [r.left, r.top, r.width, r.height]; })() : null, key };
                }
                // 5. Large empty regions (no content and no planned title), on a 16×9 grid of 120 px cells.
                const C = 16, R = 9, cw = FW / C, ch = FH / R, grid = Array.from({ length: R }, () => new Array(C).fill(0));
                const mark = (r) => {
                  for (let y = Math.max(0, Math.floor(r.top / ch)); y < Math.min(R, Math.ceil(r.bottom / ch)); y++)
                    for (let x = Math.max(0, Math.floor(r.left / cw)); x < Math.min(C, Math.ceil(r.right / cw)); x++) {
                      const ox = Math.min(r.right, (x + 1) * cw) - Math.max(r.left, x * cw), oy = Math.min(r.bottom, (y + 1) * ch) - Math.max(r.top, y * ch);
                      if (ox > 0 && oy > 0 && ox * oy >= 0.3 * cw * ch) grid[y][x] = 1;
                    }
                };
                for (const el of W.querySelectorAll("*")) {
                  const r0 = el.getBoundingClientRect();
                  if (r0.width < 4 || r0.height < 4) continue;
                  const ar = clipA(r0);
                  if (!ar || ar > 0.92 * FA) continue;
                  const cs = getComputedStyle(el);
                  const text = [...el.childNodes].some((t) => t.nodeType === 3 && t.textContent.trim());
                  const box = cs.backgroundImage !== "none" || alpha(cs.backgroundColor) > 0.04 || cs.boxShadow !== "none" ||
                    (parseFloat(cs.borderTopWidth) + parseFloat(cs.borderLeftWidth) > 0 && alpha(cs.borderTopColor) > 0.06);
                  const media = /^(img|svg|i|video)$/i.test(el.tagName);
                  if (!(text || box || media) || !vis(el)) continue;
                  if (text && !box) { const rg = document.createRange(); rg.selectNodeContents(el); mark(rg.getBoundingClientRect()); } else mark(r0);
                }
                const band = { left: [0, 0, 6, R], right: [C - 6, 0, C, R], top: [0, 0, C, 3], bottom: [0, R - 3, C, R] }[plan.place];
                if (band) {
                  let used = 0, all = 0;
                  for (let y = band[1]; y < band[3]; y++) for (let x = band[0]; x < band[2]; x++) { all++; used += grid[y][x]; grid[y][x] = 1; }
                  if (used > all * 0.25) out.push("the planned title side (" + plan.place + ") is " + Math.round(100 * used / all) + "% covered by UI — keep that side quiet stage for the claim (the film sets the title there), and frame the product on the other side");
                }
                let best = 0, bestR = null;
                const h = new Array(C).fill(0);
                for (let y = 0; y < R; y++) {
                  for (let x = 0; x < C; x++) h[x] = grid[y][x] ? 0 : h[x] + 1;
                  for (let x = 0; x < C; x++) { let m = h[x]; for (let x2 = x; x2 < C && m > 0; x2++) { m = Math.min(m, h[x2]); const a = m * (x2 - x + 1); if (a > best) { best = a; bestR = [x, y - m + 1, x2, y]; } } }
                }
                if (best > 0.35 * C * R) {
                  const cx = (bestR[0] + bestR[2] + 1) / 2 / C, cy = (bestR[1] + bestR[3] + 1) / 2 / R;
                  const where = (cy < 0.4 ? "top" : cy > 0.6 ? "bottom" : "middle") + "-" + (cx < 0.4 ? "left" : cx > 0.6 ? "right" : "centre");
                  out.push("a large empty region (" + Math.round(100 * best / (C * R)) + "% of the frame, " + where + ") with no content and no planned title — fill the frame with the proving region (bigger window, tighter framing) or plan the claim there (text.place); no empty halves");
                }
              }
              try { BOARD_SHOW(new URLSearchParams(location.search).get("s") || window.FIRST_STATE || "start"); } catch (e) {}
              Promise.all([document.fonts.ready, new Promise((r) => setTimeout(r, 60))]).then(() => { window.M.ready = true; });
            })();
            """
        }</script></body></html>";

    static async Task<T?> Timed<T>(double seconds, string label, Func<Task<T?>> op, CancellationToken cancel)
        where T : class
    {
        var task = op();
        var first = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds), cancel));
        cancel.ThrowIfCancellationRequested();
        if (!ReferenceEquals(first, task))
        {
            // Keep the hung onto COM call from surfacing later as an unobserved exception on another thread.
            task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            return null;
        }

        try { return await task; }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or COMException or JsonException) { return null; }
    }

    /// <summary>
    /// Loads <paramref name="shot"/>'s screen file in a hidden WebView2 that looks at <paramref name="folder"/> (the motion host),
    /// draws each of the shot's states into the page driver, and snapshots each: the boards the designer and its review see,
    /// and the states' own pages for the engine to render. <see cref="BoardRender.Error"/> names why nothing rendered.
    /// </summary>
    public static async Task<BoardRender> RenderAsync(DesignShot shot, string folder, CancellationToken cancel = default)
    {
        const string Arrow = "\u2192";
        var name = $".board-{shot.Id}-{Guid.NewGuid().ToString("N")[..6]}.html";
        var path = Path.Combine(folder, name);
        var states = shot.States.Select(s => s.Name).ToList();
        // The shot's plan for the composition checks, rendered into the page as window.SHOT_PLAN.
        string place = new JsonObject {
            ["place"] = shot.Text?.Place ?? "none",
            ["kind"] = shot.Kind ?? "product",
            // The plan's key state: the state whose framing is graded in the design check (focal size, filled frame). It is the
            // LAST state (the proof); a single-state shot leaves it empty, so its one state is the key state.
            ["last"] = states.Count > 1 ? states.Last() : "",
            ["framing"] = shot.Framing ?? "",
        }.ToJsonString();
        // The shot's own screen script and type file.
        string script = "boards/shot-" + shot.Id + ".js", css = "boards/shot-" + shot.Id + ".css";
        string html = Page(script, css, $"window.FIRST_STATE = {DesignPassRules.Str(states.FirstOrDefault() ?? "start")}; window.SHOT_PLAN = {(shot.Id == "kit" ? "{}" : place)};");
        try { await File.WriteAllTextAsync(path, html, cancel); } catch (IOException) { return null; }
        MotionRenderer page = null;
        try
        {
            double patience = Patience;
            page = await Timed(40 * patience, "loading " + shot.Id,
                () => MotionRenderer.OpenAsync(folder, Frame.Width, Frame.Height, cancel, name), cancel).ConfigureAwait(true);
            if (page == null)
                return new BoardRender(new(), new(), new(), $"the page didn't finish loading within {(int)(40 * patience)} s (an endless loop, or this PC is very busy)", new());

            var images = new List<byte[]>();
            var captures = new List<BoardCapture>();
            var issues = new List<string>();
            var notes = new List<string>();
            var idSets = new List<HashSet<string>>();
            foreach (var s in states)
            {
                string js = "(async () => {\n  const S = " + DesignPassRules.Str(s) + ";\n  BOARD_SHOW(S);\n  await document.fonts.ready;\n" +
                    "  await new Promise(r => setTimeout(r, 60));\n  await Promise.all([...document.images].map(i => i.complete ? 1 : new Promise(r => { i.onload = i.onerror = r; })));\n" +
                    "  return JSON.stringify({ cap: BOARD_CAPTURE(S), check: BOARD_CHECK() });\n})()";
                var json = await Timed(30 * patience, "drawing " + shot.Id + " " + s, () => page.EvaluateAwaitAsync(js, 30 * patience, cancel), cancel);
                if (string.IsNullOrEmpty(json)) continue;
                JsonNode obj;
                try { obj = JsonNode.Parse(json); } catch (JsonException) { continue; }
                if (obj?["cap"] is not JsonObject cap) continue;

                var png = await Timed(30 * patience, "snapshot " + shot.Id + " " + s, () => page.ScreenshotPngAsync(cancel), cancel);
                if (png == null) continue;
                images.Add(png);
                captures.Add(new BoardCapture
                {
                    Name = s,
                    Stage = cap["stage"]?.ToString() ?? "",
                    StageStyle = cap["stageStyle"]?.ToString() ?? "",
                    World = cap["world"]?.ToString() ?? "",
                    WorldStyle = cap["worldStyle"]?.ToString() ?? "",
                    Camera = cap["camera"]?.ToString() ?? "",
                    Over = cap["over"]?.ToString() ?? "",
                });
                var check = obj["check"] as JsonObject;
                issues.AddRange(((check?["issues"] as JsonArray) ?? []).Select(x => $"{s.ToUpperInvariant()}: {x}"));
                // The focal lift, measured on the key state's pixels (every shot but the kit).
                if (shot.Id != "kit" && check?["geo"] is JsonObject geo && (geo["key"]?.GetValue<bool>() ?? false)
                    && Numbers(geo["focal"]) is { Length: 4 } f)
                {
                    string lift = await FocalLiftAsync(png, (f[0], f[1], f[2], f[3]),
                        Numbers(geo["window"]) is { Length: 4 } w ? (w[0], w[1], w[2], w[3]) : null);
                    if (lift != null) issues.Add(s.ToUpperInvariant() + ": " + lift);
                }
                notes.AddRange(((check?["notes"] as JsonArray) ?? []).Select(x => $"note: {s.ToUpperInvariant()}: {x}"));
                idSets.Add((check?["ids"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToHashSet() ?? new HashSet<string>());
            }
            // The producer's morph needs the same windows and panels identified in both states.
            for (int i = 1; i < idSets.Count; i++)
            {
                int shared = idSets[i - 1].Intersect(idSets[i]).Count();
                if (shared < 3) issues.Add($"{states[i - 1].ToUpperInvariant()} {Arrow} {states[i].ToUpperInvariant()} share only {shared} data-node ids — the same window, panels and cursor need the same ids in both states so the engine can morph between them");
            }
            string errors = await Timed(10 * patience, "errors", () => page.Evaluate("window.__mzError || ''", cancel), cancel) ?? "";
            try { errors = JsonSerializer.Deserialize<string>(errors) ?? ""; } catch (JsonException) { }
            return new BoardRender(images, captures, issues.Take(14).ToList(), errors, notes.Take(6).ToList());
        }
        catch (InvalidOperationException e)
        {
            return new BoardRender(new(), new(), new(), e.Message, new());
        }
        catch (TimeoutException e)
        {
            return new BoardRender(new(), new(), new(), e.Message, new());
        }
        finally
        {
            page?.Dispose();
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    static double[] Numbers(JsonNode node) => node is JsonArray a ? a.Select(x => x?.GetValue<double>() ?? 0).ToArray() : null;

    /// <summary>
    /// The page's key-state screenshot scaled once to 192x108 (an RGBA plane), measured by
    /// <see cref="DesignPassRules.FocalLift"/>. Null means the measurement found nothing to report.
    /// </summary>
    static async Task<string> FocalLiftAsync(byte[] png, (double X, double Y, double Width, double Height) focal,
                                             (double X, double Y, double Width, double Height)? context)
    {
        using var mem = new InMemoryRandomAccessStream();
        await mem.WriteAsync(png.AsBuffer());
        mem.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(mem);
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Rgba8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform { ScaledWidth = 192, ScaledHeight = 108, InterpolationMode = BitmapInterpolationMode.Linear },
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        return DesignPassRules.FocalLift(pixels.DetachPixelData(), focal, context);
    }

    public static string ChecksText(BoardRender r)
    {
        string text = r.Issues.Count == 0 ? "checks: ok (composition, crop, text, focal, data-node)" : "checks — FIX THESE:\n- " + string.Join("\n- ", r.Issues);
        if (r.Notes.Count > 0) text += "\nnotes:\n- " + string.Join("\n- ", r.Notes);
        return text;
    }

    /// <summary>The typefaces the render host ships in its motion/fonts folder (the boards load the same files so designed
    /// screens typeset like the film).</summary>
    static readonly (string Family, string File, string Weight)[] BundledFonts =
    {
        ("Geist", "Geist-Light", "300"), ("Geist", "Geist-Regular", "400"),
        ("Geist", "Geist-Medium", "500"), ("Geist", "Geist-SemiBold", "600"),
        ("Geist", "Geist-Bold", "700"), ("Geist", "Geist-Black", "900"),
        ("Geist Mono", "GeistMono-Regular", "400"), ("Geist Mono", "GeistMono-Medium", "500"),
        ("Inter", "Inter", "100 900"), ("Instrument Serif", "InstrumentSerif-Regular", "400"),
    };

    public static void WriteSupport(string dir, string folder, JsonObject brand, (int W, int H)? logo)
    {
        Directory.CreateDirectory(dir);
        var fonts = new StringBuilder();
        foreach (var (family, file, weight) in BundledFonts)
            if (File.Exists(Path.Combine(folder, "motion", "fonts", file + ".woff2")))
                fonts.Append($"@font-face{{font-family:\"{family}\";src:url(\"../motion/fonts/{file}.woff2\") format(\"woff2\");font-weight:{weight}}}\n");
        // The brand's own faces: each declared family resolves to its file instead of a fallback.
        if (brand["font"] is JsonObject { } brandFont && brandFont["faces"] is JsonArray { } faces)
            foreach (var face in faces.OfType<JsonObject>())
            {
                string family = face["family"]?.ToString(), src = face["src"]?.ToString();
                if (family == null || src == null) continue;
                // Relative paths are resolved from the folder above the boards; absolute paths and URLs stand as written.
                string url = src.StartsWith('/') || src.Contains("://") ? src : "../" + src;
                fonts.Append($"@font-face{{font-family:\"{family}\";src:url(\"{url}\");font-weight:{face["weight"]?.ToString() ?? "400"};font-style:{face["style"]?.ToString() ?? "normal"}}}\n");
            }
        File.WriteAllText(Path.Combine(dir, "fonts.css"), fonts.ToString());
        string brandJs = $"window.BRAND = {brand.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })};\n" +
            $"window.LOGO = {(logo.HasValue ? "\"boards/logo.png\"" : "null")};\nwindow.LOGO_SIZE = {(logo.HasValue ? $"{{width:{logo.Value.W},height:{logo.Value.H}}}" : "null")};\n";
        File.WriteAllText(Path.Combine(dir, "brand.js"), brandJs);
    }

    /// <summary>
    /// The reference boards in motion/showcase/gold (JPEG and PNG), in file-name order and named after their files; empty when the
    /// folder is missing.
    /// </summary>
    public static List<(string Name, string Path)> GoldBoards(string folder)
    {
        var dir = System.IO.Path.Combine(folder, "motion", "showcase", "gold");
        if (!System.IO.Directory.Exists(dir)) return new();
        return System.IO.Directory.EnumerateFiles(dir)
            .Where(f => new[] { ".jpg", ".jpeg", ".png" }.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal)
            .Select(f => (Name: System.IO.Path.GetFileNameWithoutExtension(f).Replace('-', ' '), f))
            .ToList();
    }

    /// <summary>
    /// The live preset and effect catalogue, read from the runtime itself (M.shot.catalog's entries when the runtime publishes one,
    /// the functions on M.shot otherwise; M.fx's keys are the effects) so the designer sees what exists without reading the source.
    /// </summary>
    public static async Task<string> EffectCatalogAsync(string folder, CancellationToken cancel = default)
    {
        var name = ".effects-" + Guid.NewGuid().ToString("N")[..6] + ".html";
        var path = Path.Combine(folder, name);
        try { await File.WriteAllTextAsync(path,
            "<!doctype html><html><head><meta charset=\"utf-8\"><link rel=\"stylesheet\" href=\"motion/runtime.css\"><script src=\"motion/anime.min.js\"></script><script src=\"motion/runtime.js\"></script><script src=\"motion/showcase/kit.js\"></script><script src=\"motion/showcase/shots.js\"></script></head><body><div id=\"stage\"></div><script>M.scene({ id: \"c\", duration: 1 }, () => {}); M.start()</script></body></html>",
            cancel); } catch (IOException) { return ""; }
        MotionRenderer page = null;
        try
        {
            page = await Timed(30 * Patience, "loading the effect catalogue",
                () => MotionRenderer.OpenAsync(folder, 1920, 1080, cancel, name), cancel);
            if (page == null) return "";
            string json = await page.Evaluate("JSON.stringify({\n" +
                "  shots: !M.shot ? [] : (Array.isArray(M.shot.catalog) ? M.shot.catalog.map(c => `${c.name} — ${c.idea || \"\"}`) : Object.keys(M.shot).filter(k => typeof M.shot[k] === \"function\" && !k.startsWith(\"_\"))),\n" +
                "  fx: M.fx ? Object.keys(M.fx) : []\n" +
                "})", cancel);
            using var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(json) ?? "");
            var shots = doc.RootElement.GetProperty("shots").EnumerateArray().Select(x => x.GetString() ?? "").Take(80);
            var fx = doc.RootElement.GetProperty("fx").EnumerateArray().Select(x => x.GetString() ?? "");
            return "M.shot presets:\n" + string.Join("\n", shots) +
                "\nM.fx effects: " + string.Join(", ", fx) +
                "\nKit choreography (on designed screens/boards): type, count, draw, press, state, swap, reorder, drag, pop, highlight";
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or JsonException or KeyNotFoundException) { return ""; }
        finally { page?.Dispose(); try { File.Delete(path); } catch (IOException) { } }
    }
}
