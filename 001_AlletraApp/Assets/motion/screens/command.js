// Screen "command": Command bar: the query types, results cascade, one is picked.
K.scene((s, d) => {
  const field = K.h("div", { class: "input", style: { width: "1000px" } });
  const results = K.list(d.results).map((r) => K.h("div", { class: "row", style: { padding: "18px 24px", borderRadius: "14px", fontSize: "30px", justifyContent: "space-between" } },
    K.h("span", {}, r.title || ""), K.h("span", { class: "lead", style: { fontSize: "24px" } }, r.sub || "")));
  const card = K.card([field, K.h("div", { style: { marginTop: "18px", display: "flex", flexDirection: "column", gap: "6px" } }, results)], { width: "1100px" });
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
  const typed = M.fx.type(s, field, d.query || "", 0.4, { cps: 20 });
  results.forEach((r, i) => K.rise(s, r, typed.end + 0.1 + i * 0.08, 14));
  const pick = results[d.pick || 0];
  if (pick) { s.add(pick, { backgroundColor: ["rgba(0,0,0,0)", "rgba(110,139,255,0.25)"], dur: 0.3 }, typed.end + 0.8); s.sfx(typed.end + 0.8, "click", 0.6); }
});
