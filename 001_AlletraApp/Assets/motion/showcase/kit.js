// Showcase kit: designed product screens (archetypes and bespoke designs) built from M.brand, with declarative choreography slots.
(function () {
  "use strict";
  const M = window.M, h = M.h, E = M.ease;
  const esc = (v) => String(v == null ? "" : v).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/>/g, "&gt;");
  const warn = (m) => { window.__mzWarn = (window.__mzWarn || "") + "showcase: " + m + "\n"; };
  M.screenModels = M.screenModels || {};

  // Archetypes: idea, default props, node ids, slots (declarative steps) and the focal node.
  const archetypes = [
    { name: "kanban", idea: "cards move across workflow columns", props: { columns: [{ title: "To do", cards: ["Brief", "Research"] }, { title: "Doing", cards: ["Design review"] }, { title: "Done", cards: ["Launch plan"] }] },
      focal: "c0.0", width: 1400, height: 720,
      html: (p) => `<div class="sc-row">${p.columns.map((c, i) => `<div class="sc-col" data-node="col${i}" data-block><div class="sc-label" data-node="col${i}.title">${esc(c.title)}</div>` +
        c.cards.map((t, j) => `<div class="sc-card" data-rise data-node="c${i}.${j}">${esc(t)}</div>`).join("") + "</div>").join("")}</div>`,
      slots: { all: [{ do: "move", node: "c0.0", at: 0.3, dur: 0.8, x: 460, y: 0 }, { do: "pop", node: "c0.0", at: 1.2 }, { do: "hl", node: "c0.0", at: 1.4, dur: 1.2 }], hl: [{ do: "hl", node: "c0.0", at: 0, dur: 1.2 }] } },
    { name: "workflow", idea: "a trigger runs through steps to a result", props: { steps: ["New signup", "Enrich lead", "Notify team"] },
      focal: "step2", width: 1400, height: 420,
      html: (p) => `<div class="sc-row">${p.steps.map((t, i) => (i ? `<div class="sc-link" data-draw="barX" data-node="link${i}"></div>` : "") +
        `<div class="sc-card sc-step" data-node="step${i}"><div class="sc-label">Step ${i + 1}</div>${esc(t)}</div>`).join("")}</div>`,
      slots: { all: [{ do: "hide", node: "step1" }, { do: "hide", node: "step2" }, { do: "draw", node: "link1", at: 0.3, dur: 0.5 }, { do: "show", node: "step1", at: 0.7 },
        { do: "draw", node: "link2", at: 1.0, dur: 0.5 }, { do: "show", node: "step2", at: 1.4 }, { do: "state", node: "step2", state: "success", at: 1.8 }], hl: [{ do: "hl", node: "step2", at: 0, dur: 1.2 }] } },
    { name: "integrations", idea: "the product at the hub, connected tools around it", props: { center: "App", items: ["Slack", "Notion", "Linear", "Figma"] },
      focal: "hub", width: 1200, height: 720,
      html: (p) => `<div class="sc-hubwrap"><div class="sc-hub" data-node="hub">${esc(p.center)}</div>${p.items.map((t, i) => {
        const a = (i / p.items.length) * Math.PI * 2 - Math.PI / 2;
        return `<div class="sc-chip" data-node="i${i}" style="left:${50 + Math.cos(a) * 36}%;top:${50 + Math.sin(a) * 38}%">${esc(t)}</div>`;
      }).join("")}</div>`,
      slots: { all: [{ do: "hide", node: "hub" }, { do: "pop", node: "i0", at: 0.2 }, { do: "pop", node: "i1", at: 0.35 }, { do: "pop", node: "i2", at: 0.5 }, { do: "pop", node: "i3", at: 0.65 }, { do: "show", node: "hub", at: 1.0 }, { do: "pop", node: "hub", at: 1.0 }],
        hl: [{ do: "hl", node: "hub", at: 0, dur: 1.2 }] } },
    { name: "custom", idea: "a bespoke design made for this film (props.design = its id)", props: { design: "" }, focal: null, nodes: [], slots: {} },
  ];
  const designs = {};

  function scopeCss(css, sel) {
    return String(css || "").replace(/([^{}@]+)\{/g, (m, head) => {
      if (/^\s*(from|to|\d+%)/.test(head)) return m;
      return head.split(",").map((x) => { x = x.trim(); return x.includes(":scope") ? x.replace(/:scope/g, sel) : sel + " " + x; }).join(", ") + " {";
    });
  }

  const showcase = M.showcase = function (s, name, props, o) {
    o = o || {}; props = props || {};
    let a = archetypes.find((x) => x.name === name), html, width, height, focal, slots, material;
    if (!a) throw new Error(`unknown showcase archetype "${name}"`);
    const root = h("div", { class: "sc-root sc-" + name, "data-sc": name });
    if (name === "custom") {
      const d = designs[props.design];
      if (!d) throw new Error(`no bespoke design "${props.design}"`);
      root.setAttribute("data-design", props.design);
      if (!d._styled) { document.head.append(h("style", { html: scopeCss(d.css, `[data-design="${props.design}"]`) })); d._styled = true; }
      html = d.html; width = d.width || 1400; height = d.height; focal = d.focal; slots = d.slots || {}; material = d.material;
    } else {
      const p = Object.assign({}, a.props, props);
      html = a.html(p); width = a.width; height = a.height; focal = a.focal; slots = a.slots; material = "window";
    }
    root.innerHTML = html;
    root.classList.add("sc-m-" + (o.material || material || "window"));
    root.style.width = width + "px";
    if (height) root.style.height = height + "px";
    for (const [node, text] of Object.entries(props.text || {})) {
      const n = root.querySelector(`[data-node="${node}"]`);
      if (n) n.textContent = text; else warn(`text override for "${node}": no node`);
    }
    if (o.density === 1 && focal) root.querySelectorAll("[data-block]").forEach((b) => { if (!b.querySelector(`[data-node="${focal}"]`)) b.classList.add("sc-ghost"); });
    const shown = Math.min(o.width || Math.min(width, 1600), 1800), k = shown / width;
    const el = h("div", { class: "sc-frame", style: { width: shown + "px", height: (height || 0) * k + "px", position: o.x != null ? "absolute" : "relative" } }, root);
    root.style.transform = `scale(${k})`;
    if (o.x != null) { el.style.left = o.x + "px"; el.style.top = (o.y || 0) + "px"; s.world.append(el); } else M.centered(s.world, el);
    if (!height) el.style.height = root.offsetHeight * k + "px";
    if (o.z) M.layer ? M.layer(el, { z: o.z }) : (el.style.translate = `0 0 ${o.z}px`);
    const at = +o.at || 0;
    if (o.enter !== false) {
      s.add(el, { opacity: [0, 1], translateY: [50, 0], scale: [0.97, 1], dur: 0.9, ease: "apple" }, at);
      s.add(root.querySelectorAll("[data-rise]"), { opacity: [0, 1], translateY: [24, 0], dur: 0.6, delay: anime.stagger(70), ease: "outExpo" }, at + 0.2);
    }
    const node = (id) => root.querySelector(`[data-node="${id}"]`);
    const need = (id) => { const n = node(id); if (!n) warn(`no node "${id}"`); return n; };
    const ui = {
      el, inner: root, k, focal: o.focal || focal, s,
      node, ids: () => Array.from(root.querySelectorAll("[data-node]")).map((n) => n.getAttribute("data-node")),
      rect(id) { const n = node(id); if (!n) return null; const c = s.locate(n); return { x: c.x - c.w * k / 2, y: c.y - c.h * k / 2, w: c.w * k, h: c.h * k }; },
      state(id, st, t, label) {
        const n = need(id); if (!n) return ui;
        const before = n.getAttribute("data-state") || "default", text = n.textContent;
        s.frame((lt) => { const on = lt >= t; n.setAttribute("data-state", on ? st : before); if (label != null) n.textContent = on ? label : text; });
        return ui;
      },
      type(id, text, t, c) { const n = need(id); if (!n) return t; return M.fx.type(s, n.querySelector(".sc-val") || n, text, t, c || {}).end; },
      count(id, to, t, dur, c) {
        c = c || {};
        const n = need(id); if (!n) return ui;
        const f = String(c.format || ""), m = /^([^0-9#]*)[0-9#.,]+(.*)$/.exec(f) || [];
        M.fx.counter(s, n, to, t, dur || 1.2, { from: c.from || 0, prefix: m[1] || "", suffix: m[2] || "", decimals: (f.split(".")[1] || "").replace(/[^0#]/g, "").length });
        return ui;
      },
      draw(id, t, dur, to) {
        const n = need(id); if (!n) return ui;
        const d = dur || 1, kind = n.getAttribute("data-draw") || (n instanceof SVGElement ? "path" : "barX");
        if (kind === "group") Array.from(n.querySelectorAll("[data-draw]")).forEach((c, i) => { if (c.getAttribute("data-node")) ui.draw(c.getAttribute("data-node"), t + i * 0.12, d, to); else drawEl(c, t + i * 0.12, d, to); });
        else drawEl(n, t, d, to);
        return ui;
      },
      hl(id, t, dur) { const n = need(id); if (n) s.frame((lt) => { const on = lt >= t && lt < t + (dur || 1.2); n.classList.toggle("sc-hl", on); }); return ui; },
      swap(id, what, t) {
        const n = need(id); if (!n) return ui;
        const states = ["hover", "focus", "pressed", "filled", "loading", "success", "error", "empty", "default"];
        if (states.includes(what)) return ui.state(id, what, t);
        const text = n.textContent;
        s.frame((lt) => { n.textContent = lt >= t ? what : text; });
        s.add(n, { opacity: [0.2, 1], translateY: [10, 0], dur: 0.35, ease: "outExpo" }, t);
        return ui;
      },
      reorder(ids, t) {
        const ns = ids.map(need).filter(Boolean), tops = ns.map((n) => n.offsetTop), sorted = tops.slice().sort((x, y) => x - y);
        ns.forEach((n, i) => s.add(n, { translateY: [0, sorted[i] - tops[i]], dur: 0.7, ease: "inOutCubic" }, t));
        return ui;
      },
      pop(id, t) { const n = need(id); if (n) s.add(n, { scale: [0.6, 1], opacity: [0, 1], dur: 0.45, ease: "outBack" }, t); return ui; },
      play(slot, t) { return run(slot, +t || 0, 0); },
    };
    function drawEl(n, t, d, to) {
      const kind = n.getAttribute("data-draw") || "barX", p = to == null ? 1 : +to;
      if (n instanceof SVGElement) { n.setAttribute("pathLength", "1"); n.style.strokeDasharray = "1"; s.add(n, { strokeDashoffset: [1, 1 - p], dur: d, ease: "inOutCubic" }, t); }
      else if (kind === "barY") { n.style.transformOrigin = "50% 100%"; s.add(n, { scaleY: [0, p], dur: d, ease: "outExpo" }, t); }
      else if (kind === "fade") s.add(n, { opacity: [0, p], dur: d }, t);
      else if (kind === "clip") s.add(n, { clipPath: ["inset(0 100% 0 0)", `inset(0 ${(1 - p) * 100}% 0 0)`], dur: d, ease: "inOutCubic" }, t);
      else { n.style.transformOrigin = "0 50%"; s.add(n, { scaleX: [0, p], dur: d, ease: "outExpo" }, t); }
    }
    function run(slot, t, depth) {
      const steps = slots && slots[slot];
      if (!steps) { warn(`no slot "${slot}" in ${name}`); return t; }
      let end = t;
      for (const st of steps) {
        const at2 = t + (+st.at || 0), d = +st.dur || 0.4;
        end = Math.max(end, at2 + d);
        switch (st.do) {
          case "press": if (need(st.node)) s.add(node(st.node), { scale: [1, 0.95, 1], dur: 0.3, ease: "outQuad" }, at2); break;
          case "state": ui.state(st.node, st.state, at2, st.label); break;
          case "type": end = Math.max(end, ui.type(st.node, st.text || "", at2, { cps: st.cps || 18 })); break;
          case "count": ui.count(st.node, st.to, at2, st.dur || 1.4, { from: st.from, format: st.format }); end = Math.max(end, at2 + (st.dur || 1.4)); break;
          case "draw": ui.draw(st.node, at2, st.dur || 1.2, st.to); end = Math.max(end, at2 + (st.dur || 1.2)); break;
          case "swap": ui.swap(st.node, st.text != null ? st.text : st.state, at2); break;
          case "pop": ui.pop(st.node, at2); break;
          case "hide": if (need(st.node)) s.set(node(st.node), { opacity: 0 }, 0); break;
          case "show": if (need(st.node)) s.add(node(st.node), { opacity: [0, 1], translateY: [16, 0], dur: 0.45, ease: "outExpo" }, at2); break;
          case "move": {
            const n = need(st.node); if (!n) break;
            const f = st.from || {};
            s.add(n, { translateX: [f.x || 0, st.x || 0], translateY: [f.y || 0, st.y || 0], scale: [f.scale == null ? 1 : f.scale, st.scale == null ? 1 : st.scale],
              rotate: [f.rot || 0, st.rot || 0], opacity: [f.opacity == null ? 1 : f.opacity, st.opacity == null ? 1 : st.opacity], dur: st.dur || 0.8, ease: st.ease || "io" }, at2);
            end = Math.max(end, at2 + (st.dur || 0.8));
            break;
          }
          case "expand": case "collapse": {
            const n = need(st.node); if (!n) break;
            n.style.transformOrigin = "50% 0";
            s.add(n, { scaleY: st.do === "expand" ? [0, 1] : [1, 0], dur: st.dur || 0.6, ease: "inOutCubic" }, at2);
            break;
          }
          case "reorder": ui.reorder(st.ids || [], at2); break;
          case "hl": ui.hl(st.node, at2, st.dur || 1.4); end = Math.max(end, at2 + (st.dur || 1.4)); break;
          case "play": if (depth < 4) end = Math.max(end, run(st.slot, at2, depth + 1)); break;
          default: warn(`unknown step "${st.do}"`);
        }
      }
      return end;
    }
    return ui;
  };
  showcase.archetypes = archetypes.map((a) => ({ name: a.name, idea: a.idea, props: a.props, focal: a.focal,
    nodes: a.name === "custom" ? [] : Array.from(new Set((a.html(a.props).match(/data-node="([^"]+)"/g) || []).map((x) => x.slice(11, -1)))), slots: Object.keys(a.slots || {}) }));
  showcase.define = function (id, d) {
    d = Object.assign({}, d);
    if (typeof d.slots === "string") { try { d.slots = JSON.parse(d.slots); } catch (e) { d.slots = {}; } }
    designs[id] = d;
    return d;
  };
})();
