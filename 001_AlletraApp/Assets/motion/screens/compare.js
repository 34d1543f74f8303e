// Screen "compare": Comparison table: rows reveal, our column lit.
K.scene((s, d) => {
  const mark = (v) => (v === true ? "✓" : v === false ? "—" : String(v == null ? "" : v));
  const cell = (t, css) => K.h("div", { style: Object.assign({ padding: "18px 24px", fontSize: "30px", textAlign: "center" }, css || {}) }, t);
  const grid = K.h("div", { style: { display: "grid", gridTemplateColumns: "1.6fr 1fr 1fr", borderRadius: "18px", overflow: "hidden" } },
    cell(""), cell(d.us || "Us", { fontWeight: 700, background: "var(--accent)", color: "#fff" }), cell(d.them || "Others", { color: "var(--muted)" }));
  const rows = K.list(d.rows).map((r) => [cell(r.label || "", { textAlign: "left" }), cell(mark(r.us), { background: "rgba(110,139,255,.18)", fontWeight: 700 }), cell(mark(r.them), { color: "var(--muted)" })]);
  rows.forEach((r) => grid.append(...r));
  const card = K.card([K.h("div", { class: "h3", style: { marginBottom: "24px" } }, d.title || ""), grid], { width: "1200px" });
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
  rows.forEach((r, i) => s.add(r, { opacity: [0, 1], translateY: [16, 0], dur: 0.5, ease: "outExpo" }, 0.5 + i * 0.3));
});
