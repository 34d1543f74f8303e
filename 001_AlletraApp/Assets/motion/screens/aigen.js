// Screen "aigen": AI generation: prompt, thinking status, then the answer streams in.
K.scene((s, d) => {
  const prompt = K.h("div", { class: "input", style: { width: "1000px" } });
  const status = K.h("div", { class: "pill" }, d.status || "Thinking…");
  const title = K.h("div", { class: "h3", style: { marginTop: "12px" } }, d.title || "");
  const lines = K.list(d.lines).map((l) => K.h("div", { class: "lead", style: { fontSize: "30px", color: "var(--text)" } }, "• " + l));
  const card = K.card([prompt, status, title, ...lines], { width: "1100px", display: "flex", flexDirection: "column", gap: "18px" });
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
  const typed = M.fx.type(s, prompt, d.prompt || "", 0.3, { cps: 24 });
  s.add(status, { opacity: [0, 1, 1, 0], dur: 1.4 }, typed.end);
  M.fx.words(s, title, typed.end + 1.2, { stagger: 0.05 });
  lines.forEach((l, i) => K.rise(s, l, typed.end + 1.5 + i * 0.25, 12));
});
