using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace Alletra.App.UI.Onboarding;

/// Beat 1: a claim, and the product demonstrating itself in miniature.
internal sealed class WelcomePage : Grid
{
    public WelcomePage()
    {
        var title = Kit.T("Welcome to Alletra", 36, Alletra.App.Theme.UI.Bold);
        title.Margin = new(0, 34, 0, 0);
        var lead = Kit.T("Screen recordings that look edited — because they are.", 16, null, Mono.Secondary);
        lead.Margin = new(0, 10, 0, 0);
        var promise = Kit.T("Smooth cursor, automatic zooms and beautiful framing, the moment you stop.", 13, null, Mono.Tertiary);
        promise.Margin = new(0, 4, 0, 0);
        foreach (var line in new[] { title, lead, promise })
        {
            line.TextAlignment = TextAlignment.Center;
            line.HorizontalAlignment = HorizontalAlignment.Center;
            line.TextWrapping = TextWrapping.Wrap;
        }

        // The mark converges once, then stops animating.
        var mark = new BrandMark { HorizontalAlignment = HorizontalAlignment.Center };

        var stack = Alletra.App.Theme.UI.VStack(0, Kit.Rise(mark, 0), Kit.Rise(title, 1), Kit.Rise(lead, 2), Kit.Rise(promise, 3));
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.Margin = new(60, 20, 60, 0);
        Children.Add(stack);
    }
}

/// One settle, drawn once: on a dark rounded tile the ray fan completes its sweep,
/// the focus dot finishes it, and a ring spreads from the focus point. It then stops
/// rendering entirely (Paused); with reduced motion it shows the finished frame only.
internal sealed class BrandMark : Grid
{
    private readonly StageView stage;
    private bool settled;

    public BrandMark()
    {
        Width = 200;
        Height = 200;
        IsHitTestVisible = false;
        stage = new StageView(Paint, fps: 60);
        stage.Tick = _ =>
        {
            // Pausing waits for a second tick past 2.2 s, so one more frame is drawn after settled
            // is set and the finished image is on screen before rendering stops.
            if (stage.Clock > 2.2 && !Kit.ReduceMotion)
            {
                if (settled) stage.Paused = true;
                settled = true;
            }
        };
        Children.Add(stage);
        // With reduced motion the timer never invalidates, so only the initial draw happens, and
        // Paint shows the finished frame.
        if (Kit.ReduceMotion) { stage.Fps = 0; stage.Paused = true; }
        // The mark is decorative; Raw keeps it out of the control and content views of the
        // accessibility tree.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(this,
            Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    private void Paint(Microsoft.Graphics.Canvas.CanvasDrawingSession ds, float w, float h, double clock)
    {
        // A settled mark keeps drawing its own finished frame rather than blanking.
        double t = settled || Kit.ReduceMotion ? 10 : clock;
        var s = 116f;
        // The 116 px tile is centred in the 200 px control, leaving margin for the 30 px shadow.
        var rect = new Windows.Foundation.Rect((w - s) / 2, (h - s) / 2, s, s);
        Kit.Shadow(ds, rect, 30, 30, 14, 0.08, Microsoft.UI.Colors.White);
        Kit.Round(ds, rect, 30, Kit.Gray(0.03));
        Kit.Stroke(ds, new Windows.Foundation.Rect(rect.X + 0.5, rect.Y + 0.5, rect.Width - 1, rect.Height - 1), 29.5, Kit.A(Microsoft.UI.Colors.White, 0.12));

        // The fan sweeps into place between 0.15s and 1.05s; from 1.1s a ring spreads
        // out from the focus point and fades.
        var natural = new Windows.Foundation.Rect((w - 70) / 2, (h - 70) / 2, 70, 70);
        // converge runs from 0 at 0.15 s to 1 at 1.05 s, e.g. 0.5 at 0.6 s.
        AlletraLogo.Draw(ds, natural, Microsoft.UI.Colors.White, Kit.Gray(0.03),
            converge: Math.Min(1, Math.Max(0, (t - 0.15) / 0.9)), dot: 1);
        // The ring lives from 1.1 s to 1.8 s; the bounds exclude both ends, so nothing is drawn at
        // zero alpha or zero radius.
        double claim = (t - 1.1) / 0.7;
        if (claim is > 0 and < 1)
        {
            // This repeats AlletraLogo's focus calculation for the 70 px mark so the ring is
            // centred on the dot.
            var focus = new System.Numerics.Vector2((float)natural.X + AlletraLogo.Focus.X * 70f,
                (float)natural.Y + AlletraLogo.Focus.Y * 70f);
            // The radius grows from 0.08 to 0.78 of the mark, about 5.6 to 54.6 px, while alpha
            // fades from 0.8 toward 0.
            ds.DrawCircle(focus, (float)(70 * (0.08 + 0.7 * Kit.OutCubic(claim))), Kit.A(Microsoft.UI.Colors.White, (1 - claim) * 0.8), 1.5f);
        }
    }
}
