// Screen "recap": Feature recap: every feature as a tile.
K.scene((s, d) => {
  const title = K.h("div", { class: "display h2", html: K.md(d.title || "") });
  const tiles = K.list(d.items).map((it) => K.card([K.h("div", { class: "h4" }, it.title || ""), K.h("div", { class: "lead", style: { fontSize: "26px" } }, it.sub || "")], { width: "340px", textAlign: "center" }));
  const grid = K.h("div", { class: "row", style: { flexWrap: "wrap", justifyContent: "center", maxWidth: "1600px" } }, tiles);
  M.centered(s.world, title, grid);
  M.fx.words(s, title, 0.1);
  tiles.forEach((t, i) => K.rise(s, t, 0.5 + i * 0.12, 40));
}, { full: true });
