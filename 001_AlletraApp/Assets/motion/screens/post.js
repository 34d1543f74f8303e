// Screen "post": Social post: a post card with likes and reposts rolling up.
K.scene((s, d) => {
  const likes = K.h("span"), reposts = K.h("span");
  const card = K.card([K.h("div", { class: "row" }, K.h("div", { class: "avatar" }), K.h("div", {}, K.h("div", { class: "h4", style: { fontSize: "32px" } }, d.name || ""), K.h("div", { class: "lead", style: { fontSize: "24px" } }, d.handle || ""))),
    K.h("div", { style: { fontSize: "38px", margin: "28px 0", lineHeight: 1.3 } }, d.text || ""),
    K.h("div", { class: "row lead", style: { fontSize: "28px", gap: "48px" } }, K.h("span", {}, "♥ ", likes), K.h("span", {}, "⟲ ", reposts))], { width: "980px" });
  M.centered(s.world, card);
  K.rise(s, card, 0.05, 50);
  M.fx.counter(s, likes, K.num(d.likes), 0.6, Math.max(1, K.D - 1.6));
  M.fx.counter(s, reposts, K.num(d.reposts), 0.6, Math.max(1, K.D - 1.6));
});
