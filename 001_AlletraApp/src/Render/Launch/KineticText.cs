/*
 * Lays out display text word by word and draws it into a Win2D drawing session, animating each
 * word over time according to the chosen TextMotion. Render first calls Layout, which shrinks the
 * font until the widest line fits and places each word with an alignment offset. It then either
 * hands off to Typewriter, or draws each word with its own eased alpha, drop, scale, blur and
 * accent blend, sending the slot word to Slot. Text layouts are memoized in a dictionary keyed by
 * text and quarter-pixel size; every drawing path shares it, and it is flushed once it passes 160
 * entries. Settled reports when the entrance animation ends, ExitAt staggers words out, and
 * brackets or an underline then animate around the accented words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Rect = Windows.Foundation.Rect;
using Point = Windows.Foundation.Point;

namespace Alletra.App.Render.Launch;

/// <summary>Lines of text, each carrying its own accent-word set, animated by a TextMotion.</summary>
sealed class KineticText
{
    /// <summary>
    /// Each entry pairs a line's text with the words to tint, as returned by LaunchScene.Parse in
    /// the constructor.
    /// </summary>
    public List<(string Text, HashSet<string> Accents)> Lines { get; }
    public string Family = "Segoe UI Variable Display";
    public FontWeightChoice Weight = FontWeightChoice.Bold;
    public TextAlign Align = TextAlign.Center;
    public double Size;
    public Color Color, Accent;
    public Color? Accent2;
    public TextMotion Motion;
    public double Start;
    public double? ExitAt;
    public bool Brackets, Underline, Counters;
    public double? CaretUntil;
    public List<string> SlotItems = new();
    /// <summary>
    /// Stagger is the delay between word starts, counted by word index across all lines rather than
    /// per line; Duration is one word's entrance, and AccentDelay is extra wait before the accent
    /// colour blends in.
    /// </summary>
    public double Stagger = 0.070, Duration = 0.45, AccentDelay = 0.15;
    /// <summary>
    /// Tracking is a fraction of the pixel size, so -0.01 at 100 px pulls glyphs 1 px closer.
    /// </summary>
    public double LineSpacing = 1.12, Tracking = -0.01;
    /// <summary>
    /// Characters per second, used by Typewriter, by Settled and by the caret's blink timing.
    /// </summary>
    public double Cps = 26;

    /// <summary>
    /// Scramble alphabet that Decode shows at positions not yet settled.
    /// </summary>
    const string Glyphs = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789#$%&";

    /// <summary>
    /// X is the left edge after alignment; Index is the running word number across all lines and
    /// drives stagger timing.
    /// </summary>
    sealed record Word(string Text, int Line, int Index, double X, double Width, bool Accent);

    public KineticText(IEnumerable<string> lines, double size, Color color, Color accent)
    { Lines = lines.Select(LaunchScene.Parse).ToList(); Size = size; Color = color; Accent = accent; }

    /// <summary>The hold frame.</summary>
    public double Settled
    {
        get
        {
            // Example: lines "Build faster" and "ship more" hold 4 words, so with the defaults the
            // fallback case settles at Start + 3 × 0.07 + 0.45 = Start + 0.66.
            int totalWords = Lines.Sum(l => l.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
            return Motion switch
            {
                TextMotion.Typewriter => Start + Lines.Sum(l => l.Text.Length) / Cps,
                TextMotion.Slot => Start + SlotItems.Count * 0.34 + 0.40,
                _ => Start + Math.Max(0, totalWords - 1) * Stagger + Duration
            };
        }
    }

    /// <summary>
    /// Light, Regular, Semibold and Bold map directly; every other value, Black included, falls to
    /// Black.
    /// </summary>
    static FontWeight WeightOf(FontWeightChoice w) => w switch
    {
        FontWeightChoice.Light => Microsoft.UI.Text.FontWeights.Light, FontWeightChoice.Regular => Microsoft.UI.Text.FontWeights.Normal,
        FontWeightChoice.Semibold => Microsoft.UI.Text.FontWeights.SemiBold, FontWeightChoice.Bold => Microsoft.UI.Text.FontWeights.Bold,
        _ => Microsoft.UI.Text.FontWeights.Black
    };

    readonly Dictionary<string, CanvasTextLayout> layouts = new();
    CanvasTextLayout LayoutOf(ICanvasResourceCreator creator, string text, double px)
    {
        // Key the memo on a quarter-pixel size.
        string key = $"{text}|{(int)(px * 4)}";
        if (layouts.TryGetValue(key, out var layout)) return layout;
        // The cache owns its layouts, which is why callers draw them without disposing them; the
        // whole set is disposed and cleared once it holds more than 160 entries.
        if (layouts.Count > 160) { foreach (var o in layouts.Values) o.Dispose(); layouts.Clear(); }
        layout = ArtContext.Layout(creator, text, px, WeightOf(Weight), Family, false);
        // Spacing scales with the pixel size and is skipped for empty text, which has no character
        // range to set.
        if (text.Length > 0 && Tracking != 0) layout.SetCharacterSpacing(0, text.Length, 0, (float)(Tracking * px), 0);
        return layouts[key] = layout;
    }
    /// <summary>
    /// Trailing whitespace is counted so that measuring " " yields a real space width.
    /// </summary>
    double Measure(ICanvasResourceCreator creator, string s, double px) => s.Length == 0 ? 0 : LayoutOf(creator, s, px).LayoutBoundsIncludingTrailingWhitespace.Width;

    (List<Word> words, double px) Layout(ICanvasResourceCreator creator, double width, double ppu)
    {
        double px = Size * ppu;
        // Shrink until the longest line fits the card.
        for (int pass = 0; pass < 6; pass++)
        {
            // In Slot mode the line is measured with its last word replaced by the longest slot
            // item. Example: width 1000 allows 980; a widest line of 1225 scales px by 980 / 1225
            // = 0.8, and the check repeats for up to six passes.
            double want = Lines.Count == 0 ? 0 : Lines.Max(l => Measure(creator, LineText(l.Text), px));
            if (want <= width * .98) break;
            px *= width * .98 / Math.Max(want, 1);
        }

        var words = new List<Word>();
        var lineWidth = new List<double>();
        // Words advance by their measured width plus one measured space, so gaps come out uniform
        // however the source was spaced; idx keeps counting across lines.
        int idx = 0; double space = Measure(creator, " ", px);
        for (int li = 0; li < Lines.Count; li++)
        {
            var (line, accentWords) = Lines[li];
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double x = 0;
            for (int wi = 0; wi < parts.Length; wi++)
            {
                string raw = parts[wi];
                string drawn = raw;
                // The last slot word is sized to the widest slot item, so the rolling window can
                // hold every item.
                if (Motion == TextMotion.Slot && li == Lines.Count - 1 && wi == parts.Length - 1)
                    drawn = SlotItems.OrderByDescending(i => Measure(creator, i, px)).FirstOrDefault() ?? raw;
                double w = Measure(creator, drawn, px);
                // An accent matches either the raw word or the word with edge punctuation trimmed,
                // so "fast," matches "fast".
                string stripped = raw.Trim(Punctuation);
                words.Add(new Word(raw, li, idx, x, w, accentWords.Contains(raw) || accentWords.Contains(stripped)));
                x += w + space; idx++;
            }
            // Drops the space added after the last word; an empty line gives 0.
            lineWidth.Add(Math.Max(0, x - space));
        }
        double maxW = lineWidth.Count == 0 ? 0 : lineWidth.Max();
        for (int i = 0; i < words.Count; i++)
        {
            double lw = lineWidth[words[i].Line];
            double off = Align == TextAlign.Center ? (width - lw) / 2 : Align == TextAlign.Right ? width - lw : (width - maxW) / 2;
            words[i] = words[i] with { X = words[i].X + off };
        }
        return (words, px);
    }

    string LineText(string s)
    {
        if (Motion != TextMotion.Slot) return s;
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return s;
        string last = parts[^1];
        string longest = SlotItems.OrderByDescending(i => i.Length).FirstOrDefault() ?? last;
        // Keeps everything before the last word and appends the longest slot item by character
        // count.
        return s[..^last.Length] + longest;
    }

    static readonly char[] Punctuation = ".,;:!?\"'()[]{}…—–-".ToCharArray();

    public void Render(CanvasDrawingSession ds, double t, double w, double h, double ppu)
    {
        var (words, px) = Layout(ds, w, ppu);
        double lineH = px * LineSpacing;
        double blockH = lineH * Lines.Count;
        // The block of Lines.Count rows, each lineH tall, is centred vertically in h.
        double top = (h - blockH) / 2;
        using var ascentLayout = ArtContext.Layout(ds, "Hg", px, WeightOf(Weight), Family, false);
        // "Hg" provides a shared baseline for all words; without line metrics it falls back to
        // 0.95 × px.
        double ascent = ascentLayout.LineMetrics.Length > 0 ? ascentLayout.LineMetrics[0].Baseline : px * .95;
        // Centres the px-tall em box inside the row, then drops to the baseline.
        double Baseline(int line) => top + line * lineH + (lineH - px) / 2 + ascent;

        // Typewriter reveals whole lines through a clip, so it skips the per-word path entirely.
        if (Motion == TextMotion.Typewriter) { Typewriter(ds, t, words, px, Baseline); return; }

        foreach (var word in words)
        {
            double begin = Start + word.Index * Stagger;
            // Entrance progress is clamped to 0..1 from each word's own start time.
            double p = Math.Min(1, Math.Max(0, (t - begin) / Duration));
            double dy = 0, scale = 1, alpha = 1, blur = 0;
            string text = word.Text;
            switch (Motion)
            {
                case TextMotion.BlurRise:
                case TextMotion.Reading:
                case TextMotion.Fade:
                    double eased = MEaseMath.At(MEase.ExpoOut, p);
                    alpha = eased;
                    // dy is negative at the start, so BlurRise and Reading words begin 0.32 px
                    // higher and blurred, then ease down into place; Fade changes alpha only.
                    if (Motion != TextMotion.Fade) { dy = -(1 - eased) * px * 0.32; blur = (1 - eased) * px * 0.16; }
                    break;
                case TextMotion.Slam:
                    if (word.Accent)
                    {
                        // Every Slam accent word starts at Start whatever its index, reaching full
                        // alpha in the first quarter of 0.32 s and shrinking from 5.5× scale to
                        // 1×.
                        p = Math.Min(1, Math.Max(0, (t - Start) / 0.32));
                        double hit = MEaseMath.At(MEase.ExpoOut, p);
                        scale = 1 + (1 - hit) * 4.5;
                        alpha = Math.Min(1, p * 4);
                        blur = (1 - hit) * px * 0.35;
                    }
                    else
                    {
                        // Non-accent words wait 0.28 s, giving the accent words room to land
                        // first.
                        double late = Start + 0.28 + word.Index * Stagger;
                        double rise = MEaseMath.At(MEase.ExpoOut, Math.Min(1, Math.Max(0, (t - late) / Duration)));
                        alpha = rise;
                        dy = -(1 - rise) * px * 0.30;
                        blur = (1 - rise) * px * 0.14;
                    }
                    break;
                case TextMotion.Decode:
                    {
                        alpha = p > 0 ? 1 : 0;
                        char[] chars = word.Text.ToCharArray();
                        // The word shows fully once its turn starts, and settled letters grow over
                        // max(0.25, 1.6 × Duration) s; by default that is 0.72 s, so a 6-letter
                        // word settles one letter every 0.12 s.
                        int settled = (int)(chars.Length * Math.Min(1, Math.Max(0, (t - begin) / Math.Max(0.25, Duration * 1.6))));
                        if (settled < chars.Length)
                        {
                            // Scrambled letters re-roll 30 times a second, seeded by letter
                            // position and word index; the modulo keeps the index inside Glyphs.
                            int frame = (int)(t * 30);
                            for (int c = 0; c < chars.Length; c++)
                                if (c >= settled && chars[c] != ' ')
                                    chars[c] = Glyphs[(int)(MTrack.Rnd(c + word.Index * 31, frame) * Glyphs.Length) % Glyphs.Length];
                            text = new string(chars);
                        }
                        break;
                    }
            }

            // The slot word is drawn entirely by Slot, so the alpha, blur and exit effects
            // computed here do not apply to it.
            if (Motion == TextMotion.Slot && word.Line == Lines.Count - 1 && word.Index == words.Count - 1)
            {
                Slot(ds, word, t, px, Baseline(word.Line));
                continue;
            }
            if (alpha <= 0.003) continue;

            double accent = 0;
            if (word.Accent)
            {
                // The accent blend ramps over 0.25 s, starting 60% of the way through the word's
                // entrance plus AccentDelay; Slam forces full accent at once.
                accent = Math.Min(1, Math.Max(0, (t - (begin + Duration * 0.6 + AccentDelay)) / 0.25));
                if (Motion == TextMotion.Slam) accent = 1;
            }
            Color ink = Color;
            if (Motion == TextMotion.Reading)
            {
                // Reading words stay dimmed until their entrance ends, then brighten over 0.3 s;
                // the dimming travels on through ink.A.
                double read = Math.Min(1, Math.Max(0, (t - begin - Duration) / 0.3));
                ink = Cx.With(Color, 0.35 + 0.65 * read);
            }
            var layout = LayoutOf(ds, text, px);
            float wordBaseline = layout.LineMetrics.Length > 0 ? layout.LineMetrics[0].Baseline : (float)ascent;
            // Aligns the word's own baseline with the shared one, then lifts it by 0.12 px.
            double wx = word.X, wy = Baseline(word.Line) - px * .12 - wordBaseline;
            Rect bounds = layout.LayoutBounds;
            // Draws the layout at the origin, leaving placement to the transform; a gradient runs
            // horizontally across the word's width.
            void Fill(CanvasDrawingSession target, Color tint, Color? gradient)
            {
                if (gradient is { } to)
                {
                    using var brush = new CanvasLinearGradientBrush(target, tint, to)
                    { StartPoint = Vector2.Zero, EndPoint = new Vector2((float)Math.Max(1, bounds.Width), 0) };
                    target.DrawTextLayout(layout, 0, 0, brush);
                }
                else target.DrawTextLayout(layout, 0, 0, tint);
            }

            var transform = Matrix3x2.Identity;
            if (scale != 1)
                transform = Matrix3x2.CreateScale((float)scale, new Vector2((float)(bounds.Width / 2), (float)(bounds.Height / 2)));
            transform *= Matrix3x2.CreateTranslation((float)wx, (float)(wy + dy));
            if (ExitAt is { } exit)
            {
                // Each word starts leaving 0.035 s after the one before it and over 0.32 s fades,
                // blurs and sinks a quarter of px.
                double gone = Math.Min(1, Math.Max(0, (t - exit - word.Index * 0.035) / 0.32));
                if (gone > 0)
                {
                    alpha *= 1 - gone;
                    blur += gone * px * 0.25;
                    transform *= Matrix3x2.CreateTranslation(0, (float)(gone * px * 0.25));
                }
            }
            // Checked again because the exit fade may have hidden the word.
            if (alpha <= 0.003) continue;

            // With no blur and no scale, alpha folds straight into the colours; otherwise both
            // fills go into a command list drawn once at that opacity, so ink and accent fade as
            // one image.
            if (blur <= 0.4 && scale == 1)
            {
                var saved = ds.Transform;
                ds.Transform = transform * saved;
                if (accent < 0.999) Fill(ds, Cx.With(ink, ink.A / 255.0 * alpha * (1 - accent)), null);
                if (accent > 0) Fill(ds, Cx.With(Accent, alpha * accent), Accent2 is { } a2 ? Cx.With(a2, alpha * accent) : (Color?)null);
                ds.Transform = saved;
            }
            else
            {
                using var list = new CanvasCommandList(ds);
                using (var inner = list.CreateDrawingSession())
                {
                    if (accent < 0.999) Fill(inner, Cx.With(ink, ink.A / 255.0 * (1 - accent)), null);
                    if (accent > 0) Fill(inner, Cx.With(Accent, accent), Accent2 is { } a2 ? Cx.With(a2, accent) : (Color?)null);
                }
                var saved = ds.Transform;
                ds.Transform = transform * saved;
                // A source region three canvases wide around the origin keeps blur spread and
                // scaled glyphs inside what gets drawn.
                var area = new Rect(-w, -h, w * 3, h * 3);
                if (blur > 0.4)
                {
                    using var blurred = new GaussianBlurEffect { Source = list, BlurAmount = (float)blur, BorderMode = EffectBorderMode.Soft };
                    ds.DrawImage(blurred, 0, 0, area, (float)Math.Min(1, alpha));
                }
                else ds.DrawImage(list, 0, 0, area, (float)Math.Min(1, alpha));
                ds.Transform = saved;
            }
        }

        // Decorations wrap only the accent words on the first line that has any; with no accents
        // the list is empty and Render returns.
        int? accentLine = words.FirstOrDefault(x => x.Accent)?.Line;
        var accented = words.Where(x => x.Accent && x.Line == accentLine).ToList();
        if (accented.Count == 0 || (!Brackets && !Underline)) return;
        var first = accented[0]; var last = accented[^1];
        // Decorations start once the last accented word has finished its entrance.
        double accentAt = Start + last.Index * Stagger + Duration;
        double ax0 = first.X, ax1 = last.X + last.Width;
        double baseY = Baseline(first.Line);

        // Brackets close in on the accent words.
        if (Brackets)
        {
            // Back overshoots, so the gap briefly goes negative and the brackets push past
            // their rest spot before settling.
            double t2 = MEaseMath.At(MEase.Back, Math.Min(1, Math.Max(0, (t - accentAt) / 0.45)));
            if (t2 > 0)
            {
                // Brackets start 1.2 px beyond their rest spot and reach full opacity halfway
                // through the ease.
                double gap = (1 - t2) * px * 1.2;
                double post = Math.Min(1, t2 * 2);
                var open = LayoutOf(ds, "[", px);
                var close = LayoutOf(ds, "]", px);
                open = LayoutOf(ds, "[", px);
                float openBaseline = open.LineMetrics.Length > 0 ? open.LineMetrics[0].Baseline : (float)ascent;
                double bracketY = baseY - px * .12 - openBaseline;
                ds.DrawTextLayout(open, (float)(ax0 - open.LayoutBounds.Width - px * .12 - gap), (float)bracketY, Cx.With(Accent, post));
                ds.DrawTextLayout(close, (float)(ax1 + px * .12 + gap), (float)bracketY, Cx.With(Accent, post));
            }
        }
        // A hand-drawn underline strokes in under the accent words.
        if (Underline)
        {
            double t2 = Math.Min(1, Math.Max(0, (t - accentAt) / .50));
            if (t2 > 0)
            {
                // The curve spans the accent words plus 0.2 px; the clip widens with an OutCubic
                // ease, capped at the stroke plus 0.4 px, so the line draws left to right.
                double stroke = ax1 - ax0 + px * .20;
                double strokeW = px * .50;
                double x0 = ax0 - px * .20, baseline = baseY + px * .05;
                double reveal = stroke * 1.3 * MEaseMath.At(MEase.OutCubic, t2);
                using var line = new CanvasPathBuilder(ds);
                line.BeginFigure((float)(x0 + px * .10), (float)(baseline + strokeW * .45));
                line.AddCubicBezier(new Vector2((float)(x0 + stroke * .35), (float)(baseline + strokeW * .85)), new Vector2((float)(x0 + stroke * .70), (float)(baseline + strokeW * .05)),
                    new Vector2((float)(x0 + px * .10 + stroke), (float)(baseline + strokeW * .40)));
                line.EndFigure(CanvasFigureLoop.Open);
                using var geom = CanvasGeometry.CreatePath(line);
                var clip = new Rect(x0, baseline - strokeW, Math.Min(reveal, stroke + px * .4), strokeW * 3);
                using (ds.CreateLayer(1, clip)) ds.DrawGeometry(geom, Accent, (float)(px * 0.07), new CanvasStrokeStyle { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round });
            }
        }
    }

    void Typewriter(CanvasDrawingSession ds, double t, List<Word> words, double px, Func<int, double> baseline)
    {
        // placed sums the lengths of earlier lines, so each line starts typing only after the one
        // above it is complete.
        double shown = Math.Max(0, (t - Start) * Cps);
        double placed = 0;
        Vector2? caret = null;
        for (int li = 0; li < Lines.Count; li++)
        {
            string line = Lines[li].Text;
            var lineWords = words.Where(w => w.Line == li).ToList();
            if (lineWords.Count == 0) continue;
            int total = line.Length;
            int reveal = (int)Math.Min(total, Math.Max(0, shown - placed));
            placed += total;
            // Lines not reached yet are skipped once a caret position exists.
            if (reveal <= 0 && caret is not null) continue;
            // Width of the typed prefix, used for both the clip and the caret position.
            double width = reveal >= line.Length ? Measure(ds, line, px) : Measure(ds, line[..reveal], px);
            var layout = LayoutOf(ds, line, px);
            // Accents tint the first occurrence of each word on the shared cached layout; the
            // reset after drawing stops later users of that layout from inheriting the tint.
            foreach (var w in lineWords.Where(x => x.Accent))
            {
                int at = line.IndexOf(w.Text, StringComparison.Ordinal);
                if (at >= 0) layout.SetColor(at, w.Text.Length, Accent);
            }
            float lineBaseline = layout.LineMetrics.Length > 0 ? layout.LineMetrics[0].Baseline : (float)(px * .95);
            double ax = lineWords[0].X, ay = baseline(li) - px * .12 - lineBaseline;
            // The clip reveals only the typed prefix.
            using (ds.CreateLayer(1, new Rect(ax - px * .15, ay - px * .3, width + px * .15, px * 2.2)))
                ds.DrawTextLayout(layout, (float)ax, (float)ay, Color);
            layout.SetColor(0, line.Length, Color);
            if (reveal < total || li == Lines.Count - 1)
            { // the cursor rides the line just typed
                if (caret is null || reveal > 0) caret = new Vector2((float)(ax + width + px * 0.04), (float)(baseline(li) - px * 0.82));
                // Stops at the first line still typing, so the caret stays on it.
                if (reveal < total) break;
            }
        }
        // The caret appears from 0.25 s before Start until CaretUntil; it stays solid while
        // typing, then blinks in 0.53 s phases, and without CaretUntil it stops 1.6 s after typing
        // ends.
        if (caret is { } c && t >= Start - .25 && t < (CaretUntil ?? double.PositiveInfinity))
        {
            // Blinks every ~0.53 s once typing is done.
            double totalChars = Lines.Sum(l => l.Text.Length);
            bool done = shown >= totalChars;
            double typedAt = Start + totalChars / Cps;
            if (!done || ((int)((t - typedAt) / .53) % 2 == 0 && (CaretUntil is not null || t < typedAt + 1.6)))
                ds.FillRectangle(c.X, c.Y, (float)Math.Max(2, px * 0.06), (float)(px * 1.05), Accent);
        }
    }

    void Slot(CanvasDrawingSession ds, Word word, double t, double px, double baseline)
    {
        double since = Math.Max(0, t - Start - 0.25);
        // Items advance every 0.34 s after a 0.25 s delay and stop at the last item; an empty
        // SlotItems list gives -1 and draws nothing.
        int current = Math.Min(SlotItems.Count - 1, (int)(since / 0.34));
        if (current < 0) return;
        int lastItem = SlotItems.Count - 1;
        // The roll fills the first 45% of each step. Example: since 0.4 gives current 1 and (0.4 −
        // 0.34) / 0.153 ≈ 0.39 eased.
        double roll = current == lastItem ? 1 : MEaseMath.At(MEase.OutCubic, Math.Min(1, (since - current * 0.34) / (0.34 * 0.45)));
        double rowH = px * 1.25;
        var window = new Rect(word.X - px * 0.2, baseline - px * 0.83, word.Width + px * 0.6, rowH);
        double fade = Math.Min(1, Math.Max(0, (t - Start) / 0.2));
        using (ds.CreateLayer((float)fade, window))
        {
            // Draws the previous, current and next items one row apart inside the clipped window.
            for (int i = Math.Max(0, current - 1); i <= Math.Min(lastItem, current + 1); i++)
            {
                bool isLast = i == lastItem;
                var layout = LayoutOf(ds, SlotItems[i], px);
                float bl = layout.LineMetrics.Length > 0 ? layout.LineMetrics[0].Baseline : (float)(px * 0.95);
                double offset = (i - current) * rowH;
                if (current < lastItem) offset -= roll * rowH;
                if (isLast && current == lastItem)
                {
                    double land = Math.Min(1, (since - current * 0.34) / 0.5);
                    // The final item drops from one row above and bounces into place over 0.5 s,
                    // drawn in the accent colour.
                    offset = -(1 - MEaseMath.At(MEase.OutBounce, land)) * rowH;
                }
                ds.DrawTextLayout(layout, (float)word.X, (float)(baseline - px * 0.12 - bl + offset), isLast ? Accent : Color);
            }
        }
    }
}
