// Alletra motion runtime: scenes on one clock (M.seek(t) draws the frame at t), page helpers, cursor, screens and the M.fx library.
(function () {
  "use strict";
  const CANVAS = window.MZ_CANVAS || {};
  const W = CANVAS.w || 1920, H = CANVAS.h || 1080;
  window.__mzError = window.__mzError || "";
  const seen = new Set();
  function report(msg) {
    if (seen.has(msg)) return;
    seen.add(msg);
    window.__mzError += msg + "\n";
  }
  window.addEventListener("error", (e) => {
    const file = String(e.filename || "").split("/").pop();
    report((e.message || "script error") + (e.lineno ? " (line " + e.lineno + " of " + file + ")" : ""));
  });

  const B = window.MZ_BRAND || {}, BC = B.colors || {}, BF = B.fonts || {};
  const M = window.M = {
    ready: false, W, H, time: 0, duration: 0, scenes: [], sfxList: [], screens: [],
    ui: {}, assets: {}, logo: B.logo || null, logoSize: null, pointerHand: false,
    music: { bpm: 120, beat: 0.5, bar: 2, downbeats: [], drops: [], sections: [] },
    brand: {
      name: B.name || "", light: !!B.light, voice: B.tagline || "",
      color: { primary: BC.accent, accent: BC.accent2 || BC.accent, bg: BC.bg, text: BC.text, surface: BC.surface, muted: BC.muted },
      font: { display: BF.display, text: BF.body },
      radius: { sm: 10, md: 16, lg: 24 },
    },
    fx: {}, cut: {},
  };

  // ---- numbers and easing
  const clamp = (v, a = 0, b = 1) => Math.min(b, Math.max(a, v));
  const lerp = (a, b, p) => a + (b - a) * p;
  M.rand = function (i, salt) {
    let x = Math.sin((+i || 0) * 127.1 + (+salt || 0) * 311.7 + 74.7) * 43758.5453;
    return x - Math.floor(x);
  };
  M.bezier = function (x1, y1, x2, y2) {
    const cx = 3 * x1, bx = 3 * (x2 - x1) - cx, ax = 1 - cx - bx, cy = 3 * y1, by = 3 * (y2 - y1) - cy, ay = 1 - cy - by;
    const X = (t) => ((ax * t + bx) * t + cx) * t, Y = (t) => ((ay * t + by) * t + cy) * t;
    return function (x) {
      if (x <= 0) return 0;
      if (x >= 1) return 1;
      let lo = 0, hi = 1, t = x;
      for (let i = 0; i < 30; i++) { const v = X(t); if (Math.abs(v - x) < 1e-5) break; if (v < x) lo = t; else hi = t; t = (lo + hi) / 2; }
      return Y(t);
    };
  };
  const E = M.ease = {
    linear: (t) => t,
    inQuad: (t) => t * t, outQuad: (t) => 1 - (1 - t) * (1 - t), inOutQuad: (t) => (t < .5 ? 2 * t * t : 1 - Math.pow(-2 * t + 2, 2) / 2),
    inCubic: (t) => t * t * t, outCubic: (t) => 1 - Math.pow(1 - t, 3), inOutCubic: (t) => (t < .5 ? 4 * t * t * t : 1 - Math.pow(-2 * t + 2, 3) / 2),
    inQuart: (t) => t * t * t * t, outQuart: (t) => 1 - Math.pow(1 - t, 4), inOutQuart: (t) => (t < .5 ? 8 * Math.pow(t, 4) : 1 - Math.pow(-2 * t + 2, 4) / 2),
    inExpo: (t) => (t <= 0 ? 0 : Math.pow(2, 10 * t - 10)), outExpo: (t) => (t >= 1 ? 1 : 1 - Math.pow(2, -10 * t)),
    inOutExpo: (t) => (t <= 0 ? 0 : t >= 1 ? 1 : t < .5 ? Math.pow(2, 20 * t - 10) / 2 : (2 - Math.pow(2, -20 * t + 10)) / 2),
    outBack: (t) => 1 + 2.70158 * Math.pow(t - 1, 3) + 1.70158 * Math.pow(t - 1, 2),
  };
  E.smooth = M.bezier(.45, 0, .2, 1); E.apple = M.bezier(.16, 1, .3, 1); E.snap = M.bezier(.2, .9, .1, 1);
  E.glide = M.bezier(.22, 1, .36, 1); E.inOut = E.inOutCubic; E.out = E.outCubic; E.in = E.inCubic;
  E.io = E.inOutCubic; E.emph = E.apple; E.spring = E.outBack; E.back = E.outBack;
  function easeOf(e, fallback) {
    if (typeof e === "function") return e;
    if (typeof e === "string") {
      if (E[e]) return E[e];
      const m = /^cubicBezier\(([^)]*)\)$/.exec(e.replace(/\s/g, ""));
      if (m) { const a = m[1].split(",").map(Number); return M.bezier(a[0], a[1], a[2], a[3]); }
    }
    return fallback || E.outExpo;
  }
  M.easeOf = easeOf;

  // ---- elements
  function list(t) {
    if (!t) return [];
    if (typeof t === "string") return Array.from(document.querySelectorAll(t));
    if (t instanceof Element) return [t];
    return Array.from(t).filter(Boolean);
  }
  M.h = function (tag, attrs, ...children) {
    const el = document.createElement(tag);
    for (const [k, v] of Object.entries(attrs || {})) {
      if (v == null) continue;
      if (k === "class") el.className = v;
      else if (k === "style" && typeof v === "object") Object.assign(el.style, v);
      else if (k === "html") el.innerHTML = v;
      else if (k === "text") el.textContent = v;
      else el.setAttribute(k, v);
    }
    for (const c of children.flat(Infinity)) if (c != null && c !== false) el.append(c instanceof Node ? c : String(c));
    return el;
  };
  const h = M.h;
  const esc = (s) => String(s).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/>/g, "&gt;");
  M.markup = (text) => esc(text == null ? "" : text).replace(/\[([^\]]+)\]/g, '<span class="accent">$1</span>');
  M.centered = function (parent, ...els) {
    const c = h("div", { class: "center-layer" }, ...els);
    parent.append(c);
    return c;
  };
  M.logoImg = (height) => h("img", { src: M.logo || "", style: { height: (height || 120) + "px", width: "auto", display: "block" } });

  // Split an element's text into word (or character) spans, keeping inner markup such as accent spans.
  function split(el, chars) {
    const key = chars ? "_mzChars" : "_mzWords";
    if (el[key]) return el[key];
    const out = [];
    (function walk(node) {
      for (const n of Array.from(node.childNodes)) {
        if (n.nodeType === 3) {
          const frag = document.createDocumentFragment();
          for (const part of n.data.split(/(\s+)/)) {
            if (!part) continue;
            if (/^\s+$/.test(part)) { frag.append(part); continue; }
            for (const piece of chars ? Array.from(part) : [part]) {
              const sp = h("span", { class: chars ? "mz-c" : "mz-w" }, piece);
              out.push(sp); frag.append(sp);
            }
          }
          n.replaceWith(frag);
        } else if (n.nodeType === 1 && !n.classList.contains("mz-w") && !n.classList.contains("mz-c")) walk(n);
      }
    })(el);
    el[key] = out;
    return out;
  }
  M.split = split;

  // ---- scenes
  const TRANSITION = { cut: 0, whip: 0.3 };
  const FX = window.MZ_FX || {}; // the showcase switches the host writes: continuity, stomp, wow3d
  let stageEl = null, flashEl = null;
  let clock = 0; const pending = []; // the script clock (film seconds) that M.glide/step/play/tune key to, and async builds M.ready waits for
  function stage() {
    if (!stageEl) {
      stageEl = document.getElementById("stage") || document.body.appendChild(h("div", { id: "stage" }));
      flashEl = stageEl.appendChild(h("div", { id: "mz-flash" }));
    }
    return stageEl;
  }

  // ---- tweens: each (element, property) keeps its segments; its value at a time is a pure function of that time.
  const OPTS = new Set(["duration", "dur", "delay", "ease", "loop", "alternate", "reversed", "autoplay", "composition", "modifier", "onComplete", "onUpdate", "onBegin", "onRender"]);
  const ALIAS = { x: "translateX", y: "translateY", z: "translateZ" };
  const TRANSFORMS = ["translateX", "translateY", "translateZ", "rotate", "rotateX", "rotateY", "rotateZ", "skewX", "skewY", "scale", "scaleX", "scaleY"];
  const UNITLESS = new Set(["opacity", "scale", "scaleX", "scaleY", "zIndex", "fontWeight", "lineHeight", "strokeDashoffset", "flexGrow", "order"]);
  const NUM = /-?\d*\.?\d+(?:e[-+]?\d+)?/gi;
  function hexToRgba(v) {
    return v.replace(/#([0-9a-f]{3,8})\b/gi, (m, x) => {
      if (x.length <= 4) x = x.split("").map((c) => c + c).join("");
      const n = (i) => parseInt(x.slice(i, i + 2), 16);
      return `rgba(${n(0)},${n(2)},${n(4)},${x.length === 8 ? +(n(6) / 255).toFixed(3) : 1})`;
    }).replace(/rgb\(([^)]*)\)/g, "rgba($1,1)");
  }
  function mix(a, b, p) {
    if (p >= 1) return b;
    if (p <= 0) return a;
    if (typeof a === "number" && typeof b === "number") return a + (b - a) * p;
    const sa = hexToRgba(String(a)), sb = hexToRgba(String(b)), na = sa.match(NUM) || [], nb = sb.match(NUM) || [];
    if (na.length !== nb.length || !nb.length) return p < 0.5 ? a : b;
    let i = 0;
    const tpl = nb.length === na.length && /[a-z%]/i.test(sb.replace(NUM, "")) ? sb : sa;
    return tpl.replace(NUM, () => { const v = +na[i] + (+nb[i] - +na[i]) * p; i++; return String(Math.round(v * 1e4) / 1e4); });
  }
  const unit = (k, v) => (typeof v !== "number" || UNITLESS.has(k) ? v : v + (/^(rotate|skew)/.test(k) ? "deg" : "px"));
  function baseOf(el, k) {
    if (TRANSFORMS.includes(k)) return /^scale/.test(k) ? 1 : 0;
    const inline = el.style[k];
    if (inline) return inline;
    const cs = getComputedStyle(el)[k];
    return cs == null || cs === "" ? 0 : cs;
  }
  function tracksOf(s, el) {
    let t = s._tracks.get(el);
    if (!t) { t = new Map(); s._tracks.set(el, t); }
    return t;
  }
  function pushSegments(s, els, props, at, instant) {
    const n = els.length, resolve = (v, el, i) => (typeof v === "function" ? v(el, i, n) : v);
    els.forEach((el, i) => {
      const delay = instant ? 0 : (+resolve(props.delay, el, i) || 0) / 1000;
      const dur = instant ? 0 : props.dur != null ? +resolve(props.dur, el, i) : props.duration != null ? +resolve(props.duration, el, i) / 1000 : 0.8;
      const ease = easeOf(props.ease, E.outExpo), t0 = (+at || 0) + delay;
      const tracks = tracksOf(s, el);
      for (const [k0, v0] of Object.entries(props)) {
        if (OPTS.has(k0) || typeof v0 === "undefined") continue;
        const k = ALIAS[k0] || k0, segs = tracks.get(k) || [];
        tracks.set(k, segs);
        let v = resolve(v0, el, i);
        if (v && typeof v === "object" && !Array.isArray(v)) v = v.from != null ? [v.from, v.to] : v.to;
        if (instant) { segs.push({ t0, t1: t0, from: v, to: v, ease }); continue; }
        const keys = Array.isArray(v) ? v.map((x) => resolve(x, el, i)) : [null, v];
        const step = dur / Math.max(1, keys.length - 1);
        for (let j = 1; j < keys.length; j++) segs.push({ t0: t0 + step * (j - 1), t1: t0 + step * j, from: keys[j - 1], to: keys[j], ease });
      }
    });
  }
  function valueAt(segs, base, time, upto) {
    let v = segs.length && segs[0].from != null && time < segs[0].t0 ? segs[0].from : base;
    for (let j = 0; j < upto; j++) {
      const g = segs[j];
      if (time < g.t0) continue;
      if (g.from == null && g._from === undefined) g._from = valueAt(segs, base, g.t0, j);
      const from = g.from != null ? g.from : g._from;
      v = mix(from, g.to, g.t1 > g.t0 ? g.ease(clamp((time - g.t0) / (g.t1 - g.t0))) : 1);
    }
    return v;
  }
  function applyTracks(s, lt) {
    for (const [el, tracks] of s._tracks) {
      if (!el._mzBase) el._mzBase = { transform: el.style.transform || "" };
      let transform = null;
      for (const [k, segs] of tracks) {
        if (!(k in el._mzBase)) { el._mzBase[k] = baseOf(el, k); segs.sort((a, b) => a.t0 - b.t0); }
        const v = unit(k, valueAt(segs, el._mzBase[k], lt, segs.length));
        if (TRANSFORMS.includes(k)) (transform = transform || {})[k] = v;
        else if (k in el.style) el.style[k] = v;
        else el.setAttribute(k, v);
      }
      if (transform) el.style.transform = (el._mzBase.transform + " " + TRANSFORMS.filter((k) => k in transform).map((k) => `${k}(${transform[k]})`).join(" ")).trim();
    }
  }

  function makeScene(opts) {
    const id = opts.id != null ? String(opts.id) : "scene-" + (M.scenes.length + 1);
    const dur = +opts.duration > 0 ? +opts.duration : 3;
    const bg = opts.bg || "none";
    const root = h("div", { class: "mz-scene", "data-scene": id });
    const bgLayer = h("div", { class: "layer bg bg-" + bg });
    const world = h("div", { class: "layer world" });
    const fg = h("div", { class: "layer fg" });
    root.append(bgLayer, world, fg);
    stage().insertBefore(root, flashEl);
    const s = {
      id, start: M.duration, duration: dur, transition: opts.transition || "cut", bg, stage: opts.stage || "",
      signature: opts.signature || "", showpiece: opts.showpiece || "", form: opts.form || "",
      root, world, fg, bgLayer, _tracks: new Map(), _frames: [], _cam: [],
      get playhead() { return clock - s.start; },
      add(targets, props, at) { const els = list(targets); if (els.length && props) pushSegments(s, els, props, at, false); return s; },
      set(targets, props, at) { const els = list(targets); if (els.length && props) pushSegments(s, els, props, at, true); return s; },
      frame(fn) { s._frames.push(fn); return s; },
      tween(at, dur, fn, ease) {
        const f = easeOf(ease, E.smooth);
        s._frames.push((lt) => fn(f(clamp((lt - at) / (dur || 1e-6))), lt));
        return s;
      },
      camera(props, at, dur, ease) { s._cam.push({ to: props || {}, at: +at || 0, dur: +dur || 0, ease: easeOf(ease, E.smooth) }); return s; },
      focus(el, at, dur, zoom, ease) {
        const z = zoom == null ? 1 : +zoom;
        s._cam.push({ at: +at || 0, dur: +dur || 0, ease: easeOf(ease, E.smooth), to: () => {
          if (!el || el === s.world || el === s.root) return { x: 0, y: 0, scale: z };
          const r = s.locate(el);
          return { x: -(r.x - W / 2) * z, y: -(r.y - H / 2) * z, scale: z };
        } });
        return s;
      },
      beat(k) {
        const b = M.music.beat || 0.5, first = Math.ceil(s.start / b - 1e-6) * b - s.start;
        return first + (+k || 0) * b;
      },
      sfx(at, kind, gain) {
        M.sfxList.push({ kind: String(kind || "pop"), t: Math.round((s.start + (+at || 0)) * 1000) / 1000, gain: gain == null ? 1 : +gain });
        return s;
      },
      locate(el) {
        let x = 0, y = 0, n = el;
        const w = el.offsetWidth || 0, hh = el.offsetHeight || 0;
        while (n && n !== s.world && n !== s.root && n !== s.fg && n.offsetParent !== undefined) {
          x += n.offsetLeft || 0; y += n.offsetTop || 0;
          n = n.offsetParent;
        }
        if (el instanceof SVGElement && el.getBBox) { const b = el.getBBox(); return { x: b.x + b.width / 2, y: b.y + b.height / 2, w: b.width, h: b.height }; }
        return { x: x + w / 2, y: y + hh / 2, w, h: hh };
      },
    };
    if (bg === "light") root.classList.add("mz-light");
    if (bg === "aurora" || bg === "mesh") {
      const a = h("div", { class: "mz-blob", style: { background: "var(--accent)", left: "-200px", top: "-300px" } });
      const b2 = h("div", { class: "mz-blob", style: { background: "var(--accent-2)", right: "-300px", bottom: "-400px" } });
      bgLayer.append(a, b2);
      s._frames.push((lt) => {
        a.style.transform = `translate(${Math.sin(lt * 0.4) * 160}px, ${Math.cos(lt * 0.3) * 90}px)`;
        b2.style.transform = `translate(${Math.cos(lt * 0.35) * -170}px, ${Math.sin(lt * 0.25) * 110}px)`;
      });
    }
    return s;
  }

  M.scene = function (opts, build) {
    const s = makeScene(opts || {});
    M.scenes.push(s);
    M.duration = Math.round((M.duration + s.duration) * 1e6) / 1e6;
    if (typeof build === "function") {
      const fail = (e) => report(`scene "${s.id}": ${e && e.message ? e.message : e}`);
      clock = s.start;
      try { const r = build(s); if (r && r.then) pending.push(r.catch(fail)); } catch (e) { fail(e); }
    }
    return s;
  };

  // The preset backgrounds as functions, for a scene that switches to one after it is built.
  M.backgrounds = {};
  for (const name of ["none", "aurora", "horizon", "spotlight", "beam", "mesh", "light"])
    M.backgrounds[name] = (s) => { s.bgLayer.className = "layer bg bg-" + name; s.root.classList.toggle("mz-light", name === "light"); s.bg = name; return s; };

  function cameraAt(s, lt) {
    const st = { x: 0, y: 0, z: 0, scale: 1, rotateX: 0, rotateY: 0, rotate: 0 };
    for (const m of s._cam) {
      if (lt < m.at) break;
      const to = typeof m.to === "function" ? (m._to = m._to || m.to()) : m.to;
      const p = m.dur > 0 ? m.ease(clamp((lt - m.at) / m.dur)) : 1;
      for (const k of Object.keys(st)) if (to[k] != null) st[k] = lerp(st[k], +to[k], p);
    }
    return st;
  }
  function applyCamera(s, lt) {
    if (!s._cam.length) return;
    s._cam.sort((a, b) => a.at - b.at);
    const c = cameraAt(s, lt);
    if (FX.wow3d && s.showpiece) c.scale = Math.max(1, c.scale); // 3D wow: the camera never pulls out of the showpiece's hero
    s.world.style.transform = `translate3d(${c.x}px,${c.y}px,${c.z}px) rotateX(${c.rotateX}deg) rotateY(${c.rotateY}deg) rotate(${c.rotate}deg) scale(${c.scale})`;
  }

  function transitionLength(s) {
    return s.transition in TRANSITION ? TRANSITION[s.transition] : 0.6;
  }
  // How a scene enters (p 0 → 1) and how the scene before it leaves under it.
  function enter(s, p, from) {
    const st = s.root.style, q = E.outCubic(p);
    switch (s.transition) {
      case "fade": st.opacity = q; break;
      case "blur": st.opacity = q; st.filter = `blur(${(1 - q) * 24}px)`; break;
      case "zoom": st.opacity = q; st.transform = `scale(${0.82 + 0.18 * q})`; break;
      case "push": st.transform = `translateX(${(1 - q) * W}px)`; break;
      case "whip": st.transform = `translateX(${(1 - q) * W}px)`; break;
      case "rise": st.transform = `translateY(${(1 - q) * H}px)`; break;
      case "wipe": st.clipPath = `inset(0 ${(1 - q) * 100}% 0 0)`; break;
      case "flash": flashEl.style.opacity = Math.max(+flashEl.style.opacity || 0, 1 - p); break;
      case "through": st.opacity = q; st.transform = `scale(${0.6 + 0.4 * q})`; break;
      case "reveal": {
        const r = from && from.isConnected ? from.getBoundingClientRect() : null;
        const x = r ? r.left + r.width / 2 : W / 2, y = r ? r.top + r.height / 2 : H / 2;
        st.clipPath = `circle(${q * Math.hypot(W, H)}px at ${x}px ${y}px)`;
        break;
      }
    }
  }
  function leave(prev, next, p) {
    const st = prev.root.style, q = E.inOutCubic(p);
    switch (next.transition) {
      case "zoom": st.transform = `scale(${1 + q * 1.5})`; st.opacity = 1 - q; break;
      case "push": case "whip": st.transform = `translateX(${-q * W}px)`; break;
      case "rise": st.transform = `translateY(${-q * H * 0.3}px)`; break;
      case "through": st.transform = `scale(${1 + q * 3})`; st.opacity = 1 - q; break;
    }
  }

  const carries = [];
  M.seek = function (t) {
    t = +t || 0;
    M.time = t;
    stage();
    flashEl.style.opacity = 0;
    const last = M.scenes.length - 1;
    M.scenes.forEach((s, i) => {
      const next = M.scenes[i + 1], end = s.start + s.duration;
      const tail = next ? transitionLength(next) : 0;
      const live = (t >= s.start || i === 0) && (t < end + tail || i === last);
      s.root.style.visibility = live ? "" : "hidden";
      if (!live) return;
      const lt = t - s.start;
      const st = s.root.style;
      st.opacity = ""; st.transform = ""; st.filter = ""; st.clipPath = "";
      try {
        applyTracks(s, Math.max(0, lt));
        for (const fn of s._frames) fn(lt, s);
        applyCamera(s, lt);
      } catch (e) { report(`scene "${s.id}" at ${t.toFixed(2)}s: ${e && e.message ? e.message : e}`); }
      const len = transitionLength(s);
      if (i > 0 && len > 0 && lt < len) enter(s, clamp(lt / len), s._cutFrom ? safe(s._cutFrom) : null);
      if (next && tail > 0 && t >= end) leave(s, next, clamp((t - end) / tail));
    });
    for (const c of carries) c(t);
    return M;
  };
  const safe = (fn) => { try { return fn(); } catch (e) { return null; } };

  let raf = 0;
  M.play = function (from) {
    M.pause();
    const t0 = performance.now() - (+from || 0) * 1000;
    const tick = () => {
      const t = (performance.now() - t0) / 1000;
      M.seek(Math.min(t, M.duration));
      if (t < M.duration) raf = requestAnimationFrame(tick);
    };
    raf = requestAnimationFrame(tick);
    return M;
  };
  M.pause = function () { if (raf) cancelAnimationFrame(raf); raf = 0; return M; };

  M.start = function () {
    if (M._started) return M;
    M._started = true;
    try { M.seek(0); } catch (e) { report(String(e && e.message || e)); }
    const fonts = document.fonts ? document.fonts.ready : Promise.resolve();
    Promise.race([fonts, new Promise((r) => setTimeout(r, 4000))]).then(idle).then(() => {
      try { M.seek(M.time); } catch (e) { report(String(e && e.message || e)); }
      M.ready = true;
    });
    return M;
  };

  // ---- measuring: visible text, motion, audits
  function visible(el) {
    let o = 1;
    for (let n = el; n && n !== document.body; n = n.parentElement) {
      const cs = getComputedStyle(n);
      if (cs.display === "none" || cs.visibility === "hidden") return 0;
      o *= parseFloat(cs.opacity);
    }
    return o;
  }
  function liveScenes() { return M.scenes.filter((s) => s.root.style.visibility !== "hidden"); }
  function texts(scenes) {
    const out = [];
    for (const s of scenes) s.root.querySelectorAll("*").forEach((el) => {
      if (!Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.data.trim())) return;
      if (visible(el) < 0.5) return;
      const rg = document.createRange(); rg.selectNodeContents(el);
      const r = rg.getBoundingClientRect();
      if (r.width < 2 || r.height < 2) return;
      out.push({ el, r, text: el.textContent.trim().replace(/\s+/g, " "), scene: s });
    });
    return out;
  }
  M.visibleTexts = () => texts(liveScenes());
  M.textsBetween = function (a, b) {
    const prev = M.time, found = new Set();
    for (let t = +a; t <= +b + 1e-6; t += 0.2) {
      M.seek(t);
      for (const x of texts(liveScenes())) if (x.r.right > 0 && x.r.left < W && x.r.bottom > 0 && x.r.top < H) found.add(x.text);
    }
    M.seek(prev);
    return Array.from(found);
  };
  function positions() {
    const map = new Map();
    let n = 0;
    for (const s of liveScenes()) for (const el of s.root.querySelectorAll("*")) {
      if (++n > 400) break;
      const r = el.getBoundingClientRect();
      if (r.width * r.height > 4) map.set(el, [r.left + r.width / 2, r.top + r.height / 2]);
    }
    return map;
  }
  // Fastest on-screen travel at t, in px per second.
  M.motionAt = function (t) {
    const back = M.time, dt = 1 / 30;
    M.seek(Math.max(0, t - dt));
    const a = positions();
    M.seek(t);
    const b = positions();
    let best = 0;
    for (const [el, p] of b) { const q = a.get(el); if (q) best = Math.max(best, Math.hypot(p[0] - q[0], p[1] - q[1]) / dt); }
    if (back !== t) M.seek(back);
    return Math.round(best);
  };
  M.speedAt = (t) => M.motionAt(t);
  M.audit = function () {
    const out = [], prev = M.time;
    for (const s of M.scenes) {
      const t = s.start + Math.min(s.duration - 0.25, Math.max(1.1, s.duration * 0.72));
      M.seek(t);
      const off = texts([s]).filter((x) => x.r.left < -2 || x.r.top < -2 || x.r.right > W + 2 || x.r.bottom > H + 2);
      if (off.length) out.push(`${t.toFixed(1)}s (${s.id}): text off-screen — "${off[0].text.slice(0, 40)}"`);
      for (const scr of M.screens) {
        if (scr.s !== s || !(scr.log.click.length + scr.log.type.length)) continue;
        const r = scr.el.getBoundingClientRect();
        if (r.width < W * 0.35) out.push(`${t.toFixed(1)}s (${s.id}): a click or typing on a screen shown only ${Math.round(r.width / W * 100)}% of the frame wide — push in first`);
      }
    }
    M.seek(prev);
    return out;
  };

  // ---- scene cuts and carried objects
  // Objects carry across cuts only with the Continuity switch; without it the cut stays the scene's own.
  M.cut.whip = (s) => { if (FX.continuity) s.transition = "whip"; return s; };
  M.cut.reveal = (s, from) => { if (FX.continuity) { s.transition = "reveal"; s._cutFrom = from; } return s; };
  M.cut.through = (s, from) => { if (FX.continuity) { s.transition = "through"; s._cutFrom = from; } return s; };
  M.carry = function (o) {
    if (!FX.continuity) return;
    const find = (x) => (typeof x === "string" ? M.scenes.find((y) => y.id === x) : x);
    const dur = o.dur || 0.5, lead = o.lead == null ? 0.22 : o.lead;
    let ghost = null, a = null, b = null;
    carries.push((t) => {
      // The scenes are looked up when the film plays, so a carry may name a scene defined after it.
      const toScene = find(o.toScene), fromScene = find(o.fromScene);
      if (!toScene) { report("M.carry: no scene " + o.toScene); return; }
      const t0 = toScene.start - lead, on = t >= t0 && t < t0 + dur;
      if (!on) { if (ghost) ghost.style.display = "none"; return; }
      const src = safe(o.from), dst = safe(o.to);
      if (!src || !dst) return;
      if (!ghost) { ghost = src.cloneNode(true); ghost.style.cssText += ";position:absolute;margin:0;z-index:45;transform-origin:0 0"; stage().appendChild(ghost); }
      if (!a) { const la = fromScene ? fromScene.locate(src) : { x: W / 2, y: H / 2, w: src.offsetWidth, h: src.offsetHeight }; a = la; b = toScene.locate(dst); }
      const p = E.inOutCubic((t - t0) / dur);
      const w = lerp(a.w, b.w, p), hh = lerp(a.h, b.h, p);
      Object.assign(ghost.style, { display: "", left: lerp(a.x, b.x, p) - w / 2 + "px", top: lerp(a.y, b.y, p) - hh / 2 + "px", width: w + "px", height: hh + "px", filter: `blur(${Math.sin(p * Math.PI) * 3}px)` });
    });
  };

  // ---- cursor
  const ARROW = '<svg viewBox="0 0 40 40" width="40" height="40"><path d="M6 3 L6 33 L14 25 L20 38 L25 36 L19 23 L30 23 Z" fill="#fff" stroke="#000" stroke-width="2" stroke-linejoin="round"/></svg>';
  const HAND = '<svg viewBox="0 0 40 40" width="40" height="40"><path d="M14 4 a3 3 0 0 1 6 0 V18 l1-8 a3 3 0 0 1 6 1 l-1 9 l2-6 a3 3 0 0 1 5 2 l-3 12 c-2 6-6 8-12 8 c-6 0-9-4-11-9 l-4-8 a3 3 0 0 1 5-3 l3 4 Z" fill="#fff" stroke="#000" stroke-width="2"/></svg>';
  M.cursor = function (s, x, y, parent) {
    const el = h("div", { class: "mz-cursor", html: M.pointerHand ? HAND : ARROW });
    const ripple = h("div", { class: "mz-ripple" });
    (parent || s.world).append(ripple, el);
    const moves = [], clicks = [];
    const start = { x: x == null ? W * 0.75 : x, y: y == null ? H * 0.8 : y };
    s.frame((lt) => {
      let p0 = { x: start.x, y: start.y }, lastClick = -1;
      for (const m of moves) {
        if (lt < m.at) break;
        const to = m.el ? (m._to = m._to || s.locate(m.el)) : m;
        const p = E.smooth(clamp((lt - m.at) / (m.dur || 1e-6)));
        p0 = { x: lerp(p0.x, to.x, p), y: lerp(p0.y, to.y, p) - Math.sin(p * Math.PI) * 40 };
      }
      for (const c of clicks) if (lt >= c) lastClick = c;
      const k = lastClick >= 0 ? lt - lastClick : 9;
      el.style.transform = `translate(${p0.x - 6}px, ${p0.y - 3}px) scale(${k < 0.12 ? 0.85 : 1})`;
      ripple.style.left = p0.x + "px"; ripple.style.top = p0.y + "px";
      ripple.style.opacity = k < 0.5 ? 1 - k / 0.5 : 0;
      ripple.style.transform = `scale(${0.3 + Math.min(k, 0.5) * 2})`;
    });
    const api = {
      el,
      moveTo(x2, y2, at, dur) { moves.push({ x: x2, y: y2, at: +at || 0, dur: dur == null ? 0.7 : dur }); moves.sort((a, b) => a.at - b.at); return api; },
      moveToEl(target, at, dur) { moves.push({ el: target, at: +at || 0, dur: dur == null ? 0.7 : dur }); moves.sort((a, b) => a.at - b.at); return api; },
      click(at) { clicks.push(+at || 0); return api; },
      glide(target, at, dur) { return target instanceof Element ? api.moveToEl(target, at, dur) : api.moveTo(target.x, target.y, at, dur); },
      press(at) { s.sfx(at, "click", 0.8); return api.click(at); },
    };
    return api;
  };
  M.pointer = (s) => M.cursor(s);

  // ---- assets, components and real screens
  function assetOf(id) {
    const a = M.assets && M.assets[id];
    if (a) return a;
    if (typeof id === "string" && /[./]/.test(id)) return { src: id, width: 1200, pixelWidth: 1200, pixelHeight: 750, regions: {} };
    throw new Error("unknown asset \"" + id + "\"");
  }
  M.asset = function (id, o) {
    o = o || {};
    const a = assetOf(id);
    return h("img", { class: "mz-asset", src: a.src, style: { width: (o.width || a.width || 1200) + "px", borderRadius: (o.radius == null ? 16 : o.radius) + "px",
      boxShadow: o.shadow === false ? "none" : "0 40px 120px rgba(0,0,0,.45)" } });
  };
  M.component = function (id) {
    const c = M.ui && M.ui[id];
    if (!c) throw new Error("unknown component \"" + id + "\"");
    return h("div", { class: "mz-ui", "data-component": id, html: c.html, style: { width: c.width ? c.width + "px" : null, height: c.height ? c.height + "px" : null } });
  };
  function crop(a, box, width) {
    const k = width / box[2];
    return h("div", { class: "mz-fragment", style: { width: width + "px", height: box[3] * k + "px", backgroundImage: `url("${a.src}")`,
      backgroundSize: `${(a.pixelWidth || 1200) * k}px auto`, backgroundPosition: `${-box[0] * k}px ${-box[1] * k}px` } });
  }
  M.fragment = function (assetId, regionId, widthPx) {
    const a = assetOf(assetId), r = a.regions && a.regions[regionId];
    if (!r) throw new Error(`asset "${assetId}" has no region "${regionId}"`);
    return crop(a, r.box, widthPx || r.box[2]);
  };
  M.satellites = function (s, items, at, o) {
    o = o || {};
    const spots = { sides: [[0.1, 0.3], [0.9, 0.3], [0.1, 0.7], [0.9, 0.7]], corners: [[0.12, 0.18], [0.88, 0.18], [0.12, 0.82], [0.88, 0.82]],
      left: [[0.12, 0.3], [0.12, 0.7], [0.2, 0.5], [0.05, 0.5]], right: [[0.88, 0.3], [0.88, 0.7], [0.8, 0.5], [0.95, 0.5]],
      bottom: [[0.2, 0.85], [0.8, 0.85], [0.4, 0.9], [0.6, 0.9]] }[o.layout || "sides"] || [];
    return items.map((it, i) => {
      const el = M.fragment(it.asset, it.region, 360);
      const [fx, fy] = spots[i % spots.length];
      const depth = it.depth == null ? 1 : it.depth;
      const wrap = h("div", { class: "abs", style: { left: fx * W - 180 + "px", top: fy * H - el.offsetHeight / 2 + "px", zIndex: o.front ? 5 : 0, filter: `blur(${Math.max(0, depth - 1) * 3}px)` } }, el);
      s.world.append(wrap);
      s.add(wrap, { opacity: [0, 1], translateY: [40, 0], dur: 0.9, ease: "apple" }, (+at || 0) + i * 0.08);
      s.frame((lt) => { el.style.transform = `translateY(${Math.sin(lt * 0.8 + i) * 8 * depth}px)`; });
      return wrap;
    });
  };
  M.three = function (s, setup) {
    if (!window.THREE || typeof setup !== "function") return null;
    const T = window.THREE, renderer = new T.WebGLRenderer({ alpha: true, antialias: true, preserveDrawingBuffer: true });
    renderer.setSize(W, H);
    const scene = new T.Scene(), camera = new T.PerspectiveCamera(35, W / H, 0.1, 1000);
    s.world.append(renderer.domElement);
    const draw = setup(T, scene, camera, renderer);
    s.frame((lt) => { if (typeof draw === "function") draw(lt); renderer.render(scene, camera); });
    return renderer.domElement;
  };

  M.screen = function (s, assetId, o) {
    o = o || {};
    const a = assetOf(assetId), width = o.width || Math.min(a.width || 1500, W - 240), k = width / (a.pixelWidth || width);
    const el = h("div", { class: "mz-screen", style: { width: width + "px", borderRadius: (o.radius == null ? 18 : o.radius) + "px" } },
      h("img", { src: a.src, draggable: "false" }));
    const regions = {};
    for (const [rid, r] of Object.entries(a.regions || {})) {
      const b = r.box;
      regions[rid] = h("div", { class: "mz-region", "data-region": rid, style: { left: b[0] * k + "px", top: b[1] * k + "px", width: b[2] * k + "px", height: b[3] * k + "px" } });
      el.append(regions[rid]);
    }
    const region = (rid) => {
      if (regions[rid]) return regions[rid];
      throw new Error(`asset "${assetId}" has no region "${rid}"`);
    };
    let cursor = null;
    const cur = () => (cursor = cursor || M.cursor(s, width * 0.8, width * 0.5, el));
    const local = (rid) => { const r = region(rid); return { x: r.offsetLeft + r.offsetWidth / 2, y: r.offsetTop + r.offsetHeight / 2 }; };
    const scr = {
      el, s, asset: a, regions, log: { focus: [], click: [], type: [] },
      region,
      focus(rid, at, dur, f) {
        f = f || {};
        const r = region(rid), fill = f.fill || 0.62;
        const sharp = Math.max(1, 1 / k);
        const zoom = clamp(Math.min(fill * W / Math.max(1, r.offsetWidth), fill * H / Math.max(1, r.offsetHeight)), 1, Math.max(1, sharp));
        s.focus(r, at, dur == null ? 1 : dur, zoom);
        const hold = f.hold == null ? 1.2 : f.hold;
        if (hold > 0) s.focus(r, (+at || 0) + (dur == null ? 1 : dur), hold, zoom * (1 + (f.drift == null ? 0.04 : f.drift)), "linear");
        scr.log.focus.push(+at || 0);
        return scr;
      },
      overview(at, dur) { s.focus(el, at, dur == null ? 1 : dur, 1); return scr; },
      click(rid, at, c) {
        c = c || {};
        const r = region(rid), travel = c.travel == null ? 0.6 : c.travel, p = local(rid);
        cur().moveTo(p.x + (c.dx || 0), p.y + (c.dy || 0), Math.max(0, at - travel), travel).click(at);
        s.add(r, { boxShadow: ["0 0 0 0 rgba(0,0,0,0)", "0 0 0 6px var(--accent)", "0 0 0 0 rgba(0,0,0,0)"], dur: 0.8, ease: "outQuad" }, at);
        s.sfx(at, "click", 0.8);
        scr.log.click.push(+at || 0);
        return scr;
      },
      clickAt(px, py, at, c) {
        c = c || {};
        const x = px * k, y = py * k;
        cur().moveTo(x, y, Math.max(0, at - 0.6), 0.6).click(at);
        if (c.zoom) { const pt = h("div", { class: "mz-region", style: { left: x + "px", top: y + "px", width: "1px", height: "1px" } }); el.append(pt); s.focus(pt, Math.max(0, at - 0.6), 0.6, c.zoom); }
        s.sfx(at, "click", 0.8);
        scr.log.click.push(+at || 0);
        return scr;
      },
      type(rid, text, at, c) {
        c = c || {};
        const r = region(rid), box = h("div", { style: { position: "absolute", inset: "0", display: "flex", alignItems: "center", padding: "0 12px",
          background: (a.regions[rid] && a.regions[rid].bg) || "var(--surface-solid)", color: (a.regions[rid] && a.regions[rid].fg) || "var(--text)",
          fontSize: Math.max(14, r.offsetHeight * 0.5) + "px", overflow: "hidden", whiteSpace: "nowrap" } });
        r.append(box);
        s.set(box, { opacity: 0 }, 0); s.set(box, { opacity: 1 }, at);
        const res = M.fx.type(s, box, text, at, { cps: c.cps || 16 });
        scr.log.type.push(+at || 0);
        return res;
      },
      spotlight(rid, at, dur) {
        const r = region(rid), d = dur == null ? 1.5 : dur;
        s.frame((lt) => { const p = clamp((lt - at) / 0.3) * (1 - clamp((lt - at - d) / 0.3)); r.style.boxShadow = p > 0 ? `0 0 0 4000px rgba(0,0,0,${0.55 * p})` : ""; r.style.zIndex = p > 0 ? 3 : ""; });
        return scr;
      },
      crop(rid) { return crop(a, a.regions[rid] ? a.regions[rid].box : [0, 0, 10, 10], region(rid).offsetWidth || a.regions[rid].box[2] * k); },
      lift(rid, at, c) {
        c = c || {};
        const r = region(rid), piece = scr.crop(rid);
        piece.style.position = "absolute"; piece.style.left = r.style.left; piece.style.top = r.style.top; piece.style.zIndex = 4;
        el.append(piece);
        s.add(piece, { opacity: [0, 1], scale: [1, c.scale || 1.12], dur: 0.5, ease: "outBack" }, at);
        if (c.until != null) s.add(piece, { opacity: 0, scale: 1, dur: 0.4, ease: "inOutQuad" }, c.until);
        return piece;
      },
      zoomDemo(rid, at, c) {
        c = c || {};
        const r = region(rid), piece = scr.crop(rid), z = c.zoom || 1.8, hold = c.hold == null ? 1.2 : c.hold;
        piece.style.position = "absolute"; piece.style.left = r.style.left; piece.style.top = r.style.top; piece.style.zIndex = 3;
        el.append(piece);
        const ox = (c.dx == null ? 0.5 : c.dx) * 100, oy = (c.dy == null ? 0.5 : c.dy) * 100;
        scr.clickAt(((r.offsetLeft + r.offsetWidth * ox / 100) / k), ((r.offsetTop + r.offsetHeight * oy / 100) / k), at);
        s.frame((lt) => {
          const p = E.smooth(clamp((lt - at - 0.2) / 0.6)) * (1 - E.smooth(clamp((lt - at - 0.8 - hold) / 0.6)));
          piece.style.backgroundSize = ""; piece.style.transformOrigin = `${ox}% ${oy}%`;
          piece.style.transform = `scale(${1 + (z - 1) * p})`; piece.style.clipPath = "inset(0)";
        });
        return at + 0.8 + hold + 0.6;
      },
      liveCaptions(rid, text, at, c) {
        c = c || {};
        const r = region(rid), words = String(text).split(/\s+/), wps = c.wps || 3;
        const cap = h("div", { style: { position: "absolute", left: "5%", right: "5%", bottom: "8%", textAlign: "center", fontSize: Math.max(22, r.offsetHeight * 0.07) + "px",
          fontWeight: 700, color: "#fff", textShadow: "0 3px 12px rgba(0,0,0,.6)" } }, words.map((w) => h("span", {}, w + " ")));
        r.append(cap);
        const spans = Array.from(cap.children);
        s.frame((lt) => spans.forEach((sp, i) => {
          const on = lt >= at + i / wps;
          sp.style.opacity = on ? 1 : (c.style === "pop" ? 0 : 0.35);
          sp.style.color = on && lt < at + (i + 1) / wps ? "var(--accent)" : "#fff";
        }));
        return at + words.length / wps;
      },
      dragTo(fromId, toId, at, c) {
        c = c || {};
        const d = c.dur || 1, piece = scr.crop(fromId), f = local(fromId), t2 = local(toId);
        piece.style.position = "absolute"; piece.style.zIndex = 5;
        el.append(piece);
        cur().moveTo(f.x, f.y, Math.max(0, at - 0.5), 0.5).click(at).moveTo(t2.x, t2.y, at + 0.1, d);
        s.frame((lt) => {
          const p = E.smooth(clamp((lt - at - 0.1) / d));
          piece.style.display = lt >= at ? "" : "none";
          piece.style.left = lerp(f.x, t2.x, p) - piece.offsetWidth / 2 + "px"; piece.style.top = lerp(f.y, t2.y, p) - piece.offsetHeight / 2 + "px";
        });
        return at + 0.1 + d;
      },
      become(afterId, at, c) {
        c = c || {};
        const b = assetOf(afterId), img = h("img", { src: b.src, style: { position: "absolute", left: 0, top: 0, width: "100%", zIndex: 2 } });
        el.append(img);
        const fx = c.from ? c.from.x * k : width / 2, fy = c.from ? c.from.y * k : el.offsetHeight / 2;
        s.frame((lt) => {
          const p = E.outCubic(clamp((lt - at) / (c.style === "cut" ? 1e-6 : 0.7)));
          img.style.opacity = c.style === "fade" ? p : p > 0 ? 1 : 0;
          img.style.clipPath = c.style === "reveal" || !c.style ? `circle(${p * width * 1.5}px at ${fx}px ${fy}px)` : "none";
        });
        return scr;
      },
      macroType(rid, query, at, c) {
        c = c || {};
        const cps = c.cps || 14, tail = c.tail == null ? 4 : c.tail, q = String(query);
        const handoff = at + Math.max(0, q.length - tail) / cps;
        const panel = h("div", { class: "mz-panel", style: { background: "var(--bg)", display: "flex", alignItems: "center", justifyContent: "center" } });
        const line = h("div", { class: "display", style: { fontSize: (c.size || 120) + "px" } });
        panel.append(line); s.fg.append(panel);
        M.fx.type(s, line, q.slice(0, Math.max(0, q.length - tail)), at, { cps });
        s.frame((lt) => { panel.style.display = lt >= at - 0.05 && lt < handoff ? "flex" : "none"; });
        scr.focus(rid, handoff, 0.01, { hold: 0 });
        const res = scr.type(rid, q, handoff, { cps: cps * 3 });
        return { handoff, end: res.end };
      },
      aiWorking(rid, at, dur, c) {
        c = c || {};
        const r = region(rid), words = c.status || c.sources || ["Thinking…"];
        const pill = h("div", { class: "pill", style: { position: "absolute", left: "50%", top: "-70px", transform: "translateX(-50%)", whiteSpace: "nowrap", zIndex: 6 } });
        r.append(pill);
        s.frame((lt) => {
          const p = clamp((lt - at) / 0.3) * (1 - clamp((lt - at - dur) / 0.3));
          r.style.outline = p > 0 ? `3px solid color-mix(in srgb, var(--accent) ${Math.round(p * 100)}%, transparent)` : "";
          r.style.boxShadow = p > 0 ? `0 0 ${60 * p}px color-mix(in srgb, var(--accent) 50%, transparent)` : "";
          pill.style.opacity = p;
          const i = Math.floor(Math.max(0, lt - at) / 0.8) % words.length;
          pill.textContent = (c.count ? Math.round(clamp((lt - at) / dur) * c.count.to) + " " + (c.count.label || "") + " · " : "") + words[i];
        });
        return at + dur;
      },
      cascade(rid, at, c) {
        c = c || {};
        const r = region(rid), n = c.count || 6, st = c.stagger || 0.08;
        for (let i = 0; i < n; i++) {
          const strip = h("div", { style: { position: "absolute", left: 0, right: 0, top: (i / n) * 100 + "%", height: 100 / n + 0.5 + "%", background: "var(--surface-solid)" } });
          r.append(strip);
          s.set(strip, { opacity: 0.85 }, 0);
          s.add(strip, { opacity: 0, dur: 0.35, ease: "outQuad" }, at + i * st);
        }
        return at + n * st + 0.35;
      },
      lightSweep(at, dur, c) {
        c = c || {};
        const d = dur || 1.2, bar = h("div", { class: "mz-sheen-bar", style: { width: "12%", zIndex: 6 } });
        el.append(bar);
        s.frame((lt) => {
          const p = E.inOutCubic(clamp((lt - at) / d));
          el.style.clipPath = lt < at + d ? `inset(0 ${(1 - p) * 100}% 0 0 round 18px)` : "";
          bar.style.left = p * 100 - 6 + "%"; bar.style.opacity = p > 0 && p < 1 ? 1 : 0;
        });
        if (c.button) s.add(region(c.button), { boxShadow: ["0 0 0 0 rgba(0,0,0,0)", "0 0 40px 6px var(--accent)"], dur: 0.6 }, at + d);
        return scr;
      },
      presence(people, at) {
        (people || []).forEach((pp, i) => {
          const c2 = M.cursor(s, width * (0.2 + 0.3 * i), el.offsetHeight * 0.9, el);
          const tag = h("div", { class: "chip", style: { position: "absolute", left: "34px", top: "30px", background: pp.color || "var(--accent)", color: "#fff", fontSize: "18px" } }, pp.name || "");
          c2.el.append(tag);
          (pp.path || []).forEach((rid, j) => { const p = local(rid); c2.moveTo(p.x, p.y, at + i * 0.2 + j * 0.8, 0.7); });
          if (pp.select && pp.path && pp.path.length) {
            const last = region(pp.path[pp.path.length - 1]);
            s.add(last, { outlineColor: ["rgba(0,0,0,0)", pp.color || "#6E8BFF"], dur: 0.4 }, at + i * 0.2 + pp.path.length * 0.8);
            last.style.outline = "2px dashed rgba(0,0,0,0)";
          }
        });
        return scr;
      },
      blueprint(rids, at) {
        const img = el.querySelector("img");
        s.set(img, { opacity: 0 }, 0);
        (rids || []).forEach((rid, i) => {
          const r = region(rid);
          r.style.border = "2px dashed var(--accent)";
          s.set(r, { opacity: 0 }, 0);
          s.add(r, { opacity: [0, 1], dur: 0.3 }, at + i * 0.2);
        });
        const done = at + (rids || []).length * 0.2 + 0.3;
        s.add(img, { opacity: [0, 1], dur: 0.6 }, done);
        return done + 0.6;
      },
      tabGlide(tabs, at, c) {
        c = c || {};
        const step = c.step || 0.6, pill = h("div", { style: { position: "absolute", borderRadius: "999px", background: "color-mix(in srgb, var(--accent) 30%, transparent)", border: "2px solid var(--accent)" } });
        el.append(pill);
        s.frame((lt) => {
          const on = lt >= at && (c.until == null || lt < c.until);
          pill.style.display = on ? "" : "none";
          if (!on) return;
          const f = (lt - at) / step, i = Math.min(tabs.length - 1, Math.floor(f)), j = Math.min(tabs.length - 1, i + 1), p = E.smooth(clamp((f - i) * 2 - 1));
          const A = region(tabs[i]), Bq = region(tabs[j]);
          pill.style.left = lerp(A.offsetLeft, Bq.offsetLeft, p) - 6 + "px"; pill.style.top = lerp(A.offsetTop, Bq.offsetTop, p) - 4 + "px";
          pill.style.width = lerp(A.offsetWidth, Bq.offsetWidth, p) + 12 + "px"; pill.style.height = lerp(A.offsetHeight, Bq.offsetHeight, p) + 8 + "px";
        });
        return scr;
      },
    };
    M.screens.push(scr);
    return scr;
  };

  // ---- script API: timelines of beats, tuning, glides, frame steps and the FILM checks, all keyed to the scene clock.
  window.addEventListener("unhandledrejection", (e) => report("script: " + (e.reason && e.reason.message ? e.reason.message : e.reason)));
  const sceneAt = (t) => M.scenes.find((s) => t >= s.start && t < s.start + s.duration) || M.scenes[M.scenes.length - 1];
  const sceneOf = (el) => M.scenes.find((s) => el instanceof Node && s.root.contains(el));
  const cssOf = (v) => (Array.isArray(v) ? v.map((x) => (typeof x === "number" ? x + "px" : x)).join(" ") : v);
  // Elements, selectors, and bare names taken as an id or else a class.
  const find = (t) => (Array.isArray(t) ? t.flat(Infinity) : [t]).flatMap((x) => (typeof x !== "string" ? list(x)
    : /^[\w-]+$/.test(x) ? (document.getElementById(x) ? [document.getElementById(x)] : list("." + x)) : list(x)));
  // Tracks sorted by start again, with cached start values dropped, after segments are added to a scene already drawn.
  function resort(s) {
    for (const tr of s._tracks.values()) for (const segs of tr.values()) { segs.sort((a, b) => a.t0 - b.t0); for (const g of segs) delete g._from; }
  }
  // Resolves once the async builds and FILM.settle calls, and whatever they start, are done.
  function idle() {
    return new Promise((r) => setTimeout(r, 0)).then(() => (pending.length ? Promise.all(pending.splice(0)).then(idle) : null));
  }

  // Each beat is a scene: a build function, [opts, build], or { ...opts, build }; .scene(o) gives the options they share.
  M.timeline = (beats) => ({
    scene: (o) => (beats || []).map((b, i) => {
      const [own, build] = typeof b === "function" ? [{}, b] : Array.isArray(b) ? b : [b, b.build];
      const id = own.id || (o && o.id && beats.length > 1 ? o.id + "-" + (i + 1) : o && o.id);
      return M.scene(Object.assign({}, o, own, { id }), build);
    }),
  });
  // Scene options (duration, transition, bg…) change in place; any other key is a selector in the scene, set to its styles at the clock.
  M.tune = function (s, o) {
    let moved = false;
    for (const [k, v] of Object.entries(o || {})) {
      if (k === "duration") { s.duration = +v; moved = true; }
      else if (k === "bg" && M.backgrounds[v]) M.backgrounds[v](s);
      else if (v && typeof v === "object") s.add(s.root.querySelectorAll(k), Object.assign({}, v, { dur: 0 }), clock - s.start);
      else if (k in s && typeof s[k] !== "function") s[k] = v;
    }
    if (moved) { let t = 0; for (const x of M.scenes) { x.start = t; t = Math.round((t + x.duration) * 1e6) / 1e6; } M.duration = t; }
    resort(s);
    return s;
  };
  // Keyframes [{...}, {...}] over o.duration seconds from the clock, in each target's own scene.
  M.glide = function (targets, keys, o) {
    o = o || {};
    const frames = Array.isArray(keys) ? keys : [keys], props = {};
    for (const k of new Set(frames.flatMap((f) => Object.keys(f)))) {
      const vs = frames.filter((f) => k in f).map((f) => cssOf(f[k]));
      props[k] = vs.length > 1 ? vs : vs[0];
    }
    for (const el of find(targets)) {
      const s = sceneOf(el) || sceneAt(clock);
      pushSegments(s, [el], Object.assign({}, props, { dur: o.duration == null ? 0.5 : +o.duration, ease: o.ease || "smooth" }), clock - s.start + (+o.delay || 0), false);
      resort(s);
    }
    return M;
  };
  // Frame reels: an object's frames (obj.frames, or its element's children) show one at a time, stepped or played from the clock.
  const reels = new Map();
  function reel(obj, step) {
    const el = obj instanceof Element ? obj : obj.el || obj;
    let r = reels.get(el);
    if (!r) {
      r = { s: sceneOf(el) || sceneAt(clock), steps: [] };
      reels.set(el, r);
      r.s.frame((lt) => {
        let k = 0;
        for (const g of r.steps) if (lt >= g.at) k = Math.round(lerp(g.from, g.to, g.dur > 0 ? clamp((lt - g.at) / g.dur) : 1));
        const fr = obj.frames || Array.from(el.children);
        if (typeof fr[k] === "string") (el.tagName === "IMG" ? el : el.querySelector("img")).src = fr[k];
        else fr.forEach((e, j) => { e.style.visibility = j === k ? "" : "hidden"; });
      });
    }
    step.at = clock - r.s.start;
    r.steps.push(step);
    r.steps.sort((a, b) => a.at - b.at);
    return obj;
  }
  M.step = (obj, i) => reel(obj, { from: +i || 0, to: +i || 0, dur: 0 });
  const playback = M.play;
  // M.play(from) plays the film; M.play(obj, [f0, f1], {fps | duration}) plays a reel's frames f0 → f1.
  M.play = (a, range, o) => {
    if (!a || typeof a !== "object") return playback(a);
    o = o || {};
    const [f0, f1] = range || [0, 0];
    return reel(a, { from: +f0, to: +f1, dur: o.duration != null ? +o.duration : Math.abs(f1 - f0) / (o.fps || 30) });
  };

  // ---- FILM: expected styles bound to a held frame and checked whenever a frame in their span is drawn.
  const expects = [];
  function checkAt(t) {
    for (const x of expects) {
      if (x.t == null || x.bad || !x.el.parentNode || t < x.t - 1e-6 || t > x.t + x.dur + 1e-6) continue;
      for (const [k0, v] of Object.entries(x.props)) {
        const k = ALIAS[k0] || k0, el = x.el;
        let got, want = cssOf(v);
        if (TRANSFORMS.includes(k)) {
          const segs = x.s._tracks.get(el) && x.s._tracks.get(el).get(k), base = el._mzBase && k in el._mzBase ? el._mzBase[k] : baseOf(el, k);
          got = segs ? valueAt(segs, base, Math.max(0, t - x.s.start), segs.length) : base;
        } else {
          const p = el.cloneNode(false);
          p.style[k] = unit(k, want);
          el.parentNode.append(p); want = getComputedStyle(p)[k]; p.remove();
          got = getComputedStyle(el)[k];
        }
        const a = String(got).match(NUM) || [], b = String(want).match(NUM) || [];
        const same = a.length && a.length === b.length ? a.every((n, i) => Math.abs(n - b[i]) <= 0.01 * Math.max(1, Math.abs(b[i]))) : String(got) === String(want);
        if (!same) { x.bad = true; report(`FILM.expect at ${x.t.toFixed(2)}s (${x.s.id}): ${x.name} ${k0} is ${got}, expected ${want}`); break; }
      }
    }
  }
  const draw = M.seek;
  M.seek = function (t) { draw(t); checkAt(M.time); return M; };
  window.FILM = {
    // expect(f, [[el, {styles}, {duration, fill}], …]): el is an element or a selector looked up in scene f.
    expect(f, ...lists) {
      for (const rows of lists) for (const [el, props, o] of Array.isArray(rows && rows[0]) ? rows : [rows]) {
        const els = typeof el === "string" ? list(f.root.querySelectorAll(el)) : list(el);
        if (!els.length) report(`FILM.expect (${f.id}): nothing matches ${el}`);
        for (const e of els) expects.push({ s: f, el: e, props: props || {}, dur: +(o && o.duration) || 0, t: null, name: typeof el === "string" ? el : e.tagName.toLowerCase() + (e.className ? "." + String(e.className).split(" ")[0] : "") });
      }
    },
    // Resolves once fonts and images are in; an image that failed to load is reported.
    settle() {
      const imgs = Array.from(document.images).filter((i) => !i.complete).map((i) => i.decode().catch(() => {}));
      const p = Promise.race([Promise.all([document.fonts ? document.fonts.ready : 0, ...imgs]), new Promise((r) => setTimeout(r, 4000))]).then(() => {
        for (const i of document.images) if (i.getAttribute("src") && i.complete && !i.naturalWidth) report("FILM.settle: an asset didn't appear: " + i.getAttribute("src"));
      });
      pending.push(p);
      return p;
    },
    // The script clock reaches t: what follows (M.glide, M.step, M.play, M.tune) is keyed to t.
    when(t) { return Promise.resolve().then(() => { clock = +t || 0; return clock; }); },
    // Draws the frame at t and holds it: the expected elements' tracks (or the whole scene's) keep their values at t until a later step.
    freeze(t) {
      t = +t || 0; clock = t; M.pause(); draw(t);
      const s = sceneAt(t), mine = expects.filter((x) => x.t == null && x.s === s), lt = Math.max(0, t - s.start);
      for (const x of mine) x.t = t;
      for (const [el, tracks] of s._tracks) {
        if (mine.length && !mine.some((x) => x.el === el)) continue;
        for (const [k, segs] of tracks) {
          if (!el._mzBase || !(k in el._mzBase)) continue;
          const v = valueAt(segs, el._mzBase[k], lt, segs.length);
          segs.push({ t0: lt, t1: lt, from: v, to: v, ease: E.linear });
        }
      }
      resort(s);
      return M.seek(t);
    },
  };
})();

// ---- M.fx: the effect library. Every effect is driven by the scene clock (s.add / s.set / s.frame), so it seeks exactly.
(function () {
  "use strict";
  const M = window.M, h = M.h, W = M.W, H = M.H, E = M.ease;
  const clamp = (v, a = 0, b = 1) => Math.min(b, Math.max(a, v));
  const lerp = (a, b, p) => a + (b - a) * p;
  const ms = (sec) => sec * 1000;
  const beat = () => M.music.beat || 0.5;
  const rel = (el) => { if (getComputedStyle(el).position === "static") el.style.position = "relative"; return el; };
  const fx = M.fx;
  const panel = (s, css) => { const p = h("div", { class: "mz-panel", style: css || {} }); s.fg.append(p); return p; };

  // Text moves.
  fx.words = (s, el, at, o = {}) => {
    const ws = M.split(el);
    s.add(ws, { opacity: [0, 1], translateY: [o.y == null ? 40 : o.y, 0], filter: [`blur(${o.blur == null ? 12 : o.blur}px)`, "blur(0px)"],
      dur: o.dur || 0.8, delay: anime.stagger(ms(o.stagger || 0.06)), ease: "outExpo" }, at);
    return ws;
  };
  fx.wordsOut = (s, words, at) => { s.add(words, { opacity: [1, 0], translateY: [0, -24], filter: ["blur(0px)", "blur(12px)"], dur: 0.5, delay: anime.stagger(30), ease: "inQuad" }, at); return words; };
  fx.chars = (s, el, at, o = {}) => {
    const cs = M.split(el, true);
    s.add(cs, { opacity: [0, 1], translateY: [o.y == null ? 60 : o.y, 0], dur: o.dur || 0.6, delay: anime.stagger(ms(o.stagger || 0.03)), ease: "outExpo" }, at);
    return cs;
  };
  fx.slam = (s, el, at, o = {}) => { s.add(el, { scale: [o.from || 2.2, 1], opacity: [0, 1], filter: ["blur(18px)", "blur(0px)"], dur: 0.5, ease: "outExpo" }, at); return el; };
  fx.type = (s, el, text, at, o = {}) => {
    const cps = o.cps || 18, str = String(text), txt = h("span"), caret = h("span", { class: "mz-caret" });
    el.textContent = ""; el.append(txt, caret);
    const end = at + str.length / cps;
    s.frame((lt) => {
      txt.textContent = str.slice(0, clamp(Math.floor((lt - at) * cps), 0, str.length));
      const hide = o.hideCaretAfter == null ? end + 0.8 : o.hideCaretAfter;
      caret.style.opacity = lt < hide && (lt < end || Math.floor(lt * 2) % 2 === 0) ? 1 : 0;
    });
    return { end, el };
  };
  fx.sweep = (s, el, at, o = {}) => {
    Object.assign(el.style, { backgroundImage: "linear-gradient(90deg, var(--text) 0%, var(--text) 40%, var(--accent) 50%, var(--text) 60%, var(--text) 100%)",
      backgroundSize: "300% 100%", webkitBackgroundClip: "text", backgroundClip: "text", color: "transparent" });
    s.frame((lt) => { el.style.backgroundPosition = `${100 - E.inOutCubic(clamp((lt - at) / (o.dur || 1))) * 100}% 0`; });
    return el;
  };
  fx.counter = (s, el, to, at, dur, o = {}) => {
    const d = o.decimals || 0, from = o.from || 0;
    s.frame((lt) => {
      const v = lerp(from, +to, E.outExpo(clamp((lt - at) / (dur || 1))));
      el.textContent = (o.prefix || "") + v.toLocaleString("en-US", { minimumFractionDigits: d, maximumFractionDigits: d }) + (o.suffix || "");
    });
    return el;
  };
  fx.slot = (s, el, words, at, step) => {
    const st = step || 0.25;
    s.frame((lt) => { el.textContent = words[clamp(Math.floor((lt - at) / st), 0, words.length - 1)]; });
    s.add(el, { translateY: [-20, 0], dur: 0.3, ease: "outBack" }, at + (words.length - 1) * st);
    return el;
  };
  fx.sheen = (s, el, at, dur) => {
    rel(el); el.style.overflow = "hidden";
    const bar = h("div", { class: "mz-sheen-bar" });
    el.append(bar);
    s.add(bar, { left: ["-40%", "120%"], dur: dur || 1, ease: "inOutQuad" }, at);
    s.set(bar, { left: "-40%" }, 0);
    return bar;
  };
  fx.morph = (s, a, b, at, dur, o = {}) => {
    const d = dur || 0.8;
    s.add(a, { opacity: [1, 0], scale: [1, 1.15], filter: ["blur(0px)", "blur(8px)"], dur: d * 0.6, ease: "inOutCubic" }, at);
    s.add(b, { opacity: [0, 1], scale: [0.85, 1], borderRadius: [(o.fromRadius == null ? 999 : o.fromRadius) + "px", (o.toRadius == null ? 18 : o.toRadius) + "px"], dur: d, ease: "outExpo" }, at + d * 0.2);
    return b;
  };
  fx.logo3d = (s, logo, at, o = {}) => {
    const size = o.size || 220;
    const inner = logo instanceof Element ? logo : h("img", { src: logo || M.logo || "", style: { height: size + "px", width: "auto", display: "block" } });
    const wrap = h("div", { style: { display: "inline-block", transformStyle: "preserve-3d", filter: `drop-shadow(0 ${(o.depth || 12)}px 0 rgba(0,0,0,.35))` } }, inner);
    s.add(wrap, { rotateY: [-200, 0], scale: [0.5, 1], opacity: [0, 1], dur: o.dur || 1.2, ease: "outExpo" }, at);
    fx.sheen(s, wrap, at + (o.dur || 1.2) * 0.7, 0.8);
    return wrap;
  };
  fx.lines = (s, el, at, o = {}) => {
    const ws = M.split(el);
    const masks = ws.map((w) => { if (w.parentElement.classList.contains("mz-mask")) return w.parentElement; const m = h("span", { class: "mz-mask" }); w.replaceWith(m); m.append(w); return m; });
    const tops = masks.map((m) => m.offsetTop), rows = Array.from(new Set(tops)).sort((a, b) => a - b);
    ws.forEach((w, i) => {
      const line = rows.indexOf(tops[i]);
      s.add(w, { translateY: ["110%", "0%"], rotate: [o.tilt || 0, 0], dur: o.dur || 0.9, ease: "apple" }, at + line * (o.stagger || 0.12));
      if (o.out != null) s.add(w, { translateY: ["0%", "-110%"], dur: o.outDur || 0.5, ease: "inCubic" }, o.out + line * 0.05);
    });
    return ws;
  };
  fx.apple = (s, el, at, o = {}) => {
    if (o.gradient) el.classList.add("grad");
    const ws = M.split(el);
    s.add(ws, { opacity: [0, 1], translateY: [24, 0], scale: [1.06, 1], filter: ["blur(10px)", "blur(0px)"], dur: o.dur || 1.1, delay: anime.stagger(ms(o.stagger || 0.08)), ease: "apple" }, at);
    return ws;
  };
  fx.build = (s, el, at, o = {}) => {
    el.style.whiteSpace = "nowrap";
    const ws = M.split(el), step = o.step || beat() / 2;
    s.frame((lt) => ws.forEach((w, i) => { w.style.display = lt >= at + i * step ? "inline-block" : "none"; }));
    ws.forEach((w, i) => s.add(w, { opacity: [0, 1], translateX: [o.dist || 60, 0], dur: o.dur || 0.4, ease: "outExpo" }, at + i * step));
    return ws;
  };
  // With the Stomp switch each hit's intensity follows the music's strength there (M.music.strength, 30 values a second).
  const strength = (t) => {
    const a = FX.stomp && M.music.strength;
    return a && a.length ? 0.5 + a[clamp(Math.round(t * 30), 0, a.length - 1)] : 1;
  };
  const STOMP = ["slam", "giant", "card", "outline", "pop", "smear", "invert", "stack"];
  const stompLook = (style, it) => {
    const css = { fontFamily: "var(--font-display)", fontWeight: 800, letterSpacing: "-0.03em", textAlign: "center", lineHeight: 1, fontSize: (it.size || 170) + "px", color: it.textColor || "var(--text)" };
    if (style === "giant" || style === "scroll" || style === "chunks") css.fontSize = (it.size || 300) + "px";
    if (style === "small" || style === "tracked") { css.fontSize = (it.size || 90) + "px"; css.letterSpacing = style === "tracked" ? "0.3em" : css.letterSpacing; }
    if (style === "outline" || style === "stack" || style === "strike") { css.color = "transparent"; css.webkitTextStroke = "3px var(--text)"; }
    const back = style === "card" || style === "band" || style === "stripe" ? (it.color || "var(--accent)") : style === "invert" || style === "recolor" ? (it.color || "#F5F6FA") : null;
    if (style === "invert") css.color = it.textColor || "#0A0F1C";
    return { css, back };
  };
  fx.stomp = (s, items, at, o = {}) => {
    const b = beat(), pattern = o.pattern || STOMP, step = o.step || 1;
    let t = at;
    const hits = (items || []).map((raw, i) => {
      const it = typeof raw === "string" ? { text: raw } : raw;
      const style = it.style || pattern[i % pattern.length];
      const look = stompLook(style, it);
      const p = panel(s, { display: "flex", alignItems: "center", justifyContent: "center", background: look.back || "transparent" });
      const word = h("div", { style: look.css, html: M.markup(String(it.text || "").replace(/\s*\/\s*/g, " ")) });
      p.append(word);
      const hit = { p, word, t, style, drop: !!it.drop };
      if (o.sfx !== false) s.sfx(t, i === 0 || it.drop ? "impact" : "pop", it.drop ? 1 : 0.7);
      t += (it.beats || step) * b;
      return hit;
    });
    hits.forEach((x, i) => { x.end = i + 1 < hits.length ? hits[i + 1].t : Infinity; });
    s.frame((lt) => {
      for (const x of hits) {
        const on = lt >= x.t && lt < x.end;
        x.p.style.display = on ? "flex" : "none";
        if (!on) continue;
        const k = lt - x.t, g = strength(s.start + x.t), punch = 1 + (x.drop ? 0.25 : 0.12) * g * (1 - E.outCubic(clamp(k / 0.18)));
        const shake = o.shake === false ? 0 : (1 - clamp(k / 0.2)) * 10 * g;
        x.word.style.transform = `translate(${(M.rand(x.t, 1) - 0.5) * shake}px, ${(M.rand(x.t, 2) - 0.5) * shake}px) scale(${punch})`;
        x.p.style.boxShadow = o.flashEvery && hits.indexOf(x) % o.flashEvery === 0 && k < 0.08 ? "inset 0 0 0 2000px rgba(255,255,255,.5)" : "";
      }
    });
    return t;
  };
  M.stomp = (s, items, at, o = {}) => {
    const pattern = { snap: ["slam", "small", "outline"], pop: ["pop", "card", "slam"], slam: STOMP }[o.style || (M.brand.light ? "pop" : "snap")] || STOMP;
    if (o.mode === "build") {
      const line = h("div", { class: "display", style: { fontSize: (o.size || 140) + "px" } }, (items || []).map((x) => (typeof x === "string" ? x : x.text)).join(" "));
      M.centered(s.fg, line);
      fx.build(s, line, at, { step: (o.step || 1) * beat() });
      return at + (items || []).length * (o.step || 1) * beat();
    }
    return fx.stomp(s, items, at, { pattern, step: o.step || 1, shake: o.style === "slam" });
  };
  fx.track = (s, el, at, o = {}) => { s.add(el, { letterSpacing: [(o.from == null ? 0.5 : o.from) + "em", "0em"], opacity: [0, 1], filter: ["blur(10px)", "blur(0px)"], dur: o.dur || 1.2, ease: "apple" }, at); return el; };
  fx.flip = (s, el, at, o = {}) => {
    const cs = M.split(el, true);
    cs.forEach((c) => { c.style.transformOrigin = "50% 100%"; });
    s.add(cs, { rotateX: [-90, 0], opacity: [0, 1], dur: o.dur || 0.7, delay: anime.stagger(ms(o.stagger || 0.04)), ease: "outExpo" }, at);
    return cs;
  };
  fx.smear = (s, el, at, o = {}) => {
    const dir = o.from === "right" ? 1 : -1;
    s.add(el, { translateX: [dir * (o.dist || 600), 0], scaleX: [o.stretch || 1.8, 1], filter: ["blur(16px)", "blur(0px)"], opacity: [0, 1], dur: 0.55, ease: "outExpo" }, at);
    return el;
  };
  fx.swap = (s, el, words, at, o = {}) => {
    const hold = o.hold || 0.9, d = o.dur || 0.35, first = o.showFirst === false ? -1 : 0;
    el.style.display = "inline-block";
    s.frame((lt) => {
      const k = Math.floor((lt - at) / (hold + d));
      const i = clamp(k, first, words.length - 1);
      el.textContent = i < 0 ? "" : words[i];
      const p = clamp(((lt - at) - Math.max(0, k) * (hold + d)) / d);
      el.style.transform = lt >= at && k <= words.length - 1 && k > 0 ? `translateY(${(1 - E.outExpo(p)) * 40}px)` : "";
      el.style.opacity = lt >= at && k > 0 && k <= words.length - 1 ? E.outExpo(p) : 1;
    });
    return at + (words.length - 1) * (hold + d);
  };
  fx.restyle = (s, el, at, o = {}) => {
    const css = Object.assign({ fontFamily: "Georgia, 'Times New Roman', serif", fontStyle: "italic", fontWeight: "400" }, o.css || {});
    const keep = {};
    for (const k of Object.keys(css)) keep[k] = el.style[k];
    s.frame((lt) => { const on = lt >= at; for (const k of Object.keys(css)) el.style[k] = on ? css[k] : keep[k]; if (o.color) el.style.color = on ? o.color : ""; });
    s.add(el, { filter: ["blur(8px)", "blur(0px)"], dur: 0.4, ease: "outExpo" }, at);
    return el;
  };
  fx.zoomThrough = (s, el, at, o = {}) => { el.style.transformOrigin = o.origin || "50% 50%"; s.add(el, { scale: [1, o.to || 40], dur: o.dur || 0.8, ease: "inExpo" }, at); return el; };

  // Text surfaces.
  const behind = (el, css) => { rel(el); const b = h("span", { style: Object.assign({ position: "absolute", zIndex: -1, pointerEvents: "none" }, css) }); el.style.zIndex = 0; el.style.isolation = "isolate"; el.append(b); return b; };
  fx.highlight = (s, el, at, o = {}) => {
    const bar = behind(el, { left: "-0.1em", right: "-0.1em", top: o.style === "marker" ? "55%" : "0.05em", bottom: "0.05em", background: o.color || "var(--accent)", transformOrigin: "0 50%", transform: o.skew ? `skewX(${o.skew}deg)` : "" });
    s.add(bar, { scaleX: [0, 1], dur: 0.5, ease: "outExpo" }, at);
    if (o.textColor) s.frame((lt) => { el.style.color = lt >= at + 0.2 ? o.textColor : ""; });
    return bar;
  };
  fx.underline = (s, el, at, o = {}) => {
    const bar = behind(el, { left: 0, right: 0, bottom: "-0.06em", height: (o.thickness || 8) + "px", background: "var(--accent)", transformOrigin: "0 50%" });
    s.add(bar, { scaleX: [0, 1], dur: 0.5, ease: "outExpo" }, at);
    if (o.fill) { s.add(bar, { height: [(o.thickness || 8) + "px", "1.1em"], dur: 0.45, ease: "inOutCubic" }, at + 0.6); if (o.textColor) s.frame((lt) => { el.style.color = lt >= at + 0.8 ? o.textColor : ""; }); }
    return bar;
  };
  fx.pill = (s, el, at, o = {}) => {
    el.classList.add("pill");
    s.add(el, { clipPath: ["inset(0 50% 0 50% round 999px)", "inset(0 0% 0 0% round 999px)"], opacity: [0, 1], dur: o.dur || 0.7, ease: "outExpo" }, at);
    return el;
  };
  fx.box = (s, el, at, o = {}) => {
    const pad = o.pad == null ? 32 : o.pad, from = o.from || "centre";
    const b = behind(el, { left: -pad + "px", right: -pad + "px", top: -pad + "px", bottom: -pad + "px", background: o.color || "var(--accent)", borderRadius: (o.radius == null ? 20 : o.radius) + "px",
      transformOrigin: from === "left" ? "0 50%" : from === "bottom" ? "50% 100%" : "50% 50%" });
    s.add(b, from === "bottom" ? { scaleY: [0, 1], dur: 0.6, ease: "outExpo" } : { scaleX: [0, 1], dur: 0.6, ease: "outExpo" }, at);
    if (o.text !== false) fx.lines(s, el, at + 0.3, {});
    return b;
  };
  fx.block = (s, el, at, o = {}) => {
    const d = o.dur || 0.8, bar = behind(el, { left: 0, right: 0, top: 0, bottom: 0, background: o.color || "var(--accent)", zIndex: 2 });
    s.frame((lt) => {
      const p = clamp((lt - at) / d);
      bar.style.transformOrigin = p < 0.5 ? "0 50%" : "100% 50%";
      bar.style.transform = `scaleX(${p < 0.5 ? E.inOutCubic(p * 2) : 1 - E.inOutCubic(p * 2 - 1)})`;
      el.style.color = lt < at + d / 2 ? "transparent" : "";
    });
    return bar;
  };
  fx.brackets = (s, el, at, o = {}) => {
    const pad = o.pad == null ? 24 : o.pad, len = o.len || 40, c = o.color || "var(--accent)";
    const marks = o.box ? [behind(el, { left: -pad + "px", right: -pad + "px", top: -pad + "px", bottom: -pad + "px", border: `3px solid ${c}`, borderRadius: "12px", zIndex: 1 })]
      : [["left", "top"], ["right", "top"], ["left", "bottom"], ["right", "bottom"]].map(([x, y]) => behind(el, { [x]: -pad + "px", [y]: -pad + "px", width: len + "px", height: len + "px",
        ["border" + (x === "left" ? "Left" : "Right")]: `4px solid ${c}`, ["border" + (y === "top" ? "Top" : "Bottom")]: `4px solid ${c}`, zIndex: 1 }));
    s.add(marks, { opacity: [0, 1], scale: [1.4, 1], dur: 0.6, ease: "outExpo" }, at);
    return marks;
  };
  fx.outline = (s, el, at, o = {}) => {
    el.style.webkitTextStroke = `${o.stroke || 2}px ${o.strokeColor || "var(--text)"}`;
    s.add(el, { color: ["rgba(0,0,0,0)", o.color || getComputedStyle(el).color || "#fff"], dur: 0.6, ease: "inOutQuad" }, at + 0.5);
    s.add(el, { opacity: [0, 1], dur: 0.3 }, at);
    return el;
  };
  fx.bloom = (s, el, at, o = {}) => {
    const g = behind(el, { left: "-30%", right: "-30%", top: "-60%", bottom: "-60%", background: `radial-gradient(closest-side, ${o.color || "var(--accent)"}, transparent)`, filter: "blur(30px)" });
    s.add(g, { opacity: [0, 1], scale: [0.6, 1], dur: 0.5, ease: "outExpo" }, at);
    s.add(g, { opacity: o.settle == null ? 0.35 : o.settle, dur: 1.2, ease: "outQuad" }, at + 0.5);
    return g;
  };
  fx.stack = (s, el, at, o = {}) => {
    rel(el);
    const n = o.count || 3, spread = o.spread || 70, copies = [];
    for (let i = 1; i <= n; i++) for (const dir of [-1, 1]) {
      const c = h("div", { style: { position: "absolute", inset: 0, color: "transparent", webkitTextStroke: "2px var(--text)", pointerEvents: "none" }, html: el.innerHTML });
      el.append(c); copies.push(c);
      const off = dir * i * spread * (o.reverse ? -1 : 1);
      s.add(c, { translateY: [off, 0], opacity: [0.6, 0], dur: 0.7, ease: "outExpo" }, at + i * 0.05);
    }
    return copies;
  };
  fx.textMask = (s, el, asset, at, o = {}) => {
    const src = M.assets && M.assets[asset] ? M.assets[asset].src : null;
    Object.assign(el.style, { backgroundImage: src ? `url("${src}")` : asset, backgroundSize: "cover", webkitBackgroundClip: "text", backgroundClip: "text", color: "transparent" });
    s.frame((lt) => { const p = clamp((lt - at) / 4); el.style.backgroundPosition = `${lerp(o.from == null ? 0 : o.from, o.to == null ? 100 : o.to, p)}% 50%`; });
    return el;
  };
  fx.glass = (s, el, at) => {
    el.classList.add("glass");
    s.add(el, { opacity: [0, 1], translateY: [60, 0], filter: ["blur(20px)", "blur(0px)"], dur: 0.9, ease: "apple" }, at);
    fx.sheen(s, el, at + 0.5, 1);
    return el;
  };
  fx.reveal = (s, el, at, o = {}) => { s.add(el, { clipPath: ["inset(100% 0 0 0)", "inset(0% 0 0 0)"], translateY: [40, 0], dur: o.dur || 0.8, ease: "apple" }, at); return el; };
  fx.scramble = (s, el, at, o = {}) => {
    const text = el.textContent, d = o.dur || 0.8, glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789#%&";
    s.frame((lt) => {
      const p = clamp((lt - at) / d), n = Math.floor(p * text.length);
      el.textContent = lt < at ? "" : text.slice(0, n) + Array.from(text.slice(n)).map((c, i) => (c === " " ? " " : glyphs[Math.floor(M.rand(i + Math.floor(lt * 20), 3) * glyphs.length)])).join("");
    });
    return el;
  };

  // Full-frame surfaces.
  fx.bars = (s, at, o = {}) => {
    const colors = o.colors || ["var(--accent-2)", "var(--accent)", "var(--surface-solid)"], dir = o.dir === "up" ? "Y" : "X";
    const ps = colors.map((c) => panel(s, { background: c }));
    ps.forEach((p, i) => s.add(p, { ["translate" + dir]: ["-100%", "0%"], dur: o.dur || 0.6, ease: "inOutCubic" }, at + i * (o.stagger || 0.08)));
    if (o.out != null) s.add(ps, { ["translate" + dir]: "100%", dur: 0.5, ease: "inCubic", delay: anime.stagger(60) }, o.out);
    return ps[ps.length - 1];
  };
  fx.iris = (s, at, o = {}) => {
    const p = panel(s, { background: o.color || "var(--accent)" });
    s.frame((lt) => {
      let x = W / 2, y = H / 2;
      if (o.from instanceof Element) { const r = o.from.getBoundingClientRect(); x = r.left + r.width / 2; y = r.top + r.height / 2; }
      else if (o.from) { x = o.from.x; y = o.from.y; }
      p.style.clipPath = `circle(${E.inOutCubic(clamp((lt - at) / (o.dur || 0.7))) * Math.hypot(W, H)}px at ${x}px ${y}px)`;
    });
    return p;
  };
  fx.doors = (s, at, o = {}) => {
    const x = (o.axis || "x") === "x", c = o.color || "var(--accent)";
    const a = panel(s, x ? { width: W / 2 + "px", background: c } : { height: H / 2 + "px", background: c });
    const b = panel(s, x ? { left: W / 2 + "px", width: W / 2 + "px", background: c } : { top: H / 2 + "px", height: H / 2 + "px", background: c });
    const k = x ? "translateX" : "translateY", open = o.close ? [["-100%", "0%"], ["100%", "0%"]] : [["0%", "-100%"], ["0%", "100%"]];
    s.add(a, { [k]: open[0], dur: 0.8, ease: "inOutCubic" }, at);
    s.add(b, { [k]: open[1], dur: 0.8, ease: "inOutCubic" }, at);
    return [a, b];
  };
  fx.colorCard = (s, word, at, o = {}) => {
    const p = panel(s, { background: o.color || "var(--accent)", display: "flex", alignItems: "center", justifyContent: "center" });
    const w = h("div", { class: "display", style: { fontSize: (o.size || 260) + "px", color: o.textColor || "#fff" }, html: M.markup(word) });
    p.append(w);
    const hold = o.hold || beat() * 2;
    s.frame((lt) => { p.style.display = lt >= at && lt < at + hold ? "flex" : "none"; });
    if (o.slam !== false) fx.slam(s, w, at, { from: 1.6 });
    return p;
  };
  fx.echo = (s, word, at, o = {}) => {
    const rows = o.rows || 3, p = h("div", { class: "mz-panel", style: { overflow: "hidden", opacity: o.opacity || 0.08 } });
    s.bgLayer.append(p);
    const lines = [];
    for (let i = 0; i < rows; i++) {
      const l = h("div", { class: "display", style: { whiteSpace: "nowrap", fontSize: (o.size || 300) + "px", color: o.outline === false ? "var(--text)" : "transparent", webkitTextStroke: o.outline === false ? "" : "2px var(--text)" } }, (word + " ").repeat(8));
      p.append(l); lines.push(l);
    }
    s.frame((lt) => lines.forEach((l, i) => { l.style.transform = `translateX(${(i % 2 ? -1 : 1) * (lt - at) * (o.speed || 60) - 600}px)`; }));
    s.add(p, { opacity: [0, o.opacity || 0.08], dur: 0.8 }, at);
    return p;
  };

  // Product UI set pieces (on M.screen handles).
  fx.explode = (s, scr, ids, at, o = {}) => {
    const gap = o.gap || 120, back = o.back == null ? at + 2.5 : o.back;
    scr.el.style.transformStyle = "preserve-3d"; scr.el.style.overflow = "visible";
    ids.forEach((id, i) => {
      const p = scr.lift(id, at, { scale: 1 });
      p.setAttribute("data-mz-layer", (i + 1) * gap);
      s.frame((lt) => { const q = E.smooth(clamp((lt - at) / 0.8)) * (1 - E.smooth(clamp((lt - back) / 0.6))); p.style.transform = `translateZ(${(i + 1) * gap * q}px)`; });
    });
    s.frame((lt) => { const q = E.smooth(clamp((lt - at) / 0.8)) * (1 - E.smooth(clamp((lt - back) / 0.6))); scr.el.style.transform = `rotateX(${18 * q}deg) rotateY(${-(o.orbit || 20) * q}deg)`; });
    s.sfx(at, "whoosh", 0.8);
    return back + 0.6;
  };
  fx.assemble = (s, scr, ids, at) => {
    ids.forEach((id, i) => { const p = scr.lift(id, 0, { scale: 1 }); s.add(p, { translateZ: [700, 0], opacity: [0, 1], dur: 0.7, ease: "outExpo" }, at + i * 0.15); });
    return at + ids.length * 0.15 + 0.7;
  };
  const tile = (it, width) => (it && it.region ? M.fragment(it.asset, it.region, width) : it && it.asset ? M.asset(it.asset, { width, shadow: false }) : it instanceof Element ? it : h("div", { class: "card" }, String(it)));
  fx.wall = (s, items, at, o = {}) => {
    const cols = o.cols || 4, grid = h("div", { style: { display: "grid", gridTemplateColumns: `repeat(${cols}, 420px)`, gap: "32px", transform: "rotateX(18deg) rotateZ(-6deg)" } });
    const tiles = items.map((it) => tile(it, 420));
    grid.append(...tiles);
    M.centered(s.world, grid);
    s.add(tiles, { opacity: [0, 1], translateZ: [-300, 0], dur: 0.8, delay: anime.stagger(60), ease: "outExpo" }, at);
    s.camera({ x: -120, rotateY: 8 }, at, 1.2, "smooth");
    if (o.dive !== false) s.focus(tiles[o.target || 0], at + 1.4, 1.0, W / 420 * 0.9, "inOut");
    return grid;
  };
  fx.chipSlot = (s, span, items, at, o = {}) => {
    const step = o.step || 0.5, els = items.map((it) => (typeof it === "string" ? h("span", {}, it) : tile(it, 260)));
    span.style.display = "inline-block"; span.style.verticalAlign = "middle";
    s.frame((lt) => {
      const i = clamp(Math.floor((lt - at) / step), 0, els.length - 1);
      if (lt < at) { span.replaceChildren(); return; }
      if (span.firstChild !== els[i]) span.replaceChildren(els[i]);
      els[i].style.transform = `translateY(${(1 - E.outExpo(clamp(((lt - at) - i * step) / 0.25))) * 30}px)`;
    });
    return at + els.length * step;
  };
  fx.beforeAfter = (s, a, b, at, o = {}) => {
    const d = o.dur || 1.6, holder = h("div", { style: { position: "relative", display: "inline-block" } }, a, b);
    b.style.position = "absolute"; b.style.left = 0; b.style.top = 0;
    const line = h("div", { style: { position: "absolute", top: 0, bottom: 0, width: "4px", background: "#fff", boxShadow: "0 0 20px rgba(0,0,0,.5)" } });
    holder.append(line);
    if (o.labels) holder.append(h("div", { class: "chip", style: { position: "absolute", left: "20px", top: "20px" } }, o.labels[0]), h("div", { class: "chip", style: { position: "absolute", right: "20px", top: "20px" } }, o.labels[1]));
    s.frame((lt) => { const p = E.inOutCubic(clamp((lt - at) / d)); b.style.clipPath = `inset(0 ${(1 - p) * 100}% 0 0)`; line.style.left = p * 100 + "%"; line.style.opacity = p > 0 && p < 1 ? 1 : 0; });
    return holder;
  };
  fx.converge = (s, items, center, at, o = {}) => {
    const r = o.radius || 420, chips = items.map((it) => (typeof it === "string" ? h("div", { class: "chip", style: { fontSize: "30px" } }, it) : tile(it, 220)));
    const layer = h("div", { class: "center-layer" });
    s.world.append(layer);
    chips.forEach((c) => { c.style.position = "absolute"; layer.append(c); });
    const rush = at + (o.from || 1.4);
    chips.forEach((c, i) => s.frame((lt) => {
      const a = (i / chips.length) * Math.PI * 2 + (lt - at) * 0.4, k = 1 - E.inCubic(clamp((lt - rush) / 0.4));
      c.style.left = W / 2 + Math.cos(a) * r * k - c.offsetWidth / 2 + "px"; c.style.top = H / 2 + Math.sin(a) * r * 0.55 * k - c.offsetHeight / 2 + "px";
      c.style.opacity = clamp((lt - at - i * 0.08) / 0.3) * (k > 0.02 ? 1 : 0);
    }));
    if (center) s.add(center, { scale: [1, 1.2, 1], dur: 0.5, ease: "outQuad" }, rush + 0.4);
    return rush + 0.9;
  };
  fx.chaosToOrder = (s, rows, logo, at) => {
    const stack = h("div", { style: { display: "flex", flexDirection: "column", gap: "16px" } }, rows.map((r) => tile(r, 900)));
    M.centered(s.world, stack);
    const kids = Array.from(stack.children);
    s.add(kids, { opacity: [0, 1], translateY: [80, 0], rotate: [(i) => (M.rand(i, 5) - 0.5) * 10, 0], dur: 0.6, delay: anime.stagger(120), ease: "outExpo" }, at);
    const end = at + kids.length * 0.12 + 1.0;
    s.add(stack, { scale: [1, 0.05], opacity: [1, 0], dur: 0.7, ease: "inCubic" }, end);
    if (logo) s.add(logo, { scale: [0.6, 1], opacity: [0, 1], dur: 0.6, ease: "outBack" }, end + 0.5);
    return end + 1.1;
  };
  fx.swarm = (s, icon, notes, at, o = {}) => {
    rel(icon);
    const badge = h("div", { style: { position: "absolute", right: "-18px", top: "-18px", minWidth: "56px", height: "56px", borderRadius: "28px", background: "#FF3B30", color: "#fff", fontSize: "28px", fontWeight: 700, display: "flex", alignItems: "center", justifyContent: "center" } });
    icon.append(badge);
    fx.counter(s, badge, o.badge || 99, at, 2);
    (notes || []).forEach((n, i) => {
      const c = h("div", { class: "chip", style: { position: "absolute", left: 200 + M.rand(i, 7) * (W - 700) + "px", top: 120 + M.rand(i, 8) * (H - 300) + "px", fontSize: "26px" } }, n);
      s.world.append(c);
      s.add(c, { opacity: [0, 1], scale: [0.6, 1], dur: 0.4, ease: "outBack" }, at + 0.2 + i * 0.25);
      s.frame((lt) => { c.style.translate = `0 ${-(lt - at) * 12}px`; });
    });
    return icon;
  };
  fx.panelFlip = (s, front, back, at, o = {}) => {
    const holder = h("div", { style: { position: "relative", transformStyle: "preserve-3d" } }, front, back);
    front.style.backfaceVisibility = back.style.backfaceVisibility = "hidden";
    Object.assign(back.style, { position: "absolute", left: 0, top: 0, transform: "rotateY(180deg)" });
    s.add(holder, { rotateY: [0, 180], dur: 0.9, ease: "inOutCubic" }, at);
    if (o.until != null) s.add(holder, { rotateY: 0, dur: 0.9, ease: "inOutCubic" }, o.until);
    return holder;
  };
  fx.deck = (s, cards, at, o = {}) => {
    const period = o.period || 1, holder = h("div", { style: { position: "relative", width: (o.width || 900) + "px", height: (o.height || 560) + "px" } });
    cards.forEach((c) => { Object.assign(c.style, { position: "absolute", inset: 0 }); holder.append(c); });
    s.frame((lt) => cards.forEach((c, i) => {
      const k = Math.max(0, (lt - at) / period), top = Math.floor(k) % cards.length, p = k - Math.floor(k);
      const depth = (i - top + cards.length) % cards.length, leaving = depth === 0 && p > 0.7 && lt >= at;
      c.style.zIndex = cards.length - depth;
      c.style.transform = leaving ? `translateX(${E.inCubic((p - 0.7) / 0.3) * -1200}px)` : `translateY(${depth * -24}px) scale(${1 - depth * 0.05})`;
      c.style.opacity = depth > 3 ? 0 : 1;
    }));
    return holder;
  };
  fx.oneToMany = (s, items, at, o = {}) => {
    const cols = o.cols || 5, rows = o.rows || 3, n = cols * rows, tiles = [];
    const grid = h("div", { style: { display: "grid", gridTemplateColumns: `repeat(${cols}, 340px)`, gap: "24px" } });
    for (let i = 0; i < n; i++) { const t = tile(items[i % items.length], 340); tiles.push(t); grid.append(t); }
    M.centered(s.world, grid);
    const mid = tiles[Math.floor(n / 2)];
    s.focus(mid, 0, 0, W / 340 * 0.8);
    s.focus(s.world, at + 0.4, 1.6, 1, "inOut");
    tiles.forEach((t, i) => { if (t !== mid) s.add(t, { opacity: [0, 1], dur: 0.5 }, at + 0.6 + M.rand(i, 9) * 0.8); });
    return grid;
  };
  fx.keys = (s, keys, at, o = {}) => {
    const row = h("div", { class: "row" }, keys.map((k) => h("div", { class: k === "+" ? "" : "mz-key", style: k === "+" ? { fontSize: "56px", opacity: 0.6 } : {} }, k)));
    const caps = Array.from(row.children), press = o.press == null ? at + 0.4 + caps.length * 0.08 : o.press;
    s.add(caps, { opacity: [0, 1], scale: [0.6, 1], dur: 0.4, delay: anime.stagger(80), ease: "outBack" }, at);
    s.add(caps.filter((c) => c.classList.contains("mz-key")), { translateY: [0, 10, 0], dur: 0.3, ease: "outQuad" }, press);
    s.sfx(press, "click", 0.8);
    if (o.reveal) s.add(o.reveal, { opacity: [0, 1], scale: [0.8, 1], dur: 0.4, ease: "outBack" }, press + 0.1);
    return row;
  };
  fx.dock = (s, icon, at, o = {}) => {
    const dock = h("div", { class: "glass", style: { position: "absolute", left: "50%", bottom: "40px", transform: "translateX(-50%)", padding: "16px 24px", display: "flex", gap: "20px" } }, icon);
    s.fg.append(dock);
    s.add(icon, { translateY: [-300, 0], opacity: [0, 1], dur: 0.6, ease: "outBack" }, at);
    const click = o.click == null ? at + 1 : o.click;
    s.add(icon, { translateY: [0, -40, 0, -16, 0], dur: 0.8, ease: "outQuad" }, click);
    s.sfx(click, "click", 0.8);
    if (o.launch) { o.launch.el.style.transformOrigin = "50% 100%"; s.add(o.launch.el, { scale: [0.05, 1], opacity: [0, 1], dur: 0.8, ease: "outExpo" }, click + 0.4); }
    return dock;
  };
  fx.cta = (s, text, at, o = {}) => {
    const btn = h("div", { class: "btn" }, text), el = h("div", { style: { display: "flex", flexDirection: "column", alignItems: "center", gap: "22px" } }, btn);
    if (o.url) el.append(h("div", { class: "lead" }, o.url));
    s.add(el.children, { opacity: [0, 1], translateY: [30, 0], dur: 0.7, delay: anime.stagger(120), ease: "apple" }, at);
    const click = o.click == null ? at + 1.2 : o.click;
    M.cursor(s, W * 0.72, H * 0.95).moveToEl(btn, click - 0.7, 0.6).click(click);
    s.add(btn, { scale: [1, 0.94, 1], boxShadow: ["0 0 0 0 rgba(0,0,0,0)", "0 0 60px 8px var(--accent)", "0 0 30px 2px var(--accent)"], dur: 0.6, ease: "outQuad" }, click);
    s.sfx(click, "click", 0.9);
    return el;
  };
  fx.wordmark = (s, name, at, o = {}) => {
    const text = h("div", { class: "display", style: { fontSize: (o.size || 140) + "px", color: "transparent", webkitTextStroke: "2px var(--text)" } }, name);
    const el = h("div", { class: "row", style: { gap: "32px" } }, o.icon || "", text);
    if (o.icon) s.add(o.icon, { scale: [0, 1], opacity: [0, 1], dur: 0.5, ease: "outBack" }, at);
    s.add(text, { clipPath: ["inset(0 100% 0 0)", "inset(0 0% 0 0)"], dur: 0.9, ease: "inOutCubic" }, at + 0.2);
    s.add(text, { color: ["rgba(0,0,0,0)", "rgba(245,246,250,1)"], dur: 0.5, ease: "outQuad" }, at + 1.1);
    s.frame((lt) => { if (lt >= at + 1.6) text.style.color = "var(--text)"; });
    return el;
  };
  fx.success = (s, text, at) => {
    const svg = '<svg viewBox="0 0 120 120" width="140" height="140"><circle cx="60" cy="60" r="56" fill="var(--accent)"/><path d="M34 62 L52 80 L88 42" fill="none" stroke="#fff" stroke-width="10" stroke-linecap="round" stroke-linejoin="round" pathLength="1" stroke-dasharray="1" stroke-dashoffset="1"/></svg>';
    const badge = h("div", { html: svg }), line = h("div", { class: "h4" }, text), el = h("div", { style: { display: "flex", flexDirection: "column", alignItems: "center", gap: "26px" } }, badge, line);
    s.add(badge, { scale: [0, 1], dur: 0.5, ease: "outBack" }, at);
    s.add(badge.querySelector("path"), { strokeDashoffset: [1, 0], dur: 0.5, ease: "outCubic" }, at + 0.3);
    s.add(line, { opacity: [0, 1], translateY: [20, 0], dur: 0.6, ease: "apple" }, at + 0.5);
    for (let i = 0; i < 14; i++) {
      const dot = h("div", { style: { position: "absolute", left: "50%", top: "70px", width: "10px", height: "10px", borderRadius: "3px", background: i % 2 ? "var(--accent)" : "var(--accent-2)" } });
      badge.style.position = "relative"; badge.append(dot);
      const a = M.rand(i, 11) * Math.PI * 2;
      s.add(dot, { translateX: [0, Math.cos(a) * 180], translateY: [0, Math.sin(a) * 140 + 60], opacity: [1, 0], dur: 1.2, ease: "outQuad" }, at + 0.3);
    }
    s.sfx(at + 0.3, "pop", 0.7);
    return el;
  };
  fx.orb = (s, points, o = {}) => {
    const size = o.size || 180, orb = h("div", { style: { position: "absolute", left: 0, top: 0, width: size + "px", height: size + "px", borderRadius: "50%",
      background: "radial-gradient(circle at 35% 35%, #fff, var(--accent) 45%, transparent 72%)", filter: "blur(2px)", pointerEvents: "none" } });
    s.fg.append(orb);
    const pts = (points || []).slice().sort((a, b) => (a.at || 0) - (b.at || 0));
    s.frame((lt) => {
      if (!pts.length) return;
      let x = pts[0].x, y = pts[0].y;
      for (let i = 1; i < pts.length; i++) { const a = pts[i - 1], b = pts[i]; if (lt > a.at) { const p = E.smooth(clamp((lt - a.at) / Math.max(0.01, b.at - a.at))); x = lerp(a.x, b.x, p); y = lerp(a.y, b.y, p); } }
      orb.style.transform = `translate(${x - size / 2}px, ${y - size / 2}px)`;
    });
    return orb;
  };
  fx.stage = (s, items, at, o = {}) => {
    const step = o.step || 1, holder = h("div", { style: { position: "relative", width: "1200px", height: "520px" } });
    for (let i = 0; i < 3; i++) {
      const arc = h("div", { style: { position: "absolute", left: 150 + i * 90 + "px", right: 150 + i * 90 + "px", bottom: "-" + (400 - i * 90) + "px", height: 900 - i * 180 + "px", borderRadius: "50%", border: "2px solid color-mix(in srgb, var(--accent) 50%, transparent)" } });
      holder.append(arc);
      s.add(arc, { translateY: [200, 0], opacity: [0, 1], dur: 0.9, ease: "apple" }, at + i * 0.1);
    }
    const label = h("div", { class: "h3", style: { position: "absolute", left: 0, right: 0, bottom: "120px", textAlign: "center" } });
    holder.append(label);
    s.frame((lt) => {
      const i = clamp(Math.floor((lt - at - 0.4) / step), 0, items.length - 1), it = items[i] || {};
      label.textContent = lt < at + 0.4 ? "" : ((it.icon ? it.icon + "  " : "") + (it.label || it));
      label.style.opacity = E.outCubic(clamp(((lt - at - 0.4) - i * step) / 0.3));
    });
    return at + 0.4 + items.length * step;
  };
  fx.daylight = (s, o = {}) => {
    const p = h("div", { class: "mz-panel", style: { pointerEvents: "none", opacity: o.strength || 0.12, mixBlendMode: "screen",
      background: "repeating-linear-gradient(100deg, rgba(255,255,255,.9) 0 60px, transparent 60px 160px)", filter: "blur(30px)" } });
    s.fg.append(p);
    s.frame((lt) => { p.style.transform = `translateX(${-200 + lt * 25}px)`; });
    return p;
  };

  // Concept visuals.
  fx.calendar = (s, at, o = {}) => {
    const days = o.days || 30, num = h("div", { class: "display", style: { fontSize: "220px" } }), el = h("div", { class: "card", style: { width: "420px", textAlign: "center" } },
      h("div", { class: "lead" }, o.label || "Day"), num);
    s.frame((lt) => { num.textContent = String(1 + Math.floor((days - 1) * Math.pow(clamp((lt - at) / 3), 2))); });
    s.add(el, { opacity: [0, 1], translateY: [40, 0], dur: 0.6, ease: "apple" }, at);
    return el;
  };
  fx.progressCrawl = (s, at, o = {}) => {
    const fill = h("div", { style: { height: "100%", width: "0%", borderRadius: "999px", background: "var(--accent)" } });
    const left = h("div", { class: "lead" });
    const el = h("div", { class: "card", style: { width: "900px" } }, h("div", { class: "h4", style: { marginBottom: "24px" } }, o.label || "Processing…"),
      h("div", { style: { height: "20px", borderRadius: "999px", background: "var(--surface)" } }, fill), left);
    s.frame((lt) => {
      const p = clamp((lt - at) / 3);
      fill.style.width = (o.to || 0.87) * E.outCubic(p) * 100 + "%";
      left.textContent = `About ${Math.round(2 + p * p * 40)} minutes remaining`;
    });
    return el;
  };
  fx.clock = (s, at, o = {}) => {
    const size = o.size || 360;
    const el = h("div", { html: `<svg viewBox="0 0 100 100" width="${size}" height="${size}"><circle cx="50" cy="50" r="46" fill="none" stroke="var(--text)" stroke-width="3"/>` +
      '<line class="m" x1="50" y1="50" x2="50" y2="12" stroke="var(--text)" stroke-width="3" stroke-linecap="round"/><line class="h" x1="50" y1="50" x2="50" y2="26" stroke="var(--accent)" stroke-width="4" stroke-linecap="round"/></svg>' });
    const m = el.querySelector(".m"), hh = el.querySelector(".h");
    s.frame((lt) => { const k = Math.max(0, lt - at), turns = k * k * 1.5; m.setAttribute("transform", `rotate(${turns * 360} 50 50)`); hh.setAttribute("transform", `rotate(${turns * 30} 50 50)`); });
    return el;
  };
  fx.timeRibbon = (s, a, b, at) => {
    const band = (it, thick, color) => {
      const fill = h("div", { style: { height: thick + "px", width: "0%", borderRadius: "999px", background: color } });
      return { row: h("div", { style: { width: "1300px", textAlign: "left" } }, h("div", { class: "lead", style: { marginBottom: "12px" } }, it.label), fill), fill };
    };
    const A = band(a, 60, "rgba(255,255,255,.18)"), Bb = band(b, 14, "var(--accent)");
    const el = h("div", { style: { display: "flex", flexDirection: "column", gap: "48px" } }, A.row, Bb.row);
    const ratio = Math.max(0.02, Math.min(1, (b.value || 1) / (a.value || 1)));
    s.frame((lt) => {
      A.fill.style.width = E.linear(clamp((lt - at) / 3)) * 100 + "%";
      Bb.fill.style.width = E.outExpo(clamp((lt - at - 0.6) / 0.5)) * ratio * 100 + "%";
    });
    return el;
  };
})();
