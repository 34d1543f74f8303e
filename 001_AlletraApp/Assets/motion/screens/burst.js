// Screen "burst": Reaction burst: emoji float up from a point.
K.scene((s, d) => {
  const x = K.num(d.x, 0.85) * K.W, y = K.num(d.y, 0.85) * K.H, emoji = K.list(d.emoji).length ? d.emoji : ["🎉"], n = Math.min(60, K.num(d.count, 18));
  for (let i = 0; i < n; i++) {
    const e = K.h("div", { style: { position: "absolute", left: x + "px", top: y + "px", fontSize: 48 + M.rand(i, 1) * 40 + "px" } }, emoji[i % emoji.length]);
    s.world.append(e);
    const t = M.rand(i, 2) * Math.max(0.2, K.D - 1.5);
    s.add(e, { translateY: [0, -(300 + M.rand(i, 3) * 500)], translateX: [0, (M.rand(i, 4) - 0.5) * 300], opacity: [0, 1, 1, 0], scale: [0.4, 1], dur: 1.4, ease: "outQuad" }, t);
  }
}, { exit: false });
