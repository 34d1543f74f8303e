// Frame QA, evaluated into a loaded film: __mzQA.sample(t) measures one frame (returns its motion in px/s), __mzQA.report({}) sums them up as JSON.
(function () {
  "use strict";
  const M = window.M, W = M.W, H = M.H;
  const found = new Map(), frames = [], perScene = new Map();
  let probes = 0;
  const note = (kind, what, msg, t, weight) => {
    const key = kind + "|" + what;
    const f = found.get(key) || { n: 0, weight, kind, what, msg, ranges: [] };
    f.n++;
    const last = f.ranges[f.ranges.length - 1];
    if (last && t - last[1] <= 0.15) last[1] = t; else f.ranges.push([t, t]);
    found.set(key, f);
  };
  function sample(t) {
    t = Math.round(+t * 1000) / 1000;
    const motion = M.motionAt(t);
    M.seek(t);
    const texts = M.visibleTexts(), boxes = [];
    probes += texts.length;
    for (const x of texts) {
      const r = x.r, what = x.text.slice(0, 40);
      if ((r.left < 0 || r.top < 0 || r.right > W || r.bottom > H) && r.right > 0 && r.left < W && r.bottom > 0 && r.top < H) {
        note("crop", what, "is cut by the frame edge", t, 3); boxes.push([r.left, r.top, r.width, r.height, "crop"]);
      }
    }
    const free = texts.filter((x) => !x.el.closest(".bd") && x.r.height >= 14).slice(0, 120);
    for (let i = 0; i < free.length; i++) for (let j = i + 1; j < free.length; j++) {
      const a = free[i], b = free[j];
      if (a.el.contains(b.el) || b.el.contains(a.el)) continue;
      const w = Math.min(a.r.right, b.r.right) - Math.max(a.r.left, b.r.left), hh = Math.min(a.r.bottom, b.r.bottom) - Math.max(a.r.top, b.r.top);
      if (w > 4 && hh > 4 && w * hh > 0.2 * Math.min(a.r.width * a.r.height, b.r.width * b.r.height)) {
        note("collide", a.text.slice(0, 20) + " / " + b.text.slice(0, 20), "overlap each other", t, 2); boxes.push([a.r.left, a.r.top, a.r.width, a.r.height, "collide"]);
      }
    }
    for (const s of M.scenes) {
      if (s.root.style.visibility === "hidden" || t < s.start || t >= s.start + s.duration) continue;
      let subject = 0;
      s.root.querySelectorAll("img, canvas, svg, .mz-ui, .mz-screen, .sc-frame, .bd .b-world > *, [data-mz-layer]").forEach((el) => {
        const r = el.getBoundingClientRect();
        if (r.width * r.height > W * H * 0.02) subject = Math.max(subject, (Math.min(W, r.right) - Math.max(0, r.left)) / W);
      });
      const st = perScene.get(s) || { n: 0, sum: 0, max: 0, typeOnly: 0, readable: 0, small: 0, smallAt: 0, emptyRun: 0, empty: 0, emptyAt: 0, holdRun: 0, hold: 0, holdAt: 0, last: t };
      const dt = st.n ? t - st.last : 0;
      const mine = texts.filter((x) => x.scene === s);
      st.n++; st.sum += subject; st.max = Math.max(st.max, subject);
      if (!subject && mine.length) st.typeOnly++;
      if (mine.some((x) => x.r.height >= 24)) st.readable++;
      if (subject > 0 && subject < 0.45) { st.small++; st.smallAt = st.smallAt || t; }
      st.emptyRun = !subject && !mine.length ? st.emptyRun + dt : 0;
      if (st.emptyRun > st.empty) { st.empty = st.emptyRun; st.emptyAt = t; }
      st.holdRun = motion < 5 ? st.holdRun + dt : 0;
      if (st.holdRun > st.hold) { st.hold = st.holdRun; st.holdAt = t; }
      st.last = t;
      perScene.set(s, st);
    }
    frames.push({ t: Math.round(t * 1000) / 1000, score: boxes.length + (motion > 2000 ? 1 : 0), motion: Math.round(motion), boxes: boxes.slice(0, 8).map((b) => b.map((v) => (typeof v === "number" ? Math.round(v) : v))) });
    return motion;
  }
  function report() {
    const last = M.scenes[M.scenes.length - 1];
    const scenes = Array.from(perScene.entries()).map(([s, st]) => ({
      id: s.id, start: s.start, dur: s.duration, maxSubject: +st.max.toFixed(3), meanSubject: +(st.sum / st.n).toFixed(3),
      typeOnly: +(st.typeOnly / st.n).toFixed(3), readable: +(st.readable / st.n).toFixed(3), small: +(st.small / st.n).toFixed(3), smallAt: st.smallAt,
      empty: +st.empty.toFixed(2), emptyAt: st.emptyAt, hold: +st.hold.toFixed(2), holdAt: st.holdAt, showpiece: !!s.showpiece, last: s === last,
    }));
    const worst = frames.filter((f) => f.score > 0).sort((a, b) => b.score - a.score).slice(0, 6);
    const findings = Array.from(found.values()).sort((a, b) => b.weight * b.n - a.weight * a.n);
    return JSON.stringify({ samples: frames.length, probes, findings, scenes, worst });
  }
  window.__mzQA = { sample, report };
})();
