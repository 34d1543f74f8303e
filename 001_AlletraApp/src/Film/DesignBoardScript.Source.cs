/*
 * Holds a browser script, kept as a C# string constant, that draws and inspects named states of a
 * design board. The script defines three global functions. One draws a state into the world, stage
 * and over containers. One snapshots their markup and styles, with the world's camera transform
 * split out. One audits the current render and returns issues, advisory notes, the data-node ids
 * and focal geometry. On load it shows the state named by the s query parameter, or
 * window.FIRST_STATE, or "start". It then sets ready on window.M once fonts have loaded and 60 ms
 * have passed.
 */
namespace Alletra.App.Film;

/// <summary>
/// The script text is a verbatim literal, so each quote inside the JavaScript is written doubled,
/// as C# verbatim strings require. Any edit to the script must keep that doubling, or the constant
/// stops compiling or changes the emitted code.
/// </summary>
internal static class DesignBoardScript
{
    /// <summary>
    /// BOARD_SHOW clears both the markup and the inline styles of all three containers before
    /// drawing, so no state inherits the previous one's layout; a throwing draw only appends to
    /// window.__mzError. Text size is measured on screen as computed font size times rendered width
    /// over layout width, so 16 px text under a 1.5 scale counts as 24 px and passes the 22 px
    /// focal check. Key-state checks apply to plan.last, or to every state when it is unset. A
    /// fully visible 960×540 focal element covers 25%, inside the 15–70% band, and an empty 8×7
    /// block of the 144 grid cells (39%) exceeds the 35% limit.
    /// </summary>
    public const string Bootstrap = @"(function () {
  const $ = (id) => document.getElementById(id);
  window.BOARD_SHOW = function (S, fn) {
    $(""stage"").innerHTML = """"; $(""world"").innerHTML = """"; $(""over"").innerHTML = """";
    $(""stage"").removeAttribute(""style""); $(""world"").removeAttribute(""style""); $(""over"").removeAttribute(""style"");
    document.documentElement.dataset.s = S;
    try { (fn || window.draw)(S, $(""world""), $(""stage""), $(""over"")); } catch (e) { window.__mzError += ""draw("" + S + ""): "" + e.message + ""\n""; }
  };
  window.BOARD_CAPTURE = function (S) {
    const w = $(""world""), cam = w.style.transform || """";
    const ws = w.style.cssText.replace(/transform(-origin)?\s*:[^;]*;?/g, """");
    return { name: S, stage: $(""stage"").innerHTML, stageStyle: $(""stage"").style.cssText, world: w.innerHTML, worldStyle: ws, camera: cam, over: $(""over"").innerHTML };
  };
  window.BOARD_CHECK = function () {
    const out = [], W = $(""world"");
    if (!W.children.length) out.push(""the world is empty in this state"");
    const ids = {};
    W.querySelectorAll(""[data-node]"").forEach((n) => { const k = n.getAttribute(""data-node""); ids[k] = (ids[k] || 0) + 1; });
    const dup = Object.keys(ids).filter((k) => ids[k] > 1);
    if (dup.length) out.push(""duplicate data-node ids in one state: "" + dup.slice(0, 6).join("", ""));
    if (Object.keys(ids).length < 6) out.push(""only "" + Object.keys(ids).length + "" data-node ids — mark every element that persists or changes (8–40)"");
    const vis = (el) => { for (let e = el; e && e !== document.body; e = e.parentElement) { const cs = getComputedStyle(e); if (cs.display === ""none"" || cs.visibility === ""hidden"" || parseFloat(cs.opacity) < 0.15) return false; } return true; };
    const texts = [...W.querySelectorAll(""*"")].filter((el) => [...el.childNodes].some((t) => t.nodeType === 3 && t.textContent.trim().length > 1) && vis(el));
    let tiny = 0, tinyEx = """";
    const runs = [];
    for (const el of texts) {
      const rg = document.createRange(); rg.selectNodeContents(el);
      const r = rg.getBoundingClientRect();
      if (r.width < 2 || r.bottom < 0 || r.top > 1080 || r.right < 0 || r.left > 1920) continue;
      runs.push({ el, r });
      if (el.closest(""[data-content]"") || el.closest(""svg"")) continue;
      const fs = parseFloat(getComputedStyle(el).fontSize) || 16;
      const k = el.offsetWidth ? el.getBoundingClientRect().width / el.offsetWidth : 1;
      if (fs * k < 15) { tiny++; tinyEx = tinyEx || el.textContent.trim().slice(0, 28); }
    }
    if (tiny) out.push(tiny + "" UI text run(s) render under 15 px on screen (e.g. \"""" + tinyEx + ""\"") — enlarge them, or mark an embedded content area (a recorded app, a document preview) with data-content"");
    let over = 0, overEx = """";
    const R = runs.slice(0, 240);
    for (let i = 0; i < R.length; i++) for (let j = i + 1; j < R.length; j++) {
      const a = R[i], b = R[j];
      if (a.el.contains(b.el) || b.el.contains(a.el)) continue;
      const w = Math.min(a.r.right, b.r.right) - Math.max(a.r.left, b.r.left), h = Math.min(a.r.bottom, b.r.bottom) - Math.max(a.r.top, b.r.top);
      if (w > 4 && h > 4 && w * h > 0.2 * Math.min(a.r.width * a.r.height, b.r.width * b.r.height)) { over++; overEx = overEx || (""\"""" + a.el.textContent.trim().slice(0, 20) + ""\"" / \"""" + b.el.textContent.trim().slice(0, 20) + ""\""""); }
    }
    if (over) out.push(over + "" pair(s) of text overlap ("" + overEx + "")"");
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
    const alpha = (c) => { if (!c || c === ""transparent"") return 0; const m = /rgba?\(([^)]+)\)/.exec(c); if (!m) return 1; const p = m[1].split(/[,\s/]+/).filter(Boolean); return p.length > 3 ? parseFloat(p[3]) : 1; };
    const short = (el) => ""\"""" + el.textContent.trim().replace(/\s+/g, "" "").slice(0, 28) + ""\"""";
    // 1. Text cut by, or touching, the frame edge.
    let edge = 0, edgeEx = """";
    for (const { el, r } of runs) {
      if (el.closest(""[data-content]"")) continue;
      if (r.left < 24 || r.top < 24 || r.right > FW - 24 || r.bottom > FH - 24) { edge++; edgeEx = edgeEx || short(el); }
    }
    if (edge) out.push(edge + "" text run(s) cut by or touching the frame edge (e.g. "" + edgeEx + "") — every text sits ≥ 40 px inside the frame; reframe the camera or the layout, never crop words"");
    // 2. Text clipped by a container (overflow hidden/clip on the element or an ancestor).
    let clipped = 0, clipEx = """";
    for (const { el, r } of runs) {
      if (el.closest(""[data-content]"")) continue;
      for (let a = el; a && a !== W; a = a.parentElement) {
        const cs = getComputedStyle(a);
        if (cs.textOverflow === ""ellipsis"") break;
        if (cs.overflowX === ""visible"" && cs.overflowY === ""visible"") continue;
        const b = a.getBoundingClientRect();
        if (r.left < b.left - 2 || r.right > b.right + 2 || r.top < b.top - 2 || r.bottom > b.bottom + 2) { clipped++; clipEx = clipEx || short(el); break; }
      }
    }
    if (clipped) out.push(clipped + "" text run(s) cut off by their container's overflow (e.g. "" + clipEx + "") — give the text room, shorten it, or use the product's real truncation (text-overflow: ellipsis)"");
    // 3. The app window cropped by the frame: zooms happen INSIDE the canvas, never by pushing the whole app past the frame.
    const wins = [...W.querySelectorAll(""[data-window]"")].filter((w) => vis(w));
    for (const w of wins) {
      const r = w.getBoundingClientRect();
      if (r.width < 80 || r.height < 80) continue;
      const off = Math.max(0, -r.left, -r.top, r.right - FW, r.bottom - FH);
      if (off > 12) out.push(""the window "" + (w.getAttribute(""data-node"") ? ""\"""" + w.getAttribute(""data-node"") + ""\"" "" : """") + ""is cropped by the frame ("" + Math.round(off) + "" px off-frame) — never zoom by enlarging or pushing the whole app past the frame; keep its chrome whole and zoom INSIDE it (scale the canvas/content area within the window), or lift the proving region out as its own card"");
    }
    if (!wins.length) notes.push(""mark the app window's root element with data-window (the crop check needs it)"");
    // 4. The focal element: one, big enough to read, not the whole frame.
    const foc = [...W.querySelectorAll(""[data-focal]"")].filter((f) => vis(f));
    window.__geo = null;
    if (!foc.length) out.push(""no visible element carries data-focal — mark the ONE focal element of this state (the region the claim is about)"");
    else {
      const a = clipA(foc[0].getBoundingClientRect()) / FA;
      if (a < 0.15 || a > 0.7) (key ? out : notes).push(""the focal element covers "" + Math.round(a * 100) + ""% of the frame"" + (key ? "" in the key state"" : """") + "" — aim for 15–70% (too small: zoom inside the window or enlarge the component; too big: pull back so it has context)"");
      if (foc.length > 1) notes.push(foc.length + "" elements carry data-focal — one idea, one focal"");
      // The proof must be readable at film scale: text inside the focal element ≥ 22 px on screen in the key state.
      if (key && plan.kind !== ""end"") {
        let small = 0, ex = """", minPx = 99;
        for (const { el } of runs) {
          if (!foc[0].contains(el) || el.closest(""[data-content]"")) continue;
          const fs = parseFloat(getComputedStyle(el).fontSize) || 16;
          const k = el.offsetWidth ? el.getBoundingClientRect().width / el.offsetWidth : 1;
          const px = fs * k;
          if (px < 21.5) { small++; minPx = Math.min(minPx, px); ex = ex || short(el); }
        }
        if (small) out.push(small + "" text run(s) inside the focal element render under 22 px in the key state (smallest "" + Math.round(minPx) + "" px, e.g. "" + ex + "") — the proof must read at film scale: zoom inside the window or enlarge the focal component (context may stay smaller)"");
      }
      // Hero framing: the product fills the frame (≥ 60% of its width) unless the plan calls the shot a deliberate wide.
      if (key && plan.framing !== ""wide"" && plan.kind !== ""end"") {
        const ww = Math.max(0, ...wins.map((w) => Math.min(FW, w.getBoundingClientRect().right) - Math.max(0, w.getBoundingClientRect().left)),
                            Math.min(FW, foc[0].getBoundingClientRect().right) - Math.max(0, foc[0].getBoundingClientRect().left));
        if (ww < 0.6 * FW) out.push(""the product spans only "" + Math.round(100 * ww / FW) + ""% of the frame width in the key state — hero shots fill ≥ 60% (bigger window, or the proving region as a big card); set \""framing\"": \""wide\"" in plan.json only for a deliberate wide"");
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
    for (const el of W.querySelectorAll(""*"")) {
      const r0 = el.getBoundingClientRect();
      if (r0.width < 4 || r0.height < 4) continue;
      const ar = clipA(r0);
      if (!ar || ar > 0.92 * FA) continue;
      const cs = getComputedStyle(el);
      const text = [...el.childNodes].some((t) => t.nodeType === 3 && t.textContent.trim());
      const box = cs.backgroundImage !== ""none"" || alpha(cs.backgroundColor) > 0.04 || cs.boxShadow !== ""none"" ||
        (parseFloat(cs.borderTopWidth) + parseFloat(cs.borderLeftWidth) > 0 && alpha(cs.borderTopColor) > 0.06);
      const media = /^(img|svg|i|video)$/i.test(el.tagName);
      if (!(text || box || media) || !vis(el)) continue;
      if (text && !box) { const rg = document.createRange(); rg.selectNodeContents(el); mark(rg.getBoundingClientRect()); } else mark(r0);
    }
    const band = { left: [0, 0, 6, R], right: [C - 6, 0, C, R], top: [0, 0, C, 3], bottom: [0, R - 3, C, R] }[plan.place];
    if (band) {
      let used = 0, all = 0;
      for (let y = band[1]; y < band[3]; y++) for (let x = band[0]; x < band[2]; x++) { all++; used += grid[y][x]; grid[y][x] = 1; }
      if (used > all * 0.25) out.push(""the planned title side ("" + plan.place + "") is "" + Math.round(100 * used / all) + ""% covered by UI — keep that side quiet stage for the claim (the film sets the title there), and frame the product on the other side"");
    }
    let best = 0, bestR = null;
    const h = new Array(C).fill(0);
    for (let y = 0; y < R; y++) {
      for (let x = 0; x < C; x++) h[x] = grid[y][x] ? 0 : h[x] + 1;
      for (let x = 0; x < C; x++) { let m = h[x]; for (let x2 = x; x2 < C && m > 0; x2++) { m = Math.min(m, h[x2]); const a = m * (x2 - x + 1); if (a > best) { best = a; bestR = [x, y - m + 1, x2, y]; } } }
    }
    if (best > 0.35 * C * R) {
      const cx = (bestR[0] + bestR[2] + 1) / 2 / C, cy = (bestR[1] + bestR[3] + 1) / 2 / R;
      const where = (cy < 0.4 ? ""top"" : cy > 0.6 ? ""bottom"" : ""middle"") + ""-"" + (cx < 0.4 ? ""left"" : cx > 0.6 ? ""right"" : ""centre"");
      out.push(""a large empty region ("" + Math.round(100 * best / (C * R)) + ""% of the frame, "" + where + "") with no content and no planned title — fill the frame with the proving region (bigger window, tighter framing) or plan the claim there (text.place); no empty halves"");
    }
  }
  try { BOARD_SHOW(new URLSearchParams(location.search).get(""s"") || window.FIRST_STATE || ""start""); } catch (e) {}
  Promise.all([document.fonts.ready, new Promise((r) => setTimeout(r, 60))]).then(() => { window.M.ready = true; });
})();";
}
