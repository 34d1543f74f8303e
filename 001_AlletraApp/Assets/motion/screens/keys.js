// Screen "keys": Shortcut keycaps that pop and press, with a label.
K.scene((s, d) => {
  const label = K.h("div", { class: "lead", style: { color: "var(--text)", textShadow: K.shadow } }, d.label || "");
  const row = M.fx.keys(s, K.list(d.keys), 0.1, { reveal: label });
  const box = K.h("div", { style: { display: "flex", flexDirection: "column", alignItems: "center", gap: "28px" } }, row, label);
  K.at(box, 0.5, 0.78);
  s.world.append(box);
});
