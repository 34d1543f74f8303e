// Screen kit K: shared helpers for the screen library (screens/<id>.js); each screen reads window.MZ_DATA and builds one scene.
const K = (function () {
  const W = M.W, H = M.H, D = (window.MZ_DATA && +MZ_DATA.duration) || 4;
  const K = {
    W, H, D, d: window.MZ_DATA || {}, h: M.h, md: M.markup,
    // One scene for the whole screen; everything leaves in the last half second. full: a solid frame instead of a transparent one.
    scene(build, o) {
      o = o || {};
      return M.scene({ id: "screen", duration: D, bg: "none", transition: "cut" }, (s) => {
        if (o.full) s.bgLayer.style.background = "radial-gradient(120% 90% at 50% 0%, var(--bg-2, #14151B) 0%, var(--bg) 70%)";
        build(s, K.d);
        if (o.exit !== false) s.add([s.world, s.fg], { opacity: [1, 0], dur: 0.45, ease: "inQuad" }, Math.max(0.1, D - 0.5));
      });
    },
    // Absolutely placed at a point given as a share of the frame (0–1), anchored by its centre unless told otherwise.
    at(el, x, y, anchor) {
      Object.assign(el.style, { position: "absolute", left: x * W + "px", top: y * H + "px", translate: anchor || "-50% -50%" });
      return el;
    },
    rise(s, el, at, dist) { s.add(el, { opacity: [0, 1], translateY: [dist == null ? 30 : dist, 0], dur: 0.7, ease: "apple" }, at); return el; },
    pop(s, el, at) { s.add(el, { opacity: [0, 1], scale: [0.7, 1], dur: 0.5, ease: "outBack" }, at); return el; },
    card(children, style) { return M.h("div", { class: "glass", style: Object.assign({ padding: "40px 48px", textAlign: "left" }, style || {}) }, children); },
    list(v) { return Array.isArray(v) ? v : []; },
    num(v, f) { return typeof v === "number" ? v : parseFloat(v) || f || 0; },
    shadow: "0 4px 24px rgba(0,0,0,.45)",
  };
  return K;
})();
