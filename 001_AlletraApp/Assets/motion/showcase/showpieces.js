// Showcase showpieces: the film's one wow moment (explode, flyThrough, oneToMany, stageRise, lightPunch) built from real pieces.
(function () {
  "use strict";
  const M = window.M, h = M.h, W = M.W, H = M.H, E = M.ease;
  const clamp = (v, a = 0, b = 1) => Math.min(b, Math.max(a, v));

  function content(c) {
    if (typeof c === "string" && c.startsWith("board:")) {
      const m = /^board:([^/]+)\/([^@]+)(?:@(.+))?$/.exec(c);
      if (!m) throw new Error("showpiece: bad board reference " + c);
      return M.board.piece(m[1], m[2], m[3]);
    }
    if (c && c.board) return M.board.piece(c.board, c.node, c.state);
    if (c && c.el instanceof Element) return c.el.cloneNode(true);
    if (c instanceof Element) return c.cloneNode(true);
    return h("div", { class: "card h4" }, String(c == null ? "" : c));
  }
  function dropOf(s, o) {
    if (o.drop != null) return +o.drop;
    const d = (M.music.drops || []).find((x) => x > s.start && x < s.start + s.duration);
    return d != null ? d - s.start : (+o.at || 0) + 1;
  }
  function planes(s, list) {
    const holder = h("div", { class: "mz-panel", style: { transformStyle: "preserve-3d" } });
    s.world.append(holder);
    return list.map((c) => {
      const p = h("div", { class: "sp-plane", style: { position: "absolute", left: "50%", top: "50%", transformStyle: "preserve-3d" } }, content(c));
      holder.append(p);
      return p;
    });
  }
  const place = (p, x, y, z, k, extra) => {
    p.setAttribute("data-mz-layer", Math.round(z));
    p.style.transform = `translate(-50%, -50%) translate3d(${x}px, ${y}px, ${z}px) scale(${k})${extra || ""}`;
  };
  function tag(s, name, drop) {
    s.showpiece = s.showpiece || name;
    s.form = s.form || name;
    s.sfx(Math.max(0, drop - 0.6), "riser", 0.7);
    s.sfx(drop, "impact", 1);
  }
  const sp = M.showpiece = {};

  sp.explode = (s, o) => {
    const at = +o.at || 0, drop = dropOf(s, o), hold = (o.beats || 4) * (M.music.beat || 0.5);
    const ps = planes(s, [o.hero].concat((o.others || []).slice(0, 4)));
    ps.forEach((p, i) => s.frame((lt) => {
      const q = E.apple(clamp((lt - drop) / 0.8));
      const side = i === 0 ? 0 : (i % 2 ? -1 : 1) * (360 + 120 * Math.floor((i - 1) / 2));
      place(p, side * q, (i === 0 ? 0 : -60) * q, i === 0 ? 160 * q : -260 * q * (1 + Math.floor((i - 1) / 2)), i === 0 ? 1 : 1 - 0.25 * q);
      p.style.opacity = i === 0 ? 1 : 1 - 0.4 * q;
      p.style.zIndex = i === 0 ? 2 : 1;
    }));
    s.camera({ rotateY: -14, rotateX: 6, scale: 1.04 }, drop, hold, "smooth");
    if (o.preroll !== false) s.add(ps[0], { opacity: [0, 1], dur: 0.5 }, at);
    tag(s, "explode", drop);
    return drop + hold;
  };
  sp.flyThrough = (s, o) => {
    const drop = dropOf(s, o), at = +o.at || 0;
    const ps = planes(s, (o.others || []).concat([o.hero]));
    const n = ps.length;
    ps.forEach((p, i) => {
      const depth = (n - 1 - i) * 700, side = i === n - 1 ? 0 : (i % 2 ? -1 : 1) * 520;
      s.frame((lt) => {
        const travel = E.inOutCubic(clamp((lt - at) / Math.max(0.2, drop - at))) * (n - 1) * 700;
        place(p, side, (i % 3 - 1) * 120 * (i === n - 1 ? 0 : 1), travel - depth, 1);
        p.style.opacity = clamp(1 - (travel - depth) / 700);
      });
    });
    tag(s, "flyThrough", drop);
    return drop + 1.2;
  };
  sp.oneToMany = (s, o) => {
    const drop = dropOf(s, o), items = (o.items || [o.hero]).map(content);
    const grid = M.fx.oneToMany(s, items.map((x) => x), (+o.at || 0), { cols: o.cols || 5, rows: o.rows || 3 });
    grid.style.transform = "rotateX(12deg) rotateZ(-4deg)";
    tag(s, "oneToMany", drop);
    return drop + 1.5;
  };
  sp.stageRise = (s, o) => {
    const drop = dropOf(s, o), at = +o.at || 0;
    const cone = h("div", { class: "mz-panel", style: { background: "radial-gradient(40% 80% at 50% 0%, rgba(255,255,255,.22), transparent 70%)", opacity: 0 } });
    s.bgLayer.append(cone);
    s.add(cone, { opacity: [0, 1], dur: 1 }, at);
    const ps = planes(s, [o.hero].concat((o.others || []).slice(0, 2)));
    ps.forEach((p, i) => s.frame((lt) => {
      const q = E.apple(clamp((lt - at) / Math.max(0.3, drop - at)));
      place(p, i === 0 ? 0 : (i % 2 ? -1 : 1) * 600, (1 - q) * 700 + (i ? 80 : 0), i ? -300 : 0, i ? 0.7 : 1);
    }));
    tag(s, "stageRise", drop);
    return drop + 1;
  };
  sp.lightPunch = (s, o) => {
    const drop = dropOf(s, o), punch = o.punch || 1.32;
    const ps = planes(s, [o.hero].concat((o.others || []).slice(0, 3)));
    ps.forEach((p, i) => s.frame((lt) => {
      const dip = E.inOutCubic(clamp((lt - (drop - 0.4)) / 0.4)), hit = E.outBack(clamp((lt - drop) / 0.35)), settle = E.smooth(clamp((lt - drop - 0.35) / 0.8));
      const k = i === 0 ? (lt < drop ? 1 - 0.04 * dip : 0.96 + (punch - 0.96) * hit - (punch - 1.15) * settle) : 0.7;
      place(p, i === 0 ? 0 : (i % 2 ? -1 : 1) * (520 + 80 * i), i === 0 ? 0 : 120, i === 0 ? 0 : -200, k);
      p.style.opacity = i === 0 ? 1 : 1 - 0.8 * clamp((lt - drop) / 0.4);
      if (i === 0) p.style.filter = lt >= drop ? `drop-shadow(0 0 ${40 * (1 - settle)}px var(--accent))` : "";
    }));
    tag(s, "lightPunch", drop);
    return drop + 1.2;
  };
})();
