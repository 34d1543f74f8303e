namespace Alletra.Core;

/// Opening and closing branding added to free-plan exports.
public sealed record FreeBranding(bool Opening = true)
{
    /// The project key of the opening toggle.
    public const string OpeningKey = "branding.opening";

    /// Introduction timing in the master seconds: the screen eases in from
    /// `VideoStart` and has a comfortable, legible moment by `IntroEnd`.
    public const double VideoStart = 1.15;
    public const double IntroEnd = 2.5;
    /// The closing section may begin this long before the screen-recording
    /// video ends.
    public const double OutroLead = 0.35;
    /// The closing section's own length.
    public const double OutroLength = 4.6;

    /// The branding for an export: opening and closing on the free plan,
    /// none otherwise.
    public static FreeBranding? For(Plan plan, bool opening = true) =>
        plan == Plan.Free ? new FreeBranding(opening) : null;

    /// Whole frames making up the lead: `VideoStart` rounded to the frame rate.
    public long LeadFrames(int fps) => Opening
        ? (long)Math.Round(VideoStart * fps, MidpointRounding.AwayFromZero) : 0L;
    public double Lead(int fps) => LeadFrames(fps) / (double)fps;

    /// Where, in rendered track seconds, the closing section begins for a
    /// video `video` seconds long.
    public double OutroStart(double video, int fps) => Lead(fps) + Math.Max(0, video - OutroLead);

    /// The video's true end.
    public double Duration(double video, int fps) => OutroStart(video, fps) + OutroLength;
    /// The number of frames covering `Duration`.
    public int TotalFrames(double video, int fps) => (int)Math.Ceiling(Duration(video, fps) * fps - 1e-9);

    /// When the badge appears: after the opening, or at `OutroLead` when there
    /// is no opening.
    public double BadgeIn => Opening ? 2.2 : OutroLead;

    /// Whether track second `t` (with `outroStart` from OutroStart) falls in a
    /// branding section. The video owns the middle.
    public bool IsFresh(double t, double outroStart) => t >= outroStart || (Opening && t < IntroEnd);
    /// When the floating badge may be on.
    public bool BadgeOn(double t, double outroStart) => t >= BadgeIn && t < outroStart + 0.2;

    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));

    /// <summary>
    /// Normalised progress of t through [a, b], clamped to 0…1; a equal to b divides by zero.
    /// </summary>
    public static double Seg(double t, double a, double b) => Clamp((t - a) / (b - a), 0, 1);

    public static double Lerp(double a, double b, double k) => a + (b - a) * k;

    public static double OutCubic(double x) => 1 - Math.Pow(1 - x, 3);

    public static double InOutCubic(double x) =>
        x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;

    public static double InOutQuart(double x) =>
        x < 0.5 ? 8 * Math.Pow(x, 4) : 1 - Math.Pow(-2 * x + 2, 4) / 2;

    public static double OutExpo(double x) => x >= 1 ? 1 : 1 - Math.Pow(2, -10 * x);

    /// <summary>
    /// Overshoots past 1 before settling; with s = 1.7 the peak is about 1.1.
    /// </summary>
    public static double OutBack(double x, double s = 1.7) =>
        1 + (s + 1) * Math.Pow(x - 1, 3) + s * Math.Pow(x - 1, 2);

    /// <summary>
    /// Back ease both ways: dips below 0 at the start and overshoots 1 at the end.
    /// </summary>
    public static double IoBack(double x, double s = 1.6)
    {
        var c = s * 1.525;
        return x < 0.5
            ? Math.Pow(2 * x, 2) * ((c + 1) * 2 * x - c) / 2
            : (Math.Pow(2 * x - 2, 2) * ((c + 1) * (x * 2 - 2) + c) + 2) / 2;
    }
}
