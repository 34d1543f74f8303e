// Screen "chapter": Chapter card: number, title and sub.
K.scene((s, d) => {
  const n = K.h("div", { class: "display", style: { fontSize: "200px", color: "var(--accent)" } }, d.number || "");
  const title = K.h("div", { class: "display h2", html: K.md(d.title || "") });
  const sub = K.h("div", { class: "lead" }, d.sub || "");
  M.centered(s.world, n, title, sub);
  M.fx.slam(s, n, 0.1, { from: 1.8 });
  M.fx.lines(s, title, 0.35);
  K.rise(s, sub, 0.7);
}, { full: true });
