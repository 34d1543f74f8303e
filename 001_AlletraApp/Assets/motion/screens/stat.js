// Screen "stat": Stat counter: a number that counts up with its label.
K.scene((s, d) => {
  const n = K.h("div", { class: "display", style: { fontSize: "180px" } });
  const label = K.h("div", { class: "lead", style: { color: "var(--text)" } }, d.label || "");
  const card = K.card([n, label], { textAlign: "center" });
  K.at(card, 0.5, 0.5);
  s.world.append(card);
  K.rise(s, card, 0.05, 40);
  M.fx.counter(s, n, K.num(d.value), 0.2, 1.4, { prefix: d.prefix || "", suffix: d.suffix || "", decimals: d.decimals || 0 });
  K.rise(s, label, 0.6, 16);
});
