using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Render;
using Alletra.App.Render.Motion;
using Alletra.App.Transcription;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

public static partial class MotionDirector
{
    /// <summary>
    /// The UI quality audit of the cut: at each scene's settled moment it judges every on-screen UI for small or
    /// crammed labels (telling the model what to do: show the screen bigger, lower its density, or crop),
    /// low-contrast text, glow or bloom (one focal element per frame), placeholder copy, emoji, heavy dark
    /// shadows the brand's tinted stacks should replace, off-brand fonts, uniform 8px radii, and accent sprawl.
    /// It returns the issues and the times of the frames that showed UI.
    /// </summary>
    public static async Task<(List<string> Issues, List<double> At)> DesignAudit(string folder,
        CancellationToken cancel, string page = "index.html")
    {
        // The renderer is declared outside the try so the finally block can dispose it even when
        // opening or evaluating throws.
        MotionRenderer? r = null;
        try
        {
            // The init script pins window.MZ_OPTICS to false with a no-op setter and configurable
            // false, so page code cannot switch it back on while the audit measures the frames.
            r = await MotionRenderer.OpenAsync(folder, FilmRenderer.Canvas(folder).Item1, FilmRenderer.Canvas(folder).Item2, cancel, page,
                "Object.defineProperty(window, 'MZ_OPTICS', { get() { return false; }, set(v) {}, configurable: false });", 1);
            // The script samples each scene at start + min(duration − 0.25, max(1.1, 0.72 ×
            // duration)); for a 5s scene that is 3.6s in, and a 1s scene lands at 0.75s because
            // the cap wins over the 1.1s floor. It restores M.time afterwards and keeps at most 16
            // distinct issues, one per kind per scene.
            using var doc = JsonDocument.Parse(await r.Evaluate(
                """
                (function () {
                  const out = [], seen = new Set();
                  const add = (key, m) => { if (!seen.has(key) && out.length < 16) { seen.add(key); out.push(m); } };
                  const W = M.W, H = M.H, k = H / 1080, prev = M.time || 0;
                  const cv = document.createElement("canvas"); cv.width = cv.height = 1;
                  const cx = cv.getContext("2d", { willReadFrequently: true });
                  const memo = new Map();
                  const rgba = (v) => {
                    if (!v || v === "transparent" || v === "none") return null;
                    if (memo.has(v)) return memo.get(v);
                    cx.clearRect(0, 0, 1, 1); cx.fillStyle = "#000"; cx.fillStyle = v; cx.fillRect(0, 0, 1, 1);
                    const d = cx.getImageData(0, 0, 1, 1).data, c = d[3] ? [d[0], d[1], d[2], d[3] / 255] : null;
                    memo.set(v, c); return c;
                  };
                  const lin = (c) => { c /= 255; return c <= 0.04045 ? c / 12.92 : Math.pow((c + 0.055) / 1.055, 2.4); };
                  const lum = (c) => 0.2126 * lin(c[0]) + 0.7152 * lin(c[1]) + 0.0722 * lin(c[2]);
                  const contrast = (a, b) => { const x = lum(a), y = lum(b); return (Math.max(x, y) + 0.05) / (Math.min(x, y) + 0.05); };
                  const over = (t, u) => [0, 1, 2].map(i => t[i] * t[3] + u[i] * (1 - t[3])).concat(1);
                  const sat = (c) => { const mx = Math.max(c[0], c[1], c[2]), mn = Math.min(c[0], c[1], c[2]); return mx ? (mx - mn) / mx : 0; };
                  const hue = (c) => {
                    const [r, g, b] = c.slice(0, 3).map(v => v / 255), mx = Math.max(r, g, b), mn = Math.min(r, g, b), d = mx - mn;
                    if (!d) return 0;
                    const h = mx === r ? ((g - b) / d) % 6 : mx === g ? (b - r) / d + 2 : (r - g) / d + 4;
                    return (h * 60 + 360) % 360;
                  };
                  const rootCS = getComputedStyle(document.documentElement);
                  const rootBg = rgba(rootCS.getPropertyValue("--bg").trim()) || [11, 11, 15, 1];
                  const accent = rgba(rootCS.getPropertyValue("--accent").trim());
                  function bgOf(el) {
                    const stack = [];
                    for (let e = el; e && e !== document.body; e = e.parentElement) {
                      const cs = getComputedStyle(e);
                      if (cs.backgroundImage && cs.backgroundImage !== "none") return null;
                      const c = rgba(cs.backgroundColor);
                      if (c) { stack.push(c); if (c[3] > 0.95) break; }
                    }
                    let base = rootBg;
                    for (let i = stack.length - 1; i >= 0; i--) base = over(stack[i], base);
                    return base;
                  }
                  function visible(el) {
                    const r = el.getBoundingClientRect();
                    if (r.width < 2 || r.height < 2 || r.right < 0 || r.bottom < 0 || r.left > W || r.top > H) return null;
                    let o = 1;
                    for (let e = el; e && e !== document.body; e = e.parentElement) {
                      const cs = getComputedStyle(e);
                      if (cs.display === "none" || cs.visibility === "hidden") return null;
                      o *= parseFloat(cs.opacity); if (o < 0.35) return null;
                    }
                    return r;
                  }
                  const SHADOW = /(rgba?\([^)]*\))\s+(-?[\d.]+)px\s+(-?[\d.]+)px\s+([\d.]+)px/g;
                  const glowOf = (s) => {
                    if (!s || s === "none") return 0;
                    let g = 0;
                    for (const m of s.matchAll(SHADOW)) {
                      const c = rgba(m[1]), blur = +m[4];
                      if (c && blur >= 20 && sat(c) > 0.3 && c[3] >= 0.25 && Math.abs(+m[2]) < blur / 2 && Math.abs(+m[3]) < blur / 2) g++;
                    }
                    return g;
                  };
                  const heavy = (s) => {
                    if (!s || s === "none") return false;
                    for (const m of s.matchAll(SHADOW)) { const c = rgba(m[1]); if (c && Math.max(c[0], c[1], c[2]) < 50 && c[3] >= 0.25 && +m[4] > 2) return true; }
                    return false;
                  };
                  const brand = M.brand || {}, bf = brand.font || {};
                  const fams = [bf.display, bf.text, bf.mono].filter(Boolean).map(f => String(f).toLowerCase());
                  const first = (ff) => (ff || "").split(",")[0].replace(/["']/g, "").trim().toLowerCase();
                  const BANNED = /lorem ipsum|\bacme\b|john doe|jane doe/i;
                  const EMOJI = /\p{Extended_Pictographic}/u;
                  const semantic = ["success", "warning", "danger"].map(x => (brand.color || {})[x]).filter(Boolean).map(rgba).filter(Boolean).map(hue);
                  const ui = [];
                  for (const sc of M.scenes) {
                    const t = sc.start + Math.min(sc.duration - 0.25, Math.max(1.1, sc.duration * 0.72));
                    M.seek(t);
                    const at = `${t.toFixed(1)}s (${sc.id})`;
                    let glows = 0, n = 0;
                    for (const el of sc.root.querySelectorAll("*")) {
                      if (++n > 3000) break;
                      const cs = getComputedStyle(el);
                      const g = glowOf(cs.boxShadow) + glowOf(cs.textShadow) + (cs.filter && cs.filter.includes("drop-shadow") ? glowOf(cs.filter) : 0);
                      if (g && visible(el)) glows++;
                    }
                    if (glows > 1) add("glow" + sc.id, `${at}: ${glows} elements glow at once — glow/bloom on ONE focal element per frame.`);
                    const screens = [...sc.root.querySelectorAll("[data-sc]")].filter(visible);
                    if (!screens.length) continue;
                    ui.push(t);
                    let small = 0, smallEx = "", low = 0, lowEx = "", heavyN = 0, offFont = "", chromaW = 0;
                    const radii = [], hues = new Map();
                    for (const root of screens) {
                      let m = 0;
                      for (const el of root.querySelectorAll("*")) {
                        if (++m > 800) break;
                        const cs = getComputedStyle(el);
                        const r0 = parseFloat(cs.borderTopLeftRadius);
                        if (r0 > 0 && el.offsetWidth > 24) radii.push(Math.round(r0));
                        if (heavy(cs.boxShadow)) heavyN++;
                        const bgc = rgba(cs.backgroundColor);
                        if (bgc && bgc[3] > 0.6 && sat(bgc) > 0.35 && Math.max(bgc[0], bgc[1], bgc[2]) > 60) {
                          const w = el.offsetWidth * el.offsetHeight, h = Math.round(hue(bgc) / 30) % 12;
                          hues.set(h, (hues.get(h) || 0) + w); chromaW += w;
                        }
                        if (![...el.childNodes].some(x => x.nodeType === 3 && x.textContent.trim().length > 1)) continue;
                        const r = visible(el); if (!r) continue;
                        const txt = el.textContent.trim().replace(/\s+/g, " ").slice(0, 28);
                        const size = parseFloat(cs.fontSize) * (el.offsetHeight ? r.height / el.offsetHeight : 1) / k;
                        if (size > 2 && size < 18) { small++; smallEx = smallEx || txt; }
                        const fg = rgba(cs.color), bg = bgOf(el);
                        if (fg && bg && contrast(over(fg, bg), bg) < (size >= 24 ? 3 : 4.5)) { low++; lowEx = lowEx || txt; }
                        if (BANNED.test(el.textContent)) add("ph" + sc.id, `${at}: placeholder copy "${txt}" — use real, idealised data in the product's own words.`);
                        if (EMOJI.test(txt)) add("emoji" + sc.id, `${at}: emoji in the UI ("${txt}") — use the brand's icon set.`);
                        if (fams.length && !offFont && !fams.includes(first(cs.fontFamily)) && !/mono/i.test(cs.fontFamily)) offFont = first(cs.fontFamily);
                        if (fg && sat(fg) > 0.35 && Math.max(fg[0], fg[1], fg[2]) > 60) {
                          const w = r.width * r.height * 0.3, h = Math.round(hue(fg) / 30) % 12;
                          hues.set(h, (hues.get(h) || 0) + w); chromaW += w;
                        }
                      }
                    }
                    if (small >= 3) add("small" + sc.id, `${at}: ${small} UI labels are under 18px at film scale (e.g. "${smallEx}") — show the screen bigger, lower its density or crop to the focal part.`);
                    if (low) add("low" + sc.id, `${at}: ${low} UI label(s) under 4.5:1 contrast (e.g. "${lowEx}") — kept text must read; dim context with skeletons, not faint text.`);
                    if (heavyN) add("heavy" + sc.id, `${at}: a shadow at ≥ 25% black in the UI — use the kit's tinted shadow stacks (its material presets).`);
                    if (offFont) add("font" + sc.id, `${at}: UI text set in "${offFont}", not the brand font (${fams.join(" / ")}) — don't override the kit's typography.`);
                    if (radii.length >= 6 && radii.every(x => x === 8)) add("r8" + sc.id, `${at}: every radius is 8px — use the brand's radius tiers (M.brand.radius).`);
                    // Accent hues: significant hue bins (30°), adjacent bins merged, the brand's semantic colours excluded.
                    const bins = [...hues.entries()].filter(([h, w]) => w > chromaW * 0.08 &&
                      !semantic.some(sh => Math.min(Math.abs(sh - h * 30), 360 - Math.abs(sh - h * 30)) < 25)).map(([h]) => h).sort((a, b) => a - b);
                    let groups = 0;
                    bins.forEach((h, i) => { if (i === 0 || h - bins[i - 1] > 1) groups++; });
                    if (bins.length > 1 && bins[0] === 0 && bins[bins.length - 1] === 11 && groups > 1) groups--;
                    if (groups > 2) add("hues" + sc.id, `${at}: ${groups} accent hues in the UI — one accent (the brand primary) on the focal element; context stays neutral.`);
                  }
                  M.seek(prev);
                  return JSON.stringify({ issues: out, ui, accent: accent ? accent.slice(0, 3) : null });
                })()
                """, cancel));
            // Evaluate's result is expected as a JSON string holding the script's own
            // JSON.stringify output, so it is parsed twice; any other kind means the page gave
            // nothing usable and the audit reports nothing.
            if (doc.RootElement.ValueKind != JsonValueKind.String) return ([], []);
            using var d = JsonDocument.Parse(doc.RootElement.GetString()!);
            // Issue strings that are null or empty are dropped rather than passed on as blank
            // messages.
            var issues = d.RootElement.TryGetProperty("issues", out var arr)
                ? arr.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : [];
            // Only the times of frames where at least one visible [data-sc] screen was found are
            // listed here, so a scene without UI adds no time even when it raised a glow issue.
            var ui = d.RootElement.TryGetProperty("ui", out var u)
                ? u.EnumerateArray().Select(x => x.GetDouble()).ToList() : [];
            return (issues, ui);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or JsonException)
        {
            // A renderer or parse failure yields an empty audit rather than failing the film;
            // other exceptions, cancellation included, still propagate.
            return ([], []);
        }
        finally { r?.Dispose(); }
    }

    /// <summary>
    /// The poster pass: one vision call over the settled key frames, the brief and the product — it picks the
    /// frame that works best as the video's thumbnail (the most striking and postable on its own) and writes the
    /// share caption into share-copy.txt in the film's folder. It returns the picked frame's time. Best effort:
    /// a failed call just returns null.
    /// </summary>
    private static async Task<double?> PosterAndCaption(Run run, string folder, FilmBrief b,
        CancellationToken cancel)
    {
        try
        {
            var stills = await FilmChecks.Stills(folder, cancel);
            // Frames caught mid-motion are excluded, so the frame index the model returns counts
            // only the settled frames.
            var settled = stills.Frames.Where(f => !stills.Mid.Contains(f.Time)).ToList();
            // With no settled frame there is nothing to pick from, so no caption file is written
            // either.
            if (settled.Count == 0) return null;
            var content = new List<JsonObject>();
            for (var i = 0; i < settled.Count; i++)
            {
                // Each image is preceded by its index and time so the model's "frame" number can
                // be mapped back to settled[i].
                content.Add(ClaudeContent.Text($"Frame {i} ({Inv(settled[i].Time, "0.00")}s):"));
                var block = await FilmImages.BlockAsync(settled[i].Px, settled[i].W, settled[i].H, 640);
                // A frame whose image block could not be built is skipped, but its index label
                // stays, keeping indices aligned with settled.
                if (block != null) content.Add(block);
            }
            content.Add(ClaudeContent.Text(
                $"These are the settled key frames of a launch film for {b.Product}. (1) Pick the ONE frame that works best as the video's\r\n" +
                "thumbnail — the most striking and postable on its own: the hook, the hero reveal or the logo lockup; text fully in, nothing\r\n" +
                $"mid-motion, readable small. (2) Write the share caption: 1–3 sentences, postable as-is on X / LinkedIn, specific to this\r\n" +
                $"product in its own words{(b.Url.Length == 0 ? "" : ", ending with " + b.Url)}. No \"excited to share\", no hashtags, no emoji.\r\n" +
                "Reply with JSON only: {\"frame\": 0, \"caption\": \"…\"}"));
            var reply = ClaudeContent.CodeBlock(await Send("You're a social media editor for product launches.", content,
                1000, "poster", cancel, "claude-sonnet-5-5"), "json");
            // The reply is cut from the first '{' to the last '}' so stray prose around the JSON
            // does not break parsing.
            var o = reply.IndexOf('{');
            var cEnd = reply.LastIndexOf('}');
            if (o < 0 || cEnd <= o || JsonNode.Parse(reply[o..(cEnd + 1)]) is not JsonObject j) return null;
            var caption = j["caption"]?.GetValue<string>();
            // The caption file is written even when the frame pick is missing or out of range.
            if (caption != null) File.WriteAllText(Path.Combine(folder, "share-copy.txt"), caption);
            // An index outside 0..settled.Count-1, or a non-integer value, gives null instead of
            // throwing.
            return j["frame"] is JsonValue v && v.TryGetValue<int>(out var fi) && fi >= 0 && fi < settled.Count
                ? settled[fi].Time : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; } // best effort — never gates the approved film
    }

    /// <summary>
    /// Check that each voice line is SAID while its own keywords are ON SCREEN. It reads the on-screen text over
    /// each line's span from the renderer and reports any keyword that is not there, so the model retimes the
    /// line. Best effort — a renderer error just skips it.
    /// </summary>
    private static async Task<List<string>> VoiceSync(string folder, IReadOnlyList<VoiceLine> lines, CancellationToken cancel)
    {
        var problems = new List<string>();
        try
        {
            using var r = await FilmChecks.Open(folder, cancel);
            foreach (var l in lines)
            {
                // At overrides Start when set; a line with no Duration is checked over a 1.5s
                // span.
                var start = l.At ?? l.Start;
                var end = start + (l.Duration ?? 1.5);
                var captured = await FilmChecks.Strings(r,
                    $"JSON.stringify([ (M.textsBetween ? M.textsBetween({Inv(start, "0.00")}, {Inv(end, "0.00")}) : []).join(' ') ])", cancel);
                var onScreen = captured.FirstOrDefault() ?? "";
                var keywords = l.Keywords ?? [];
                // Matching is a case-insensitive substring test against all text shown in the span
                // joined by spaces, so a keyword split across two elements can still match.
                var missing = keywords.Where(k => !onScreen.Contains(k, StringComparison.OrdinalIgnoreCase)).ToList();
                // A line with no keywords is never reported.
                if (keywords.Count > 0 && missing.Count > 0)
                    problems.Add($"Voice line “{l.Text}” ({Inv(start, "0.00")}–{Inv(end, "0.00")}s): its keywords " +
                        $"{string.Join(", ", missing.Select(m => "“" + m + "”"))} are not on screen while it is spoken.");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { /* best effort */ }
        return problems;
    }

    /// <summary>
    /// Resolve the brief's music to a track and beat-analyse it. A path is used when the file exists; anything
    /// else goes to the sound library, which provides the file. No track throws. When beat detection finds
    /// nothing, a default 120 BPM grid stands in.
    /// </summary>
    private static async Task<MusicPlan> PlaceMusic(FilmBrief b, CancellationToken cancel)
    {
        string? file = null;
        // Any slash marks the value as a file path; a path that does not exist is not looked up in
        // the library and ends in the throw below.
        if (b.Music.Contains('/') || b.Music.Contains('\\'))
            file = File.Exists(b.Music) ? b.Music : null;
        else
            file = await Task.Run(() => SoundLibrary.EnsureFile(SoundFiles.Folder, b.Music), cancel);
        if (file == null) throw new InvalidOperationException("Music not found");

        // Beat analysis and the energy curve both use 22050 Hz mono, so offsets in seconds convert
        // to samples with the same rate.
        var mono = await Task.Run(() => Mono(file, 22050), cancel);
        // Beat detection runs only on non-empty audio; an empty decode goes straight to the
        // fallback grid.
        var beats = mono is { Length: > 0 } ? BeatDetector.Analyze(mono, 22050) : null;
        // Fallback grid: 120 BPM beats every 0.5s, a downbeat every 4 (one per bar) — a steady bed for 120s.
        beats ??= new BeatGrid { Bpm = 120, Beats = [.. Enumerable.Range(0, 240).Select(i => i * 0.5)],
            Downbeats = [.. Enumerable.Range(0, 60).Select(i => i * 2.0)] };
        return MusicPlan.Place(file, beats, b.Length, b.MusicFromStart);
    }

    /// <summary>
    /// Decode an audio file to mono: channels averaged, resampled from 48 kHz to <paramref name="rate"/> by
    /// linear interpolation.
    /// </summary>
    internal static float[] Mono(string file, int rate)
    {
        using var reader = AudioReader.Open(file, 0);
        if (reader is null) return [];
        var src = new List<float>();
        // The buffer holds one second of interleaved stereo at 48 kHz; the loop assumes exactly
        // two interleaved channels.
        var buf = new float[48000 * 2];
        int n;
        while ((n = reader.Read(buf)) > 0)
            for (var i = 0; i < n; i++) src.Add((buf[i * 2] + buf[i * 2 + 1]) * 0.5f);
        // Example: for rate 22050 the ratio is about 2.177, so 10s of 48 kHz input (480000 frames)
        // yields 220500 output samples.
        var ratio = 48000.0 / rate;
        var count = (int)(src.Count / ratio);
        var outArr = new float[count];
        for (var i = 0; i < count; i++)
        {
            var t = i * ratio;
            var k = (int)t;
            var f = (float)(t - k);
            // At the last source sample there is no right neighbour, so that sample is repeated
            // instead of interpolated.
            outArr[i] = k + 1 < src.Count ? src[k] + (src[k + 1] - src[k]) * f : src[Math.Min(k, src.Count - 1)];
        }
        return outArr;
    }

    /// <summary>
    /// The music's energy curve from the placed offset on (<see cref="MusicPlan.Energy"/>) — read only when
    /// audio-reactive motion or the showcase stomp is on.
    /// </summary>
    private static async Task<IReadOnlyList<double>> Energy(MusicPlan music, CancellationToken cancel)
    {
        // The file is decoded only when one of these flags needs the curve.
        if (!DirectorFlags.AudioReactive && !DirectorFlags.ShowcaseStomp) return [];
        var mono = await Task.Run(() => Mono(music.File, 22050), cancel);
        // The placed offset in seconds becomes a sample index at 22050 Hz; an offset past the end
        // of the track gives an empty curve rather than a bad slice.
        var start = (int)(music.Offset * 22050);
        return start >= mono.Length ? [] : MusicPlan.Energy(mono[start..], 22050, music.Length);
    }

    /// <summary>
    /// Transcribe the voice-over on-device (the first installed speech model) — the caption track's input.
    /// Best effort: any failure → no captions, never a broken film.
    /// </summary>
    private static async Task<List<CaptionWord>> Words(string voiceover, CancellationToken cancel)
    {
        // Without an installed model transcription is skipped and the film gets no captions.
        var model = SpeechModel.Catalog.FirstOrDefault(m => m.IsInstalled);
        if (model == null) return [];
        try
        {
            return await LocalTranscriber.TranscribeAsync(voiceover, model, "en", _ => { }, cancel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return []; }
    }

    /// <summary>The portability tail a src file name contributes to an asset id — "ui.jpg" → "ui", "App Icon 2.png" → "app-icon-2".</summary>
    public static string AssetId(string path) =>
        Path.GetFileNameWithoutExtension(path).ToLowerInvariant().Replace(' ', '-');

    /// <summary>
    /// Rebuild the brief's screenshots and assets as live UI components through the studio: each screenshot by
    /// its index, each asset by 100 + its index and named by its asset id. Best effort — a failure returns what
    /// was rebuilt so far.
    /// </summary>
    private static async Task<List<JsonObject>> RebuildLive(FilmBrief b, CancellationToken cancel)
    {
        var all = new List<JsonObject>();
        try
        {
            for (var i = 0; i < b.Screenshots.Count; i++)
                all.AddRange(await FilmServices.Studio.RebuildUi(b.Screenshots[i], i, b, null));
            for (var i = 0; i < b.Assets.Count; i++) // the brief's assets the same way, each named by its asset id
                all.AddRange(await FilmServices.Studio.RebuildUi(b.Assets[i], 100 + i, b, AssetId(b.Assets[i])));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { /* best effort */ }
        return all;
    }

    /// <summary>
    /// Write ui.js: M.ui, every component with an id and an html, keyed by id — its html, width, height and,
    /// when given, its description.
    /// </summary>
    private static void WriteUi(IEnumerable<JsonObject> components, string folder)
    {
        var ui = new JsonObject();
        foreach (var c in components)
        {
            var name = c["id"]?.GetValue<string>();
            var html = c["html"]?.GetValue<string>();
            // Components missing an id or html are left out of M.ui; a later component with the
            // same id replaces an earlier one.
            if (name == null || html == null) continue;
            var screen = new JsonObject
            {
                ["html"] = html, ["width"] = c["width"]?.DeepClone() ?? 0, ["height"] = c["height"]?.DeepClone() ?? 0,
            };
            var desc = c["description"]?.GetValue<string>();
            if (desc is { Length: > 0 }) screen["description"] = desc;
            ui[name] = screen;
        }
        File.WriteAllText(Path.Combine(folder, "ui.js"), "M.ui = " + ui.ToJsonString(new() { WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + ";\n");
    }
}
