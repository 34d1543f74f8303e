// Screen "flow": Flow diagram: steps connected, a pulse travels through them.
K.scene((s, d) => {
  const nodes = K.list(d.nodes);
  const row = K.h("div", { class: "row", style: { gap: "0" } });
  const boxes = [], links = [];
  nodes.forEach((n, i) => {
    if (i) { const l = K.h("div", { style: { width: "120px", height: "4px", background: "var(--accent)", transformOrigin: "0 50%" } }); links.push(l); row.append(l); }
    const b = K.card([K.h("div", { class: "h4" }, n.title || ""), K.h("div", { class: "lead", style: { fontSize: "24px" } }, n.sub || "")], { padding: "28px 36px", textAlign: "center" });
    boxes.push(b); row.append(b);
  });
  M.centered(s.world, row);
  boxes.forEach((b, i) => K.pop(s, b, 0.2 + i * 0.5));
  links.forEach((l, i) => s.add(l, { scaleX: [0, 1], dur: 0.4, ease: "inOutCubic" }, 0.45 + i * 0.5));
  boxes.forEach((b, i) => s.add(b, { boxShadow: ["0 0 0 0 rgba(110,139,255,0)", "0 0 50px 6px rgba(110,139,255,.7)", "0 0 0 0 rgba(110,139,255,0)"], dur: 0.6 }, 0.4 + nodes.length * 0.5 + i * 0.35));
});
