// Showcase boards: the film's designed boards (M.board.define) played as state-to-state shots (M.board), with their claim audits.
(function () {
  "use strict";
  const M = window.M, h = M.h;
  const clamp = (v, a = 0, b = 1) => Math.min(b, Math.max(a, v));
  const defs = {}, used = [];
  const style = (css) => { if (css) document.head.append(h("style", { html: css })); };

  const board = M.board = function (s, id, o) {
    o = o || {};
    const spec = defs[id];
    if (!spec) throw new Error(`no board "${id}" (boards/boards.js defines ${Object.keys(defs).join(", ") || "none"})`);
    if (!spec._styled) { style(spec.css); spec._styled = true; }
    const order = spec.order && spec.order.length ? spec.order : Object.keys(spec.states || {});
    const at = +o.at || 0, dur = o.dur == null ? 0.9 : +o.dur, ease = M.easeOf(o.ease || "glide");
    const times = [at].concat((o.times || []).map(Number));
    const el = h("div", { class: "bd", "data-board": id, style: { position: "absolute", left: 0, top: 0, width: M.W + "px", height: M.H + "px" } });
    const layers = order.map((name) => {
      const st = spec.states[name] || {};
      const stage = h("div", { class: "b-stage", style: { position: "absolute", inset: 0 }, html: st.stage || "" });
      if (st.stageStyle) stage.style.cssText += ";" + st.stageStyle;
      const world = h("div", { class: "b-world", "data-state": name, style: { position: "absolute", left: 0, top: 0, width: M.W + "px", height: M.H + "px", transformOrigin: "0 0" }, html: st.world || "" });
      if (st.worldStyle) world.style.cssText += ";" + st.worldStyle;
      if (st.camera) world.style.transform = st.camera;
      const over = h("div", { class: "b-over", style: { position: "absolute", inset: 0, pointerEvents: "none" }, html: st.over || "" });
      const layer = h("div", { style: { position: "absolute", inset: 0 } }, stage, world, over);
      el.append(layer);
      return { name, layer, world };
    });
    s.world.append(el);
    // Each state fades in over the one before it, which stays whole underneath until the new one has landed.
    s.frame((lt) => layers.forEach((L, i) => {
      const t0 = i < times.length ? times[i] : Infinity, t1 = i + 1 < times.length ? times[i + 1] : Infinity;
      const a = i === 0 ? clamp((lt - t0) / 0.4) : ease(clamp((lt - t0) / dur));
      const op = lt < t1 + dur ? a : 0;
      L.layer.style.opacity = op;
      L.layer.style.visibility = op > 0.001 ? "" : "hidden";
      if (i === 0) L.layer.style.transform = `translateY(${(1 - a) * 30}px)`;
    }));
    const find = (node, state) => {
      const L = layers.find((x) => x.name === state) || layers[0];
      return L ? L.world.querySelector(`[data-node="${node}"]`) : null;
    };
    const b = {
      id, el, spec, states: order,
      node: (node, state) => find(node, state),
      rect(node, state) {
        const n = find(node, state);
        if (!n) return null;
        const c = s.locate(n);
        return { x: c.x - c.w / 2, y: c.y - c.h / 2, w: c.w, h: c.h };
      },
    };
    used.push({ s, b });
    return b;
  };
  board.define = (id, spec) => { defs[id] = spec || {}; return defs[id]; };
  board.css = (css) => style(css);
  board.piece = function (id, node, state) {
    const spec = defs[id];
    if (!spec) throw new Error(`no board "${id}"`);
    const st = spec.states[state] || spec.states[(spec.order || [])[0]] || Object.values(spec.states)[0] || {};
    const tmp = h("div", { html: st.world || "" }), n = tmp.querySelector(`[data-node="${node}"]`);
    if (!n) throw new Error(`board "${id}" has no node "${node}"`);
    if (!spec._styled) { style(spec.css); spec._styled = true; }
    return h("div", { class: "bd" }, n.cloneNode(true));
  };

  const words = (t) => String(t || "").toLowerCase().split(/[^a-z0-9]+/).filter((w) => w.length > 3);
  function claimText(x) {
    const claim = words(x.b.spec.claim);
    if (!claim.length) return null;
    const shown = x.s.root ? M.textsBetween(x.s.start, x.s.start + x.s.duration) : [];
    const seenWords = new Set(words(shown.join(" ")));
    return { claim, hit: claim.filter((w) => seenWords.has(w)).length / claim.length };
  }
  // Feature boards whose claim never reaches the screen while their board plays.
  board.claimAudit = function () {
    const out = [];
    for (const x of used) {
      if (x.b.spec.kind === "end" || x.b.spec.kind === "concept") continue;
      const c = claimText(x);
      if (c && c.hit < 0.5) out.push(`board "${x.b.id}" (${x.s.id}): its claim "${x.b.spec.claim}" is never on screen while the board plays`);
    }
    return out;
  };
  // Where each board's claim sits against the board's UI at the scene's money beat: beside, over or none.
  board.claimPlaces = function () {
    const prev = M.time, out = [];
    for (const x of used) {
      const claim = words(x.b.spec.claim);
      const t = x.s.start + Math.min(x.s.duration - 0.25, Math.max(1.1, x.s.duration * 0.72));
      M.seek(t);
      const ui = x.b.el.getBoundingClientRect();
      const hit = M.visibleTexts().find((v) => !v.el.closest(".bd") && claim.length && words(v.text).some((w) => claim.includes(w)));
      let place = "none";
      if (hit) {
        const r = hit.r, ow = Math.min(r.right, ui.right) - Math.max(r.left, ui.left), oh = Math.min(r.bottom, ui.bottom) - Math.max(r.top, ui.top);
        place = ow > 0 && oh > 0 && ow * oh > 0.25 * r.width * r.height ? "over" : "beside";
      }
      out.push({ id: x.b.id, scene: x.s.id, place });
    }
    M.seek(prev);
    return out;
  };
})();
