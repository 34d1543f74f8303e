using System.Numerics;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Director;
using UI = Alletra.App.Theme.UI;

/// <summary>Director's voice in a bubble. Text is typed onto the screen when shown, the mark talks while it lands,
/// and the actions fade in after.</summary>
internal sealed class DirectorSays : Grid
{
    private readonly DirectorMark mark;
    private readonly TextBlock text;
    private readonly UIElement? actions;
    private UiTimer? timer;
    private readonly string full;

    public DirectorSays(CoachMood mood, string words, double size, UIElement? actions = null, bool growWithText = false)
    {
        full = words;
        this.actions = actions;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnSpacing = 8;

        // Vertically centred beside the bubble.
        mark = new DirectorMark(mood, live: true, size: size) { VerticalAlignment = VerticalAlignment.Center, Talking = true };
        Children.Add(mark);

        // An invisible copy of the full text reserves its size; the words are typed into a second block over it.
        TextBlock reserve = DirectorPanelText(words);
        reserve.Opacity = 0;
        // growWithText reserves nothing: the bubble grows with the typed words.
        if (growWithText) reserve.Height = 0;
        text = DirectorPanelText("");

        Grid column = new();
        column.Children.Add(reserve);
        column.Children.Add(text);

        StackPanel col = UI.VStack(9, column);
        if (actions != null)
        {
            actions.Opacity = 0;
            // Collapsed until they arrive, so a growing bubble doesn't hold room for them.
            if (growWithText) actions.Visibility = Visibility.Collapsed;
            col.Children.Add(actions);
        }

        Border panel = new()
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(14, 14, 14, 4),
            Child = col,
            Background = new SolidColorBrush(Tokens.IsDark ? Windows.UI.Color.FromArgb(240, 22, 24, 32) : Windows.UI.Color.FromArgb(250, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(90, 41, 133, 255)),
            BorderThickness = new Thickness(1),
            Shadow = new ThemeShadow(),                   // lift the bubble off the picture
            Translation = new Vector3(0, 0, 18),          // raised so the shadow shows
        };
        Grid.SetColumn(panel, 1);
        Children.Add(panel);

        // Typing starts on Loaded, so a bubble built but never shown never starts its timer.
        Loaded += (_, _) => Type();
        // Stop typing once the bubble goes away.
        Unloaded += (_, _) => timer?.Stop();
    }

    private static TextBlock DirectorPanelText(string s)
    {
        TextBlock t = UI.Text(s, 12.5, null, null);
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    private void Type()
    {
        // Reduced motion states the line outright and the mark stops being lively, instead of typing
        // a sentence at the viewer one slow keystroke at a time.
        if (DirectorClock.Reduced) { text.Text = full; Done(); return; }

        int shown = 0;
        // About 70 ticks in all: e.g. 350 characters give a step of 5, 22 ms apart, about 1.5 s;
        // anything under 140 characters types one per tick.
        int step = Math.Max(1, full.Length / 70);     // a long sentence types faster than a short one
        timer = UiTimers.CreateWeakTimer(DispatcherQueue);
        timer.Interval = TimeSpan.FromMilliseconds(22);
        timer.IsRepeating = true;
        timer.Tick += (_, _) =>
        {
            // Clamped so the last step never slices past the end of the text; an empty string
            // finishes on the first tick.
            shown = Math.Min(full.Length, shown + step);
            text.Text = full[..shown];
            if (shown < full.Length) return;
            timer.Stop();
            Done();
        };
        timer.Start();
    }

    /// Typing finished: the mark settles, and only now do the actions arrive — they belong to the
    /// sentence, so they wait for it to be said rather than appearing above it.
    private void Done()
    {
        mark.Talking = false;
        if (actions == null) return;
        // Only a collapsed set, from growWithText, gets the rise-in; the others were laid out
        // already and just fade.
        if (actions.Visibility == Visibility.Collapsed) { actions.Visibility = Visibility.Visible; Motion.Enter((FrameworkElement)actions, new Vector3(0, 6, 0), 0.35, 0.85, 0, 1); }
        Motion.Fade((FrameworkElement)actions, 1, 0.25);
    }
}
