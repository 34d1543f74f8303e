/*
 * Builds the reusable pieces of the onboarding UI: themed text blocks, a staggered entrance for
 * elements as they load, and dispatcher timers kept referenced while pending. It also provides
 * three button styles that share hover tinting, press feedback and a tap marked handled. Motion
 * respects a reduce-motion switch read from the system animation setting or an environment
 * variable. Each button owns its fill brush so hover and state changes can retint it in place, and
 * PrimaryButton sends every visual change through one Paint method driven by its hover and enabled
 * flags.
 */
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.DirectX;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Colors = Microsoft.UI.Colors;

namespace Alletra.App.UI.Onboarding;

/// <summary>
/// Shared onboarding helpers: themed text, entrance motion, timers and buttons.
/// </summary>
internal static partial class Kit
{
    private static readonly UISettings uiSettings = new();

    /// <summary>
    /// Holds each pending timer so it stays referenced until it fires or stops; After and Every add
    /// and remove the entries.
    /// </summary>
    private static readonly HashSet<UiTimer> live = new();

    public static double? TestClock;

    /// <summary>True when animations are off system‑wide or ALLETRA_REDUCE_MOTION is set.</summary>
    public static bool ReduceMotion => !uiSettings.AnimationsEnabled
        || Environment.GetEnvironmentVariable("ALLETRA_REDUCE_MOTION") is { Length: > 0 };

    /// <summary>One themed text block.</summary>
    public static TextBlock T(string text, double size, FontWeight? weight = null,
        Brush brush = null, bool wrap = false)
    {
        // Falls back to the main text brush when no brush is given.
        var label = Theme.UI.Text(text, size, weight, brush ?? Mono.Text);
        if (wrap)
        {
            label.TextWrapping = TextWrapping.Wrap;
        }

        return label;
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other name gives normal weight.
    /// </summary>
    public static FontWeight Weight(string name) => name switch
    {
        "heavy" => FontWeights.ExtraBold,
        "bold" => FontWeights.Bold,
        "semibold" => FontWeights.SemiBold,
        "medium" => FontWeights.Medium,
        _ => FontWeights.Normal,
    };

    /// <summary>
    /// Hides the element at once and animates it in on its first Loaded. The delay steps 10 ms per
    /// order and caps at 50 ms, so order 3 waits 0.03 s and order 8 waits 0.05 s.
    /// </summary>
    public static T Rise<T>(T element, int order) where T : FrameworkElement
    {
        element.Opacity = 0;
        RoutedEventHandler onLoaded = null;
        onLoaded = (_, _) =>
        {
            // Unsubscribing first means a later reload of the element does not replay the
            // entrance.
            element.Loaded -= onLoaded;
            double delay = Math.Min(order * 0.01, 0.05);
            // With reduce motion on, a short 0.08 s fade replaces the upward slide.
            if (ReduceMotion)
            {
                Motion.Fade(element, 1, 0.08, delay);
            }
            else
            {
                Motion.Enter(element, new Vector3(0, 4, 0), 0.5, 0.86, delay);
            }
        };
        element.Loaded += onLoaded;
        return element;
    }

    /// <summary>A one‑shot dispatcher timer, held until it fires.</summary>
    public static void After(Microsoft.UI.Dispatching.DispatcherQueue queue,
        double milliseconds, Action action)
    {
        var timer = UiTimers.CreateWeakTimer(queue);
        // Intervals below 1 ms are raised to 1 ms.
        timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, milliseconds));
        timer.IsRepeating = false;
        live.Add(timer);
        timer.Tick += (_, _) =>
        {
            // The timer leaves the set before the action runs, so it is released even if the
            // action throws.
            live.Remove(timer);
            action();
        };
        timer.Start();
    }

    /// <summary>Repeating cadence that stops itself and releases once the tick returns false.</summary>
    public static void Every(Microsoft.UI.Dispatching.DispatcherQueue queue, double milliseconds, Func<bool> tick)
    {
        var timer = UiTimers.CreateWeakTimer(queue);
        timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, milliseconds));
        timer.IsRepeating = true;
        live.Add(timer);
        timer.Tick += (_, _) =>
        {
            // The cadence keeps running while tick returns true; a false return stops the timer
            // and releases it.
            if (!tick())
            {
                timer.Stop();
                live.Remove(timer);
            }
        };
        timer.Start();
    }

    /// <summary>A quiet, secondary text button.</summary>
    public static HandBorder QuietButton(string title, Action tap)
    {
        var label = T(title, 13, Theme.UI.Medium, Mono.Secondary);
        label.VerticalAlignment = VerticalAlignment.Center;
        // A fully transparent white fill, rather than no fill, gives the hover tint a brush to
        // animate.
        var fill = new SolidColorBrush(Tokens.WithAlpha(Colors.White, 0));
        var row = new HandBorder
        {
            Height = 38,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(10),
            Background = fill,
            Child = label,
        };
        Motion.Hover(row, () =>
        {
            label.Foreground = Mono.Text;
            Motion.Tint(fill, Tokens.WithAlpha(Colors.White, 0.06), 0.12);
        }, () =>
        {
            label.Foreground = Mono.Secondary;
            Motion.Tint(fill, Tokens.WithAlpha(Colors.White, 0), 0.12);
        });
        Motion.Pressable(row, 0.97);
        // Marking the tap handled keeps it from bubbling to parents that also react to taps.
        row.Tapped += (_, e) =>
        {
            e.Handled = true;
            tap();
        };
        return row;
    }

    /// <summary>
    /// The compact button used inside choice and intent cards; it owns that
    /// action instead of leaving a row of labels competing with the cards.
    /// </summary>
    public static HandBorder CardButton(string title, bool prominent, Action tap)
    {
        var label = T(title, 12.5, Theme.UI.Semibold, prominent ? Mono.Text : Mono.Text);
        label.VerticalAlignment = VerticalAlignment.Center;
        // Prominent buttons fill with the accent and hover to a lighter blue; the others use a
        // faint white that roughly doubles on hover.
        var fill = new SolidColorBrush(prominent
            ? Tokens.Accent : Tokens.WithAlpha(Colors.White, 0.055));
        var row = new HandBorder
        {
            Height = 28,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(8),
            Background = fill,
            Child = label,
        };
        Motion.Hover(row,
            () => Motion.Tint(fill, prominent
                ? Tokens.Hex(0x4a98ff) : Tokens.WithAlpha(Colors.White, 0.10), 0.12),
            () => Motion.Tint(fill, prominent
                ? Tokens.Accent : Tokens.WithAlpha(Colors.White, 0.055), 0.12));
        Motion.Pressable(row, 0.95);
        row.Tapped += (_, e) =>
        {
            e.Handled = true;
            tap();
        };
        return row;
    }

    /// <summary>
    /// One themed primary action: accent rounded fill with a theme shadow, lifted
    /// further on hover, with the same press feedback as the cards.
    /// </summary>
    public sealed class PrimaryButton : ChildGrid
    {
        private readonly TextBlock label = Kit.T("", 13.5, Theme.UI.Semibold);
        private readonly SolidColorBrush fill = new(Tokens.Accent);
        private bool hover;
        private bool enabled = true;

        public event Action Invoked;

        public PrimaryButton()
        {
            Height = 38;
            CornerRadius = new CornerRadius(10);
            Padding = new Thickness(22, 0, 22, 0);
            Background = fill;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            Child = label;
            Shadow = new ThemeShadow();
            Translation = new Vector3(0, 0, 4);
            Motion.Hover(this, () =>
            {
                hover = true;
                Paint();
            }, () =>
            {
                hover = false;
                Paint();
            });
            Motion.Pressable(this, 0.97);
            // Taps are consumed even when the button is disabled, but Invoked fires only while it
            // is enabled.
            Tapped += (_, e) =>
            {
                e.Handled = true;
                if (enabled)
                {
                    Invoked?.Invoke();
                }
            };
            ProtectedCursor = SharedCursors.Hand;
            Paint();
        }

        public string Title
        {
            get => label.Text;
            set
            {
                // Setting the same text does nothing; new text fades in from invisible over 0.18
                // s.
                if (label.Text == value)
                {
                    return;
                }

                label.Text = value;
                label.Opacity = 0;
                Motion.Fade(label, 1, 0.18);
            }
        }

        public bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                Paint();
            }
        }

        /// <summary>
        /// Sole place the button's look is set. Enabled and idle is the accent at elevation 6, and
        /// hover is a lighter blue at 12. Disabled is the accent at 35% alpha, with dimmed text and
        /// no elevation.
        /// </summary>
        private void Paint()
        {
            fill.Color = enabled
                ? (hover ? Tokens.Hex(0x4a98ff) : Tokens.Accent)
                : Tokens.WithAlpha(Tokens.Accent, 0.35);
            label.Foreground = enabled ? Mono.Text : Tokens.WhiteAt(0.55);
            Translation = new Vector3(0, 0, enabled
                ? (hover ? 12 : 6) : 0);
        }
    }
}
