// Screen "hero": Hero tilt: the product image as a 3D card with a light sweep, and its title.
K.scene((s, d) => {
  const img = K.h("img", { src: d.image || "", style: { width: "1200px", display: "block", borderRadius: "20px", boxShadow: "0 60px 140px rgba(0,0,0,.5)" } });
  const card = K.h("div", { class: "sheen", style: { borderRadius: "20px" } }, img);
  const title = K.h("div", { class: "display h3", html: K.md(d.title || "") });
  M.centered(s.world, title, card);
  s.add(card, { rotateX: [28, 6], rotateY: [-18, 0], translateY: [120, 0], opacity: [0, 1], dur: 1.4, ease: "apple" }, 0.1);
  M.fx.sheen(s, card, 1.0, 1.2);
  M.fx.words(s, title, 0.4);
  s.camera({ scale: 1.05 }, 0, K.D, "linear");
}, { full: true });
