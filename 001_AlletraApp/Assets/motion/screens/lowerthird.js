// Screen "lowerthird": Lower third: name and role on a glass bar.
K.scene((s, d) => {
  const bar = K.h("div", { style: { width: "8px", alignSelf: "stretch", borderRadius: "4px", background: "var(--accent)" } });
  const text = K.h("div", {}, K.h("div", { class: "h4" }, d.name || ""), K.h("div", { class: "lead", style: { fontSize: "28px" } }, d.role || ""));
  const card = K.card([K.h("div", { class: "row" }, bar, text)], { padding: "26px 40px" });
  K.at(card, 0.06, 0.84, "0 -50%");
  s.world.append(card);
  s.add(card, { clipPath: ["inset(0 100% 0 0 round 22px)", "inset(0 0% 0 0 round 22px)"], dur: 0.7, ease: "inOutCubic" }, 0.1);
  M.fx.words(s, text, 0.4, { blur: 6 });
});
