// Screen "title": Kinetic title: kicker, title and sub.
K.scene((s, d) => {
  const kicker = K.h("div", { class: "pill" }, d.kicker || "");
  const title = K.h("div", { class: "display h1", style: { maxWidth: "1500px" }, html: K.md(d.title || "") });
  const sub = K.h("div", { class: "lead" }, d.sub || "");
  M.centered(s.world, kicker, title, sub);
  if (d.kicker) M.fx.pill(s, kicker, 0.1); else kicker.remove();
  M.fx.words(s, title, 0.25);
  K.rise(s, sub, 0.8);
  s.camera({ scale: 1.04 }, 0, K.D, "linear");
}, { full: true });
