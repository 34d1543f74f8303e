// Screen "chat": Chat thread: messages arrive as bubbles.
K.scene((s, d) => {
  const bubbles = K.list(d.messages).map((m) => K.h("div", { style: { alignSelf: m.from === "me" ? "flex-end" : "flex-start", maxWidth: "720px", padding: "20px 28px", borderRadius: "26px",
    fontSize: "30px", background: m.from === "me" ? "var(--accent)" : "var(--surface-solid)", color: m.from === "me" ? "#fff" : "var(--text)" } }, m.text || ""));
  const card = K.card([K.h("div", { class: "h4", style: { marginBottom: "20px" } }, d.title || ""), K.h("div", { style: { display: "flex", flexDirection: "column", gap: "16px" } }, bubbles)], { width: "940px" });
  M.centered(s.world, card);
  K.rise(s, card, 0.05);
  K.list(d.messages).forEach((m, i) => { const t = m.at != null ? +m.at : 0.4 + i; K.rise(s, bubbles[i], t, 20); s.sfx(t, "pop", 0.5); });
});
