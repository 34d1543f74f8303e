/*
 * Draws every overlay in a frame plan and owns the GPU resources involved. Draw stores the
 * optional baked frame in behind for the call. When a scene transition is running and a frame was
 * given, it hands off to DrawWithTransitions. Otherwise each overlay draws its backdrop treatment
 * and then its content, and errors are logged per overlay so one failing clip does not stop the
 * rest. DrawOverlay applies the clip's rotation and opacity and dispatches to media, scene or
 * design drawing. Loaded images and video readers are cached by the painter and released in
 * Dispose.
 */
using System.Text.Json;
using Alletra.App.Interop;
using Alletra.App.Render.Motion;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.UI;
using Windows.UI.Text;
using Windows.Foundation;

namespace Alletra.App.Render;

/// <summary>Draws the frame's overlay plans.</summary>
internal sealed partial class OverlayPainter : IDisposable
{
    readonly CanvasDevice device;
    readonly string projectFolder;
    /// <summary>
    /// Supplies an image at a requested width and height; backdrop layers whose Fill is "project"
    /// draw it.
    /// </summary>
    readonly Func<int, int, ICanvasImage> backdrop;
    /// <summary>
    /// Replaced on each Draw and null when no frame is given. Glass shapes, Vhs, ColorWash,
    /// backdrop treatments and transitions depend on it.
    /// </summary>
    CanvasRenderTarget? behind;
    readonly MotionFrames motionFrames;
    /// <summary>
    /// Keyed by the project-relative file name; entries stay until Dispose.
    /// </summary>
    readonly Dictionary<string, CanvasBitmap> overlayImages = [];
    /// <summary>
    /// One reader and one wrapped bitmap per clip id, created the first time that clip draws.
    /// </summary>
    readonly Dictionary<Guid, (VideoReader Reader, CanvasBitmap Bitmap)> overlayVideos = [];

    public OverlayPainter(CanvasDevice device, string projectFolder, Func<int, int, ICanvasImage> backdrop)
    {
        this.device = device;
        motionFrames = new MotionFrames(device);
        // motionFrames.Forget is subscribed to MotionClips.Rendered here and unsubscribed in
        // Dispose.
        MotionClips.Rendered += motionFrames.Forget;
        this.projectFolder = projectFolder;
        this.backdrop = backdrop;
    }

    /// <summary>
    /// Negative sizes become zero so later width and height checks stay meaningful.
    /// </summary>
    static Rect ToRect(Alletra.Core.Rect r) => new(r.X, r.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));

    public void Dispose()
    {
        work?.Dispose();
        before?.Dispose();
        after?.Dispose();
        foreach (var image in overlayImages.Values) image.Dispose();
        MotionClips.Rendered -= motionFrames.Forget;
        motionFrames.Dispose();
        launch?.Dispose();
        foreach (var (reader, bitmap) in overlayVideos.Values) { bitmap.Dispose(); reader.Dispose(); }
    }

    public void Draw(CanvasDrawingSession ds, Alletra.Core.FramePlan plan, Alletra.Core.BrandKit brand, CanvasRenderTarget? frameBehind = null)
    {
        behind = frameBehind;
        if (behind is not null && HasActiveTransition(plan))
        {
            DrawWithTransitions(ds, plan, brand);
            return;
        }
        foreach (var op in plan.Overlays)
        {
            try
            {
                // The backdrop treatment goes first, so the overlay's content sits on the treated
                // frame.
                DrawBackdrop(ds, op, brand, plan);
                DrawOverlay(ds, op, brand, plan);
            }
            catch (Exception error) { CrashLog.Write("overlay", error, op.Clip.Title); }
        }
    }

    /// <summary>
    /// Rotation is in degrees about the box centre; 90 becomes pi/2. A clip with media ignores
    /// scene and design content, and a scene takes precedence over a design.
    /// </summary>
    void DrawOverlay(CanvasDrawingSession ds, Alletra.Core.OverlayPlan op, Alletra.Core.BrandKit brand, Alletra.Core.FramePlan plan)
    {
        var clip = op.Clip;
        var saved = ds.Transform;
        if (clip.Rotation != 0)
            ds.Transform = System.Numerics.Matrix3x2.CreateRotation((float)(clip.Rotation * Math.PI / 180), new System.Numerics.Vector2((float)op.Box.MidX, (float)op.Box.MidY)) * saved;
        try
        {
        using var fade = op.Opacity < 0.999 ? ds.CreateLayer((float)Math.Max(0, op.Opacity)) : null;
        if (clip.Media is { } media)
            DrawMediaOverlay(ds, op, media, plan);
        else if (clip.Content.Scene is { } scene)
            DrawLaunch(ds, op, scene, brand, plan);
        else if (clip.Design is { } design)
        {
            for (var i = 0; i < op.Layers.Count; i++)
            {
                var lp = op.Layers[i];
                // A glass shape blurs the frame plus every layer drawn beneath it.
                if (lp.Layer.Glass && lp.Layer.Kind == Alletra.Core.LayerKind.Shape && behind is not null)
                {
                    // Replays behind and layers 0 to i-1 with their current animation, so the
                    // glass sees them as they now look. Those lower layers are drawn again here in
                    // addition to their direct draw.
                    using var under = new CanvasCommandList(ds);
                    using (var s = under.CreateDrawingSession())
                    {
                        s.DrawImage(behind);
                        for (var j = 0; j < i; j++)
                            DrawDesignLayer(s, op, design, op.Layers[j], brand, plan);
                    }
                    // Set only for this one layer; the finally clears it even when drawing throws.
                    glassSource = under;
                    try { DrawDesignLayer(ds, op, design, lp, brand, plan); }
                    finally { glassSource = null; }
                    continue;
                }
                DrawDesignLayer(ds, op, design, lp, brand, plan);
            }
        }
        }
        // The rotation is undone here, after the fade layer is disposed, because the using ends
        // with the try block; it is undone even when drawing throws.
        finally { ds.Transform = saved; }
    }

    /// <summary>
    /// A cached bitmap is returned at once. A missing file returns null without being cached, so it
    /// is checked again on later frames. Loading blocks until decoding finishes, at 96 DPI, and
    /// failures are logged and return null.
    /// </summary>
    CanvasBitmap? OverlayImage(string file)
    {
        if (overlayImages.TryGetValue(file, out var cached)) return cached;
        var path = Path.Combine(projectFolder, file);
        if (!File.Exists(path)) return null;
        try
        {
            var bitmap = CanvasBitmap.LoadAsync(device, path, 96).AsTask().GetAwaiter().GetResult();
            overlayImages[file] = bitmap;
            return bitmap;
        }
        catch (Exception error) { CrashLog.Write("overlay image", error, path); return null; }
    }

    CanvasBitmap? OverlayVideoFrame(Alletra.Core.OverlayClip clip, Alletra.Core.MediaSource media, double local)
    {
        if (!overlayVideos.TryGetValue(clip.Id, out var video))
        {
            var path = Path.Combine(projectFolder, media.File);
            if (!File.Exists(path)) return null;
            try
            {
                var reader = new VideoReader(path);
                // The bitmap wraps the reader's frame surface, once per clip.
                video = (reader, Graphics.WrapBitmap(device, Graphics.SurfaceFrom(reader.Frame)));
                overlayVideos[clip.Id] = video;
            }
            catch (Exception error) { CrashLog.Write("overlay video", error, path); return null; }
        }
        // Each call seeks to TrimStart plus local time, clamped at zero, and returns the same
        // bitmap object.
        video.Reader.Seek(Math.Max(0, media.TrimStart + local));
        return video.Bitmap;
    }

    /// <summary>Real frame content behind the panel, faded in and out with the clip.</summary>
    void DrawBackdrop(CanvasDrawingSession ds, Alletra.Core.OverlayPlan op, Alletra.Core.BrandKit brand, Alletra.Core.FramePlan plan)
    {
        // Requires a baked frame, a media clip and a backdrop kind; anything else draws nothing.
        if (behind is null || op.Clip.Media is not { } media || media.Backdrop is not { } kind) return;
        // Eases in over the first 0.5 s and out over the last 0.55 s. Example: local 0.25 gives
        // Ease(0.5) = 0.875.
        var k = Math.Min(Ease(op.LocalTime / 0.5), Ease((op.Clip.Duration - op.LocalTime) / 0.55));
        if (k <= 0.001) return;
        // The media's own accent spec overrides the brand accent.
        var accent = Col(brand, media.BackdropAccent ?? brand.Accent);
        Paint(ds, kind, k, (float)plan.Width, (float)plan.Height, media.BackdropRect, accent);
    }

    /// <summary>
    /// Scales red, green and blue by their factors, keeps alpha, and adds the optional per-channel
    /// offsets through the constant row.
    /// </summary>
    static ColorMatrixEffect Dim(ICanvasImage source, float r, float g, float b, float br = 0f, float bg = 0f, float bb = 0f) => new()
    {
        Source = source,
        ColorMatrix = new Matrix5x4 { M11 = r, M22 = g, M33 = b, M44 = 1f, M51 = br, M52 = bg, M53 = bb }
    };

    /// <summary>
    /// Moves from baseColor toward c by f, clamps each channel and makes the result opaque; an f
    /// above 1 pushes past c. Example: base 7, c 200 and f 0.24 give 7 + 193 * 0.24, about 53.
    /// </summary>
    static Color Toward(Color c, double f, Color baseColor) => Color.FromArgb(255,
        (byte)Math.Clamp(baseColor.R + (c.R - baseColor.R) * f, 0, 255),
        (byte)Math.Clamp(baseColor.G + (c.G - baseColor.G) * f, 0, 255),
        (byte)Math.Clamp(baseColor.B + (c.B - baseColor.B) * f, 0, 255));

    /// <summary>
    /// Works in frame pixels with the identity transform and restores the caller's transform
    /// afterwards. Sizes are given for a 1080-tall frame and scaled by H/1080.
    /// </summary>
    void Paint(CanvasDrawingSession ds, string kind, double k, float W, float H, Alletra.Core.Rect? rect, Color accent)
    {
        var scale = H / 1080f;
        var source = behind!;
        var full = new Rect(0, 0, W, H);
        var saved = ds.Transform;
        ds.Transform = System.Numerics.Matrix3x2.Identity;
        try
        {
            switch (kind)
            {
                case "focus":   // blur + slight desaturate on the whole frame
                    // Blurs by up to 3% of H and desaturates by a quarter. Per-channel dimming
                    // darkens red most and blue least, and a small offset lifts blue, giving a
                    // cool tint. Everything scales with k.
                    using (var blur = new GaussianBlurEffect { Source = source, BlurAmount = (float)(k * 0.03 * H), BorderMode = EffectBorderMode.Hard, Optimization = EffectOptimization.Speed })
                    using (var desat = new SaturationEffect { Source = blur, Saturation = (float)(1 - 0.25 * k) })
                    using (var wash = Dim(desat, (float)(1 - 0.52 * k), (float)(1 - 0.47 * k), (float)(1 - 0.36 * k), (float)(0.010 * k), (float)(0.015 * k), (float)(0.045 * k)))
                    using (var grade = Dim(source, (float)(1 - 0.52 * k), (float)(1 - 0.47 * k), (float)(1 - 0.36 * k)))
                    { ds.DrawImage(grade); ds.DrawImage(wash); }
                    break;

                case "pushback":
                    // A dark radial glow tinted 24% toward the accent, centred below the frame,
                    // fills the background.
                    var tint = Toward(accent, 0.24, Color.FromArgb(255, 7, 8, 12));
                    var corner = Color.FromArgb(255, 7, 8, 12);
                    using (var wash = new CanvasRadialGradientBrush(ds, tint, corner) { Center = new System.Numerics.Vector2(W / 2, 1.18f * H), RadiusX = 1.15f * H, RadiusY = 1.15f * H })
                        ds.FillRectangle(full, wash);
                    // At k 1 the frame shrinks to 80% and lifts 40 px at 1080 height. Example: at
                    // 1920x1080 the panel is 1536x864 at (192, 68).
                    var factor = (float)(1 - 0.2 * k);
                    var sw = W * factor;
                    var sh = H * factor;
                    var sx = (W - sw) / 2;
                    var sy = (H - sh) / 2 - (float)(40 * k) * (H / 1080f);
                    var panel = new Rect(sx, sy, sw, sh);
                    var radius = (float)(36 * (H / 1080f));
                    using (var shadowList = new CanvasCommandList(ds))
                    {
                        using (var r = shadowList.CreateDrawingSession()) r.FillRoundedRectangle(panel, radius, radius, Microsoft.UI.Colors.Black);
                        using var first = new ShadowEffect { Source = shadowList, BlurAmount = (float)(70 * k) * (H / 1080f), ShadowColor = Color.FromArgb((byte)(153 * k), 0, 0, 0) };
                        ds.DrawImage(first, 0, (float)(60 * k) * (H / 1080f) / 2);
                    }
                    using (var clip = CanvasGeometry.CreateRoundedRectangle(ds, panel, radius, radius))
                    using (ds.CreateLayer(1, clip))
                    using (var grade = Dim(source, (float)(1 - 0.45 * k), (float)(1 - 0.45 * k), (float)(1 - 0.45 * k)))
                    {
                        // This transform replaces the identity and does not compose with it, so
                        // the whole frame is squeezed into the panel.
                        ds.Transform = System.Numerics.Matrix3x2.CreateScale(factor) * System.Numerics.Matrix3x2.CreateTranslation(sx, sy);
                        ds.DrawImage(grade);
                        ds.Transform = System.Numerics.Matrix3x2.Identity;
                    }
                    break;

                case "duotone":
                    // Grayscale with slight contrast, darkened to 68%, multiplied by a diagonal
                    // gradient near the accent, and drawn at opacity k.
                    using (var gray = new SaturationEffect { Source = source, Saturation = 0 })
                    using (var contrast = new ContrastEffect { Source = gray, Contrast = 0.15f })
                    using (var graded = Dim(contrast, 0.68f, 0.68f, 0.68f))
                    {
                        var black = Color.FromArgb(255, 0, 0, 0);
                        using var colorList = new CanvasCommandList(ds);
                        using (var colorSession = colorList.CreateDrawingSession())
                        using (var duo = new CanvasLinearGradientBrush(colorSession, Toward(accent, 1.15, black), Toward(accent, 0.80, black))
                        { StartPoint = new System.Numerics.Vector2(0, 0), EndPoint = new System.Numerics.Vector2(W, H) })
                            colorSession.FillRectangle(full, duo);
                        using var blend = new BlendEffect { Background = graded, Foreground = colorList, Mode = BlendEffectMode.Multiply };
                        ds.DrawImage(blend, System.Numerics.Vector2.Zero, full, (float)k, CanvasImageInterpolation.Linear);
                    }
                    break;

                case "glass":
                    if (rect is not { } rr) return;
                    // BackdropRect holds fractions of the frame. Example: (0.1, 0.6, 0.8, 0.3) on
                    // 1920x1080 gives (192, 648, 1536, 324). Without a rect nothing draws, and the
                    // finally still restores the transform.
                    var target = new Rect(rr.X * W, rr.Y * H, rr.Width * W, rr.Height * H);
                    using (var blurred = new GaussianBlurEffect { Source = source, BlurAmount = 34f * scale, BorderMode = EffectBorderMode.Hard })
                    using (var vivid = new SaturationEffect { Source = blurred, Saturation = 1.4f })
                    using (var clip = CanvasGeometry.CreateRoundedRectangle(ds, target, 40f * scale, 40f * scale))
                    using (ds.CreateLayer((float)k, clip))
                        ds.DrawImage(vivid);
                    break;
            }
        }
        finally { ds.Transform = saved; }
    }
}
