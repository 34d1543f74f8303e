// Showcase shot presets: camera moves on a showcase handle, { ui, node } or an element, listed in M.shot.catalog.
(function () {
  "use strict";
  const M = window.M;
  const el = (target) => {
    if (!target) return null;
    if (target instanceof Element) return target;
    if (target.ui && target.node) return target.ui.node(target.node) || target.ui.el;
    if (target.el) return (target.focal && target.node && target.node(target.focal)) || target.el;
    return null;
  };
  const shot = M.shot = {
    catalog: [
      { name: "pushIn", group: "camera", idea: "slow push toward the focal until it fills the frame", opts: { dur: 1.2, zoom: 1.6 } },
      { name: "pullOut", group: "camera", idea: "start close on the focal, ease back to the whole screen", opts: { dur: 1.4, zoom: 1.8 } },
      { name: "orbit", group: "camera", idea: "a gentle yaw around the screen while pushing in", opts: { dur: 2, angle: 12 } },
      { name: "liftOut", group: "depth", idea: "the focal node lifts toward the camera, the rest dims", opts: { dur: 0.6, until: null } },
      { name: "rackFocus", group: "depth", idea: "focus pulls from the screen to the focal node", opts: { dur: 0.8 } },
      { name: "whip", group: "transition", idea: "a fast whip pan off the frame at the end of the shot", opts: { dur: 0.3 } },
      { name: "sharedElement", group: "transition", idea: "match cut: the camera lands on the node the next scene starts from", opts: { dur: 0.8 } },
      { name: "defocusCut", group: "transition", idea: "the frame defocuses into the cut", opts: { dur: 0.5 } },
    ],
    pushIn(s, target, at, o = {}) { const d = o.dur || 1.2; s.focus(el(target), at, d, o.zoom || 1.6, "smooth"); return at + d; },
    pullOut(s, target, at, o = {}) { const d = o.dur || 1.4; s.focus(el(target), 0, 0, o.zoom || 1.8); s.focus(s.world, at, d, 1, "smooth"); return at + d; },
    orbit(s, target, at, o = {}) { const d = o.dur || 2; s.camera({ rotateY: o.angle || 12, scale: 1.08 }, at, d, "smooth"); return at + d; },
    liftOut(s, target, at, o = {}) {
      const n = el(target), d = o.dur || 0.6;
      if (!n) return at;
      s.add(n, { scale: [1, o.scale || 1.1], translateZ: [0, 80], boxShadow: ["0 0 0 rgba(0,0,0,0)", "0 40px 90px rgba(0,0,0,.35)"], dur: d, ease: "outBack" }, at);
      if (o.until != null) s.add(n, { scale: 1, translateZ: 0, dur: d, ease: "inOutCubic" }, o.until);
      return at + d;
    },
    rackFocus(s, target, at, o = {}) {
      const n = el(target), d = o.dur || 0.8;
      s.add(s.world, { filter: ["blur(6px)", "blur(0px)"], dur: d, ease: "inOutCubic" }, at);
      if (n) s.focus(n, at, d, o.zoom || 1.3, "smooth");
      return at + d;
    },
    whip(s, target, at, o = {}) { const d = o.dur || 0.3; s.camera({ x: -(M.W * 1.2) }, at, d, "inCubic"); return at + d; },
    sharedElement(s, target, at, o = {}) { const d = o.dur || 0.8; s.focus(el(target), at, d, o.zoom || 2, "inOut"); return at + d; },
    defocusCut(s, target, at, o = {}) { const d = o.dur || 0.5; s.add(s.world, { filter: ["blur(0px)", "blur(14px)"], opacity: [1, 0.6], dur: d, ease: "inCubic" }, at); return at + d; },
  };
})();
