/*
 * Animates an element's Width toward a target over a duration in seconds, stepping on a 16 ms
 * dispatcher-queue timer.
 */
using System;
using Microsoft.UI.Xaml;

namespace Alletra.App.UI.Editor;

internal static class TimelineAnimationExtensions
{
    public static void WidthTransitionless(this FrameworkElement e, double to, double duration)
    {
        double from = e.Width;
        var start = DateTime.UtcNow;
        var timer = UiTimers.CreateWeakTimer(e.DispatcherQueue);
        timer.Interval = TimeSpan.FromMilliseconds(16);
        timer.Tick += (t, _) =>
        {
            double p = Math.Min(1, (DateTime.UtcNow - start).TotalSeconds / duration);
            // Ease-out cubic: at half the duration (p = 0.5) the width is 87.5% of the way.
            e.Width = from + (to - from) * (1 - Math.Pow(1 - p, 3));
            if (p >= 1) t.Stop();
        };
        timer.Start();
    }
}
