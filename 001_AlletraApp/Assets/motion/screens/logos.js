// Screen "logos": Logo wall: customer names fill a wall.
K.scene((s, d) => {
  const title = K.h("div", { class: "lead" }, d.title || "");
  const names = K.list(d.names).map((n) => K.h("div", { class: "h3", style: { opacity: 0.85 } }, n));
  const grid = K.h("div", { style: { display: "grid", gridTemplateColumns: `repeat(${Math.min(4, Math.max(1, names.length))}, 360px)`, gap: "48px 40px", justifyItems: "center" } }, names);
  M.centered(s.world, title, grid);
  K.rise(s, title, 0.1);
  names.forEach((n, i) => K.rise(s, n, 0.3 + i * 0.1, 20));
}, { full: true });
