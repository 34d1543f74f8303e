// Showcase optics layer: z-planes (M.layer), depth of field / vignette per scene (M.optics, M.opticsKey) and the M.layers(t) probe.
(function () {
  "use strict";
  const M = window.M, h = M.h;
  const clamp = (v, a = 0, b = 1) => Math.min(b, Math.max(a, v));
  const on = () => window.MZ_OPTICS === true;

  M.layer = function (el, o) {
    o = typeof o === "number" ? { z: o } : o || {};
    const z = +o.z || 0;
    el.setAttribute("data-mz-layer", z);
    el.style.translate = `0px 0px ${z}px`;
    if (o.material === "glass") el.classList.add("glass");
    if (o.material === "card") el.classList.add("card");
    if (o.shadow) el.style.boxShadow = typeof o.shadow === "string" ? o.shadow : "0 40px 100px rgba(0,0,0,.35)";
    if (o.bloom) el.classList.add("glow");
    return el;
  };

  // Each scene keeps its optics keys: { at, dur, ease, props }; the state at lt folds the keys in order.
  function state(s, lt) {
    const st = { focus: 0, aperture: 0, vignette: 0 };
    for (const k of s._opticsKeys || []) {
      if (lt < k.at) break;
      const p = k.dur > 0 ? k.ease(clamp((lt - k.at) / k.dur)) : 1, dof = k.props.dof || {};
      for (const [name, v] of [["focus", dof.focus], ["aperture", dof.aperture], ["vignette", k.props.vignette]])
        if (typeof v === "number") st[name] += (v - st[name]) * p;
    }
    return st;
  }
  function install(s) {
    if (s._opticsKeys) return;
    s._opticsKeys = [];
    const vig = h("div", { class: "mz-panel", style: { pointerEvents: "none", background: "radial-gradient(closest-side, transparent 55%, rgba(0,0,0,.7))", opacity: 0 } });
    s.fg.append(vig);
    s.frame((lt) => {
      const st = state(s, lt);
      s._optics = st;
      vig.style.opacity = on() ? st.vignette : 0;
      s.root.querySelectorAll("[data-mz-layer]").forEach((el) => {
        const blur = on() ? Math.abs((+el.getAttribute("data-mz-layer") || 0) - st.focus) * st.aperture / 40 : 0;
        el.style.filter = blur > 0.2 ? `blur(${Math.min(16, blur).toFixed(2)}px)` : "";
      });
    });
  }
  M.optics = function (s, props) {
    install(s);
    s._opticsKeys.unshift({ at: 0, dur: 0, ease: M.ease.linear, props: props || {} });
    return s;
  };
  M.opticsKey = function (s, props, at, dur, ease) {
    install(s);
    s._opticsKeys.push({ at: +at || 0, dur: +dur || 0, ease: M.easeOf(ease, M.ease.smooth), props: props || {} });
    s._opticsKeys.sort((a, b) => a.at - b.at);
    return s;
  };
  // The depth planes on screen at t and the aperture of the optics there.
  M.layers = function (t) {
    if (t != null && t !== M.time) M.seek(t);
    const live = M.scenes.filter((s) => s.root.style.visibility !== "hidden");
    const layers = [];
    let aperture = 0;
    for (const s of live) {
      s.root.querySelectorAll("[data-mz-layer]").forEach((el) => layers.push({ z: +el.getAttribute("data-mz-layer") || 0 }));
      if (s._optics) aperture = Math.max(aperture, s._optics.aperture);
    }
    return { layers, optics: { aperture: on() ? aperture : 0 } };
  };
})();
