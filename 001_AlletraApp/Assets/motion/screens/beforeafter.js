// Screen "beforeafter": Before / after: a slider wipes from the old image to the new.
K.scene((s, d) => {
  const img = (src) => K.h("img", { src: src || "", style: { width: "1400px", height: "788px", objectFit: "cover", borderRadius: "20px", display: "block" } });
  const el = M.fx.beforeAfter(s, img(d.before), img(d.after), 0.6, { dur: Math.max(1, K.D - 2), labels: K.list(d.labels).length ? d.labels : null });
  M.centered(s.world, el);
  K.rise(s, el, 0.05, 40);
}, { full: true });
