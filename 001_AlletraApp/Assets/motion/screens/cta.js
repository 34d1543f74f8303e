// Screen "cta": CTA end card: title, button clicked by the cursor, URL.
K.scene((s, d) => {
  const title = K.h("div", { class: "display h2", html: K.md(d.title || "") });
  const logo = M.logo ? M.logoImg(110) : null;
  const cta = M.fx.cta(s, d.button || "Get started", 0.6, { url: d.url, click: 1.6 });
  M.centered(s.world, logo, title, cta);
  if (logo) K.pop(s, logo, 0.05);
  M.fx.words(s, title, 0.15);
}, { full: true });
