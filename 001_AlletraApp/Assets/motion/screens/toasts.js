// Screen "toasts": Notification stack: toasts slide in at the top right.
K.scene((s, d) => {
  const stack = K.h("div", { style: { display: "flex", flexDirection: "column", gap: "16px", width: "620px" } });
  K.at(stack, 0.95, 0.06, "-100% 0");
  s.world.append(stack);
  K.list(d.items).forEach((it, i) => {
    const toast = K.card([K.h("div", { class: "lead", style: { fontSize: "22px" } }, d.app || ""), K.h("div", { class: "h4", style: { fontSize: "32px" } }, it.title || ""),
      K.h("div", { style: { fontSize: "26px" } }, it.body || "")], { padding: "22px 30px" });
    stack.append(toast);
    const t = it.at != null ? +it.at : 0.3 + i * 0.8;
    s.add(toast, { opacity: [0, 1], translateX: [80, 0], dur: 0.6, ease: "apple" }, t);
    s.sfx(t, "pop", 0.5);
  });
});
