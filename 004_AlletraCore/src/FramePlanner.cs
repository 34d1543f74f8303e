/*
 * Turns a recorded session and its project settings into per-frame drawing plans. The constructor
 * filters and time-sorts clicks, keystrokes, masks, layouts, overlays and caption lines, and
 * builds the cursor and camera tracks from the cropped input log. `Plan` maps an output moment to
 * source time through the TimeMap and derives every visual for that frame in output pixels.
 * Several lookups rely on the constructor's sort order: the ripple loop breaks early, `LastClick`
 * binary-searches, and `PlanShortcut` finds the latest stroke. `WithOverlays` makes a shallow copy
 * that swaps only the brand and overlays, so the tracks are not rebuilt.
 */
namespace Alletra.Core;

/// A click ripple in output pixels.
public readonly record struct RipplePlan(Point Center, double Radius, double Alpha);

/// <summary>
/// Keystroke badge for one frame; `Bottom` and `Unit` are in output pixels, scaled from a
/// 1080-pixel reference height.
/// </summary>
public sealed class ShortcutPlan
{
    public required IReadOnlyList<string> Keys { get; init; }
    public double Alpha { get; init; }
    public double Scale { get; init; }
    public double Bottom { get; init; }
    public double Unit { get; init; }
}

public sealed class FramePlanner
{
    /// <summary>
    /// Sorted ascending by `T`; both the early `break` in `Plan` and the binary search in
    /// `LastClick` depend on this order.
    /// </summary>
    private readonly ClickEvent[] clicks;
    /// <summary>
    /// Only strokes with a modifier, or every stroke when `SingleKeyShortcuts` is on, minus hidden
    /// ones, sorted by time for `PlanShortcut`.
    /// </summary>
    private readonly KeyStroke[] shortcuts;
    private readonly Rect? crop;
    private readonly bool noZoom;
    /// <summary>
    /// Subtracted from source time to get the webcam's own video time; when null, `Plan` produces
    /// no webcam.
    /// </summary>
    private readonly double? cameraOffset;
    private readonly LayoutRange[] layouts;
    private readonly MaskRange[] masks;
    /// <summary>
    /// Not readonly so that `WithOverlays` can replace it on the copy.
    /// </summary>
    private OverlayClip[] overlays;
    /// <summary>
    /// Empty when captions are off or absent; `PlanShortcut` also uses its count to raise the badge
    /// above the captions.
    /// </summary>
    private readonly List<List<CaptionWord>> captionLines;
    private readonly VoiceVisibility? voice;

    public FramePlanner(ProjectDocument doc, InputLog input, TimeMap map, double sourceDuration,
                        StyleConfig? style = null, bool noZoom = false, Size? webcamSize = null,
                        VoiceVisibility? voice = null)
    {
        Style = style ?? doc.Style;
        Brand = doc.Brand ?? new BrandKit();
        Map = map;
        crop = doc.Crop;
        this.noZoom = noZoom;
        cameraOffset = input.CameraOffset;
        WebcamSize = webcamSize;
        this.voice = voice;
        layouts = (doc.Layouts ?? new List<LayoutRange>()).Where(l => l.IsEnabled).OrderBy(l => l.Start).ToArray();
        masks = (doc.Masks ?? new List<MaskRange>()).Where(m => m.IsEnabled).ToArray();
        captionLines = Style.ShowCaptions && doc.Captions is { Count: > 0 } caps
            ? Transcript.Lines(caps, CaptionStyleInfo.MaxCharacters(CaptionStyleInfo.Parse(Style.CaptionStyle)))
            : new List<List<CaptionWord>>();
        // Drops overlays whose `layer.{Track}` track is hidden, then orders them by track;
        // `WithOverlays` repeats this same filter.
        overlays = (doc.Overlays ?? new List<OverlayClip>())
            .Where(o => o.IsEnabled && !doc.Track($"layer.{o.Track}").Hidden)
            .OrderBy(o => o.Track).ToArray();
        // Clicks, moves, cursor images and keys all come from the cropped log, so their
        // coordinates share the cropped area that `Layout.AreaSize` measures.
        var cropped = input.Cropped(doc.Crop);
        Layout = new CanvasLayout(Style, cropped.AreaSize);
        clicks = cropped.Clicks.OrderBy(c => c.T).ToArray();
        Cursor = new CursorTrack(cropped.Moves, sourceDuration, new CursorOptions(
            Style.CursorAnimation.Spring(),
            Style.RemoveShakes, Style.OptimizeCursorTypes,
            Style.StopCursorAtEnd, Style.LoopCursor));
        // Built after `Cursor` because the camera is given the cursor track.
        Camera = new CameraTrack(doc.Zooms.Where(z => z.IsEnabled), Cursor, Layout, sourceDuration,
                                 Style.ScreenAnimation.Spring(), Style.KeepZoomedIn);
        CursorImages = cropped.Cursors.ToDictionary(c => c.Id);
        // Hidden times are matched in hundredths of a second: 3.456 and a stroke at 3.4551 both
        // round to 346, so that stroke is hidden.
        var hidden = (doc.HiddenShortcuts ?? new List<double>()).Select(t => (int)Math.Round(t * 100)).ToHashSet();
        var s = Style;
        shortcuts = (cropped.Keys ?? new List<KeyStroke>())
            .Where(k => (k.HasModifier || s.SingleKeyShortcuts)
                        && !hidden.Contains((int)Math.Round(k.T * 100)))
            .OrderBy(k => k.T).ToArray();
    }

    /// Fallback arrow used when no recorded cursor image matches.
    public static readonly CursorImageInfo ArrowInfo = new()
        { Id = -1, HotX = 2, HotY = 2, Width = 20, Height = 26 };

    public StyleConfig Style { get; }
    public BrandKit Brand { get; private set; }
    public CanvasLayout Layout { get; }
    public CursorTrack Cursor { get; }
    public CameraTrack Camera { get; }
    public TimeMap Map { get; }
    public IReadOnlyDictionary<int, CursorImageInfo> CursorImages { get; }
    public Size? WebcamSize { get; set; }

    /// <summary>
    /// `MemberwiseClone` shares the tracks and arrays with this planner. Reassigning `Brand` and
    /// `overlays` on the copy leaves the original unchanged.
    /// </summary>
    public FramePlanner WithOverlays(ProjectDocument doc)
    {
        var p = (FramePlanner)MemberwiseClone();
        p.Brand = doc.Brand ?? new BrandKit();
        p.overlays = (doc.Overlays ?? new List<OverlayClip>()).Where(o => o.IsEnabled && !doc.Track($"layer.{o.Track}").Hidden)
            .OrderBy(o => o.Track).ToArray();
        return p;
    }

    /// <summary>
    /// A mask is active on the half-open range [Start, End). Its rectangle is a 0–1 fraction of the
    /// content: with content X=100 and width 800, a mask X of 0.25 lands at 300.
    /// </summary>
    private IReadOnlyList<MaskPlan> MasksAt(double t, Rect content)
    {
        if (masks.Length == 0) return Array.Empty<MaskPlan>();
        var result = new List<MaskPlan>();
        foreach (var m in masks)
        {
            if (t < m.Start || t >= m.End) continue;
            var r = new Rect(content.X + m.Rect.X * content.Width, content.Y + m.Rect.Y * content.Height,
                m.Rect.Width * content.Width, m.Rect.Height * content.Height);
            double transient = 1.0, fade = 1.0;
            // Outline masks draw in over 0.5 s with a cubic ease-out and fade in over 0.08 s. They
            // fade out over the last 0.3 s. At 0.25 s in, drawT=0.5 and transient=0.875; other
            // kinds keep both factors at 1.
            if (m.Kind == MaskKind.Outline)
            {
                double fromStart = t - m.Start, toEnd = m.End - t;
                double drawT = Math.Min(1, Math.Max(0, fromStart / 0.50));
                transient = 1 - Math.Pow(1 - drawT, 3);
                fade = Math.Min(1, Math.Max(0, toEnd / 0.30)) * Math.Min(1, fromStart / 0.08);
            }
            result.Add(new MaskPlan(m.Kind, r, m.IsPinned, m.Opacity, m.Color, transient, fade));
        }
        return result;
    }

    /// Draw rectangle for the canvas frame.
    public Rect PixelFrame(double w, double h) => new(
        Layout.Frame.X * w, Layout.Frame.Y * h,
        Layout.Frame.Width * w, Layout.Frame.Height * h);

    public (int w, int h) OutputSize(int height) => Layout.PixelSize(height);

    /// <summary>
    /// Most effects follow source time; cuts and overlays follow output time.
    /// </summary>
    public FramePlan Plan(double outputTime, double W, double H)
    {
        var src = Map.ToSource(outputTime);
        // The TimeMap segment the moment falls in.
        Slice? slice = Map.SegmentAtOutput(outputTime) is { } seg ? seg.Slice : null;

        var framePx = PixelFrame(W, H);
        // Corner radius scales with output height: 20 at H=540 becomes 10.
        var radius = Style.CornerRadius * H / 1080.0;          // outer corner (screen + background)
        // Inset is a fraction of half the frame's shorter side: 0.1 on a 1600×900 frame gives 45
        // px.
        var inset = Style.Inset * Math.Min(framePx.Width, framePx.Height) * 0.5;
        var content = framePx.Inset(inset, inset);              // the screen's own rounded rect
        // A 1440-point area drawn 720 px wide gives k=0.5.
        var k = content.Width / Layout.AreaSize.Width;          // canvas points -> output px

        // clicks, content-local (the zoom transform is local to the content)
        var ripples = new List<RipplePlan>();
        // Only clicks from the last 0.45 s draw. A ripple grows from 6 to 28 points as its alpha
        // drops from 0.7; the other style grows from 14 to 18 points from 0.45 alpha.
        if (Style.ClickStyle != ClickEffect.None)
            foreach (var c in clicks)
            {
                if (c.T > src) break;
                var age = src - c.T;
                if (age >= 0.45) continue;
                var u = MathX.EaseOutCubic(age / 0.45);
                var ripple = Style.ClickStyle == ClickEffect.Ripple;
                var r = (ripple ? 6 + 22 * u : 14 + 4 * u) * k;
                ripples.Add(new RipplePlan(
                    new Point(content.MinX + c.X * k, content.MinY + c.Y * k),
                    r, (1 - u) * (ripple ? 0.7 : 0.45)));
            }

        CursorPlan? cursor = null;
        // Skipped in slices that hide the cursor; those flagged raw use the unsmoothed path.
        if (Style.ShowCursor && slice?.HideCursor != true)
            cursor = PlanCursor(src, slice?.RawCursor ?? false, k, p =>
                new Point(content.MinX + p.X * k, content.MinY + p.Y * k));

        var (scale, focus) = noZoom ? (1.0, new Point(0.5, 0.5)) : Camera.State(src);
        var focusPx = new Point(focus.X * W, focus.Y * H);

        // Motion blur. The camera's velocity is estimated from two evaluations
        // of the camera state around the current moment.
        double panBlur = 0, panAngle = 0, zoomBlur = 0;
        // Camera speed is a central difference over ±1/120 s. With scale 1 and W=1920, a focus
        // shift of 0.01 gives 1152 px/s; at amount 1 that is a pan blur of 3.84×MotionBlurMove.
        // Pan blur is capped at 10 px per 1080 of height, zoom blur at 6, and values of 0.6 or
        // less are zeroed.
        if (Style.MotionBlurAmount > 0 && !noZoom)
        {
            var dt = (1.0 / 120.0) * Style.MotionBlurAmount;
            var (s0, f0) = Camera.State(src - 1.0 / 120.0);
            var (s1, f1) = Camera.State(src + 1.0 / 120.0);
            // focus is 0…1 of the content — convert back to output pixels to
            // get screen-space movement.
            var v = new Vector((f1.X - f0.X) * W * scale / (2.0 / 120.0),
                               (f1.Y - f0.Y) * H * scale / (2.0 / 120.0));
            panBlur = Math.Min(v.Length * dt * 0.4 * Style.MotionBlurMove, 10 * H / 1080);
            zoomBlur = Math.Min(Math.Abs(s1 - s0) / (2.0 / 120.0) / scale * dt * W * 0.06
                                * Style.MotionBlurZoom, 6 * H / 1080);
            panAngle = panBlur > 0.6 ? Math.Atan2(v.Dy, v.Dx) : 0;
            if (panBlur <= 0.6) panBlur = 0;          // avoid blurring static frames
            if (zoomBlur <= 0.6) zoomBlur = 0;
        }

        FramePlan plan = new() { Width = W, Height = H, SourceTime = src, OutputTime = outputTime, OutputDuration = Map.Duration };

        // A blank slice with the freeze fill still draws the screen; `BlankFill` is set for every
        // blank slice.
        plan.Screenless = slice?.Blank == true && slice.Fill != "freeze";
        plan.BlankFill = slice?.Blank == true ? slice.Fill : null;
        plan.Cut = PlanCut(outputTime);
        plan.Frame = framePx;
        plan.Content = content;
        plan.Radius = radius;
        // Keeps the screen's corners concentric with the outer frame; floored at zero.
        plan.ContentRadius = Math.Max(0, radius - inset * 0.5);
        plan.InsetPx = inset;
        plan.SourceCrop = crop ?? Rect.Unit;
        plan.Scale = scale;
        plan.Focus = focusPx;
        plan.Cursor = cursor;
        // The voice track is passed only when the camera should hide during silence.
        plan.Webcam = cameraOffset is { } offset && Style.CameraVisible
            ? CameraGeometry.Place(Style, layouts, Style.HideCameraDuringSilence ? voice : null, src, scale, W, H, WebcamSize,
                                   Layout.AreaSize, framePx.Width) with
            {
                VideoTime = src - offset,
            }
            : null;
        plan.Ripples = ripples;
        plan.Masks = MasksAt(src, content);
        plan.Overlays = overlays.Length == 0 ? new List<OverlayPlan>()
            : OverlayGeometry.Plan(overlays, outputTime, W, H, Layout.Frame);
        plan.PanBlur = panBlur;
        plan.PanBlurAngle = panAngle;
        plan.ZoomBlur = zoomBlur;
        plan.Shortcut = Style.ShowShortcuts ? PlanShortcut(src, H) : null;
        plan.Caption = PlanCaption(src);
        return plan;
    }

    /// <summary>
    /// Returns null when there are no moves or the idle fade has reached zero.
    /// </summary>
    private CursorPlan? PlanCursor(double t, bool raw, double k, Func<Point, Point> toPx)
    {
        if (Cursor.Moves.Count == 0) return null;
        double alpha = 1, squish = 1;
        if (Style.HideIdleCursor)
        {
            var idle = Cursor.IdleTime(t);
            // After `HideIdleAfter` the cursor fades over 0.3 s: with a limit of 2 and 2.15 s
            // idle, alpha is 0.5.
            alpha = idle < Style.HideIdleAfter ? 1 : Math.Max(0, 1 - (idle - Style.HideIdleAfter) / 0.30);
            if (alpha <= 0) return null;
        }
        var p = toPx(raw ? Cursor.Raw(t) : Cursor.Position(t));
        // Squish dips to 0.8 at 0.15 s after a click and returns to 1 at 0.3 s.
        if (LastClick(t) is { } cl && t - cl.T < 0.30)
            squish = 1 - 0.20 * Math.Sin(Math.PI * (t - cl.T) / 0.30);

        double blur = 0, angle = 0;
        // The raw cursor gets no blur. Blur is capped at 10·k and zeroed at 0.8 or less, but the
        // angle is kept either way.
        if (Style.MotionBlurAmount > 0 && !raw)
        {
            var v = Cursor.Velocity(t);
            blur = Math.Min(v.Length * k / 240 * Style.MotionBlurAmount
                            * Style.MotionBlurCursor, 10 * k);
            angle = Math.Atan2(v.Dy, v.Dx);
            if (blur <= 0.8) blur = 0;
        }

        // Touch and pointer draw a round dot with its hotspot at the centre; at a CursorScale of
        // 1.6 the dot is 30·k wide.
        if (Style.CursorType is CursorType.Touch or CursorType.Pointer)
        {
            var dot = 30 * k * Style.CursorScale / 1.6;
            return new CursorPlan {
                Art = Style.CursorType == CursorType.Touch ? CursorArt.Click : CursorArt.Hold,
                Position = p, Size = new Size(dot, dot), Hotspot = new Point(dot / 2, dot / 2),
                Squish = squish, Alpha = alpha, Blur = blur, BlurAngle = angle };
        }

        // Which artwork to draw: the recorded image when one matches, else the
        // classic arrow. `macKind` names a known system cursor so matching
        // vector art can be drawn, and `imageId` selects the texture.
        var art = Style.CursorType switch
        {
            CursorType.Classic => CursorArt.Classic,
            CursorType.White => CursorArt.White,
            CursorType.Highlight => CursorArt.Highlight,
            _ => CursorArt.Recorded,
        };
        // Starts from the fallback arrow. The recorded image replaces it only for recorded art,
        // when default cursors aren't forced and the id is known. Otherwise recorded art drops to
        // Classic.
        var image = ArrowInfo;
        var imgId = -1;
        if (art == CursorArt.Recorded && !Style.AlwaysDefaultCursor
            && CursorImages.TryGetValue(Cursor.CursorId(t), out var info))
        {
            image = info;
            imgId = info.Id;
        }
        if (art == CursorArt.Recorded && imgId < 0) art = CursorArt.Classic;
        string? macKind = null;
        if (art == CursorArt.Recorded && MacCursors.KindOf(image) is { } kind)
        {
            macKind = kind;
            image = MacCursors.Info(kind);
        }

        // Image pixels scale by k·CursorScale. Tilt is horizontal velocity ÷ 3000, clamped to ±1,
        // times 0.6·CursorRotation, and is negated in the plan.
        var baseSize = k * Style.CursorScale;
        var rot = raw ? 0 : Math.Clamp(Cursor.Velocity(t).Dx / 3000, -1, 1) * 0.6 * Style.CursorRotation;
        return new CursorPlan {
            Art = art, ImageId = imgId, MacKind = macKind,
            Position = p, Size = new Size(image.Width * baseSize, image.Height * baseSize),
            Hotspot = new Point(image.HotX * baseSize, image.HotY * baseSize),
            Squish = squish, Rotation = -rot, Alpha = alpha, Blur = blur, BlurAngle = angle };
    }

    /// <summary>
    /// Returns null when no click is at or before `t`.
    /// </summary>
    private ClickEvent? LastClick(double t)
    {
        // Clicks are sorted by time: binary search for the last one at or before t.
        int lo = 0, hi = clicks.Length - 1;
        ClickEvent? best = null;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (clicks[mid].T <= t) { best = clicks[mid]; lo = mid + 1; }
            else hi = mid - 1;
        }
        return best;
    }

    /// <summary>
    /// Each segment from the second on starts with a cut at its output start. The window is ± half
    /// its transition length (default 0.25 s, at least 0.1 s), and `k` is smoothstepped: 0.1 s
    /// before a 0.25 s half gives k=0.6 → 0.648. The first matching segment wins.
    /// </summary>
    private CutPlan? PlanCut(double t)
    {
        var segs = Map.Segments;
        for (var i = 1; i < segs.Count; i++)
        {
            var t0 = segs[i];
            if (CutTransitionInfo.Parse(t0.Slice.Transition) is not { } kind) continue;
            var half = Math.Max(0.1, (t0.Slice.TransitionLength ?? 0.5) / 2);
            var cut = t0.OutStart;
            if (Math.Abs(t - cut) >= half) continue;
            var k = 1 - Math.Abs(t - cut) / half;
            return new CutPlan(kind, k * k * (3 - 2 * k), t < cut, t);
        }
        return null;
    }

    /// <summary>
    /// The highlight uses the brand accent only when brand-following is on and the brand has an id.
    /// </summary>
    private CaptionPlan? PlanCaption(double t)
    {
        if (Transcript.Find(captionLines, t) is not (var lineIdx, var wordIdx)) return null;
        var line = captionLines[lineIdx];
        bool follows = Style.CaptionFollowsBrand && Brand.BrandId != null;
        return new CaptionPlan(line.Select(w => w.Text).ToList(), wordIdx, lineIdx,
            CaptionStyleInfo.Parse(Style.CaptionStyle), CaptionStyleInfo.ParsePosition(Style.CaptionPosition),
            Style.CaptionSize, follows ? Brand.Accent : Style.CaptionHighlight, follows);
    }

    /// <summary>
    /// The latest stroke shows for up to 1.2 s, or until the next stroke. It fades in over 0.12 s
    /// and out over 0.15 s. With strokes at 5.0 and 5.5 and t=5.4, the window is 0.5 and alpha is
    /// 0.667; the badge scales from 0.92 to 1.
    /// </summary>
    private ShortcutPlan? PlanShortcut(double t, double H)
    {
        var before = Array.FindLastIndex(shortcuts, s => s.T <= t);
        if (before < 0) return null;
        var stroke = shortcuts[before];
        var age = t - stroke.T;
        double window = before + 1 < shortcuts.Length
            ? Math.Min(1.2, shortcuts[before + 1].T - stroke.T) : 1.2;
        if (age >= window) return null;

        var inA = Math.Min(1.0, age / 0.12);
        var outA = Math.Min(1.0, (window - age) / 0.15);
        return new ShortcutPlan
        {
            Keys = stroke.Label,
            Alpha = Math.Min(inA, outA),
            Scale = 0.92 + 0.08 * MathX.EaseOutCubic(inA),
            Bottom = (captionLines.Count > 0 ? 170 : 70) * H / 1080,
            Unit = H / 1080 * Style.ShortcutSize,
        };
    }
}
