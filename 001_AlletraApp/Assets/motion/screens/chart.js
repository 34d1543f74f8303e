// Screen "chart": Building chart: bars grow (or a line draws) while values count.
K.scene((s, d) => {
  const pts = K.list(d.points), max = Math.max(1, ...pts.map((p) => K.num(p.value)));
  const plot = K.h("div", { style: { display: "flex", alignItems: "flex-end", gap: "36px", height: "460px" } });
  pts.forEach((p, i) => {
    const v = K.h("div", { class: "h4", style: { fontSize: "30px" } });
    const bar = K.h("div", { style: { width: "110px", height: K.num(p.value) / max * 380 + "px", borderRadius: "14px 14px 4px 4px", background: "linear-gradient(180deg, var(--accent), var(--accent-2))", transformOrigin: "50% 100%" } });
    plot.append(K.h("div", { style: { display: "flex", flexDirection: "column", alignItems: "center", gap: "12px" } }, v, bar, K.h("div", { class: "lead", style: { fontSize: "24px" } }, p.label || "")));
    s.add(bar, { scaleY: [0, 1], dur: 0.9, ease: "outExpo" }, 0.4 + i * 0.15);
    M.fx.counter(s, v, K.num(p.value), 0.4 + i * 0.15, 0.9, { suffix: d.suffix || "" });
  });
  const card = K.card([K.h("div", { class: "h3", style: { marginBottom: "30px" } }, d.title || ""), plot]);
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
});
