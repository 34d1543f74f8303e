// Screen "changelog": Release notes: version, title and what's new.
K.scene((s, d) => {
  const rows = K.list(d.items).map((it) => K.h("div", { class: "row", style: { fontSize: "32px" } }, K.h("span", { class: "chip", style: { background: "var(--accent)", color: "#fff", fontSize: "22px" } }, it.tag || ""), K.h("span", {}, it.text || "")));
  const card = K.card([K.h("div", { class: "pill" }, d.version || ""), K.h("div", { class: "h3", style: { margin: "18px 0 28px" } }, d.title || ""),
    K.h("div", { style: { display: "flex", flexDirection: "column", gap: "20px" } }, rows)], { width: "900px" });
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
  rows.forEach((r, i) => K.rise(s, r, 0.5 + i * 0.2, 16));
});
