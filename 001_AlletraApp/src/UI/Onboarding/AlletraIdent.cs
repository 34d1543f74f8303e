/*
 * Plays a timed, roughly three-second brand animation drawn frame by frame onto a StageView, and
 * reports the end through a callback. PlayOnce checks a per-key settings flag and reduce motion,
 * then opens a fixed 760×580 window that hosts the control. When the animation ends, the callback
 * records the flag and closes the window. The end comes from whichever arrives first: Watch's
 * wall-clock timeout, a tap, or Escape. Finish turns these into a single call, and after it Draw
 * renders only the final frame.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Numerics;
using Windows.Foundation;

namespace Alletra.App.UI.Onboarding;

/// <summary>
/// First‑run identity animation. The mark converges, pulses once with a ring,
/// the wordmark slides out beside it, then the stage fades open.
/// A tap or Escape skips straight to the end.
/// </summary>
internal sealed class AlletraIdent : Grid
{
    /// <summary>
    /// Timeline in seconds, compared against the stage's t: the mark converges over 0.15–1.05, the
    /// pulse and ring start at 1.10, the wordmark expands over 1.35–1.95, and the stage fades open
    /// over 2.45–3.00.
    /// </summary>
    private const double ConvergeA = 0.15, ConvergeB = 1.05;
    private const double Click = 1.10;            // pulse and ring start
    private const double WordA = 1.35, WordB = 1.95;
    private const double OpenA = 2.45, OpenB = 3.00;
    /// <summary>
    /// Hard stop, used both for Watch's timeout and as the frozen time of the final frame.
    /// </summary>
    private const double End = 3.05;

    /// <summary>When ALLETRA_IDENT_ALWAYS is set the ident replays every time and records no state.</summary>
    private static readonly bool Always = Environment.GetEnvironmentVariable("ALLETRA_IDENT_ALWAYS") is { Length: > 0 };

    /// <summary>
    /// Always overrides both the stored flag and reduce motion, so a set variable forces playback
    /// even with animations turned off.
    /// </summary>
    public static bool ShouldPlay(string key) =>
        Always || (!Settings.Get<bool>("ident." + key, false) && !Kit.ReduceMotion);

    public static void MarkPlayed(string key)
    {
        // Skipping the write keeps replays repeatable under ALLETRA_IDENT_ALWAYS.
        if (Always)
        {
            return;
        }

        Settings.Set("ident." + key, true);
    }

    /// <summary>Plays the ident once in a window of its own over what is on screen, while ShouldPlay allows it.</summary>
    public static void PlayOnce(string key)
    {
        if (!ShouldPlay(key)) return;
        var window = Theme.Windowing.Create("Alletra", 760, 580, 760, 580, resizable: false);
        // The flag is written only from the completion callback, just before the window closes.
        window.Content = new AlletraIdent(() => { MarkPlayed(key); window.Close(); });
        Theme.Windowing.BringToFront(window);
    }

    private readonly Action finished;
    private readonly StageView stage;
    private bool done;

    public AlletraIdent(Action finished)
    {
        this.finished = finished;
        Background = Mono.Canvas;
        stage = new StageView(Draw, 60);
        Children.Add(stage);
        // IsTabStop and the programmatic focus on Loaded let the grid receive the KeyDown that
        // carries Escape.
        IsTabStop = true;
        Tapped += (_, _) => Finish();
        KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                e.Handled = true;
                Finish();
            }
        };
        Loaded += (_, _) => Focus(FocusState.Programmatic);
        // The timeout starts once the stage has loaded, not at construction.
        stage.Loaded += (_, _) => Watch();
    }

    private async Task Watch()
    {
        var started = DateTime.UtcNow;
        // Polls every 50 ms against wall-clock time rather than the stage's clock, so it ends
        // after End seconds even if frames stall; a tap or Escape sets done and ends the loop
        // early.
        while (!done && (DateTime.UtcNow - started).TotalSeconds < End)
        {
            await Task.Delay(50);
        }

        Finish();
    }

    private void Finish()
    {
        // Tap, Escape and the timeout can all arrive; done makes the callback run at most once.
        if (done)
        {
            return;
        }

        done = true;
        stage.Paused = true;
        finished();
    }

    // ----- layers -----

    private void Draw(CanvasDrawingSession ds, float width, float height, double t)
    {
        // After Finish, every frame is drawn at End, the fully opened state, instead of wherever
        // the animation had reached.
        if (done)
        {
            t = End;
        }

        var open = Kit.InOut(Kit.Seg(t, OpenA, OpenB));
        // Black backdrop whose alpha falls from 1 to 0 as the stage opens.
        ds.FillRectangle(new Rect(0, 0, width, height), Kit.Gray(0, 1 - open));
        // Sizes follow the smaller side: in a 760×580 area d is 116, the mark span 63.8 and the
        // word span 295.8.
        float d = Math.Min(width, height) * 0.2f;
        float markSize = d * 0.55f;

        double expand = Kit.OutExpo(Kit.Seg(t, WordA, WordB));
        float word = d * 2.55f;
        // At expand 0 the mark is centred, at left = 380 in that example. At expand 1 it moves
        // left by half of mark plus word, 179.8, to 200.2, so the mark and word sit centred
        // together.
        float left = width / 2 - (markSize + word) / 2 * (float)expand;

        var frame = new Rect(left - d / 2, height / 2 - d / 2, d, d);
        float letters = (float)(1 - open);
        // While the stage opens, everything scales up to 1.06 about the centre and fades out
        // through the layer opacity.
        float push = (float)(1 + 0.06 * open);
        var incoming = ds.Transform;
        ds.Transform = Matrix3x2.CreateScale(push, push, new Vector2(width / 2, height / 2)) * incoming;
        using (ds.CreateLayer(letters))
        {
            // The pulse ramps up over 0.06 s after Click and decays to zero by 0.18 s. At
            // Click+0.06 it is 1 × (1 − 0.333) = 0.667, giving a recoil scale of 0.96.
            double pulse = t > Click ? Math.Max(0, 1 - (t - Click) / 0.18) * Math.Min(1, (t - Click) / 0.06) : 0;
            float recoil = (float)(1 - 0.06 * pulse);
            var centre = new Vector2((float)frame.X + d / 2, (float)frame.Y + d / 2);
            // The recoil applies only to the logo; restoring the saved transform right after
            // leaves the ring and wordmark unscaled.
            var scaled = ds.Transform;
            ds.Transform = Matrix3x2.CreateScale(recoil, recoil, centre) * scaled;
            AlletraLogo.Draw(ds, frame, Colors.White, Colors.Black,
                Kit.Seg(t, ConvergeA, ConvergeB), 1);
            ds.Transform = scaled;

            // AlletraLogo.Focus is taken as a fraction of the frame, which places the ring's
            // centre inside the mark.
            var anchor = new Vector2(
                (float)frame.X + AlletraLogo.Focus.X * d, (float)frame.Y + AlletraLogo.Focus.Y * d);
            // The ring grows and fades over 0.7 s after Click; it is skipped at both ends of that
            // span.
            double succeed = Math.Clamp((t - Click) / 0.7, 0, 1);
            if (succeed > 0 && succeed < 1)
            {
                ds.DrawCircle(anchor, (float)(d * (0.1 + 1.4 * Kit.OutExpo(succeed))),
                    Kit.A(Colors.White, (1 - succeed) * 0.7), 2);
            }

            if (expand > 0)
            {
                const float scale = 0.35f, gap = 0.07f;
                float kerning = -d * 0.035f;
                using var format = new CanvasTextFormat
                {
                    FontFamily = "Segoe UI Variable Display",
                    FontSize = d * 0.98f,
                    FontWeight = FontWeights.Medium,
                    VerticalAlignment = CanvasVerticalAlignment.Top,
                    WordWrapping = CanvasWordWrapping.NoWrap,
                };
                using var layout = new CanvasTextLayout(ds, "alletra", format, 4000, d * 2);
                layout.SetCharacterSpacing(0, 5, 0, kerning, 0);

                // The layer clips to everything right of the mark plus a gap. The text starts 0.6d
                // left of that edge and slides right as expand rises, so it seems to emerge from
                // behind the clip line.
                float right = (float)frame.Right + d * (scale + gap);
                using (ds.CreateLayer((float)expand, new Rect(right, 0, width, height)))
                {
                    ds.DrawTextLayout(layout,
                        right - d * 0.6f * (1 - (float)expand),
                        height / 2 + d * 0.02f - d * 0.62f,
                        Colors.White);
                }
            }
        }

        // Restores the caller's transform, which undoes the push scale.
        ds.Transform = incoming;
    }
}
