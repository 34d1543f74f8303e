// Screen "steps": Step tracker: each row lights up at its time.
K.scene((s, d) => {
  const rows = K.list(d.items).map((it) => K.h("div", { class: "row", style: { fontSize: "34px", opacity: 0.35 } },
    K.h("div", { style: { width: "22px", height: "22px", borderRadius: "50%", border: "3px solid var(--accent)" } }), K.h("span", {}, it.text || "")));
  const card = K.card([K.h("div", { class: "h4", style: { marginBottom: "24px" } }, d.title || ""), K.h("div", { style: { display: "flex", flexDirection: "column", gap: "22px" } }, rows)], { minWidth: "620px" });
  K.at(card, 0.06, 0.5, "0 -50%");
  s.world.append(card);
  K.rise(s, card, 0.05);
  K.list(d.items).forEach((it, i) => {
    const t = it.at != null ? +it.at : 0.4 + i * 0.8;
    s.add(rows[i], { opacity: [0.35, 1], translateX: [0, 8], dur: 0.4 }, t);
    s.add(rows[i].firstChild, { backgroundColor: ["rgba(0,0,0,0)", "rgba(110,139,255,1)"], dur: 0.3 }, t);
  });
});
