/*
 * Draws an image, video or motion-frame overlay into its box. It takes the frame from
 * motionFrames, the per-clip video reader or the image cache, and draws an optional drop shadow.
 * The frame is turned by whole quarter turns, scaled to cover the box, and clipped to a rounded
 * rectangle, all inside DrawAnimated with the clip's enter and exit transforms.
 */
using Alletra.App.Render.Motion;
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace Alletra.App.Render;

internal sealed partial class OverlayPainter
{
    void DrawMediaOverlay(CanvasDrawingSession ds, Alletra.Core.OverlayPlan op, Alletra.Core.MediaSource media, Alletra.Core.FramePlan plan)
    {
        var clip = op.Clip;
        // The AI motion folder takes precedence over video, and video over a still image. A
        // missing frame from any source means nothing is drawn.
        var frame = media.AiFolder is { } motion
            ? motionFrames.Get(Path.Combine(projectFolder, motion), op.LocalTime, (int)plan.Width)
            : media.IsVideo
                ? OverlayVideoFrame(clip, media, op.LocalTime)
                : OverlayImage(media.File);
        if (frame is null) return;

        var box = ToRect(op.Box);
        var unit = Math.Min(plan.Width, plan.Height);
        var fullscreen = media.Placement == Alletra.Core.MediaPlacement.Fullscreen;
        // Fullscreen is square-cornered, Bleed uses the plan's radius, and every other placement
        // scales its own corner by the shorter frame side.
        var radius = fullscreen ? 0
            : media.Placement == Alletra.Core.MediaPlacement.Bleed ? plan.Radius
            : media.Corner * unit;

        DrawAnimated(ds, box, op.Enter, op.Exit, Alletra.Core.LoopTransform.Identity, d =>
        {
            // The shadow comes from a black rounded rect at up to 60% alpha times Shadow, dropped
            // 1.2% of unit. Fullscreen media gets none.
            if (!fullscreen && media.Shadow > 0)
            {
                using (var press = new CanvasCommandList(d))
                {
                    using (var session = press.CreateDrawingSession())
                        session.FillRoundedRectangle(box, (float)radius, (float)radius, Microsoft.UI.Colors.Black);
                    using var shadow = new ShadowEffect { Source = press, BlurAmount = (float)(0.025 * unit), ShadowColor = Color.FromArgb((byte)Math.Round(255 * 0.6 * media.Shadow), 0, 0, 0) };
                    d.DrawImage(shadow, 0, (float)(0.012 * unit));
                }
            }

            // Normalizes the rotation to 0..3 quarter turns, even for negatives; -1 becomes 3. Odd
            // turns swap the source's width and height when fitting.
            var rotation = ((media.Rotation % 4) + 4) % 4;
            var r = frame.Bounds;
            var sw = rotation % 2 == 1 ? r.Height : r.Width;
            var sh = rotation % 2 == 1 ? r.Width : r.Height;
            // Cover fit: the larger of the two box-to-source ratios fills the box and the clip
            // crops the rest, with KenBurns adding zoom. Example: a 1920x1080 frame in a 500x500
            // box scales by max(0.26, 0.463), giving about 889x500.
            var scale = Math.Max(box.Width / sw, box.Height / sh) * op.KenBurns;
            // Centres the source on the origin, turns it, scales it, and then moves it to the box
            // centre.
            var matrix = System.Numerics.Matrix3x2.CreateTranslation((float)(-r.X - r.Width / 2), (float)(-r.Y - r.Height / 2))
                * System.Numerics.Matrix3x2.CreateRotation((float)(rotation * Math.PI / 2))
                * System.Numerics.Matrix3x2.CreateScale((float)scale)
                * System.Numerics.Matrix3x2.CreateTranslation((float)(box.X + box.Width / 2), (float)(box.Y + box.Height / 2));

            // oriented to the final rect, fitted by scale = max(box/source).
            using var clipPath = CanvasGeometry.CreateRoundedRectangle(d, box, (float)radius, (float)radius);
            using var layer = d.CreateLayer(1, clipPath);
            var saved = d.Transform;
            d.Transform = matrix * saved;
            d.DrawImage(frame, (float)r.X, (float)r.Y, r, 1, CanvasImageInterpolation.HighQualityCubic);
            d.Transform = saved;
        });
    }
}
