using System;
using System.Collections.Generic;
using System.Linq;
using Alletra.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;

namespace Alletra.App.UI.Director;

/// <summary>
/// Director's palette, from a light sky blue down to navy.
/// </summary>
internal static class DirectorLook
{
    public static readonly Windows.UI.Color Sky = Windows.UI.Color.FromArgb(255, 92, 199, 255);
    public static readonly Windows.UI.Color Blue = Windows.UI.Color.FromArgb(255, 41, 133, 255);
    public static readonly Windows.UI.Color Deep = Windows.UI.Color.FromArgb(255, 31, 74, 255);
    public static readonly Windows.UI.Color Navy = Windows.UI.Color.FromArgb(255, 13, 41, 158);

    /// <summary>
    /// The light to dark cycle, ending back at the first tone so it can repeat with no seam.
    /// </summary>
    public static readonly Windows.UI.Color[] Colors = [Sky, Blue, Deep, Navy, Sky];

    /// <summary>Aligns the element within its parent and hands it back.</summary>
    public static T At<T>(this T e, HorizontalAlignment? h = null, VerticalAlignment? v = null) where T : FrameworkElement
    {
        if (h is { } x) e.HorizontalAlignment = x;
        if (v is { } y) e.VerticalAlignment = y;
        return e;
    }

    public static Brush LinearBrush()
    {
        // The gradient runs left to right across the vertical middle of the element.
        var brush = new LinearGradientBrush { StartPoint = new(0, 0.5), EndPoint = new(1, 0.5) };
        brush.GradientStops.Add(new GradientStop { Color = Sky, Offset = 0.0 });
        brush.GradientStops.Add(new GradientStop { Color = Blue, Offset = 0.40 });
        brush.GradientStops.Add(new GradientStop { Color = Deep, Offset = 0.75 });
        brush.GradientStops.Add(new GradientStop { Color = Navy, Offset = 1.0 });
        return brush;
    }

    /// <summary>
    /// Each read of this property creates a new brush.
    /// </summary>
    public static SolidColorBrush BlueBrush => new(Blue);

    public static SolidColorBrush TextBrush => Tokens.AccentText;

    public static SolidColorBrush FillBrush => Tokens.AccentBrush;
}

/// <summary>
/// One timer for everything that animates with Director. Started when the first surface is
/// added and stopped with the last, so they share a single clock and nothing runs while none
/// is attached.
/// </summary>
internal static class DirectorClock
{
    public interface IMoving { bool WantsFrame(double t); void Frame(); }

    static readonly HashSet<IMoving> moving = [];
    /// <summary>
    /// Time is measured in seconds from when the class first initialises, which keeps the values
    /// small.
    /// </summary>
    static readonly DateTime epoch = DateTime.UtcNow;
    static UiTimer? timer;

    /// <summary>Overrides <see cref="Now"/> when set, so tests can step a view through a frame.</summary>
    public static double? Test { get; set; }
    /// <summary>
    /// When Test is set, it replaces the wall clock for every surface that reads Now.
    /// </summary>
    public static double Now => Test ?? (DateTime.UtcNow - epoch).TotalSeconds;

    /// <summary>
    /// The preference is read once and cached. A change made while the app is running is not picked
    /// up.
    /// </summary>
    public static bool Reduced { get; } = ReducedMotion;

    /// <summary>The system's reduced-motion preference; false when it can't be read.</summary>
    static bool ReducedMotion
    {
        get
        {
            try { return !new UISettings().AnimationsEnabled; }
            catch (Exception) { return false; }
        }
    }

    public static void Add(IMoving m)
    {
        moving.Add(m);
        // Only one timer ever exists. Later adds just join the set.
        if (timer is not null) return;
        timer = UiTimers.CreateWeakTimer(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
        // An interval of 33 ms gives about 30 frames per second.
        timer.Interval = TimeSpan.FromMilliseconds(33);
        timer.IsRepeating = true;
        timer.Tick += (_, _) =>
        {
            var at = Now;
            // Looping over a copy lets a surface add or remove itself during Frame without
            // breaking the enumeration. Every surface is checked against the same timestamp.
            foreach (var m in moving.ToList()) if (m.WantsFrame(at)) m.Frame();
        };
        timer.Start();
    }

    public static void Remove(IMoving m)
    {
        moving.Remove(m);
        // The timer is stopped and dropped with the last surface, so the next Add creates a fresh
        // one on the current thread's dispatcher.
        if (moving.Count == 0) { timer?.Stop(); timer = null; }
    }
}
