/*
 * Turns a list of model-written JSON actions into edits on a deep copy of a project, leaving the
 * caller's document untouched. Apply walks the actions in order and hands each to ApplyOne, which
 * switches on the "type" string; any problem, bad input or caught exception becomes a message in
 * Result.Problems while later actions still run. Action times are output seconds, and a TimeMap
 * rebuilt from the copy's current slices converts them to source time for zooms, masks and
 * layouts. Because that map is rebuilt on every call, each action's times are read against the
 * timeline as the earlier cuts, speed changes and freezes left it. Those three edits rebuild the
 * slice list and then call Retime so layers and audio follow the footage; generic field edits go
 * through Set and CopilotSettings.Merge.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// The Copilot's edit vocabulary, applied to a copy of the project: every action it can request (zoom ranges, layouts, layers,
/// parts, sounds, captions, animations…), with times in the output timeline as the user sees them, geometry in normalized
/// coordinates of the recording, and ids matched by prefix. Anything that can't be taken literally lands in
/// <see cref="CopilotActions.Result.Problems"/> instead, and the instructions reach the model through one shared
/// <see cref="Reference"/> list. Actions the renderer has to produce (animations, images, designs, voices, revisions) come back
/// in <see cref="CopilotActions.Result.Animations"/>, and <see cref="CopilotActions.Result.Touched"/> tells the caller where
/// the applied edits landed on the timeline so it can look at those frames.
/// </summary>
public static class CopilotActions
{
    /// <summary>The actions exposed to the model.</summary>
    public static string Reference => $$$"""
        ACTIONS (JSON objects; times in output seconds as the viewer sees them; rects [x, y, w, h] normalized to the RECORDING, top-left origin):
        {"type":"zoom","start":s,"end":e,"scale":1.4–3,"focus":[x,y]}            camera zooms into a point (or omit focus and set "mode":"followClicks"/"followMouse")
        {"type":"removeZoom","start":s,"end":e}                                   remove zooms in a range
        {"type":"outline","start":s,"end":e,"rect":[x,y,w,h],"color":"#hex"?}    a rectangle draws itself around something; locked to it through zooms
        {"type":"spotlight","start":s,"end":e,"rect":[x,y,w,h],"dim":0.3–0.8}     everything else dims, the rect stays bright
        {"type":"blur","start":s,"end":e,"rect":[x,y,w,h]}                         blur private details (sticks to the content through zooms)
        {"type":"cut","start":s,"end":e}                                          remove a stretch of the video (later layers move up with it)
        {"type":"speed","start":s,"end":e,"speed":0.5–8}                          speed a stretch up or slow it down
        {"type":"freeze","at":s,"seconds":n}                                      hold the frame at s for n seconds (silent), e.g. to explain over it
        {"type":"text","template":"<id>","start":s,"duration":n,"texts":["…"],"position":[cx,cy]?}
              a branded text layer; template ids: title.headline, title.kicker, title.editorial, title.gradient, title.number, title.quote,
              lt.glass, lt.bar, lt.news, lt.pill, lt.line (lower thirds), co.step, co.tip, co.click, co.warning, co.keys, co.done, co.new
              (callouts), cta.try, cta.link, cta.subscribe, cta.follow, text.label, text.highlight, text.boxed, text.typed, intro.launch,
              intro.chapter, outro.thanks. texts fill the template's text fields in order. position = canvas centre (0–1) if it must
              avoid something.
        {"type":"style","set":{"key":value,…}}                                    whole-video look. Keys: showCaptions, captionSize (0.6–2),
              captionStyle ({{{CopilotSettings.Choices<CaptionStyle>()}}}), captionPosition
              ({{{CopilotSettings.Choices<CaptionPosition>()}}}), captionHighlight (#hex), paddingRatio (0–0.2),
              cornerRadius, shadow (0–1), background ({{{CopilotSettings.Choices<BackgroundKind>()}}}), backgroundColor (#hex),
              cursorScale (0.8–3), showCursor, clickStyle ({{{CopilotSettings.Choices<ClickEffect>()}}}), motionBlur,
              showShortcuts, cameraVisible, cameraPosition ({{{CopilotSettings.Choices<CameraPosition>()}}}), cameraSize (0.1–0.4),
              volume, musicVolume, removeNoise
        {"type":"animation","start":s,"duration":n,"prompt":"…","steps":[{"at":seconds-from-start,"text":"…"}],
              "placement":"over"|"fullscreen"|"freeze","box":[cx,cy,w,h]?}
              a generated motion graphic (wireframe/diagram/step-by-step explainer) made to the brief and the attached sketch. steps land on
              the given beats — take them from the speech timings so each step appears as it's said. "fullscreen" covers the WHOLE frame
              (opaque, edge to edge, camera bubble hidden) while the video's sound keeps playing — use it whenever they say cover / full
              screen / on top of everything; "freeze" holds the frame while it plays (only when nobody is speaking); "over" plays it on
              top while the video continues, inside box (canvas-normalized centre x, centre y, width, height) where nothing important is.
        {"type":"editLayer","id":"<8-char id>","texts":["…"]?,"start":s?,"duration":n?,"position":[cx,cy]?,"scale":n?}  change a layer already there
        {"type":"removeLayer","id":"<8-char id>"}                                remove a layer
        {"type":"bringToFront","id":"<8-char id>"}                               put a layer on top of the others
              LAYERS: higher tracks draw on top; the recording is underneath every layer, so zooms/boxes/blurs act on the recording, not on
              layers. "this text/title" = the TOP layer at that spot in LAYERS ON SCREEN. New layers always go on top.
        {"type":"set","target":"zoom|mask|slice|layout|layer|part|media|audio|style|brand","id":"<8-char id>","part":index?,"values":{…}}
              change ANY setting of an existing item — use the exact field names and allowed values from ITEMS NEAR THE MOMENT / STYLE /
              CHOICES (e.g. a zoom's "instant", a layer's "enter"/"exit"/"animationDuration"/"opacity"/"rotation"/"transitionIn", a part's
              "font"/"fontSize"/"color"/"text", a media layer's "kenBurns"/"volume", a slice's "volume"/"hideCursor", a sound's "volume"/fades).
              style and brand need no id. Nested objects merge; ids can't change.
        {"type":"camera","start":s,"end":e,"layout":"<LayoutKind>","position":"<CameraPosition>"?}   camera layout for a stretch
        GENERATE (made with AI after the instant edits — use when nothing in the project fits):
        {"type":"image","start":s,"duration":n,"prompt":"…","placement":"over"|"fullscreen"|"background","box":[cx,cy,w,h]?}
              an AI image (Nano Banana / GPT Image): an illustration, b-roll still, product mockup, diagram or texture. "background" sets
              the video's background image (no time needed).
        {"type":"design","start":s,"duration":n,"prompt":"…","kind":"<AIComponentKind>"}   a custom designed layer (title card, slide,
              infographic, comparison, stat card…) in the brand — fully editable afterwards. Kinds: {{{CopilotSettings.Choices<AiComponentKind>()}}}
        {"type":"reviseGenerated","id":"<8-char layer id>","instruction":"…"}     change what an AI animation already in the video shows or how
              it moves (its own code is edited and re-rendered, keeping everything not mentioned) — far better than making a new one
        {"type":"voice","at":s,"text":"…","emotion":"confident|warm|dramatic|whisper|urgent"?}   a spoken line added at s (AI voice)
        {"type":"sound","at":s,"id":"<sound id>","volume":0–1?}                     a sound effect at s. ids: {{{string.Join(", ", SoundLibrary.Effects.Select(e => e.Id))}}}
        {"type":"captions","fix":[{"at":s,"from":"misheard word","to":"right word"}]}   correct caption words near those times
        {"type":"say","text":"…"}                                                 reply only (when the note is a question, or nothing should change)
        """;

    /// <summary>A deep copy of the project, made by encoding and decoding it.</summary>
    public static ProjectDocument Clone(ProjectDocument doc) => ProjectBundle.DecodeDocument(ProjectBundle.EncodeDocument(doc));

    /// <summary>The numeric members of an action, as doubles (numbers or numeric strings), null when missing.</summary>
    public static double? Num(JsonObject a, string key) => a[key] is JsonValue v
        ? (v.TryGetValue(out double d) ? (double.IsFinite(d) ? d : null)
            : v.TryGetValue(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : null)
        : null;

    /// <summary>A finite number node, null otherwise.</summary>
    private static double? Num(JsonNode? node)
    {
        // Only true numbers count here, unlike the keyed overload, which also parses numeric
        // strings; NaN and infinities read as missing.
        return node is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : null;
    }

    /// <summary>An array member of exactly <paramref name="count"/> numbers, null when missing or not all numbers.</summary>
    public static double[]? Numbers(JsonObject a, string key, int count)
    {
        // A wrong length is refused outright rather than padded or truncated, so a three-number
        // "rect" gives null.
        if (a[key] is not JsonArray arr || arr.Count != count) { return null; }
        var values = arr.Select(Num).ToList();
        // One non-numeric entry rejects the whole array, so callers never receive a partly filled
        // vector.
        return values.Any(v => v is null) ? null : [.. values.Select(v => v!.Value)];
    }

    /// <summary>A rect member [x, y, w, h], clipped to the unit square.</summary>
    private static Rect? UnitRect(JsonObject a, string key)
    {
        // Clipping to the unit square keeps masks inside the recording; for example [0.9, 0.1,
        // 0.3, 0.2] becomes a rect 0.1 wide starting at x 0.9.
        var v = Numbers(a, key, 4); return v is null ? null : new Rect(v[0], v[1], v[2], v[3]).Intersect(new Rect(0, 0, 1, 1));
    }

    /// <summary>
    /// Applies the actions, in order, to a copy of the project; spans are output-timeline seconds. An action that fails is
    /// reported in the result's problems and the rest still apply.
    /// </summary>
    public static Result Apply(IEnumerable<JsonObject> actions, ProjectDocument doc, double sourceDuration)
    {
        // Every edit lands on this clone, so the caller can throw the result away without the
        // original changing.
        var result = new Result(Clone(doc));
        // With no slices yet, the whole source at normal speed serves as the timeline, so output
        // time equals source time until the first cut, speed change or freeze.
        TimeMap Map() => new((result.Doc.Slices is { Count: > 0 } s ? s : TimeMap.Full(sourceDuration)));
        (double, double, double, double)? SourceRange(JsonObject a)
        {
            // A missing bound, or an end not after the start, yields null; each case decides for
            // itself whether that is reported as a problem.
            if (Num(a, "start") is not { } s0 || Num(a, "end") is not { } e0 || e0 <= s0) { return null; }
            // The end is looked up 1 ms early so it maps inside the span, and never closer than
            // 0.05 s to the start; for start 2 and end 2.02 the end is looked up at 2.05. The
            // output times are returned unchanged for Touched.
            var map = Map(); return (map.ToSource(s0), map.ToSource(Math.Max(s0 + 0.05, e0 - 0.001)), s0, e0);
        }

        // Actions apply one after another against the same copy, so a later action sees zooms,
        // layers and slices that earlier ones added or moved.
        foreach (var a in actions)
        {
            // A missing or non-string type becomes the empty string, which falls through to
            // "unknown action" in ApplyOne.
            var type = a["type"] is JsonValue tv && tv.TryGetValue(out string? t) ? t : "";
            // Only the exception kinds listed below are caught and turned into problems; any other
            // kind leaves Apply.
            try { ApplyOne(a, type, result, sourceDuration, Map, SourceRange); }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or JsonException or FormatException or KeyNotFoundException or InvalidCastException)
            {
                // The message names the action type, or "action" when none was given, followed by
                // the exception's own text.
                result.Problems.Add((type.Length == 0 ? "action" : type) + " couldn't be applied (" + e.Message + ")");
            }
        }
        // Touched spans are in output seconds, in the order the edits were made, and may overlap.
        return result;
    }

    /// <summary>
    /// Executes one typed copilot action against the result's project: zooms, masks, cuts, speed, holds, text layers, style,
    /// layer edits, settings, camera layouts, sounds, caption fixes and replies. <paramref name="sourceRange"/> turns an action's
    /// output span into (source start, source end, output start, output end).
    /// </summary>
    private static void ApplyOne(JsonObject a, string type, Result r, double sourceDuration,
        Func<TimeMap> map, Func<JsonObject, (double, double, double, double)?> sourceRange)
    {
        switch (type)
        {
            case "zoom":
            {
                // The deconstruction is null when the range is invalid, so the problem is reported
                // and nothing is changed.
                if (sourceRange(a) is not (double ss0, double es0, double os0, double oe0))
                { r.Problems.Add("zoom needs start < end"); break; }
                // Scale defaults to 2 and is clamped to 1.1–4, so 5 becomes 4 and 1 becomes 1.1.
                var z = new ZoomRange { Start = ss0, End = es0, Scale = Math.Min(4, Math.Max(1.1, Num(a, "scale") ?? 2)) };
                // A focus point pins the camera there; without one, only the exact string
                // "followMouse" picks mouse following, and any other mode or none follows clicks.
                if (Numbers(a, "focus", 2) is { } f) { z.Mode = ZoomMode.Fixed; z.Point = new Point(Math.Clamp(f[0], 0, 1), Math.Clamp(f[1], 0, 1)); }
                else z.Mode = a["mode"] is JsonValue m && m.TryGetValue(out string? ms) && ms == "followMouse" ? ZoomMode.FollowMouse : ZoomMode.FollowClicks;
                // Existing zooms that overlap the new one in source time are dropped; one that
                // only touches it at an edge, ending exactly at its start, is kept.
                r.Doc.Zooms.RemoveAll(x => x.Start < es0 && x.End > ss0);
                r.Doc.Zooms.Add(z);
                // The list is kept ordered by start, because the new zoom is appended after the
                // removal.
                r.Doc.Zooms.Sort((x, y) => x.Start.CompareTo(y.Start));
                r.Touched.Add((os0, oe0));
                break;
            }

            case "removeZoom":
            {
                // Unlike zoom, an invalid range here is ignored without a problem message.
                if (sourceRange(a) is not (double ss1, double es1, double os1, double oe1))
                    break;
                // Removal uses the same strict overlap test as zoom, so zooms that only touch the
                // range survive.
                r.Doc.Zooms.RemoveAll(x => x.Start < es1 && x.End > ss1);
                r.Touched.Add((os1, oe1));
                break;
            }

            case "blur" or "outline" or "spotlight":
            {
                // The rect is checked after clipping, so a rect mostly outside the frame, or
                // thinner than 0.002 of the recording, is refused.
                if (sourceRange(a) is not (double s0, double e0, double os, double oe) || UnitRect(a, "rect") is not { } rect ||
                    rect.Width <= 0.002 || rect.Height <= 0.002)
                { r.Problems.Add(type + " needs a time range and a rect"); break; }
                // Masks live in source time, so they stay on the same footage when the output
                // timeline later shifts.
                var m = new MaskRange
                {
                    Start = s0, End = e0,
                    Kind = type == "outline" ? MaskKind.Outline : type == "spotlight" ? MaskKind.Highlight : MaskKind.Blur,
                    Rect = rect
                };
                // Dim defaults to 0.55 and is clamped to 0.2–0.9.
                if (type == "spotlight") m.Opacity = Math.Min(0.9, Math.Max(0.2, Num(a, "dim") ?? 0.55));
                // A non-string color falls back to the brand accent, which stays null when the
                // project has no brand.
                if (type == "outline") m.Color = a["color"] is JsonValue c && c.TryGetValue(out string? col) ? col : r.Doc.Brand?.Accent;
                (r.Doc.Masks ??= []).Add(m);
                r.Touched.Add((os, oe));
                break;
            }

            case "cut":
            {
                // The old map is taken before the slice list is replaced, because Retime needs
                // both the old and the new timeline.
                if (sourceRange(a) is not (double s0, double e0, double o0, _)) break;
                var m = map();
                var slices = new List<Slice>();
                // The existing slices are read but never changed; a new list is built and swapped
                // in only when something remains.
                var existing = r.Doc.Slices; var source = existing is { Count: > 0 } ? existing : TimeMap.Full(sourceDuration);
                foreach (var sl in source)
                {
                    // A slice outside the cut is kept whole; otherwise up to two pieces survive.
                    // For example, slice 0–10 cut at 4–6 becomes 0–4, which keeps the old id, and
                    // 6–10, which gets a new id.
                    if (e0 <= sl.Start || s0 >= sl.End) { slices.Add(sl); continue; }
                    // Scraps of 0.03 s or less are dropped, so a cut starting at 0.02 in a slice
                    // starting at 0 removes the head entirely.
                    if (s0 > sl.Start + 0.03) { var head = sl.Copy(); head.End = s0; slices.Add(head); }
                    if (e0 < sl.End - 0.03) { var tail = sl.Copy(); tail.Id = Guid.NewGuid(); tail.Start = e0; slices.Add(tail); }
                }
                // A cut that would leave no slices is refused, and the project keeps its previous
                // slices.
                if (slices.Count == 0) { r.Problems.Add("that cut would remove everything"); break; }
                r.Doc.Slices = slices;
                // Layers and audio starting inside the removed stretch are moved to the next
                // footage, per Retime.
                Retime(r.Doc, m, map());
                // The cut has no length left on the output timeline, so a short 0.4 s window at
                // the join is marked instead.
                r.Touched.Add((o0, o0 + 0.4));
                break;
            }

            case "speed":
            {
                // A missing speed or one of 0.1 or less ignores the action without a problem
                // message.
                if (sourceRange(a) is not (double s0, double e0, double o0, _) || Num(a, "speed") is not { } rate || rate <= 0.1) break;
                var old = map();
                var slices = new List<Slice>();
                var existing = r.Doc.Slices; var source = existing is { Count: > 0 } ? existing : TimeMap.Full(sourceDuration);
                foreach (var sl in source)
                {
                    // Hold slices keep their own timing and are not re-sped; slices outside the
                    // range pass through unchanged.
                    if (e0 <= sl.Start || s0 >= sl.End || sl.IsHold) { slices.Add(sl); continue; }
                    if (s0 > sl.Start + 0.03) { var head = sl.Copy(); head.End = s0; slices.Add(head); }
                    // The middle piece is always added and takes the new rate capped at 8,
                    // replacing the old rate rather than multiplying it. For example, 0–10 sped ×2
                    // over 3–5 gives 0–3, 3–5 at 2× and 5–10.
                    var mid = sl.Copy(); mid.Id = Guid.NewGuid(); mid.Start = Math.Max(sl.Start, s0); mid.End = Math.Min(sl.End, e0); mid.Speed = Math.Min(8, rate);
                    slices.Add(mid);
                    if (e0 < sl.End - 0.03) { var tail = sl.Copy(); tail.Id = Guid.NewGuid(); tail.Start = e0; slices.Add(tail); }
                }
                r.Doc.Slices = slices;
                var n = map();
                Retime(r.Doc, old, n);
                // The touched span is measured on the new timeline, so in the ×2 example it covers
                // one output second; if either end has no output time, one second from the old
                // start is used.
                if (n.ToOutput(s0) is { } os && n.ToOutput(e0 - 0.001) is { } oend)
                    r.Touched.Add((os, oend));
                else r.Touched.Add((o0, o0 + 1));
                break;
            }

            case "freeze":
            {
                // Holds of 0.2 s or less are ignored, as is a missing "at".
                if (Num(a, "at") is not { } at0 || Num(a, "seconds") is not { } hold || hold <= 0.2) break;
                var old = map();
                // Holds are capped at 20 s.
                var length = Math.Min(20, hold);
                InsertHold(r.Doc, at0, length, old, sourceDuration);
                // Retime runs in hold mode with the freeze length, so only clips at or after the
                // freeze point shift later, and by exactly that length.
                Retime(r.Doc, old, map(), at0, length);
                r.Touched.Add((at0, at0 + hold));
                break;
            }

            case "text":
            {
                // Only the start is required; the template, duration, texts and position all have
                // fallbacks.
                if (Num(a, "start") is not { } start) break;
                string id = a["template"] is JsonValue tv && tv.TryGetValue(out string? t) ? t : "title.headline";
                // An exact template id wins; otherwise the first search hit for the id is used, so
                // a near-miss id may still resolve.
                var template = TemplateLibrary.All.FirstOrDefault(p => p.Id == id) ?? TemplateLibrary.Search(id).FirstOrDefault();
                if (template is null) { r.Problems.Add("unknown template " + id); break; }
                // Duration defaults to the template's own and is clamped to 1–30 s.
                double duration = Math.Min(30, Math.Max(1, Num(a, "duration") ?? template.Duration));
                // TopTrack places the new clip one track above every layer overlapping its span,
                // so new text always draws on top.
                var clip = template.Clip(start, TopTrack(r.Doc.Overlays ??= [], start, start + duration));
                // Duration is set again after Clip because the clip is built with the template's
                // default.
                clip.Duration = duration;
                SetTexts(clip, a);
                if (Numbers(a, "position", 2) is { } pos)
                    clip.Center = new Point(Math.Clamp(pos[0], 0, 1), Math.Clamp(pos[1], 0, 1));
                r.Doc.Overlays.Add(clip);
                r.Touched.Add((start, start + duration));
                break;
            }

            case "style":
            {
                // An empty or non-object "set" is ignored without a problem message.
                if (a["set"] is not JsonObject set || set.Count == 0) break;
                // The current style round-trips through its own schema, so an out-of-range number, an unknown choice or a wrong type is
                // refused; a field not named is kept.
                if (PatchStyle(r.Doc.Style, set) is { } newStyle)
                {
                    // The whole style is swapped at once, so a refused patch leaves every style
                    // field as it was.
                    r.Doc.Style = newStyle;
                    break;
                }
                // Keys are sorted so that the same bad patch always yields the same message.
                r.Problems.Add("couldn't apply style " + string.Join(", ", set.Select(p => p.Key).Order(StringComparer.Ordinal)));
                break;
            }

            case "editLayer" or "removeLayer" or "bringToFront":
            {
                // Ids are lowercased and compared as prefixes of the full hyphenated Guid text, so
                // the 8-character ids in the action list match.
                string key = (a["id"] is JsonValue iv && iv.TryGetValue(out string? k) ? k : "").ToLowerInvariant();
                var overlays = r.Doc.Overlays;
                // When several layers share the prefix, the first in list order is taken.
                int index = overlays is not null && key.Length > 0 ? overlays.FindIndex(o => o.Id.ToString("D").StartsWith(key, StringComparison.OrdinalIgnoreCase)) : -1;
                // The raw id is echoed back with its quotes trimmed, so a numeric or missing id
                // still shows in the message.
                if (overlays is null || index < 0) { r.Problems.Add(type + ": no layer with id " + (a["id"]?.ToJsonString().Trim('"') ?? "?")); break; }
                // The span is captured before any edit, so Touched marks where the layer was,
                // which for removeLayer is the only place left to look.
                var before = (overlays[index].Start, overlays[index].End);
                if (type == "removeLayer")
                {
                    overlays.RemoveAt(index);
                }
                else if (type == "bringToFront")
                {
                    var clip = overlays[index];
                    // The layer is left out of its own overlap check, so a layer already on top
                    // keeps its track instead of climbing one higher.
                    clip.Track = TopTrack(overlays.Where(o => o.Id != clip.Id).ToList(), clip.Start, clip.End);
                }
                else
                {
                    var o = overlays[index];
                    SetTexts(o, a);
                    // Start is clamped at 0, duration to 0.3–60 s and scale to 0.2–4; position is
                    // clamped into the canvas.
                    if (Num(a, "start") is { } st) o.Start = Math.Max(0, st);
                    if (Num(a, "duration") is { } du) o.Duration = Math.Min(60, Math.Max(0.3, du));
                    if (Num(a, "scale") is { } sc) o.Scale = Math.Min(4, Math.Max(0.2, sc));
                    if (Numbers(a, "position", 2) is { } pos) o.Center = new Point(Math.Clamp(pos[0], 0, 1), Math.Clamp(pos[1], 0, 1));
                }
                // An emptied overlay list is stored as null.
                if (overlays.Count == 0) r.Doc.Overlays = null;
                r.Touched.Add(before);
                break;
            }

            case "set":
            {
                if (a["values"] is not JsonObject values || values.Count == 0) { r.Problems.Add("set needs values"); break; }
                string target = a["target"] is JsonValue tv2 && tv2.TryGetValue(out string? t2) ? t2 : "";
                string key = (a["id"] is JsonValue idv && idv.TryGetValue(out string? idt) ? idt : "").ToLowerInvariant();
                // The part index is truncated, so 1.9 selects part 1.
                int? part = Num(a, "part") is { } p0 ? (int)p0 : null;
                string? problem = Set(target, key, part, values, r.Doc, sourceDuration);
                if (problem is not null) { r.Problems.Add(problem); break; }
                // A span is marked only when the id also matches a layer, so edits to zooms, masks
                // or style add nothing to Touched.
                if (key.Length > 0 && r.Doc.Overlays?.FirstOrDefault(o => CopilotSettings.Matches(o.Id, key)) is { } hit)
                    r.Touched.Add((hit.Start, hit.End));
                break;
            }

            case "camera":
            {
                // The layout name is matched case-insensitively against each LayoutKind's raw
                // name; an unknown name fails the whole action.
                if (sourceRange(a) is not (double ss, double es, double os, double oe) || a["layout"] is not JsonValue lv2 ||
                    !lv2.TryGetValue(out string? lr) || ParseEnum<LayoutKind>(lr) is not { } kind)
                { r.Problems.Add("camera needs a range and a layout"); break; }
                var li = new LayoutRange { Start = ss, End = es, Kind = kind };
                // An unrecognized position parses to null, leaving the layout's position unset.
                if (a["position"] is JsonValue pvr && pvr.TryGetValue(out string? pvrv)) li.Position = ParseEnum<CameraPosition>(pvrv);
                // Overlapping layouts are replaced and the new one appended; unlike zooms, the
                // list is not re-sorted.
                r.Doc.Layouts = (r.Doc.Layouts ?? new List<LayoutRange>()).Where(x => !(x.Start < es && x.End > ss)).Append(li).ToList();
                r.Touched.Add((os, oe));
                break;
            }

            default:
                // Generated kinds are only queued for the renderer. The deep clone gives Result
                // its own node, because a JsonNode may belong to just one parent.
                if (GeneratedTypes.Contains(type)) { r.Animations.Add((JsonObject)a.DeepClone()); break; }
                switch (type)
                {
                    case "sound":
                    {
                        // The sound id must exactly match a library entry; partial ids are not
                        // resolved.
                        if (Num(a, "at") is not { } at0 || a["id"] is not JsonValue idv || !idv.TryGetValue(out string? sid) ||
                            SoundLibrary.Effects.FirstOrDefault(i => i.Id == sid) is not { } item)
                        { r.Problems.Add("sound needs at and a library id"); break; }
                        // The clip lasts exactly the library sound's length, its volume defaults
                        // to 0.8 clamped to 0–1, and it never ducks other audio.
                        var clip = new AudioClip
                        {
                            Kind = AudioKind.Effect, Name = item.Name, File = "library:" + item.Id,
                            Start = Math.Max(0, at0), Duration = item.Length, SourceDuration = item.Length,
                            Volume = Math.Min(1, Math.Max(0, Num(a, "volume") ?? 0.8)), Duck = false
                        };
                        // The sound goes one track above every audio clip overlapping it in time,
                        // starting from track 0 when none does.
                        clip.Track = (r.Doc.Audio ?? []).Where(c => c.Start < clip.Start + clip.Duration && c.Start + c.Duration > clip.Start)
                            .Select(c => c.Track).DefaultIfEmpty(-1).Max() + 1;
                        (r.Doc.Audio ??= []).Add(clip);
                        r.Touched.Add((at0, at0 + item.Length));
                        break;
                    }

                    case "captions":
                    {
                        // Without a fix array or captions the action is ignored without a problem
                        // message.
                        if (a["fix"] is not JsonArray fix || r.Doc.Captions is not { } words) break;
                        var m = map();
                        foreach (var f in fix.OfType<JsonObject>())
                        {
                            if (f["from"] is not JsonValue fv || !fv.TryGetValue(out string? from) ||
                                f["to"] is not JsonValue tv || !tv.TryGetValue(out string? to)) continue;
                            var at = Num(f, "at");
                            // Words are compared lowercased with the Punctuation characters
                            // trimmed from both ends, so "Teh," matches "teh".
                            string plain = from.ToLowerInvariant().Trim(Punctuation);
                            var matches = Enumerable.Range(0, words.Count)
                                .Where(i => words[i].Text.ToLowerInvariant().Trim(Punctuation) == plain).ToList();
                            if (matches.Count == 0) { r.Problems.Add("no caption word “" + from + "” to fix"); continue; }
                            // With "at", the match closest in output time wins, and a word cut
                            // from the output counts as time 0. Without it the first match wins.
                            // For example, "teh" at 2 s and 15 s with at 14 picks the second.
                            int index = matches.MinBy(i => at is { } a2 ? Math.Abs((m.ToOutput(words[i].T) ?? 0) - a2) : i);
                            var hit = words[index];
                            // The original word's trailing punctuation, as judged by
                            // char.IsPunctuation, is carried over unless the replacement already
                            // ends in punctuation, so "teh," fixed to "the" becomes "the,".
                            string punct = new string(hit.Text.Reverse().TakeWhile(char.IsPunctuation).Reverse().ToArray());
                            hit.Text = to + (to.Length is 0 || !char.IsPunctuation(to[^1]) ? punct : "");
                            // A word whose time no longer maps to the output is fixed, but no span
                            // is marked.
                            if (m.ToOutput(words[index].T) is { } o) r.Touched.Add((o, o + 0.6));
                        }
                        break;
                    }

                    case "say":
                        // A reply with a non-string text is dropped silently.
                        if (a["text"] is JsonValue sv && sv.TryGetValue(out string? t)) r.Replies.Add(t);
                        break;

                    default: r.Problems.Add("unknown action " + type); break;
                }
                break;
        }
    }

    /// <summary>The enum member whose raw name matches, ignoring case; null when none does.</summary>
    private static E? ParseEnum<E>(string raw) where E : struct, Enum => Enum.GetValues<E>().Cast<E?>().FirstOrDefault(v => string.Equals(CopilotSettings.Raw(v!.Value), raw, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Action types that are passed through to Result.Animations instead of being applied here.
    /// </summary>
    private static readonly HashSet<string> GeneratedTypes = ["animation", "image", "design", "voice", "reviseGenerated", "screen"];

    /// <summary>Fills the text parts of a design layer, in order, from the action's texts.</summary>
    private static void SetTexts(OverlayClip clip, JsonObject a)
    {
        // Only design layers have text parts; for any other layer the texts are ignored.
        if (a["texts"] is not JsonArray arr || clip.Design is not { } design) return;
        // Non-string entries are dropped before pairing, so ["A", 5, "B"] fills the first two text
        // parts with A and B.
        var texts = arr.Select(t => t is JsonValue v && v.TryGetValue(out string? s) ? s : null).Where(s => s is not null).ToList();
        int i = 0;
        // Text parts are filled in design order; extra texts are ignored, and parts beyond the
        // list keep their current text.
        foreach (var layer in design.Layers.Where(l => l.Kind == LayerKind.Text))
        {
            if (i >= texts.Count) break;
            layer.Text = texts[i++];
        }
    }

    /// <summary>
    /// Merges <paramref name="values"/> into the item with this id in the collection named by <paramref name="target"/> (zoom,
    /// mask, slice, layout, layer, part, media, audio) on the project; id prefixes match, nested objects merge, ids can't change,
    /// the result is validated; returns a problem message, null on success.
    /// </summary>
    public static string? Set(string target, string key, int? part, JsonObject values, ProjectDocument doc, double sourceDuration)
    {
        // A list setting: merge, validate, store.
        string? List<T>(List<T> list, Func<T, Guid> id, Func<T, T, T?>? check = null) where T : class
        {
            // Ids match through CopilotSettings.Matches against the lowercased key; the first
            // match is edited.
            int index = list.FindIndex(x => CopilotSettings.Matches(id(x), key));
            if (index < 0) return "no " + target + " with id " + key;
            // Merge returns null when the values can't be merged; the optional check can then
            // repair or refuse the merged item.
            var merged = CopilotSettings.Merge(list[index], values);
            if (merged is null || (check is null ? merged : check(list[index], merged)) is not { } @checked)
                return "invalid " + target + " values " + string.Join(", ", values.Select(p => p.Key).Order(StringComparer.Ordinal));
            // The item is replaced in place, so the list keeps its order and every other item.
            list[index] = @checked;
            return null;
        }
        // A setting on a list the project may not hold yet; the list is stored only when the change succeeds.
        string? Stored<T>(Func<List<T>?> get, Action<List<T>> put, Func<T, Guid> id, List<T>? @base = null, Func<T, T, T?>? check = null) where T : class
        {
            // When the project holds no list, the base list or an empty one is used and is stored
            // only if the edit succeeds, so a failed edit never leaves a new empty list on the
            // project.
            var list = get() ?? @base ?? [];
            string? problem = List(list, id, check);
            if (problem is null) put(list);
            return problem;
        }
        switch (target)
        {
            case "zoom":
                return List(doc.Zooms, z => z.Id, (_, z) =>
                {
                    // A zoom with a non-finite time or scale, or an end not after its start, is
                    // refused; its scale is then clamped to 1–8.
                    if (!double.IsFinite(z.Start) || !double.IsFinite(z.End) || z.End <= z.Start || !double.IsFinite(z.Scale)) return null;
                    z.Scale = Math.Min(Math.Max(z.Scale, 1), 8);
                    return z;
                });
            case "mask": return Stored(() => doc.Masks, l => doc.Masks = l, m => m.Id);
            case "slice":
                // With no slices yet, the edit works on a full-length default slice list, which is
                // stored only if the edit succeeds.
                return Stored(() => doc.Slices is { Count: > 0 } ? doc.Slices : null, l => doc.Slices = l, sl => sl.Id, TimeMap.Full(sourceDuration), (old, sl) =>
                {
                    // Hold slices keep their speed. Other values are clamped (speed 0.1–16, volume
                    // 0–4, start at least 0, end at most the source length), and a non-finite
                    // value falls back to the old one.
                    sl.Speed = old.IsHold ? old.Speed : double.IsFinite(sl.Speed) ? Math.Min(Math.Max(sl.Speed, 0.1), 16) : old.Speed;
                    sl.Start = double.IsFinite(sl.Start) ? Math.Max(0, sl.Start) : old.Start;
                    sl.End = double.IsFinite(sl.End) ? Math.Min(sourceDuration, sl.End) : old.End;
                    sl.Volume = double.IsFinite(sl.Volume) ? Math.Min(Math.Max(sl.Volume, 0), 4) : old.Volume;
                    // A slice left with no positive length after clamping is refused.
                    return sl.End > sl.Start ? sl : null;
                });
            case "layout": return Stored(() => doc.Layouts, l => doc.Layouts = l, l => l.Id);
            case "audio": return Stored(() => doc.Audio, l => doc.Audio = l, c => c.Id);
            case "layer": return Stored(() => doc.Overlays, l => doc.Overlays = l, o => o.Id);
            case "part" or "media":
            {
                var overlays = doc.Overlays;
                int index = overlays?.FindIndex(o => CopilotSettings.Matches(o.Id, key)) ?? -1;
                if (overlays is null || index < 0) return "no layer with id " + key;
                var layer = overlays[index];
                if (target == "part" && layer.Design is { } d)
                {
                    // A part index is required and must be within the design's layers, so an edit
                    // to part 3 of a two-part design is refused.
                    if (part is not { } p || p < 0 || p >= d.Layers.Count) return $"layer {key} has no part {part ?? -1}";
                    var mergedPart = CopilotSettings.Merge(d.Layers[p], values);
                    if (mergedPart is null) return "invalid part values " + string.Join(", ", values.Select(p => p.Key).Order(StringComparer.Ordinal));
                    d.Layers[p] = mergedPart;
                    // The layer's content is rebuilt from the edited design so the new part is
                    // what the layer holds.
                    layer.Content = OverlayContent.Of(d);
                    return null;
                }
                if (target == "media" && layer.Media is { } media)
                {
                    var merged = CopilotSettings.Merge(media, values);
                    if (merged is null) return "invalid media values " + string.Join(", ", values.Select(p => p.Key).Order(StringComparer.Ordinal));
                    layer.Content = OverlayContent.Of(merged);
                    return null;
                }
                // The message names the layer kind the target needs, design for part and media for
                // media.
                return $"layer {key} isn't a {(target == "part" ? "design" : "media")} layer";
            }
            case "style":
            {
                // The whole-video look; the aspect can't be driven here.
                var clean = new JsonObject();
                // Each value is deep-cloned because a JsonNode still attached to the caller's
                // values can't be added to a second object.
                foreach (var (name, node) in values) if (name != "aspect") clean[name] = node?.DeepClone();
                if (CopilotSettings.Merge(doc.Style, clean) is not { } style)
                    return "invalid style values " + string.Join(", ", values.Select(p => p.Key).Order(StringComparer.Ordinal));
                doc.Style = style;
                return null;
            }
            case "brand":
            {
                // A project without a brand kit merges into a fresh default one.
                if (CopilotSettings.Merge(doc.Brand ?? new BrandKit(), values) is not { } brand)
                    return "invalid brand values";
                doc.Brand = brand;
                return null;
            }
            default: return "unknown target " + target;
        }
    }

    /// <summary>Merges <paramref name="set"/> into the style (declared types, known keys only); null when the result is invalid.</summary>
    public static StyleConfig? PatchStyle(StyleConfig style, JsonObject set)
    {
        try
        {
            // The style is serialized to its own JSON form so the patch is checked against the
            // same schema it is read back with.
            if (JsonSerializer.SerializeToNode(style, AlletraJson.Compact) is not JsonObject json) return null;
            // Only keys the serialized style already has are taken, so an unknown key is dropped
            // rather than refused, and "aspect" is never changed here.
            foreach (var (key, node) in set) if (json.ContainsKey(key) && key != "aspect") json[key] = node?.DeepClone();
            // Deserializing is the check: a wrong type or an invalid value throws and is turned
            // into null below.
            return JsonSerializer.Deserialize<StyleConfig>(json, AlletraJson.Compact);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Moves overlay and audio clips to where their moment lands on the new timeline, or past a hold spliced in at
    /// <paramref name="holdAt"/>.
    /// </summary>
    public static void Retime(ProjectDocument doc, TimeMap old, TimeMap @new, double? holdAt = null, double holdLength = 0)
    {
        double Move(double t)
        {
            // In hold mode a time before the hold point, with 1 ms slack, stays put and every
            // later one shifts by the hold length; with a 3 s hold at 5, a clip at 4 stays and a
            // clip at 5 moves to 8.
            if (holdAt is { } h) return t < h - 0.001 ? t : t + holdLength;
            // Otherwise each time goes from old output to source, then back to output on the new
            // timeline.
            double src = old.ToSource(t);
            if (@new.ToOutput(src) is { } o) return o;
            // A moment that was cut moves to the start of the next segment whose slice begins at
            // or after it, or to the end of the timeline if none does.
            return @new.Segments.Cast<TimeMap.Segment?>().FirstOrDefault(s => s!.Value.Slice.Start >= src) is { } next ? next.OutStart : @new.Duration;
        }
        if (doc.Overlays is { } overlays)
            foreach (var o in overlays) o.Start = Math.Max(0, Move(o.Start));
        if (doc.Audio is { } audio)
            foreach (var c in audio) c.Start = Math.Max(0, Move(c.Start));
    }

    /// <summary>Splits the source slice that contains this moment (or adds one at the end) and holds its frame for <paramref name="seconds"/>.</summary>
    public static void InsertHold(ProjectDocument doc, double atOutput, double seconds, TimeMap map, double sourceDuration)
    {
        // The list is changed in place and stored back, so with no slices the default full list
        // becomes the project's slices.
        var source = doc.Slices is { Count: > 0 } sl ? sl : TimeMap.Full(sourceDuration);
        double src = map.ToSource(atOutput);
        // A slice contains the moment when it starts at or before it and ends after it, so an end
        // point belongs to the next slice.
        int index = source.FindIndex(s => src >= s.Start && src < s.End);
        if (index < 0)
        {
            // A moment past every slice holds the last frame, one frame length before the end of
            // the last slice.
            source.Add(Slice.Hold(Math.Max(0, (source.Count > 0 ? source[^1].End : sourceDuration) - Slice.FrameLength), seconds));
            doc.Slices = source; return;
        }
        // The head keeps the original id and the tail gets a fresh one, so ids stay unique.
        var head = source[index].Copy(); var tail = source[index].Copy(); head.End = src; tail.Id = Guid.NewGuid(); tail.Start = src;
        var split = new List<Slice>();
        // Pieces of 0.03 s or less are dropped; for example slice 0–10 held at 4 for 2 s gives
        // 0–4, a 2 s hold at 4, and 4–10.
        if (head.End - head.Start > 0.03) split.Add(head);
        split.Add(Slice.Hold(src, seconds));
        if (tail.End - tail.Start > 0.03) split.Add(tail);
        source.RemoveAt(index); source.InsertRange(index, split);
        doc.Slices = source;
    }

    /// <summary>The track above every layer that overlaps this time span.</summary>
    public static int TopTrack(IReadOnlyList<OverlayClip> overlays, double start, double end)
        => overlays.Where(o => o.Start < end && o.End > start).Select(o => o.Track).DefaultIfEmpty(-1).Max() + 1;
    /// <summary>
    /// The lowest track with no clip overlapping the span; with tracks 0 and 2 busy this gives 1,
    /// whereas TopTrack would give 3.
    /// </summary>
    public static int FreeTrack(IReadOnlyList<OverlayClip> overlays, double start, double end)
    {
        int track = 0;
        while (overlays.Any(o => o.Track == track && o.Start < end && o.End > start)) track++;
        return track;
    }

    /// <summary>Result of applying copilot actions, including renderer-only actions and touched ranges.</summary>
    public sealed class Result(ProjectDocument doc)
    {
        /// <summary>
        /// The edited clone; it is never the document passed to Apply.
        /// </summary>
        public ProjectDocument Doc { get; set; } = doc;
        /// <summary>
        /// Output-timeline spans where edits landed, for the caller to inspect.
        /// </summary>
        public List<(double Start, double End)> Touched { get; } = [];
        /// <summary>
        /// Deep copies of the generated actions, still in their JSON form.
        /// </summary>
        public List<JsonObject> Animations { get; } = [];
        /// <summary>
        /// Text from "say" actions, in order.
        /// </summary>
        public List<string> Replies { get; } = [];
        /// <summary>
        /// Human-readable messages for actions that were refused or failed, in order.
        /// </summary>
        public List<string> Problems { get; } = [];
    }

    /// <summary>
    /// The characters trimmed from both ends of caption words before comparing.
    /// </summary>
    private static readonly char[] Punctuation = ['.', ',', '!', '?', ';', ':', '"', '\'', '(', ')', '“', '”', '‘', '’', '…', '-', '—'];
}
