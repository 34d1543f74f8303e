namespace Alletra.App.Film;

/// <summary>
/// JavaScript snippets injected into the WebView2 for the AI Film workshop.
/// </summary>
internal static class FilmScripts
{
    /// <summary>The catalog the composing agent needs: registered archetypes (name → idea,
    /// props, nodes, slots, focal) and the camera operators on M.shot with their props.
    /// Top-level object literal (2 spaces), so it works embedded in the runner.</summary>
    public const string CatalogJs =
        """
        JSON.stringify({
          a: !window.M || !M.showcase ? "" : (M.showcase.archetypes || []).filter(a => a.name !== "custom" || window.MZ_DESIGNER)
             .map(a => `${a.name}: ${a.idea || ""} | props ${JSON.stringify(a.props || {})} | nodes ${(a.nodes || []).join(", ")} | slots ${(a.slots || []).join(", ")} | focal ${a.focal || "-"}`).join("\n"),
          s: !window.M || !M.shot ? "" : Array.isArray(M.shot.catalog)
             ? M.shot.catalog.map(c => `${c.name} — ${c.group || ""} — ${c.idea || ""}${c.opts ? " (opts: " + (typeof c.opts === "string" ? c.opts : JSON.stringify(c.opts)) + ")" : ""}`).join("\n")
             : Object.keys(M.shot).filter(k => typeof M.shot[k] === "function" && !k.startsWith("_")).join(", ")
        })
        """;

    /// <summary>Design-discipline audit of a render: samples the frame after each scene's
    /// settled half, measures the kit's own screens, and flags the rules an agent keeps
    /// breaking — data-sc text under the film-scale read size, contrast under 4.5:1,
    /// shadows heavier than the kit's tinted elevation, off-brand font or radius,
    /// emoji/placeholder copy, more than one glowing element, and more than two accent hues
    /// in the UI. Restores the render's time, so the evidence frames are unaffected.</summary>
    public const string DesignAuditJs =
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
        """;

    /// <summary>Deterministic frame checks for the auto-critique at the current time: for the
    /// live scenes, measure the visible text runs and the [data-window] / [data-focal]
    /// elements, and report text at the canvas edge, text over the UI, settled text that is
    /// clipped, covered or blurred, board text overlapping, plus the energy metrics (motion,
    /// depth, tracked subject, type hits). Comes back as one JSON object so the model gets
    /// real geometry instead of eyeballing pixels.</summary>
    public const string FrameCheckJs =
        """
        (function () {
          const FW = M.W || 1920, FH = M.H || 1080;
          const vis = (el) => { for (let n = el; n && n !== document.body; n = n.parentElement) { const cs = getComputedStyle(n); if (cs.display === "none" || cs.visibility === "hidden" || parseFloat(cs.opacity) < 0.1) return false; } return true; };
          const opac = (el) => { let o = 1; for (let n = el; n && n !== document.body; n = n.parentElement) o *= parseFloat(getComputedStyle(n).opacity); return o; };
          const alpha = (c) => { if (!c || c === "transparent") return 0; const m = /rgba?\(([^)]+)\)/.exec(c); if (!m) return 1; const p = m[1].split(/[,\s/]+/).filter(Boolean); return p.length > 3 ? parseFloat(p[3]) : 1; };
          const painted = (e) => { const cs = getComputedStyle(e); return alpha(cs.backgroundColor) > 0.05 || cs.backgroundImage !== "none" || cs.boxShadow !== "none" || (parseFloat(cs.borderTopWidth) > 0 && alpha(cs.borderTopColor) > 0.1) || /^(svg|path|circle|img|canvas)$/i.test(e.tagName); };
          window.__mzPrev = window.__mzPrev || new WeakMap();
          const out = { content: 0, edge: [], over: [], clip: [], scene: "", boardW: 0, focalA: 0 };
          const live = M.scenes.filter((sc) => sc.root && sc.root.style.visibility !== "hidden" && sc.root.style.display !== "none" && (M.time == null || (M.time >= sc.start - 0.001 && M.time < sc.start + sc.duration + 0.7)));
          out.scene = live.map((s) => s.id).join("+");
          const ui = [];
          for (const sc of live) sc.root.querySelectorAll(".bd [data-window], .bd [data-focal]").forEach((w) => {
            if (!vis(w)) return;
            const r = w.getBoundingClientRect();
            const x0 = Math.max(0, r.left), x1 = Math.min(FW, r.right), y0 = Math.max(0, r.top), y1 = Math.min(FH, r.bottom);
            if (x1 > x0 && y1 > y0) {
              if (w.hasAttribute("data-window")) out.boardW = Math.max(out.boardW, (x1 - x0) / FW);
              if (w.hasAttribute("data-focal")) { out.focalA = Math.max(out.focalA, (x1 - x0) * (y1 - y0) / (FW * FH)); out.boardW = Math.max(out.boardW, (x1 - x0) / FW); }
            }
            if (r.width * r.height > FW * FH * 0.03) ui.push(r);
          });
          // Boards without data-window marks: their widest visible element stands in for the window.
          if (!out.boardW) for (const sc of live) sc.root.querySelectorAll(".bd .b-world").forEach((w) => {
            if (getComputedStyle(w).display === "none") return;
            for (const c of w.children) { const r = c.getBoundingClientRect(); if (vis(c)) out.boardW = Math.max(out.boardW, (Math.min(FW, r.right) - Math.max(0, r.left)) / FW); }
          });
          // Live product UI scenes (M.component, switch liveUI): the widest visible component stands in for the window.
          if (!out.boardW) for (const sc of live) sc.root.querySelectorAll(".mz-ui").forEach((c) => {
            if (!vis(c)) return;
            const r = c.getBoundingClientRect();
            out.boardW = Math.max(out.boardW, (Math.min(FW, r.right) - Math.max(0, r.left)) / FW);
          });
          // Background shapes whose edge could run through text (ellipses/arcs, bordered panels) in the background layers.
          const shapes = [];
          for (const sc of live) sc.root.querySelectorAll(".layer.bg *, .bd .b-stage *").forEach((e) => {
            const r = e.getBoundingClientRect();
            if (r.width < 400 || !painted(e) || !vis(e)) return;
            const cs = getComputedStyle(e), rv = cs.borderTopLeftRadius || "0";
            const rad = rv.includes("%") ? parseFloat(rv) / 100 * Math.min(r.width, r.height) * 2 : (parseFloat(rv) || 0);
            if (rad >= 0.4 * Math.min(r.width, r.height)) shapes.push(r);
          });
          for (const sc of live) {
            sc.root.querySelectorAll("*").forEach((el) => {
              const own = Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.textContent.trim().length > 0);
              const media = /^(img|svg|video|canvas)$/i.test(el.tagName);
              if (!own && !media && !(el.closest(".bd") && el.hasAttribute("data-node"))) return;
              let r = el.getBoundingClientRect();
              if (own) { const rg = document.createRange(); rg.selectNodeContents(el); r = rg.getBoundingClientRect(); }
              if (r.width < 2 || r.height < 2 || r.right < 0 || r.left > FW || r.bottom < 0 || r.top > FH) return;
              if (!vis(el)) return;
              if (media && r.width * r.height < FW * FH * 0.002) return;
              out.content++;
              if (!own || el.closest("[data-content]")) return;
              const txt = el.textContent.trim().replace(/\s+/g, " ").slice(0, 32);
              if ((r.left < 12 || r.top < 12 || r.right > FW - 12 || r.bottom > FH - 12) && r.height >= 14) out.edge.push(txt);
              if (!el.closest(".bd") && r.height >= 18) {
                const a = r.width * r.height;
                for (const u of ui) {
                  const w = Math.min(r.right, u.right) - Math.max(r.left, u.left), h = Math.min(r.bottom, u.bottom) - Math.max(r.top, u.top);
                  if (w > 0 && h > 0 && w * h > 0.25 * a) { out.over.push(txt); break; }
                }
              }
              // Settled text clipped (headlines and claims, outside the boards' own UI).
              const prev = window.__mzPrev.get(el);
              window.__mzPrev.set(el, [r.left, r.top, r.width, r.height]);
              if (el.closest(".bd") || r.height < 24 || !prev) return;
              const tl = Math.max(3, 0.012 * r.width);   // a slow final settle (≈1% drift) still counts as landed
              if (Math.abs(prev[0] - r.left) > tl || Math.abs(prev[1] - r.top) > 3 || Math.abs(prev[2] - r.width) > tl || Math.abs(prev[3] - r.height) > 3) return;
              if (opac(el) < 0.95) return;
              let why = "";
              if (r.left < 0 || r.top < 0 || r.right > FW || r.bottom > FH) why = "the frame";
              for (let a = el; !why && a && a !== sc.root; a = a.parentElement) {
                const cs = getComputedStyle(a);
                const clips = cs.overflowX !== "visible" || cs.overflowY !== "visible" || (cs.clipPath || "none") !== "none" ||
                  (cs.maskImage || "none") !== "none" || (cs.webkitMaskImage || "none") !== "none";
                if (!clips) continue;
                if (cs.textOverflow === "ellipsis") break;
                const b = a.getBoundingClientRect();
                const tol = Math.max(3, r.height * 0.12);   // line boxes run a little past the glyphs; only real cuts count
                // Partly cut only: a word still waiting entirely outside its mask (not yet revealed) isn't clipped.
                const ix = Math.min(r.right, b.right) - Math.max(r.left, b.left), iy = Math.min(r.bottom, b.bottom) - Math.max(r.top, b.top);
                if (ix < r.width * 0.15 || iy < r.height * 0.15) { why = "-"; break; }
                if (r.left < b.left - tol || r.right > b.right + tol || r.top < b.top - tol || r.bottom > b.bottom + tol) why = "a mask / overflow";
              }
              if (!why) for (const fx of [0.2, 0.5, 0.8]) for (const fy of [0.5, 0.85]) {
                const x = r.left + r.width * fx, y = r.top + r.height * fy;
                if (x < 0 || y < 0 || x > FW || y > FH) continue;
                const top = document.elementFromPoint(x, y);
                if (top && top !== el && !el.contains(top) && !top.contains(el) && painted(top) && !why) why = "an element painted over it";
              }
              if (!why) for (const b of shapes) {
                const cx = (b.left + b.right) / 2, cy = (b.top + b.bottom) / 2, rx = b.width / 2, ry = b.height / 2;
                // Points along the glyph box (inset a little from its top and bottom): some inside the shape, some outside = its edge runs through the text.
                const pts = [];
                for (const fx of [0, 0.25, 0.5, 0.75, 1]) for (const fy of [0.15, 0.85]) pts.push([r.left + r.width * fx, r.top + r.height * fy]);
                const inside = pts.filter(([x, y]) => ((x - cx) / rx) ** 2 + ((y - cy) / ry) ** 2 <= 1).length;
                if (inside > 0 && inside < pts.length) { why = "the edge of a background shape running through it"; break; }
              }
              if (why && why !== "-") out.clip.push(txt + " — " + why);
            });
          }
          // Energy metrics: on-screen motion, the scale of the tracked subject per scene (the board's window, else the camera),
          // the type hits (text elements, their size and surface), board text overlapping during a state change.
          // Glyphs covered while type animates (an emphasis block / bar / pill over its own word mid-move): any frame counts.
          out.cover = [];
          for (const sc of live) sc.root.querySelectorAll("*").forEach((el) => {
            if (out.cover.length > 3 || el.closest(".bd") || !Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.textContent.trim().length > 0)) return;
            if (opac(el) < 0.5 || !vis(el)) return;
            const rg = document.createRange(); rg.selectNodeContents(el); const r = rg.getBoundingClientRect();
            if (r.height < 20 || r.width < 8 || r.left < 0 || r.right > FW || r.top < 0 || r.bottom > FH) return;
            for (const fx of [0.1, 0.3, 0.5, 0.7, 0.9]) {
              const top = document.elementFromPoint(r.left + r.width * fx, r.top + r.height * 0.55);
              if (!top || top === el || el.contains(top) || top.contains(el) || !sc.root.contains(top) || top.closest(".bd")) continue;
              if (painted(top) && opac(top) > 0.5) { out.cover.push(el.textContent.trim().slice(0, 24)); break; }
            }
          });
          // WebKit draws large type under a blur filter + scale as solid tiles (the "never ▉leeps" glitch): flag big blurred text.
          for (const sc of live) sc.root.querySelectorAll("*").forEach((el) => {
            if (out.cover.length > 3 || el.closest(".bd")) return;
            const f = getComputedStyle(el).filter || "";
            const m = /blur\(([\d.]+)px\)/.exec(f);
            if (!m || parseFloat(m[1]) < 2 || !el.textContent.trim() || opac(el) < 0.3 || !vis(el)) return;
            const r = el.getBoundingClientRect();
            if (r.width * r.height > 150000 && r.height > 120) out.cover.push(el.textContent.trim().slice(0, 24) + " (blurred at " + Math.round(r.height) + " px tall — renders as solid tiles)");
          });
          // The showpiece's subject: its biggest visible board window / focal / depth layer.
          out.subject = null;
          for (const sc of live) if (sc.showpiece) sc.root.querySelectorAll(".bd [data-window], .bd [data-focal], [data-mz-layer]").forEach((e) => {
            if (!vis(e)) return;
            const r = e.getBoundingClientRect(), x0 = Math.max(0, r.left), x1 = Math.min(FW, r.right), y0 = Math.max(0, r.top), y1 = Math.min(FH, r.bottom);
            if (x1 <= x0 || y1 <= y0) return;
            if (!out.subject || (x1 - x0) * (y1 - y0) > out.subject[2] * out.subject[3]) out.subject = [x0, y0, x1 - x0, y1 - y0];
          });
          out.motion = M.motionAt ? M.motionAt(M.time) : -1;
          out.depth = -1; out.aperture = 0;
          if (live.some((sc) => sc.showpiece) && M.layers) {
            try { const L = M.layers(M.time); if (L) { out.depth = L.layers.filter((l) => Math.abs(l.z || 0) > 4).length; out.aperture = (L.optics && L.optics.aperture) || 0; } else out.depth = 0; } catch (e) {}
          }
          out.track = [];
          for (const sc of live) {
            const w = sc.root.querySelector(".bd [data-window]");
            let win = null;
            if (w && vis(w)) { const r = w.getBoundingClientRect(); win = [r.left, r.top, r.width]; }
            let k = 1; try { const m = new DOMMatrix(getComputedStyle(sc.world).transform); k = Math.hypot(m.a, m.b); } catch (e) {}
            out.track.push({ scene: sc.id, win, k });
          }
          window.__mzIds = window.__mzIds || new WeakMap(); window.__mzN = window.__mzN || 0;
          out.texts = [];
          for (const sc of live) sc.root.querySelectorAll("*").forEach((el) => {
            if (el.closest(".bd") || !Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.textContent.trim().length > 0)) return;
            const rg = document.createRange(); rg.selectNodeContents(el); const r = rg.getBoundingClientRect();
            if (r.width < 2 || r.right < 0 || r.left > FW || r.bottom < 0 || r.top > FH || opac(el) < 0.5 || !vis(el)) return;
            if (!window.__mzIds.has(el)) window.__mzIds.set(el, ++window.__mzN);
            let surface = false;
            for (let a = el, i = 0; a && i < 4 && a !== sc.root; a = a.parentElement, i++) { const cs = getComputedStyle(a); const b = a.getBoundingClientRect(); if (b.width < FW * 0.9 && (alpha(cs.backgroundColor) > 0.2 || cs.backgroundImage !== "none" || (parseFloat(cs.borderTopWidth) > 0 && alpha(cs.borderTopColor) > 0.2))) { surface = true; break; } }
            out.texts.push({ scene: sc.id, id: window.__mzIds.get(el), px: r.height, surface });
          });
          out.bover = [];
          const bt = [];
          for (const sc of live) sc.root.querySelectorAll(".bd .b-world *").forEach((el) => {
            // (showpiece recipe planes are lifted board parts, not morphing boards: their depth overlaps are the composition)
            if (!Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.textContent.trim().length > 1) || el.closest("[data-content]") || el.closest(".sp-plane")) return;
            if (opac(el) < 0.3 || !vis(el)) return;
            const rg = document.createRange(); rg.selectNodeContents(el); const r = rg.getBoundingClientRect();
            if (r.width > 4 && r.height > 6 && r.right > 0 && r.left < FW && r.bottom > 0 && r.top < FH) bt.push({ el, r });
          });
          for (let i = 0; i < Math.min(bt.length, 200) && out.bover.length < 3; i++) for (let j = i + 1; j < Math.min(bt.length, 200); j++) {
            const a = bt[i], b = bt[j];
            if (a.el.contains(b.el) || b.el.contains(a.el)) continue;
            const w = Math.min(a.r.right, b.r.right) - Math.max(a.r.left, b.r.left), h = Math.min(a.r.bottom, b.r.bottom) - Math.max(a.r.top, b.r.top);
            // Only within one state's layer (a card travelling through a newcomer); the two states' cross-fade is the morph itself.
            if (a.el.closest(".b-world") !== b.el.closest(".b-world")) continue;
            if (w > 4 && h > 4 && w * h > 0.2 * Math.min(a.r.width * a.r.height, b.r.width * b.r.height)) { out.bover.push(a.el.textContent.trim().slice(0, 24) + " / " + b.el.textContent.trim().slice(0, 24)); break; }
          }
          out.edge = Array.from(new Set(out.edge)).slice(0, 4); out.over = Array.from(new Set(out.over)).slice(0, 4); out.clip = Array.from(new Set(out.clip)).slice(0, 4);
          return JSON.stringify(out);
        })()
        """;

    /// <summary>Lists the camera operators on M.shot (the catalog's names and ideas) and the
    /// effects registered on M.fx.</summary>

    public const string BoardCheckJs =
        """
        JSON.stringify({
          shots: !M.shot ? [] : (Array.isArray(M.shot.catalog) ? M.shot.catalog.map(c => `${c.name} — ${c.idea || ""}`) : Object.keys(M.shot).filter(k => typeof M.shot[k] === "function" && !k.startsWith("_"))),
          fx: M.fx ? Object.keys(M.fx) : []
        })
        """;

    // ─── Board workshop host ───
    /// <summary>Board page host: BOARD_SHOW draws one state, BOARD_CAPTURE snapshots its stage,
    /// world, camera and overlay, and BOARD_CHECK reports missing or duplicate data-node ids,
    /// tiny or overlapping text and the composition problems (edge crops, clipped text, a
    /// cropped window, focal size and legibility, hero framing, the title side, empty regions).
    /// Shows the first state and sets M.ready once the fonts are loaded.</summary>
    public const string BoardBootstrapJs =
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
              if (w > 4 && h > 4 && w * h > 0.2 * Math.min(a.r.width * a.r.height, b.r.width * b.r.height)) { over++; overEx = overEx || ("\"" + a.el.textContent.trim().slice(0, 20) + "\" / \"" + b.el.textContent.trim().slice(0, 20) + "\""); }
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
        """;

    /// <summary>Function body that tags the world's elements with data-node ids (at most 500,
    /// six levels deep) and captures the page's stage, world, camera and overlay markup as JSON.</summary>
    public const string LockCaptureJs =
        """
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
        """;

    /// <summary>Function of a list of times: at each, tallies the visible text by font face,
    /// weight and colour (weighted by its length) and collects the text heights.</summary>
    public const string LockPageJs =
        """
        (function (times) {
          const out = { faces: {}, weights: {}, colors: {}, sizes: [] };
          for (const t of times) {
            M.seek(t);
            for (const sc of M.scenes) {
              if (sc.root.style.visibility === "hidden") continue;
              sc.root.querySelectorAll("*").forEach((el) => {
                if (!Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.data.trim().length > 1)) return;
                const cs = getComputedStyle(el);
                if (cs.visibility === "hidden" || cs.display === "none") return;
                let o = 1; for (let n = el; n && n !== document.body; n = n.parentElement) o *= parseFloat(getComputedStyle(n).opacity);
                if (o < 0.5) return;
                const rg = document.createRange(); rg.selectNodeContents(el); const r = rg.getBoundingClientRect();
                if (r.width < 4 || r.height < 8 || r.right < 0 || r.left > (M.W || 1920) || r.bottom < 0 || r.top > (M.H || 1080)) return;
                const n = Math.min(80, el.textContent.trim().length);
                const face = cs.fontFamily.split(",")[0].replace(/["']/g, "").trim();
                out.faces[face] = (out.faces[face] || 0) + n;
                out.weights[cs.fontWeight] = (out.weights[cs.fontWeight] || 0) + n;
                out.colors[cs.color] = (out.colors[cs.color] || 0) + n;
                out.sizes.push(Math.round(r.height));
              });
            }
          }
          return JSON.stringify(out);
        })
        """;

    /// <summary>Counts the scenes that show the product, by kind (live UI, boards, kit
    /// screens, flat screens), and how many of them are rich rather than flat.</summary>
    public const string LockScreensJs =
        """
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

    /// <summary>Samples the film every 0.2 s: the tallest visible text, the distinct text runs
    /// of the first and last scenes, and the median height of the UI text (under 48 px).</summary>
    public const string LockTypeJs =
        """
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

    /// <summary>Checks the built design (window.__d): its data-node ids and focal, text that
    /// spills, is clipped or overlaps, choreography warnings, and the scale it is shown at.</summary>
    public const string DesignerCheckJs =
        """
        (function () {
          const d = window.__d;
          if (!d || !d.ui) return JSON.stringify({ err: window.__mzError || "the design did not build" });
          const ui = d.ui, out = [];
          const ids = ui.ids();
          if (ids.length < 5) out.push(`only ${ids.length} data-node ids — mark 6–20 elements the film can animate or frame`);
          if (!ui.focal || !ui.node(ui.focal)) out.push(`the focal "${ui.focal}" is not a data-node in the html`);
          const R = ui.el.getBoundingClientRect();
          let spill = 0, spillEx = "", cut = 0, cutEx = "", tiny = 0;
          for (const el of ui.inner.querySelectorAll("*")) {
            const hasText = [...el.childNodes].some(n => n.nodeType === 3 && n.textContent.trim().length > 1);
            const r = el.getBoundingClientRect();
            if (!r.width || !r.height) continue;
            if (hasText && (r.left < R.left - 4 || r.right > R.right + 4 || r.top < R.top - 4 || r.bottom > R.bottom + 4)) { spill++; spillEx = spillEx || el.textContent.trim().slice(0, 30); }
            if (hasText && el.scrollWidth > el.clientWidth + 2 && getComputedStyle(el).overflow !== "visible") { cut++; cutEx = cutEx || el.textContent.trim().slice(0, 30); }
          }
          // Overlapping text (two labels stacked on each other, e.g. a state swap built as two layers).
          const vis = (el) => { for (let e = el; e && e !== ui.el; e = e.parentElement) { const cs = getComputedStyle(e); if (cs.display === "none" || cs.visibility === "hidden" || parseFloat(cs.opacity) < 0.2) return false; } return true; };
          const texts = [...ui.inner.querySelectorAll("*")].filter(el => [...el.childNodes].some(n => n.nodeType === 3 && n.textContent.trim().length > 1) && vis(el))
            .map(el => { const rg = document.createRange(); rg.selectNodeContents(el); return { el, r: rg.getBoundingClientRect() }; }).filter(x => x.r.width > 2).slice(0, 220);
          let over = 0, overEx = "";
          for (let i = 0; i < texts.length; i++) for (let j = i + 1; j < texts.length; j++) {
            const a = texts[i], b = texts[j];
            if (a.el.contains(b.el) || b.el.contains(a.el)) continue;
            const w = Math.min(a.r.right, b.r.right) - Math.max(a.r.left, b.r.left), h = Math.min(a.r.bottom, b.r.bottom) - Math.max(a.r.top, b.r.top);
            if (w > 4 && h > 4 && w * h > 0.15 * Math.min(a.r.width * a.r.height, b.r.width * b.r.height)) { over++; overEx = overEx || `"${a.el.textContent.trim().slice(0, 20)}" / "${b.el.textContent.trim().slice(0, 20)}"`; }
          }
          if (over) out.push(`${over} pair(s) of text overlap in the held frame (${overEx}) — one state at a time: swap the label (do:"swap") instead of stacking two`);
          if (spill) out.push(`${spill} text element(s) spill outside the screen (e.g. "${spillEx}")`);
          if (cut) out.push(`${cut} text element(s) are clipped or truncated (e.g. "${cutEx}") — give them room or shorten the copy`);
          const miss = (window.__mzWarn || "").split("\n").filter(l => /no node|unknown step|no slot|text override/.test(l)).slice(0, 4);
          miss.forEach(m => out.push("choreography: " + m.replace(/^showcase:\s*/, "")));
          if (ui.k < 0.62) out.push(`the design is too big for the frame (shown at ${Math.round(ui.k * 100)}%) — design it at film scale, ≤ 1600 px wide`);
          return JSON.stringify({ end: d.end, issues: out, err: window.__mzError || "" });
        })()
        """;
}
