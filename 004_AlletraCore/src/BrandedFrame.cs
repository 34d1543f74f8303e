using System;

namespace Alletra.Core;

/// <summary>One frame of the branded sequence: its timeline time, its time within the edited video (clamped to the video's last frame), and whether it falls in the opening or the ending.</summary>
public readonly record struct BrandedFrame(double Time, double EditTime, bool Opening, bool Ending)
{
    /// <summary>Frame <paramref name="index"/> of a <paramref name="fps"/> timeline.</summary>
    public static BrandedFrame At(FreeBranding branding, int index, int fps, double video)
    {
        var time = index / (double)fps;
        var lead = branding.Lead(fps);
        // The last frame starts one frame before the end; for example, 2.5 s at 30 fps gives
        // ceil(75) − 1 = 74, so 74/30 s. Max keeps a zero-length video at 0.
        var end = Math.Max(0, Math.Ceiling(video * fps) - 1) / fps;
        var edit = Math.Clamp(time - lead, 0, end);
        // Opening and Ending use the unclamped time, so frames inside the video are neither.
        return new BrandedFrame(time, edit, time < lead, time >= lead + video);
    }
}
