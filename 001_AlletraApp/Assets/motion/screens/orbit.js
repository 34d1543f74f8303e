// Screen "orbit": Integration orbit: partner names orbit the product.
K.scene((s, d) => {
  const hub = K.h("div", { style: { width: "260px", height: "260px", borderRadius: "50%", background: "var(--accent)", color: "#fff", display: "flex", alignItems: "center", justifyContent: "center", fontSize: "44px", fontWeight: 700 } }, d.center || "");
  M.centered(s.world, hub);
  K.pop(s, hub, 0.1);
  const items = K.list(d.items).map((t) => { const c = K.h("div", { class: "chip", style: { position: "absolute", fontSize: "32px" } }, t); s.world.append(c); return c; });
  items.forEach((c, i) => s.frame((lt) => {
    const a = (i / items.length) * Math.PI * 2 + lt * 0.35;
    c.style.left = K.W / 2 + Math.cos(a) * 520 - c.offsetWidth / 2 + "px"; c.style.top = K.H / 2 + Math.sin(a) * 320 - c.offsetHeight / 2 + "px";
    c.style.opacity = Math.min(1, Math.max(0, (lt - 0.3 - i * 0.1) / 0.3));
  }));
}, { full: true });
