// Screen "callout": Pointer callout: a dot on the UI, a leader line and a label.
K.scene((s, d) => {
  const x = K.num(d.x, 0.5), y = K.num(d.y, 0.5), right = x < 0.6;
  const dot = K.at(K.h("div", { style: { width: "28px", height: "28px", borderRadius: "50%", background: "var(--accent)", boxShadow: "0 0 0 10px rgba(110,139,255,.3)" } }), x, y);
  const line = K.h("div", { style: { position: "absolute", left: (right ? x * K.W : x * K.W - 160) + "px", top: y * K.H - 2 + "px", width: "160px", height: "4px", background: "var(--accent)", transformOrigin: right ? "0 50%" : "100% 50%" } });
  const card = K.card([K.h("div", { class: "h4" }, d.label || ""), K.h("div", { class: "lead", style: { fontSize: "26px" } }, d.note || "")], { padding: "24px 32px" });
  K.at(card, right ? x + 0.09 : x - 0.09, y, right ? "0 -50%" : "-100% -50%");
  s.world.append(line, dot, card);
  K.pop(s, dot, 0.1);
  s.add(line, { scaleX: [0, 1], dur: 0.4, ease: "outExpo" }, 0.3);
  K.rise(s, card, 0.5, 16);
});
