// Screen "type": Animated text with a designed motion preset (style) and size.
K.scene((s, d) => {
  const size = { s: 72, m: 110, l: 160, xl: 220 }[d.size || "m"] || 110;
  const text = K.h("div", { class: "display", style: { fontSize: size + "px", textAlign: "center", maxWidth: "1600px", textShadow: K.shadow }, html: K.md(d.text || "") });
  const sub = d.sub ? K.h("div", { class: "lead", style: { color: "var(--text)", textShadow: K.shadow } }, d.sub) : null;
  const box = K.h("div", { style: { display: "flex", flexDirection: "column", alignItems: "center", gap: "20px" } }, text, sub);
  K.at(box, 0.5, K.num(d.y, 0.5));
  s.world.append(box);
  const style = d.style || "words", accent = text.querySelector(".accent");
  if (style === "highlight") { M.fx.words(s, text, 0.1); if (accent) M.fx.highlight(s, accent, 0.8, { textColor: "#fff" }); }
  else if (style === "underline") { M.fx.words(s, text, 0.1); if (accent) M.fx.underline(s, accent, 0.8); }
  else if (style === "lines") M.fx.lines(s, text, 0.1);
  else if (style === "apple") M.fx.apple(s, text, 0.1);
  else if (style === "chars") M.fx.chars(s, text, 0.1);
  else if (style === "type") M.fx.type(s, text, text.textContent, 0.1);
  else if (style === "slam") M.fx.slam(s, text, 0.1);
  else if (style === "track") M.fx.track(s, text, 0.1);
  else M.fx.words(s, text, 0.1);
  if (sub) K.rise(s, sub, 0.7, 16);
});
