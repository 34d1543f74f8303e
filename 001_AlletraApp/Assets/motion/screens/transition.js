// Screen "transition": Transition: a full-frame move between two moments (push, whip, zoom, wipe, blur…).
K.scene((s, d) => {
  const style = d.style || "whip", dir = d.dir === -1 ? -1 : 1, mid = K.D / 2;
  const p = K.h("div", { class: "mz-panel", style: { background: "linear-gradient(90deg, var(--accent), var(--accent-2))" } });
  s.fg.append(p);
  if (style === "zoom" || style === "blur") s.add(p, { opacity: [0, 1, 0], scale: [0.6, 1.4], filter: ["blur(30px)", "blur(0px)", "blur(30px)"], dur: K.D, ease: "inOutCubic" }, 0);
  else if (style === "wipe") s.add(p, { clipPath: ["inset(0 100% 0 0)", "inset(0 0% 0 0)", "inset(0 0 0 100%)"], dur: K.D, ease: "inOutCubic" }, 0);
  else s.add(p, { translateX: [-dir * K.W, 0, dir * K.W], dur: K.D, ease: "inOutCubic" }, 0);
  s.sfx(Math.max(0, mid - 0.15), "whoosh", 0.8);
}, { exit: false });
