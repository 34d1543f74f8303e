// Screen "ring": Progress ring: a circle draws to the value as it counts.
K.scene((s, d) => {
  const ring = K.h("div", { html: '<svg viewBox="0 0 200 200" width="420" height="420"><circle cx="100" cy="100" r="86" fill="none" stroke="rgba(255,255,255,.12)" stroke-width="16"/>' +
    '<circle cx="100" cy="100" r="86" fill="none" stroke="var(--accent)" stroke-width="16" stroke-linecap="round" pathLength="1" stroke-dasharray="1" stroke-dashoffset="1" transform="rotate(-90 100 100)"/></svg>', style: { position: "relative" } });
  const n = K.at(K.h("div", { class: "display", style: { fontSize: "110px" } }), 0.5, 0.5);
  ring.append(n); n.style.left = "50%"; n.style.top = "50%";
  const label = K.h("div", { class: "lead", style: { color: "var(--text)", maxWidth: "800px", textShadow: K.shadow } }, d.label || "");
  M.centered(s.world, ring, label);
  K.rise(s, ring, 0.05);
  s.add(ring.querySelectorAll("circle")[1], { strokeDashoffset: [1, 1 - Math.min(100, K.num(d.value)) / 100], dur: 1.4, ease: "outExpo" }, 0.3);
  M.fx.counter(s, n, K.num(d.value), 0.3, 1.4, { suffix: d.suffix || "" });
  K.rise(s, label, 0.7, 16);
});
