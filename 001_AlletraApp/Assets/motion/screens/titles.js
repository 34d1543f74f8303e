// Screen "titles": Title: a headline with one of the studio's type motions (style); ground 'focus' sets a glass behind it.
K.scene((s, d) => {
  const title = K.h("div", { class: "display h1", style: { textAlign: "center", maxWidth: "1500px" }, html: K.md(d.title || "") });
  const box = K.h("div", { style: { padding: "48px 72px", borderRadius: "32px" } }, title);
  if (d.ground === "focus") box.classList.add("glass");
  M.centered(s.world, box);
  const accent = title.querySelector(".accent"), at = 0.15;
  switch (d.style) {
    case "line-rise": M.fx.lines(s, title, at); break;
    case "hero-settle": case "quote": M.fx.apple(s, title, at); break;
    case "split-slice": M.fx.reveal(s, title, at); break;
    case "knockout": M.fx.box(s, title, at, { text: false }); M.fx.words(s, title, at + 0.3); break;
    case "word-swap": M.fx.words(s, title, at); if (accent) M.fx.swap(s, accent, [accent.textContent], at); break;
    case "serif-swap": M.fx.words(s, title, at); if (accent) M.fx.restyle(s, accent, at + 0.9); break;
    case "highlighter": M.fx.words(s, title, at); if (accent) M.fx.highlight(s, accent, at + 0.7, { textColor: "#fff" }); break;
    case "retype": M.fx.type(s, title, title.textContent, at); break;
    case "tracking": M.fx.track(s, title, at); break;
    case "outline-fill": M.fx.outline(s, title, at); break;
    case "weight-wave": M.fx.chars(s, title, at); break;
    case "echo": M.fx.echo(s, title.textContent, at); M.fx.words(s, title, at); break;
    case "stomp": M.fx.slam(s, title, at); break;
    case "pill-dot": M.fx.pill(s, box, at); break;
    case "ticker": M.fx.scramble(s, title, at); break;
    default: M.fx.words(s, title, at);
  }
  if (d.ground === "focus") K.rise(s, box, 0.05, 20);
  s.frame(() => { if (M.time === 0) { const r = box.getBoundingClientRect(); window.MZ_TITLE_RECT = { x: r.left, y: r.top, w: r.width, h: r.height }; } });
});
