// Screen "marker": Hand-drawn marker: a circle, underline or arrow drawn on the video, with a note.
K.scene((s, d) => {
  const x = K.num(d.x, 0.5) * K.W, y = K.num(d.y, 0.5) * K.H, w = K.num(d.w, 0.15) * K.W, hh = K.num(d.h, 0.06) * K.H;
  const path = d.kind === "underline" ? `M${x - w / 2} ${y + hh / 2} q ${w / 2} 12 ${w} -4` : d.kind === "arrow" ? `M${x - w} ${y + hh * 2} Q ${x - w / 2} ${y + hh} ${x - 10} ${y} M${x - 40} ${y - 6} L${x - 8} ${y} L${x - 30} ${y + 28}`
    : `M${x} ${y - hh / 2 - 10} C ${x + w * 0.6} ${y - hh / 2 - 14}, ${x + w * 0.62} ${y + hh / 2 + 12}, ${x} ${y + hh / 2 + 10} C ${x - w * 0.62} ${y + hh / 2 + 12}, ${x - w * 0.6} ${y - hh / 2 - 12}, ${x + 20} ${y - hh / 2 - 6}`;
  const svg = K.h("div", { class: "mz-panel", html: `<svg width="${K.W}" height="${K.H}"><path d="${path}" fill="none" stroke="var(--accent)" stroke-width="7" stroke-linecap="round" pathLength="1" stroke-dasharray="1" stroke-dashoffset="1"/></svg>` });
  const note = K.h("div", { style: { position: "absolute", left: x + w / 2 + 20 + "px", top: y - hh - 60 + "px", fontFamily: "'Ink Free', 'Segoe Print', cursive", fontSize: "48px", color: "var(--accent)", textShadow: K.shadow } }, d.note || "");
  s.world.append(svg, note);
  s.add(svg.querySelector("path"), { strokeDashoffset: [1, 0], dur: 0.7, ease: "inOutCubic" }, 0.1);
  K.rise(s, note, 0.7, 10);
});
