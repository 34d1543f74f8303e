// Screen "roadmap": Timeline / roadmap: milestones along a line, done ones checked.
K.scene((s, d) => {
  const items = K.list(d.items);
  const line = K.h("div", { style: { position: "absolute", left: "0", right: "0", top: "38px", height: "4px", background: "var(--accent)", transformOrigin: "0 50%" } });
  const row = K.h("div", { style: { position: "relative", display: "flex", gap: "120px", padding: "0 40px" } }, line);
  items.forEach((it, i) => {
    const dot = K.h("div", { style: { width: "36px", height: "36px", margin: "20px auto", borderRadius: "50%", background: it.done ? "var(--accent)" : "var(--surface-solid)", border: "4px solid var(--accent)" } });
    const col = K.h("div", { style: { position: "relative", textAlign: "center", minWidth: "220px" } }, K.h("div", { class: "lead", style: { fontSize: "26px", position: "absolute", top: "-30px", left: 0, right: 0 } }, it.date || ""), dot, K.h("div", { class: "h4", style: { fontSize: "34px" } }, (it.done ? "✓ " : "") + (it.label || "")));
    row.append(col);
    K.rise(s, col, 0.5 + i * 0.3, 20);
    if (i === d.now) s.add(dot, { boxShadow: ["0 0 0 0 rgba(110,139,255,0)", "0 0 0 14px rgba(110,139,255,.35)"], dur: 0.6 }, 0.8 + i * 0.3);
  });
  const card = K.card([K.h("div", { class: "h3", style: { marginBottom: "60px" } }, d.title || ""), row]);
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
  s.add(line, { scaleX: [0, 1], dur: 1.2, ease: "inOutCubic" }, 0.3);
});
