/*
 * Supplies reference text for a JavaScript motion runtime that renders onto a fixed 1920×1080
 * canvas with anime.js v4. The text covers scenes with durations, entrance transitions and
 * backgrounds, camera and focus moves, beat-relative timing and sound effects, and text, surface
 * and product-UI showcase helpers. It also lists CSS classes and variables and hard rules on
 * determinism and safe margins. The text sits behind a settable delegate rather than a constant,
 * so another source can be assigned at run time. Any reader that invokes the delegate gets
 * whatever the current assignment returns.
 */
using Alletra.App.AiCreate;

namespace Alletra.App.AiCreate;

/// <summary>
/// Static holder with a single member, so the text is shared by the whole process and not by
/// instance. A new assignment to RuntimeApi is seen by every later caller. Assigning null makes any
/// later invocation throw NullReferenceException, because a null Func cannot be called.
/// </summary>
internal static class AiMotionPrompts
{
    /// <summary>
    /// The default lambda returns one C# raw string literal. Its closing quotes sit at column zero,
    /// so no indentation is stripped and the two-space entry indents stay as written. The newlines
    /// right after the opening quotes and right before the closing quotes are dropped. Because the
    /// literal is not interpolated, braces, backticks and quotes need no escaping. The text sets
    /// units a generated script must follow: seconds for scene durations, `at` and `dur`, and
    /// milliseconds for `duration` and staggers. It gives transitions 0.6s over the still-playing
    /// previous scene, requires an 80px text margin, and replaces timers, Date and Math.random with
    /// M.rand.
    /// </summary>
    public static Func<string> RuntimeApi { get; set; } = () =>
"""
## The Alletra motion runtime (already loaded; anime.js v4 is `anime`)
The canvas is exactly 1920×1080 CSS px. Write plain JavaScript (no imports, no modules). Everything must be deterministic.

### Scenes
M.scene({ id, duration, transition, bg }, (s) => { ... })
  - duration: seconds. Scenes play back to back; cuts land exactly at the boundaries.
  - transition (how THIS scene enters, starting at its first frame, lasting 0.6s while the previous scene keeps playing underneath):
    'cut' | 'fade' | 'blur' | 'zoom' (previous flies past the camera) | 'push' (horizontal slide) | 'rise' | 'wipe' | 'flash' (white bloom on the cut).
  - bg: 'aurora' (drifting colour fields) | 'horizon' (glowing arc + grid, premium dark) | 'spotlight' (light cone) | 'beam' (horizontal light beam) |
        'mesh' (two soft blobs) | 'light' (bright airy, switches text to dark) | 'none'.
Inside build(s):
  s.world   — 3D layer the camera moves (append content here).   s.fg — overlay layer the camera does NOT move.
  s.add(targets, props, at)  — anime.js animation at `at` seconds into the scene. props use anime v4 names; `dur` (seconds) or `duration` (ms),
                               `ease` ('outExpo','inOutCubic','outBack','inOutQuad','outQuad','inQuad','linear', 'cubicBezier(.16,1,.3,1)'),
                               `delay: anime.stagger(70)` for staggers (ms). Animatable: opacity, translateX/Y/Z, scale, rotate, rotateX/Y,
                               filter ('blur(0px)'), color, backgroundColor, width, height, clipPath strings, backgroundPosition…
  s.set(targets, props, at) — instant set (use at 0 for initial states).
  s.frame((localT, s) => {...}) — per-frame function for anything procedural (counters, canvas, custom curves). Must be a pure function of time.
  s.camera({ x, y, z, scale, rotateX, rotateY, rotate }, at, dur, ease) — ease: 'inOut' | 'out' | 'linear'. Moves accumulate in order.
  s.focus(element, at, dur, zoom, ease) — the camera flies so `element` is centred at `zoom` (e.g. 2.6 for a macro shot); s.focus(root, at, dur, 1) to return.
  s.beat(k) — local time of the k-th beat after this scene's cut.  M.music = { bpm, beat, bar, downbeats, drops, sections } (video time).
  s.sfx(at, kind, gain) — sound effect at local time: 'whoosh' | 'swipe' | 'impact' | 'click' | 'pop' | 'type' | 'riser'.
  s.locate(el) — {x,y,w,h} of an element in the world (centre point, px).
### Helpers
  M.h(tag, attrs, ...children) — create element. attrs: class, style (object), html.
  M.markup("Answers in [seconds]") — HTML with accent spans for bracketed words.
  M.centered(parent, ...elements) — full-frame flex column, centred. ALWAYS centre with this (never with CSS transforms on animated elements).
  M.fx.words(s, el, at, { stagger, dur, blur, y, accent }) — word-by-word blur-rise reveal; [accent] words turn --accent after landing. Returns word spans.
  M.fx.wordsOut(s, words, at) — words blur away.
  M.fx.chars(s, el, at, { stagger, dur, y }) — letter cascade.
  M.fx.slam(s, el, at, { from }) — element slams in from `from`× scale with blur.
  M.fx.type(s, el, text, at, { cps, hideCaretAfter }) — typing with an accent caret. Returns { end } (local time typing finishes).
  M.fx.sweep(s, el, at, { dur }) — accent gradient sweeps across text.
  M.fx.counter(s, el, to, at, dur, { prefix, suffix, decimals })
  M.fx.slot(s, el, ["word","word","final"], at, step) — word roulette landing on the last.
  M.fx.sheen(s, el, at, dur) — light sheen glides across a card/button.
  M.fx.morph(s, fromEl, toEl, at, dur, { fromColor, toColor, fromRadius, toRadius }) — a word/pill turns into a UI component (both must exist in s.world).
  M.fx.logo3d(s, logoURLorElement, at, { size, depth, dur }) — extruded 3D logo spinning into place with a glint; returns the element to place.
### Launch-film text library (frame-driven; the element must be in the scene before the scene first shows)
  Text moves:
  M.fx.lines(s, el, at, { stagger, dur, tilt, out, outDur }) — THE signature move: each line rises out of its own mask (wraps measured
                    automatically). `out` = local time the lines leave upward. Works with [accent] spans and with highlight/underline.
  M.fx.apple(s, el, at, { gradient, stagger, dur }) — Apple-style: words drift up out of a soft blur and settle from 1.06×; gradient: true fills
                    the text with the brand gradient. Calm, premium statements.
  M.fx.build(s, el, at, { step, dur, dist }) — words slide in one at a time and the line stays centred as it grows (one line, nowrap).
                    Default step = half a beat, so words land on the 8ths.
  M.fx.stomp(s, items, at, { step, pattern, shake, flashEvery, sfx }) → endTime — STOMP rhythmic typography: one word/short phrase per hit,
                    hard-cut on the beat, the frame punches and shakes on every hit. items: "Word" / "[Accent]" or
                    { text, style, beats, color, textColor, size, drop, decor }. step: beats per hit (1, or 0.5 for double time).
                    Styles (mix them; modest size by default — scale contrast makes the giant hits land):
                      'slam' | 'giant' (fills the width) | 'card' (solid brand frame) | 'invert' (light frame, dark word) | 'outline' |
                      'smear' | 'pop' (letters pop) | 'stack' (outlined echoes) | 'type' | 'tilt' | 'small' |
                      'lockup' ("the future starts / NOW": "/" = line; UPPERCASE lines big & bold, lowercase small & light) |
                      'vstack' ("the / time / for / CHANGE" builds one line per sub-beat) | 'pair' ("NO FEAR": light word + bold word —
                      use on consecutive hits: NO FEAR / NO LIMITS / NO EXCUSES) | 'strike' ("PLAN|ACTION": outline word ×3 typed,
                      struck through, the second lands solid) | 'boxes' ("Save your time": words accumulate, each in its own box) |
                      'strobe' (flickering vertical bars, the word lit in one) | 'scroll' (one giant word slides across, cropped) |
                      'burst' (punches out of a radial blur) | 'frame' (outline box draws around the word) | 'band' (words on a tilted
                      strip swinging in) | 'letters' (S → ST → STO → STOMP) | 'tracked' (wide-tracked caps; "RHYT[MIC]" accent part).
                      Layered (graphic-design stomp): 'ghost' (giant faint copy behind a small sharp word) | 'pattern' (the word repeated
                      as background texture, sharp word on a plate) | 'stripe' (word on a full-width band across a light frame) |
                      'repeat' (word ×3, middle solid, outer outlined) | 'pills' (rounded bars sweep through behind the word).
                      More: 'chunks' (word spelled in giant chunks PR/E/S/E/N/TS on changing frames, then lands small) | 'sweep2'
                      (hard two-tone fill sweeps through the letters) | 'recolor' (word holds still, the frame cuts through the palette) |
                      'seam' (frame splits on a seam, one half inverted) | 'flood' (hairline draws, thickens to flood the frame, word lands)
                      | 'pull' (arrives too close & blurred, pulls back past its size) | 'hotcool' (lands accent-hot with glow, cools) |
                      'squeeze' ("Squeeze it": compressed, expands while the gap before the last word closes) | 'stamp' (giant ✕ stamps
                      a letter, frame flips, word restored).
                    decor: true → tiny marks (◌ × △) pop around the word. scribble: true → hand-drawn loops draw around it.
                    drop: true → bigger punch.
                    A great stomp run changes the COMPOSITION every hit (size, weight, layer, frame colour) while the type family
                    stays one — never the same style twice in a row.
                    Draws on s.fg over everything; give the scene enough duration (items × step beats).
  M.fx.track(s, el, at, { from, dur }) — tracking-in: wide letter spacing + blur settle (brand names, logo words).
  M.fx.flip(s, el, at, { stagger, dur }) — letters flip up in 3D from the baseline.
  M.fx.smear(s, el, at, { from: 'left'|'right', dist, stretch }) — word whips in sideways, stretched and blurred, snaps sharp.
  M.fx.swap(s, el, ["designers","founders","teams"], at, { hold, dur, showFirst }) — word rolls through alternatives inside a sentence,
                    the gap glides to fit each word. el is an inline <span> inside the line.
  M.fx.restyle(s, wordEl, at, { css, color }) — after landing, ONE keyword switches face (serif italic by default) with a blur pop.
  M.fx.zoomThrough(s, el, at, { origin: "42% 55%", to, dur }) — the word scales until a letter's counter fills the frame; cut on it.
  Text surfaces (what the words sit on — the part that makes it look designed):
  M.fx.highlight(s, accentEl, at, { color, textColor, style: 'marker'|'block', skew }) — brand bar wipes in behind a word, text flips colour.
  M.fx.underline(s, accentEl, at, { fill, textColor, thickness }) — underline draws in; fill: true then rises to fill the word.
  M.fx.pill(s, el, at, { dur }) — a dot pops, stretches into a pill, the label rises inside (feature names, "New", tags). Style via fontSize/background.
  M.fx.box(s, el, at, { color, radius, pad, from: 'centre'|'left'|'bottom', text }) — a brand box opens behind a text block, then its lines rise.
  M.fx.block(s, el, at, { color, dur }) — a solid bar sweeps over the text and retracts off the other side, leaving the text.
  M.fx.brackets(s, el, at, { box, pad, color, len }) — corner brackets (box: true = full outline) draw in and converge around an element.
  M.fx.outline(s, el, at, { stroke, strokeColor, color }) — hairline outline word, then the solid fill wipes through it.
  M.fx.bloom(s, el, at, { color, settle }) — light blooms behind the word as it lands.
  M.fx.stack(s, el, at, { count, spread, reverse }) — outlined echo copies above/below collapse into the word.
  M.fx.textMask(s, el, assetIdOrCSS, at, { from, to }) — giant letters filled with a real product screenshot, slowly panning.
  M.fx.glass(s, el, at) — el becomes a glass card that rises out of blur with a light sweep.
  Full-frame surfaces:
  M.fx.bars(s, at, { colors, dir, stagger, dur, out }) → panel — staggered brand-colour bars sweep across; the last stays as a full panel
                    (add class "center-layer" and append a word to it).
  M.fx.iris(s, at, { from: element|{x,y}, color, dur }) → panel — a circle of colour grows from a click/element to fill the frame.
  M.fx.doors(s, at, { axis, color, close }) — two brand panels slide apart to reveal the scene (or close over it).
  M.fx.colorCard(s, "Word", at, { color, textColor, size, hold, slam }) — hard cut to a solid colour frame with one giant word (punctuation).
  M.fx.echo(s, "WORD", at, { rows, outline, opacity, speed, size }) — giant faint type drifting behind the headline (texture).
  s.tween(at, dur, (p, t) => {...}, ease) — eased progress p for custom moves. M.ease.{outExpo,outQuart,inOutExpo,inOutQuart,outBack,inQuart,
                    smooth (camera moves), apple (calm reveals), snap (fast-settle entrances)}. M.bezier(x1,y1,x2,y2) for your own curves.
### Product UI showcase (USE THIS for every product screen — it guarantees the UI is visible and readable)
  const scr = M.screen(s, assetId, { width, radius }) — a REAL product screenshot with its mapped regions (ids listed with each
                    asset). Default width fits the safe area. Append scr.el (M.centered(s.world, scr.el)). Entrance animations on scr.el must
                    settle to no transform (opacity/translate/scale back to 0/1).
  scr.focus(regionId, at, dur, { fill, hold, drift }) — the camera frames that region as large as `fill` (0.62 default) of the safe
                    frame, never cut off, never past the screenshot's sharpness, never showing empty space past the screen edge.
                    hold: seconds of slow drift-in afterwards (always give one). scr.overview(at, dur) — back to the whole screen.
  scr.click(regionId, at, { travel, dx, dy, punch, glow }) — presentation cursor glides in on an arc, presses; the element depresses,
                    an accent glow + ripple answer, the camera leans in, click sfx. Focus on the region (or its toolbar/panel) BEFORE.
  scr.type(regionId, "text", at, { cps }) → { end } — types into the real field (its placeholder is masked), auto-focused close up.
  scr.spotlight(regionId, at, dur) — dims everything but the region.   scr.lift(regionId, at, { until, scale }) — the element pops out
                    of the UI toward the camera.   scr.crop(regionId) — exact crop element (for your own state changes).
  M.fragment(assetId, regionId, widthPx) — one element of the UI as its own card (isolate it big, or build a composition).
  M.satellites(s, [{ asset, region, depth }], at, { layout: 'sides'|'corners'|'left'|'right'|'bottom', front }) — real UI fragments
                    floating around the hero in a mirrored, aligned layout with depth blur and parallax; they fade out in macro shots.
                    Use ONLY on establishing/hero shots (2–3 per film), hero screen 60–68% wide, 4 items (2 mirrored pairs), never
                    during clicks, typing or macro focus.
  Hero "how is this possible" moments (1 per film each, on drops):
  M.fx.explode(s, scr, [regionIds…], at, { gap, back, orbit }) — exploded 3D view: the screen's real layers lift apart while the
                    camera orbits, then lock back together at `back`. Use 3–4 big regions (panels, canvas, timeline).
  M.fx.assemble(s, scr, [regionIds…], at) → doneTime — the UI builds itself: real pieces fly in from depth and snap into place.
  M.fx.wall(s, [{ asset, region? }…], at, { cols, target, dive }) — a 3D wall of real screens; the camera sweeps then dives into the
                    target tile until it fills the frame — cut to that screen in the next scene (seamless match).
  Visualisation devices (make the claim VISIBLE — one per claim, then cut to the real UI proof within ~2s):
  M.fx.chipSlot(s, spanInSentence, [{ asset, region }…, "final words."], at, { step }) — "One editor for [chip]": real UI chips
                    (menu items, tags, buttons) roll in the gap, the sentence reflows, it lands on words. Capability lists.
  LIVE PARTS: M.component("<assetId>-<part>") gives a part of a product screen rebuilt as live HTML in its exact design system
                    (listed with the components). Use it ONLY to animate a state the screenshot can't show — rows appearing, a number
                    ticking, a toggle flipping, a status changing — placed exactly over or beside the real screen. The real screenshot
                    (M.screen) stays the hero and the source of truth.
  PERFORM THE FEATURE (use these when no screenshot shows the result — you must still show it working):
  scr.zoomDemo(canvasRegion, at, { dx, dy, zoom, hold }) → endTime — the cursor clicks inside the recording on the canvas and the
                    recording zooms INSIDE the canvas toward that point (the editor stays still), holds, eases back: auto zoom
                    happening for real. Frame the canvas big first (scr.focus on it, fill ~0.8), say the line before it.
  scr.liveCaptions(canvasRegion, "you can go to the search", at, { style: 'karaoke'|'pop'|'box', wps }) → endTime — captions
                    light up word by word over the video: "captions that pop", "word-by-word captions".
  scr.dragTo(fromRegion, toRegion, at, { dur }) → endTime — the cursor picks up a real element (a template tile) and drops it
                    onto another region (the timeline/canvas): "drop in templates", "drag and drop".
  scr.clickAt(px, py, at, { zoom, focus }) — a click at an exact point of the screenshot in image pixels (e.g. the user's
                    recorded click), with the camera leaning in on it.
  scr.become(afterAssetId, at, { style: 'reveal'|'fade'|'cut', from: { x, y } }) — the screen becomes another real screenshot
                    (the state after the click), revealed from the click point. Recording-made films: BEFORE → clickAt → become(AFTER).
  M.fx.beforeAfter(s, beforeEl, afterEl, at, { dur, labels }) → el (centre it) — a slider wipes from a real "before" image to
                    the real "after" (same size): raw vs polished, old vs new, without vs with the product.
  scr.macroType(fieldRegion, "query", at, { cps, tail, size }) → { handoff, end } — the query types HUGE on a clean frame, then
                    the frame clears to the real UI already framed on the field, where the last characters keep typing. "Just ask".
  scr.aiWorking(region, at, dur, { sources: ["Notion","Slack"] | status: ["Thinking…"], count: { to, label } }) — rotating
                    brand-gradient edge + bloom + shimmering status pill (+ counter) on the real panel while "AI works"; fades
                    exactly as the answer lands. Only name sources the product really uses.
  scr.cascade(region, at, { stagger, count }) → doneTime — the region's rows start ghosted and resolve top-down (results,
                    generated lists, "done for you"). Put it right after aiWorking ends.
  M.fx.converge(s, ["Recorder","Editor",…] | [{asset,region}…], centerEl, at, { from, radius }) → endTime — chips drift around the
                    product logo, then rush into it; it pops. "Everything in one place", "replaces 5 tools".
  M.fx.chaosToOrder(s, [{ asset, region }… 3–8 real rows], logoEl, at) → endTime — real rows stack in, pull back to a dense
                    wall, condense into glowing lines that run into the logo with streaming dots. "From chaos to one place";
                    the problem → solution pivot. Cut to the solution screen right after.
  More UI life:
  M.fx.swarm(s, iconEl, ["notification text"…], at, { badge }) — problem opener: an app icon's badge races up while notification
                    chips pop around it and drift (use real-sounding pains from the script).
  scr.lightSweep(at, dur, { button }) — "Introducing": a glowing bar reveals the real UI in its wake; its light settles on one button.
  scr.presence([{ name, color, path: [regionIds], select }], at) — named cursors move across the real UI; one draws a dashed
                    selection with handles. "Collaborate / your team". Fictional first names only.
  scr.blueprint([regionIds…], at) → doneTime — structure draws as outlines on a dark grid, each region fills with its real content.
                    "Build in minutes / AI generates it".
  M.fx.panelFlip(s, frontEl, backEl, at, { until }) — a card turns over to another real view (front/back, preview/code), and back.
  M.fx.deck(s, [cardEls…], at, { period, width, height }) → holderEl (centre it) — a stack of real cards cycling: "for every customer".
  M.fx.oneToMany(s, [{ asset, region? }…], at, { cols, rows }) — CLIMAX: starts on one real screen, pulls back and it becomes one
                    tile of a growing grid of real screens.
  M.fx.keys(s, ["⌘", "+", "K"], at, { press, reveal }) → rowEl (centre it) — keycaps pop and press; `reveal` element pops on press.
  M.fx.dock(s, iconEl, at, { launch: scr, click }) — macOS dock: the product icon drops in, is clicked, bounces, and the real
                    window grows out of it. "Native Mac app / one click away". Pair with M.pointer(s).glide/press for the click.
  scr.tabGlide([tabRegionIds…], at, { step, until }) — an accent pill glides from tab to tab: "organised / views / categories".
  M.fx.cta(s, "Get started free", at, { click, url }) → el (place under the logo) — THE ENDING whenever there is a CTA: a real
                    button with the CTA that the cursor glides to and clicks (press, glow, ripple), the URL settling beneath.
  v6 toolkit (choose per film via the style sheet):
  M.fx.wordmark(s, "Name", at, { icon, size }) → el — the wordmark traces itself as a hairline, then fills (after the icon pops).
                    A premium logo reveal for the open or the end; pair with M.fx.cta below it.
  M.fx.success(s, "Exported in 4K", at) → el — the payoff after an action: a check draws in a brand circle, calm confetti, a short line.
  M.fx.orb(s, [{ x, y, at }…], { size }) — a glowing brand orb travelling between points: end it where the next scene's orb starts
                    (same x,y at the cut) so the motif carries the eye across boards. Use as the film's motif, or not at all.
  M.fx.stage(s, [{ icon, label }…], at, { step }) → endTime — concentric brand arcs rise; capabilities cycle on the stage one at a
                    time. Lists 3–5 abilities on one calm set (headline above it at the top).
  M.fx.daylight(s, { strength }) — soft window-blind light drifting across a scene: hero UI feels photographed (subtle).
  M.pointerHand = true — a pointing-hand cursor instead of the arrow (friendlier for consumer/marketing products).
  Concept visuals (premium metaphors; each returns an element to centre or place beside a headline):
  M.fx.calendar(s, at, { days, label }) — a calendar card burning through days, faster and faster.
  M.fx.progressCrawl(s, at, { label, to }) — a sleek progress card that crawls then stalls, with a growing "remaining" estimate.
  M.fx.clock(s, at, { size }) — a minimal clock whose hands spin faster and faster.
  M.fx.timeRibbon(s, { label: "3 hours by hand", value: 180 }, { label: "4 minutes with X", value: 4 }, at) → el (centre it) —
                    the old way fills a fat grey band slowly; the new way shoots a thin glowing ribbon across a sliver of it.
  A cursor/click/type must never happen on a screen shown smaller than the frame's width; push in first. M.audit() (run
  automatically) rejects text or UI off-screen, clicks/typing too small, and screens too small to read.
  M.cursor(s, x, y) → { moveTo(x,y,at,dur), moveToEl(element,at,dur), click(at) } — macOS cursor in the world, with click ripple.
  M.asset(id, { width, radius, shadow }) — a REAL product screenshot as an exact image layer (sharp enough for 2–3× macro zooms). Prefer this
                    for showing the product as it really is; use s.focus(img, …) / camera moves to push into the exact region discussed.
  M.component(id) — a live copy of a REAL product UI component (exact HTML/CSS from the product). Query parts inside it with
                    element.querySelector('[data-part="..."]') or by text. Wrap it in a container you position/animate.
  M.three(s, (THREE, scene, camera, renderer) => (t) => {...}) — WebGL layer (only if THREE is available; prefer CSS 3D).
### CSS available
  Classes: .display (Geist, tight tracking) .h1 132px .h2 96px .h3 64px .h4 44px .lead (34px muted) .mono .accent .grad (accent gradient text)
           .glass .card .pill .input .btn .chip .row .avatar .line .sheen .glow .abs .layer .center-layer
  Variables: --accent --accent-2 --bg --bg-2 --text --muted --surface --surface-solid --border --radius --font-display --font-body --font-mono
  You may add a <style> element via M.h('style', { html: '...' }) for scene-specific CSS (no animations/transitions in CSS).
### Hard rules
  - NO setTimeout, setInterval, requestAnimationFrame, Date, Math.random, CSS @keyframes/transition, fetch, or external URLs.
    Use M.rand(i, salt) for pseudo-random numbers.
  - Every visible element must be inside the 1920×1080 frame with ≥ 80px safe margin for text.
  - Do not change transform on the same element you centre with M.centered — animate it, its layout parent centres it.
  - Text is real text (not images). Use the brand fonts via the CSS variables.
""";
}
