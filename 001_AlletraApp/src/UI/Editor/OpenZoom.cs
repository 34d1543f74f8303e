/*
 * Plays a zoom from a card's on-screen rectangle to the destination window rectangle, and calls
 * the supplied callback once the real window should take over. A HUD window is placed over the
 * target and filled with the thumbnail. Once the HUD is shown, the image's visual starts scaled,
 * offset and clipped to match the card, then all three animate to the full window. Batch
 * completion, an animation exception and a fallback timer all lead into one guarded landing step.
 * That step fires the callback, then fades and closes the HUD.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI.Text;

namespace Alletra.App.UI.Editor;

/// <summary>
/// Open transition: the clicked card's screenshot grows to the library window from where it sits, then the library
/// reveals. Composition offset/scale/clip on a DWM-framed HUD, while the real window is still off screen.
/// </summary>
internal static class OpenZoom
{
    public static void Play(Rect fromPx, string thumbnail, RectInt32 target, double dpi, Action landed)
    {
        // Any skip condition, including a source under 8 pixels on either side, hands over at once
        // and creates no window.
        if (Theme.WindowEntrance.Reduced || thumbnail == null || !File.Exists(thumbnail)
            || fromPx.Width < 8 || fromPx.Height < 8)
        { landed(); return; }

        Window overlay;
        try
        {
            // The HUD is sized in DIPs, while Place positions it with the raw pixel rect; any
            // failure here also lands straight away.
            overlay = Theme.Windowing.Hud(target.Width / dpi, target.Height / dpi, false, false);
            Recorder.HudChrome.Place(overlay, target.X, target.Y, target.Width, target.Height);
        }
        catch (Exception) { landed(); return; }

        var w = target.Width / dpi;
        var h = target.Height / dpi;
        // The source rect over the (screen-sized) destination: centre and size, in DIPs.
        var cw = fromPx.Width / dpi;
        var ch = fromPx.Height / dpi;
        // This is the card centre relative to the target's top-left: a 320-DIP-wide card at pixel
        // x 500, over a target at x 100 with dpi 1, gives cx = 400 + 160 = 560.
        var cx = (fromPx.X - target.X) / dpi + cw / 2;
        var cy = (fromPx.Y - target.Y) / dpi + ch / 2;
        // The image covers the whole target at full size, and its decode width is capped at the
        // smaller of 2000 pixels and the target width.
        var picture = new Image
        {
            Width = w, Height = h, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(thumbnail))
            { DecodePixelWidth = Math.Min(2000, target.Width) }
        };
        var root = new Grid { Background = Theme.Tokens.Clear };
        root.Children.Add(picture);
        overlay.Content = root;
        // Timings are written to the crash log only when ALLETRA_TRACE is exactly "1".
        var trace = Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1";
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var finished = false;
        // Land can be reached from batch completion, the catch below and the safety timer; the
        // finished flag lets the first arrival win, so the callback runs and the HUD closes only
        // once.
        void Land()
        {
            if (finished) return;
            finished = true;
            if (trace) CrashLog.Write("zoom", null, $"landed after {clock.ElapsedMilliseconds} ms");
            landed();
            // The callback runs before the fade, so the real window can appear underneath while
            // the HUD fades over 0.2 seconds and then closes, with close errors swallowed.
            Recorder.HudChrome.FadeOut(overlay, 0.2, () => { try { overlay.Close(); } catch { } });
        }
        Recorder.HudChrome.Show(overlay, false, () =>
        {
            if (trace) CrashLog.Write("zoom", null, $"started {clock.ElapsedMilliseconds} ms after show");
            try
            {
                var compositor = Theme.Motion.Compositor;
                var visual = ElementCompositionPreview.GetElementVisual(picture);
                // The uniform scale is chosen so the scaled image covers the card on both axes: a
                // 1600×1000 target and a 320×180 card give max(0.2, 0.18) = 0.2.
                var scale = (float) Math.Max(cw / w, ch / h);
                // Scaling about the image centre lets Offset alone move that centre onto the card
                // centre.
                visual.CenterPoint = new System.Numerics.Vector3((float) w / 2, (float) h / 2, 0);
                visual.Scale = new System.Numerics.Vector3(scale, scale, 1);
                visual.Offset = new System.Numerics.Vector3((float)(cx - w / 2), (float)(cy - h / 2), 0);
                // The clip works in the visual's unscaled space, so the card size divided by the
                // scale gives the visible part. With the numbers above that is 1600×900, trimmed
                // 50 units at top and bottom, which scales back to exactly 320×180.
                var visibleWidth = (float) (cw / scale);
                var visibleHeight = (float) (ch / scale);
                var clip = compositor.CreateRectangleClip();
                clip.Left = ((float) w - visibleWidth) / 2;
                clip.Right = clip.Left + visibleWidth;
                clip.Top = ((float) h - visibleHeight) / 2;
                clip.Bottom = clip.Top + visibleHeight;
                // The radius is in local units and shrinks on screen with the scale: at 0.2 it is
                // 24/1.2 = 20 local units, or 4 DIPs on screen. It is not animated, so the same
                // local radius remains at full size.
                clip.TopLeftRadius = clip.TopRightRadius = clip.BottomLeftRadius = clip.BottomRightRadius =
                                        new System.Numerics.Vector2(24f / (scale + 1), 24f / (scale + 1));
                visual.Clip = clip;

                var curve = compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.2f, 0.9f), new System.Numerics.Vector2(0.2f, 1));
                var span = TimeSpan.FromSeconds(0.22);
                // The scoped batch groups the scale, offset and four clip-edge animations, so
                // Completed fires once for all of them.
                var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
                var scaleAnim = compositor.CreateVector3KeyFrameAnimation();
                scaleAnim.InsertKeyFrame(1, System.Numerics.Vector3.One, curve);
                scaleAnim.Duration = span;
                visual.StartAnimation("Scale", scaleAnim);
                var offsetAnim = compositor.CreateVector3KeyFrameAnimation();
                offsetAnim.InsertKeyFrame(1, System.Numerics.Vector3.Zero, curve);
                offsetAnim.Duration = span;
                visual.StartAnimation("Offset", offsetAnim);
                // Each edge uses the same 0.22-second curve as scale and offset, so the clip stays
                // in step with the zoom.
                CompositionAnimation Edge(float to) { var a = compositor.CreateScalarKeyFrameAnimation(); a.InsertKeyFrame(1, to, curve); a.Duration = span; return a; }
                clip.StartAnimation("Left", Edge(0));
                clip.StartAnimation("Top", Edge(0));
                clip.StartAnimation("Right", Edge((float) w));
                clip.StartAnimation("Bottom", Edge((float) h));
                batch.End();
                batch.Completed += (_, _) => Land();
            }
            catch (Exception ex) { CrashLog.Write("open zoom", ex, "card zoom"); Land(); }
        });

        // This is the fallback if the batch never completes or the show callback never runs: after
        // 1.6 seconds Land runs anyway, and if it already ran the finished flag makes this call do
        // nothing.
        var safety = UiTimers.CreateWeakTimer(overlay.DispatcherQueue);
        safety.Interval = TimeSpan.FromSeconds(1.6);
        safety.IsRepeating = false;
        safety.Tick += (_, _) => Land();
        safety.Start();
    }
}
