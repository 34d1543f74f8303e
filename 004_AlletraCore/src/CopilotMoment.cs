using System.Globalization;

namespace Alletra.Core;

/// <summary>
/// What the teammate needs to understand the moment a note is about, and to speak about it.
///
/// The moment is indexed the way the editor reports it — seconds into the finished video. The project
/// stores source time, so the window is carried across and every transcript word, click, key and slice
/// at that moment comes out in output seconds too. The window is generous: a note left on silence still
/// needs the sentence before it.
/// </summary>
public static class CopilotMoment
{
    /// <summary>
    /// Invariant culture keeps "." as the decimal mark whatever the machine's locale. Quote splits
    /// these lines on spaces and relies on that.
    /// </summary>
    static string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The window to reason over, in output seconds.</summary>
    public static (double T, double E) Window(CopilotNote note, double duration)
    {
        // The start is clamped into [0, duration − 0.05] so the moment and the frame taken at it
        // stay inside the video. For example, duration 10 and a note at 12 give t = 9.95.
        double t = Math.Min(Math.Max(0, note.Time), Math.Max(0, duration - 0.05));
        // The end is at least 0.1 s after the start, so the window is never empty, but never past
        // the duration. For example, t = 9.95 in a 10 s video gives e = 10, so the 0.1 s minimum
        // gives way to the duration near the end.
        double e = Math.Min(duration, Math.Max(t + 0.1, note.End ?? t));
        return (t, e);
    }

    /// <summary>The three frames to look at: just before the moment, at it, and across the range.</summary>
    public static List<double> FrameTimes(double t, double e, double duration) => new()
    {
        Math.Max(0, t - 0.8),
        t,
        (e - t) > 1.2 ? e - 0.2 : Math.Min(duration - 0.05, t + 1),
    };

    public static string Describe(CopilotNote note, MomentContext c,
        IReadOnlyList<ScreenText>? screenText = null)
    {
        var (t, e) = Window(note, c.Duration);
        var map    = c.Map;
        var doc    = c.Doc;
        var input  = c.Input;
        // Only the cursor lookup uses this. Cursor moves are matched in source time, while
        // everything else below is converted to output time.
        double src = map.ToSource(t);

        var lines = new List<string>
        {
            $"VIDEO: {F(c.Duration)}s long (output time). Recording area {(int)input.AreaWidth}×{(int)input.AreaHeight}px. Aspect {CopilotSettings.Raw(doc.Style.Aspect)}.",
            $"THE NOTE IS AT {F(t)}s{(note.End is { } _ ? $" (covering {F(t)}–{F(e)}s)" : "")}.",
        };

        // The words being spoken — here and just either side, so the model can change them.
        var words = (doc.Captions ?? new List<CaptionWord>())
            .Select(w => map.ToOutput(w.T) is { } x ? (x, w.D, w.Text) : ((double, double, string)?)null)
            .Where(w => w is { } v && v.Item1 >= t - 10 && v.Item1 <= e + 10)
            .Select(w => w!.Value)
            .ToList();
        lines.Add(words.Count == 0 ? "SPEECH: none transcribed near here."
            : "SPEECH (output time, word): " + string.Join(" · ", words.Select(w => $"{F(w.Item1)} {w.Item3}")));

        // Clamping to 1 keeps the normalisation from dividing by zero when the recording area has
        // no size.
        double aw = Math.Max(1, input.AreaWidth), ah = Math.Max(1, input.AreaHeight);
        var clicks = input.Clicks
            .Select(cl => map.ToOutput(cl.T) is { } x && x >= t - 5 && x <= e + 5
                ? $"{F(x)}s at ({F(cl.X / aw)}, {F(cl.Y / ah)})" : null)
            .Where(s => s != null).Cast<string>().ToList();
        lines.Add(clicks.Count == 0 ? "CLICKS: none near here."
            : "CLICKS (output time, normalized x,y in the recording): " + string.Join("; ", clicks));

        var keys = (input.Keys ?? new List<KeyStroke>())
            .Select(k => map.ToOutput(k.T) is { } x && x >= t - 5 && x <= e + 5
                ? F(x) + " " + string.Join("+", k.Label) : null)
            .Where(s => s != null).Cast<string>().ToList();
        // At most 60 keystrokes are listed, which keeps a burst of typing from swamping the
        // briefing.
        if (keys.Count > 0) lines.Add("KEYS: " + string.Join(", ", keys.Take(60)));

        if (input.Moves.Count > 0)
        {
            // This is the nearest move in source time, with no distance limit. A cursor position
            // is always reported once there is any move at all.
            var near = input.Moves.MinBy(m => Math.Abs(m.T - src))!;
            lines.Add($"CURSOR at the moment: ({F(near.X / aw)}, {F(near.Y / ah)}).");
        }

        if (screenText != null && screenText.Count > 0)
        {
            lines.Add("ON-SCREEN TEXT at the moment (normalized x,y,w,h in the recording, top-left origin):");
            // Screen text is capped at 140 entries for the same reason.
            lines.AddRange(screenText.Take(140).Select(s =>
                $"  \"{s.Text}\" [{F(s.Box.MinX)}, {F(s.Box.MinY)}, {F(s.Box.Width)}, {F(s.Box.Height)}]"));
        }

        var moved = new List<string>();
        foreach (var z in doc.Zooms.Where(z => z.IsEnabled))
        {
            // Ranges with no output counterpart are skipped, for example a zoom lying wholly in a
            // cut part of the source.
            if (map.OutputRange(z.Start, z.End) is not var (a, b)) continue;
            if (b < t - 6 || a > e + 6) continue;
            moved.Add($"zoom {F(a)}–{F(b)}s ×{F(z.Scale)} {CopilotSettings.Raw(z.Mode)}" +
                      (z.Mode == ZoomMode.Fixed ? $" at ({F(z.Point.X)}, {F(z.Point.Y)})" : "") +
                      (z.IsAuto ? " (auto)" : ""));
        }
        foreach (var k in (doc.Masks ?? new List<MaskRange>()).Where(k => k.IsEnabled))
        {
            if (map.OutputRange(k.Start, k.End) is not var (a, b)) continue;
            if (b < t - 6 || a > e + 6) continue;
            moved.Add($"{CopilotSettings.Raw(k.Kind)} box {F(a)}–{F(b)}s");
        }
        // Only slices whose speed is not 1 count as edits here. Normal-speed slices still appear
        // in full among the items further down.
        foreach (var seg in map.Segments.Where(s => s.Slice.Speed != 1 && s.OutEnd >= t - 6 && s.OutStart <= e + 6))
            moved.Add(seg.Slice.IsHold
                ? $"freeze-frame hold {F(seg.OutStart)}–{F(seg.OutEnd)}s"
                : $"speed ×{F(seg.Slice.Speed)} {F(seg.OutStart)}–{F(seg.OutEnd)}s");
        // “fix the title” must not start a second title — the model has to see what is here already.
        var nearby = doc.Overlays ?? new List<OverlayClip>();
        // Overlays and audio are already stored in output time, so no mapping is needed here,
        // unlike zooms, masks and layouts.
        foreach (var o in nearby.Where(o => o.End >= t - 6 && o.Start <= e + 6))
            moved.Add($"layer \"{o.Title}\" {F(o.Start)}–{F(o.End)}s track {o.Track}");
        lines.Add(moved.Count == 0 ? "EXISTING EDITS near here: none."
            : "EXISTING EDITS near here: " + string.Join("; ", moved));

        // The layers on screen at the moment, top first. Without this the model cannot place anything:
        // it does not know where the title is, how big the banner is, or which layer things sit over
        // and the view renders the finished video, in which none of that is readable.
        var shown = nearby.Where(o => o.IsEnabled && o.Start <= e && o.End >= t)
            .OrderByDescending(o => o.Track).ToList();
        if (shown.Count == 0)
        {
            lines.Add("LAYERS ON SCREEN AT THE MOMENT: none — only the recording.");
        }
        else
        {
            lines.Add("LAYERS ON SCREEN AT THE MOMENT, TOP FIRST (the recording is underneath all of them):");
            foreach (var o in shown)
            {
                var texts = o.Design is { } d
                    ? string.Join(", ", d.Layers.Where(l => l.Kind == LayerKind.Text).Select(l => $"“{l.Text}”"))
                    : "";
                // Ids are shortened here the same way as in the settings list, so the model can
                // relate the two.
                lines.Add($"  id {CopilotSettings.Short(o.Id)} · {o.Title} · track {o.Track} · {F(o.Start)}–{F(o.End)}s · centre ({F(o.Center.X)}, {F(o.Center.Y)}) size {F(o.Size.Width)}×{F(o.Size.Height)}"
                          + (o.IsScene ? " · FULL-SCREEN (covers the recording)" : "")
                          + (texts.Length == 0 ? "" : " · text " + texts));
            }
        }

        // The WHOLE settings of what stands near the moment, so a note is never limited to a few
        // values: the teammate can see the current zoom level, replace a title’s words, recolour a
        // banner or move a camera, and change exactly that.
        var parts = new List<string>();
        foreach (var z in doc.Zooms)
            if (map.OutputRange(z.Start, z.End) is var (za, zb) && zb >= t - 6 && za <= e + 6)
                parts.Add($"zoom {CopilotSettings.Short(z.Id)} [{F(za)}–{F(zb)}s] " + CopilotSettings.Json(z));
        foreach (var k in doc.Masks ?? new List<MaskRange>())
            if (map.OutputRange(k.Start, k.End) is var (ma, mb) && mb >= t - 6 && ma <= e + 6)
                parts.Add($"mask {CopilotSettings.Short(k.Id)} [{F(ma)}–{F(mb)}s] " + CopilotSettings.Json(k));
        foreach (var seg in map.Segments)
            if (seg.OutEnd >= t - 6 && seg.OutStart <= e + 6)
                parts.Add($"slice {CopilotSettings.Short(seg.Slice.Id)} [{F(seg.OutStart)}–{F(seg.OutEnd)}s] " + CopilotSettings.Json(seg.Slice));
        foreach (var l in doc.Layouts ?? new List<LayoutRange>())
            if (map.OutputRange(l.Start, l.End) is var (la, lb) && lb >= t - 6 && la <= e + 6)
                parts.Add($"layout {CopilotSettings.Short(l.Id)} [{F(la)}–{F(lb)}s] " + CopilotSettings.Json(l));
        foreach (var o in nearby.Where(o => o.End >= t - 6 && o.Start <= e + 6))
        {
            // "content" is passed on to the JSON writer as well as the overlay; what it does is
            // decided there.
            parts.Add($"layer {CopilotSettings.Short(o.Id)} [{F(o.Start)}–{F(o.End)}s] " +
                      CopilotSettings.Json(o, "content"));
            // The part index is the position in Design.Layers. Any reference back to "part i"
            // depends on that order staying the same.
            if (o.Design is { } d)
                for (int i = 0; i < d.Layers.Count; i++)
                    parts.Add($"  part {i} of layer {CopilotSettings.Short(o.Id)}: " + CopilotSettings.Json(d.Layers[i]));
            if (o.Media is { } m) parts.Add($"  media of layer {CopilotSettings.Short(o.Id)}: " + CopilotSettings.Json(m));
        }
        // Sound sits on the output timeline, as the layers do.
        foreach (var a in doc.Audio ?? new List<AudioClip>())
            if (a.End >= t - 6 && a.Start <= e + 6)
                parts.Add($"audio {CopilotSettings.Short(a.Id)} [{F(a.Start)}–{F(a.End)}s] " + CopilotSettings.Json(a));
        lines.Add("ITEMS NEAR THE MOMENT — full settings (JSON as stored; change any field with \"set\"):");
        lines.Add(parts.Count == 0 ? "  none" : string.Join("\n", parts.Select(i => "  " + i)));
        lines.Add("STYLE (whole video, all settings): " + CopilotSettings.Json(doc.Style));
        if (doc.Brand != null) lines.Add("BRAND KIT: " + CopilotSettings.Json(doc.Brand));
        lines.Add("CHOICES (allowed values):\n" + CopilotSettings.Options);

        var style = doc.Style;
        lines.Add($"STYLE SUMMARY: captions {(style.ShowCaptions ? "on" : "off")} (style {style.CaptionStyle}, size {F(style.CaptionSize)}, " +
                  $"{style.CaptionPosition}), " +
                  $"background {CopilotSettings.Raw(style.Background)}, padding {F(style.PaddingRatio)}, corner radius {F(style.CornerRadius)}, cursor scale {F(style.CursorScale)}, " +
                  $"camera {(style.CameraVisible && c.HasCamera ? "on" : "off")}.");
        if (doc.Brand is { } brand)
        {
            lines.Add($"BRAND: accent {brand.Accent}, text {brand.Text}, surface {brand.Surface}, font {CopilotSettings.Raw(brand.Font)}.");
            // The brand described in words, when the context can describe it.
            if (c.BrandBrief?.Invoke(brand) is { } brief && brief.Length > 0) lines.Add(brief);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// A few spoken words from the middle of the SPEECH line of a description, without their times.
    /// Null when there is no SPEECH line or fewer than three words on it.
    /// </summary>
    public static string? Quote(string text)
    {
        // Ordinal matching finds only the line Describe writes when words exist. The "SPEECH:
        // none" line does not match.
        string? line = text.Split('\n').FirstOrDefault(l => l.StartsWith("SPEECH (", StringComparison.Ordinal));
        if (line == null) return null;

        // Each "·" piece is "time word". The first token is dropped and the rest is kept as the
        // word.
        var pieces = line[(line.IndexOf(':') + 1)..].Split('·')
            .Select(p => string.Join(" ", p.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)))
            .Where(w => w.Length > 0).ToList();
        if (pieces.Count < 3) return null;

        // This takes up to seven words centred on the middle. For example, 10 pieces give mid 5
        // and the range 2..9, which is 7 words. 3 pieces give all 3.
        int mid  = pieces.Count / 2;
        int from = Math.Max(0, mid - 3), to = Math.Min(pieces.Count, mid + 4);
        return string.Join(" ", pieces.Skip(from).Take(to - from));
    }

    /// <summary>
    /// Integer minutes, then seconds to one decimal. For example, 75.3 gives "1:15.3".
    /// </summary>
    public static string Clock(double t) => $"{(int)t / 60}:{(t % 60).ToString("00.0", CultureInfo.InvariantCulture)}";
}
