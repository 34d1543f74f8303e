/*
 * Works out where the webcam card sits on the canvas, how rounded it is and how visible it is,
 * frame by frame. Place finds the layout range covering time t and has PlaceFor build a plan for
 * it. Within LayoutTransition seconds after the latest layout edge, it blends from the plan of the
 * range before that edge. Unless the card is split out, it then fades and shrinks the card by the
 * VoiceVisibility value at t. VoiceVisibility builds its whole table once in its constructor, so
 * At is only a lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alletra.Core;

/// <summary>Where the webcam rectangle is, how rounded it is and whether it is split out - all per
/// time, because the layout track and the still progress update a live layout while a render runs.</summary>
public sealed record WebcamPlan
{
    /// <summary>
    /// Linear interpolation: p = 0 gives a, p = 1 gives b, and p = 0.5 gives the midpoint.
    /// </summary>
    internal static double Mix(double a, double b, double p) => a + (b - a) * p;

    public Rect Rect { get; init; }
    public double Radius { get; init; }
    public double Alpha { get; init; } = 1;

    /// <summary>0 = in the screen, 1 = beside or below it in its own strip.</summary>
    public double Split { get; init; }

    public double Cutout { get; init; }
    public bool Mirror { get; init; }
    public double Shadow { get; init; }

    /// <summary>Gapless joint of two plans - the animation starts a frame later, so it picks that
    /// frame up where the last one put it.</summary>
    public WebcamPlan Mix(WebcamPlan o, double p) => this with
    {
        Rect = new Rect(Mix(Rect.X, o.Rect.X, p), Mix(Rect.Y, o.Rect.Y, p), Mix(Rect.Width, o.Rect.Width, p), Mix(Rect.Height, o.Rect.Height, p)),
        Radius = Mix(Radius, o.Radius, p), Alpha = Mix(Alpha, o.Alpha, p), Split = Mix(Split, o.Split, p),
        Cutout = Mix(Cutout, o.Cutout, p), Mirror = o.Mirror, Shadow = o.Shadow
    };

    public double VideoTime { get; init; }
}

public static class CameraGeometry
{
    /// <summary>How long the handover between two placements takes - a layout does not switch, it
    /// slides and rounds itself over.</summary>
    public const double LayoutTransition = 0.5;

    /// <summary>
    /// Width over height; for example, Portrait gives 0.75, so a card 216 high is 162 wide, and any
    /// unlisted aspect falls to 9:16.
    /// </summary>
    public static double Ratio(this CameraAspect a, Size? source = null) => a switch
    {
        CameraAspect.Original => 16d / 9d,
        CameraAspect.Classic => 4d / 3d,
        CameraAspect.Square => 1,
        CameraAspect.Portrait => 3d / 4,
        _ => 9d / 16d
    };

    public static string Title(this CameraAspect a) => a switch
    {
        CameraAspect.Original => "16:9", CameraAspect.Classic => "4:3", CameraAspect.Square => "1:1",
        CameraAspect.Portrait => "3:4", _ => "9:16"
    };

    /// <summary>
    /// -1 means left or top, 0 centre, 1 right or bottom; any position not listed anchors
    /// bottom-right.
    /// </summary>
    public static (int X, int Y) Anchor(this CameraPosition p) => p switch
    {
        CameraPosition.TopLeft => (-1, -1), CameraPosition.Top => (0, -1), CameraPosition.TopRight => (1, -1),
        CameraPosition.Left => (-1, 0), CameraPosition.Center => (0, 0), CameraPosition.Right => (1, 0),
        CameraPosition.BottomLeft => (-1, 1), CameraPosition.Bottom => (0, 1), _ => (1, 1)
    };

    /// <summary>The split is a display setting, not proportions of the canvas - the screen and the
    /// strip beside it keep their own shape, and only the gap between the two is the style's.</summary>
    public static (Rect Screen, Rect Strip) SplitRects(double W, double H, Size areaSize)
    {
        // Math.Max keeps a zero area height from dividing by zero.
        double areaRatio = areaSize.Width / Math.Max(areaSize.Height, 1);
        // The canvas counts as portrait only when it is over 5% taller than wide; then the strip
        // goes below the screen, otherwise beside it.
        if (H > W * 1.05)
        {
            double margin = 0.06 * W, gap = 0.022 * H, stripRatio = 4d / 3;
            // W=1080 and H=1920 with a 16:9 area: the margin cap gives 950.4, the height cap about
            // 1331.6, so the width is 950.4, the screen 534.6 high and the strip 712.8 high.
            double screenWidth = Math.Min(W - 2 * margin, (H - 2 * margin - gap) / (1 / areaRatio + 1 / stripRatio));
            double screenHeight = screenWidth / areaRatio, stripHeight = screenWidth / stripRatio;
            double x = (W - screenWidth) / 2, y = (H - (screenHeight + gap + stripHeight)) / 2;
            return (new Rect(x, y, screenWidth, screenHeight), new Rect(x, y + screenHeight + gap, screenWidth, stripHeight));
        }
        double m = 0.08 * H, g = 0.022 * W, sr = 0.75;
        // W=1920 and H=1080 with a 16:9 area: (1920-172.8-42.24)/(1.778+0.75) gives about 674.5,
        // under 907.2, so the screen is about 1199 wide and the 3:4 strip about 506.
        double screenH = Math.Min(H - 2 * m, (W - 2 * m - g) / (areaRatio + sr));
        double sw = screenH * areaRatio;
        double strip = screenH * sr;
        double left = (W - (sw + g + strip)) / 2, top = (H - screenH) / 2;
        return (new Rect(left, top, sw, screenH), new Rect(left + sw + g, top, strip, screenH));
    }

    public static WebcamPlan Place(StyleConfig style, IReadOnlyList<LayoutRange> layouts, VoiceVisibility? voice,
        double t, double zoom, double W, double H, Size? webcamSize, Size areaSize, double frameWidth)
    {
        // Ranges are half-open, so a time on a shared boundary belongs to the later range.
        LayoutRange Active(double time) => layouts.FirstOrDefault(l => time >= l.Start && time < l.End);
        WebcamPlan For(LayoutRange? layout) => PlaceFor(style, layout, zoom, W, H, webcamSize, areaSize, frameWidth);

        var plan = For(Active(t));
        // The latest layout start or end at or before t and less than LayoutTransition ago, if
        // there is one.
        double? nearest = null;
        foreach (var l in layouts)
        {
            foreach (double edge in new[] { l.Start, l.End })
            {
                if (edge <= t && t - edge < LayoutTransition && (nearest is null || edge > nearest))
                {
                    nearest = edge;
                }
            }
        }
        if (nearest is { } last)
        {
            // Edge at 10.0 and t=10.25: p=0.5 and blend=0.5; at t=10.125, p=0.25 and
            // blend=0.15625.
            double p = (t - last) / LayoutTransition;
            double blend = p * p * (3 - 2 * p);    // smoothstep
            // Reading 1 ms before the edge takes the plan that was in force until the edge; Mix
            // takes Mirror and Shadow from the target, so those switch at once.
            plan = For(Active(last - 0.001)).Mix(plan, blend);
        }

        // A card that is mostly split into its own strip ignores the voice.
        if (voice is not null && plan.Split < 0.5)
        {
            double voiceness = voice.At(t);
            var rect = plan.Rect;
            // At voiceness 0 the card is transparent and inset 8% on each side, to 84% of its
            // size; at voiceness 1 it is unchanged.
            plan = plan with
            {
                Alpha = plan.Alpha * voiceness,
                Rect = new Rect(
                    rect.X + rect.Width * 0.08 * (1 - voiceness), rect.Y + rect.Height * 0.08 * (1 - voiceness),
                    rect.Width * (1 - 0.16 * (1 - voiceness)), rect.Height * (1 - 0.16 * (1 - voiceness)))
            };
        }
        return plan;
    }

    private static WebcamPlan PlaceFor(StyleConfig style, LayoutRange? layout, double zoom, double W, double H, Size? webcamSize, Size areaSize, double frameWidth)
    {
        // A range's own kind wins; with no range, the style's layout is used.
        var kind = layout?.Kind ?? LayoutKindInfo.Kind(style.CameraLayout);
        double margin = 0.04 * H;

        switch (kind)
        {
            case LayoutKind.Fullscreen:
                return new WebcamPlan { Rect = new Rect(0, 0, W, H), Radius = 0, Mirror = style.CameraMirror, Shadow = style.CameraShadow };
            case LayoutKind.Split:
                {
                    var (screen, strip) = SplitRects(W, H, areaSize);
                    // The corner radius is given for a 1080-high canvas, then scaled by how wide
                    // the screen is drawn against the source frame.
                    double scale = screen.Width / Math.Max(frameWidth, 1);
                    return new WebcamPlan
                    {
                        Rect = strip, Radius = style.CornerRadius * H / 1080 * scale, Split = 1,
                        Mirror = style.CameraMirror, Shadow = style.CameraShadow
                    };
                }
            case LayoutKind.Cutout:
                {
                    // Face-cam strip along the bottom edge - as wide as the footage's own shape
                    double height = (layout?.Size ?? style.CameraSize) * 1.9 * H;
                    // Uses the footage's own shape, or 16:9 when it is unknown; Math.Max guards a
                    // zero height.
                    double ratio = webcamSize is { } c ? c.Width / Math.Max(c.Height, 1) : 16d / 9;
                    double width = height * ratio;
                    var (cx, _) = (layout?.Position ?? style.CameraPosition).Anchor();
                    // The vertical anchor is ignored and the card always sits on the bottom edge;
                    // left or right moves it outward by 20% of its width past the margin.
                    double x = cx < 0 ? margin - width * 0.2 : cx > 0 ? W - width + width * 0.2 - margin : (W - width) / 2;
                    return new WebcamPlan { Rect = new Rect(x, H - height, width, height), Radius = 0, Cutout = 1, Mirror = style.CameraMirror, Shadow = style.CameraShadow };
                }
        }

        double size = layout?.Size ?? style.CameraSize;
        if (style.CameraShrinkDuringZoom)
        {
            // Zoom 1 gives 0 and zoom 1.6 or more gives 1; zoom 1.3 moves the size halfway to
            // CameraSizeDuringZoom.
            double p = Math.Min(1, Math.Max(0, (zoom - 1) / 0.6));
            size += (style.CameraSizeDuringZoom - size) * p;
        }
        double ratio2 = style.CameraAspect.Ratio(webcamSize);
        double h = size * H, w = h * ratio2;
        // Only Custom takes the range's position; every other kind uses the style's position.
        var (cx2, cy) = (kind == LayoutKind.Custom ? (layout?.Position ?? style.CameraPosition) : style.CameraPosition).Anchor();
        double x2 = cx2 < 0 ? margin : cx2 > 0 ? W - margin - w : (W - w) / 2;
        double y2 = cy < 0 ? margin : cy > 0 ? H - margin - h : (H - h) / 2;
        // Roundness 0 gives 15% of half the shorter side (16.2 for a 216 square) and roundness 1
        // gives the full half, a circle or pill.
        double round = (0.15 + 0.85 * style.CameraRoundness) * Math.Min(w, h) / 2;
        var plan = new WebcamPlan { Rect = new Rect(x2, y2, w, h), Radius = round, Mirror = style.CameraMirror, Shadow = style.CameraShadow };
        if (kind == LayoutKind.Hide)
        {
            // Hide keeps the card's spot but makes it smaller and transparent, so the transition
            // blend shrinks and fades it out.
            plan = plan with { Rect = plan.Rect.Inset(w * 0.3, h * 0.3), Radius = round * 0.4, Alpha = 0 };
        }
        return plan;
    }

    /// <summary>Plain corner card - used where nothing animates.</summary>
    public static WebcamPlan Overlay(StyleConfig style, double canvasW, double canvasH, double zoom, Size? videoSize)
    {
        // This repeats the default card path of PlaceFor, without layout ranges, transitions or
        // voice.
        double size = style.CameraSize;
        if (style.CameraShrinkDuringZoom)
        {
            double t = Math.Min(1, Math.Max(0, (zoom - 1) / 0.6));
            size += (style.CameraSizeDuringZoom - size) * t;
        }
        double margin = 0.04 * canvasH;
        double ratio = style.CameraAspect.Ratio(videoSize);
        double h = size * canvasH, w = h * ratio;
        var (cx, cy) = style.CameraPosition.Anchor();
        double x = cx < 0 ? margin : cx > 0 ? canvasW - margin - w : (canvasW - w) / 2;
        double y = cy < 0 ? margin : cy > 0 ? canvasH - margin - h : (canvasH - h) / 2;
        double round = (0.15 + 0.85 * style.CameraRoundness) * Math.Min(w, h) / 2;
        return new WebcamPlan { Rect = new Rect(x, y, w, h), Radius = round, Mirror = style.CameraMirror, Shadow = style.CameraShadow };
    }

}

/// <summary>How visible the webcam is over time - shown around spoken passages and faded in and out
/// smoothly, read off the voice envelope.</summary>
public sealed class VoiceVisibility
{
    /// <summary>
    /// Table samples per second.
    /// </summary>
    public const double Rate = 240;       // the value is linearly interpolated between samples
    /// <summary>
    /// Envelope samples per second that the index arithmetic below assumes.
    /// </summary>
    public const double EnvelopeRate = 50;
    private readonly double[] values;

    public VoiceVisibility(IReadOnlyList<float> envelope, double duration)
    {
        // A 10 s clip gives 2402 entries; the extra two leave room for At to read i+1 at the end.
        int n = (int)(duration * Rate) + 2;
        // running sum - the value has to be asked for every sample, so it must not be a linear scan
        var counts = new int[envelope.Count + 1];
        for (int i = 0; i < envelope.Count; i++)
        {
            // counts[i] is the number of envelope samples above 0.12 among the first i, so any
            // window's count is one subtraction.
            counts[i + 1] = counts[i] + (envelope[i] > 0.12f ? 1 : 0);
        }
        var raw = new double[n];
        for (int i = 0; i < n; i++)
        {
            double time = i / Rate;
            // The window runs from 0.7 s before to 1.2 s after; at time 5.0 that is envelope
            // indices 215 to 310.
            int a = Math.Max(0, (int)((time - 0.7) * EnvelopeRate));
            int b = Math.Min(envelope.Count - 1, (int)((time + 1.2) * EnvelopeRate));
            // 1 when any loud sample lies in the window; a > b, for an empty envelope or a time
            // past its end, gives 0.
            raw[i] = a <= b && counts[b + 1] - counts[a] > 0 ? 1 : 0;
        }
        // A box blur 73 samples wide, about 0.3 s, turns each 0/1 step into a ramp.
        const int Half = 36;
        values = new double[n];
        var prefix = new double[n + 1];
        for (int i = 0; i < n; i++)
        {
            prefix[i + 1] = prefix[i] + raw[i];
        }
        for (int i = 0; i < n; i++)
        {
            int a = Math.Max(0, i - Half);
            int b = Math.Min(n - 1, i + Half);
            // Near the ends the window is clipped, so fewer samples are averaged.
            values[i] = (prefix[b + 1] - prefix[a]) / (b - a + 1);
        }
    }

    public double At(double t)
    {
        // An empty table reads as fully visible.
        if (values.Length == 0)
        {
            return 1;
        }
        // Negative t clamps to 0, and times past the end hold the last value; t=0.5 reads index
        // 120 exactly.
        double x = Math.Max(0, t * Rate);
        int i = (int)x;
        if (i >= values.Length - 1)
        {
            return values[^1];
        }
        double p = x - i;
        return values[i] * (1 - p) + values[i + 1] * p;
    }
}
