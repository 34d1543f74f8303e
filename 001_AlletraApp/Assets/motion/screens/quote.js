// Screen "quote": Testimonial: the quote, stars and who said it.
K.scene((s, d) => {
  const stars = K.h("div", { style: { fontSize: "44px", color: "var(--accent)", letterSpacing: "8px" } }, "★".repeat(Math.max(0, Math.min(5, K.num(d.stars, 5)))));
  const quote = K.h("div", { class: "h3", style: { maxWidth: "1300px", lineHeight: 1.2 } }, "“" + (d.quote || "") + "”");
  const who = K.h("div", { class: "row" }, K.h("div", { class: "avatar" }), K.h("div", { style: { textAlign: "left" } }, K.h("div", { class: "h4", style: { fontSize: "32px" } }, d.name || ""), K.h("div", { class: "lead", style: { fontSize: "26px" } }, d.role || "")));
  const card = K.card([stars, quote, who], { display: "flex", flexDirection: "column", gap: "30px" });
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
  M.fx.apple(s, quote, 0.4);
  K.rise(s, who, 1.2, 16);
});
