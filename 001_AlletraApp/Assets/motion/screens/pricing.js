// Screen "pricing": Pricing reveal: tiers rise, the recommended one lifts.
K.scene((s, d) => {
  const tiers = K.list(d.tiers).map((t) => K.card([K.h("div", { class: "h4" }, t.name || ""), K.h("div", { class: "display", style: { fontSize: "96px", margin: "12px 0" } }, t.price || ""),
    ...K.list(t.features).map((f) => K.h("div", { class: "lead", style: { fontSize: "26px" } }, "✓ " + f))], { width: "380px", border: t.pick ? "2px solid var(--accent)" : "" }));
  const row = K.h("div", { class: "row", style: { alignItems: "stretch", gap: "32px" } }, tiers);
  M.centered(s.world, row);
  tiers.forEach((el, i) => K.rise(s, el, 0.1 + i * 0.12, 50));
  K.list(d.tiers).forEach((t, i) => { if (t.pick) s.add(tiers[i], { translateY: [0, -30], scale: [1, 1.05], dur: 0.6, ease: "outBack" }, 1.2); });
});
