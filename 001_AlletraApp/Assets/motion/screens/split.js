// Screen "split": Problem → solution: the old way is struck through, the new one lands.
K.scene((s, d) => {
  const kicker = K.h("div", { class: "pill" }, d.kicker || "");
  const before = K.h("div", { class: "h2", style: { color: "var(--muted)", position: "relative" } }, d.before || "");
  const after = K.h("div", { class: "display h1", html: K.md(d.after || "") });
  M.centered(s.world, kicker, before, after);
  const strike = K.h("div", { style: { position: "absolute", left: "-2%", right: "-2%", top: "52%", height: "8px", background: "var(--accent)", transformOrigin: "0 50%" } });
  before.append(strike);
  K.rise(s, kicker, 0.05, 16);
  K.rise(s, before, 0.2);
  s.add(strike, { scaleX: [0, 1], dur: 0.45, ease: "inOutCubic" }, 1.0);
  M.fx.words(s, after, 1.5);
}, { full: true });
