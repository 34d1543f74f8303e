/*
 * Mirrors the Director's state from the editor model onto the stage as overlays that let input
 * pass through. A living border and a phase pill show while the copilot works, and a single light
 * sweep plays when a new sweep id arrives. Update reads the model's copilot on load and on every
 * DirectorChanged event. Show fades each overlay in or out, and collapses it once a fade-out has
 * finished.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Director;
using UI = Alletra.App.Theme.UI;

/// <summary>What the Director is doing, shown over the stage: a living border while it works, a sweep of light when
/// analysis lands, and a pill naming the current phase.</summary>
internal sealed class DirectorStage : Grid
{
    private readonly EditorModel model;
    /// <summary>
    /// The margin of -2 lets the border sit just outside the stage's edges; it starts collapsed and
    /// transparent so Show can fade it in.
    /// </summary>
    private readonly LivingBorder border = new(10, 3, 16, 3.2)
        { Margin = new Thickness(-2), Opacity = 0, Visibility = Visibility.Collapsed };
    private readonly Border pill;
    private readonly TextBlock phase = UI.Text("", 12.5, UI.Medium, Tokens.White);
    private readonly Border flash = new() { CornerRadius = new CornerRadius(10), Opacity = 0, Background = new LinearGradientBrush
    {
        StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops =
        {
            new GradientStop { Color = Windows.UI.Color.FromArgb(0, 255, 255, 255), Offset = 0 },
            new GradientStop { Color = Windows.UI.Color.FromArgb(56, 255, 255, 255), Offset = 0.5 },
            new GradientStop { Color = Windows.UI.Color.FromArgb(0, 255, 255, 255), Offset = 1 },
        },
    } };
    /// <summary>
    /// Id of the last sweep flashed, so a sweep flashes once however many times Update runs while
    /// it is current.
    /// </summary>
    private Guid lastSweep;
    private string? shown;

    public DirectorStage(EditorModel model)
    {
        this.model = model;
        // The overlays never take taps or clicks, so the stage beneath stays usable.
        IsHitTestVisible = false;

        Grid stamp = UI.Row(new DirectorMark(CoachMood.Counting, live: true, size: 20), phase, 8);
        this.pill = new()
        {
            Padding = new Thickness(14, 6, 14, 6), CornerRadius = new CornerRadius(18),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 0, 0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(214, 14, 16, 24)),
            BorderThickness = new Thickness(1), BorderBrush = DirectorLook.BlueBrush,
            Child = stamp, Opacity = 0, Visibility = Visibility.Collapsed,
        };
        phase.TextTrimming = TextTrimming.CharacterEllipsis;
        phase.MaxWidth = 420;

        Children.Add(border);
        Children.Add(flash);
        Children.Add(pill);

        // The model event is tied to the element's time in the tree, and the immediate Update
        // catches up on anything that changed while it was away.
        Loaded += (_, _) => { model.DirectorChanged += Update; Update(); };
        Unloaded += (_, _) => model.DirectorChanged -= Update;
    }

    private void Update()
    {
        Copilot copilot = model.Copilot;
        bool working = copilot.Working;
        Show(border, working);
        Show(pill, working && copilot.Phase != null);

        // The text is only reassigned when the phase changes; a null phase keeps the last text,
        // but the pill is hidden then anyway.
        if (copilot.Phase is { } now && now != shown)
        {
            shown = now;
            phase.Text = now;
        }

        if (copilot.Sweep is (_, var id) && id != lastSweep)
        {
            lastSweep = id;
            flash.Opacity = 1;
            Motion.Fade(flash, 0, 0.8, 0.2);
        }
    }

    private static void Show(FrameworkElement e, bool on)
    {
        if (on)
        {
            // Already fully shown: skip, so repeated Updates don't restart the fade.
            if (e.Visibility == Visibility.Visible && e.Opacity > 0.99) return;
            e.Visibility = Visibility.Visible;
            Motion.Fade(e, 1, 0.15);
            return;
        }
        if (e.Visibility != Visibility.Visible) return;
        Motion.Fade(e, 0, 0.3);
        // Collapse after the 0.3 s fade, with a little slack; if the element was faded back in
        // meanwhile, its opacity is up and it stays visible.
        e.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, async () =>
        {
            await System.Threading.Tasks.Task.Delay(330);
            if (e.Opacity < 0.05) e.Visibility = Visibility.Collapsed;
        });
    }
}
