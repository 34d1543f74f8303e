/*
 * Renders one output frame at a time onto a Win2D drawing session, from a FramePlan that the
 * current FramePlanner computes for a time and a canvas size. The layers go from bottom to top:
 * backdrop, screen under a camera transform, ripples, cursor, masks, webcam, overlays, a cut
 * transition, a shortcut pill and a caption. Draw may send drawing into up to three offscreen
 * targets (the cut frame, the mask-free composed frame and the motion-blur scratch) and folds them
 * back in reverse order, so each effect sees only the layers beneath it. Backdrops, cursor art,
 * shortcut pills, the background picture and the person matte are cached in fields and rebuilt
 * when their key changes. The planner is swapped under a lock, so each Draw works from one planner
 * for the whole frame.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI;
using Alletra.Core;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Rect = Windows.Foundation.Rect;

namespace Alletra.App.Render;

/// <summary>Draws one FramePlan, honouring the editors projection.</summary>
internal sealed class Compositor : IDisposable
{
    /// <summary>
    /// One shared canvas device; the bitmaps and render targets here are created on it, so they can
    /// be drawn into each other's sessions.
    /// </summary>
    private readonly CanvasDevice device = Interop.Graphics.Shared.Canvas;
    private readonly string projectFolder;
    /// <summary>
    /// Recorded cursor images keyed by cursor id, loaded once in the constructor from the project's
    /// cursors folder; ids without a file have no entry.
    /// </summary>
    private readonly Dictionary<int, CanvasBitmap> cursorImages = new();
    /// <summary>
    /// Built-in cursor bitmaps, drawn on first use by Art and kept until Dispose.
    /// </summary>
    private readonly Dictionary<CursorArt, CanvasRenderTarget> arts = new();
    /// <summary>
    /// Vector cursor bitmaps keyed by kind string, built by MacArt on first use.
    /// </summary>
    private readonly Dictionary<string, CanvasRenderTarget> macArts = new();
    /// <summary>
    /// Two cached backdrops: slot 0 carries the frame's drop shadow, slot 1 is the bare background
    /// used by screenless frames, the split screen and the overlay painter.
    /// </summary>
    private readonly CanvasRenderTarget?[] backdrops = new CanvasRenderTarget?[2];
    /// <summary>
    /// The size, style and brand string that each backdrop slot was built for; Backdrop compares
    /// against it before it reuses the slot.
    /// </summary>
    private readonly (int W, int H, StyleConfig style, string bg)?[] backdropKeys = new (int, int, StyleConfig, string)?[2];
    /// <summary>
    /// Single-entry cache of the decoded background picture, paired with the path it was loaded
    /// from.
    /// </summary>
    private CanvasBitmap? backgroundImage;
    private string? backgroundImageKey;
    private readonly Dictionary<string, CanvasRenderTarget> shortcutPills = new();
    /// <summary>
    /// Motion-blur target: the frame body is drawn here when the plan has pan or zoom blur, then
    /// blurred back onto the frame.
    /// </summary>
    private CanvasRenderTarget? scratch;
    private CanvasRenderTarget? cutFrame; // the colour clip composites here before the cut moves it as one
    /// <summary>
    /// Decoder for the project's camera video; it is null when there is no file or opening failed,
    /// and every webcam path checks it first.
    /// </summary>
    private VideoReader? cameraReader;
    private CanvasBitmap? cameraFrame;
    private PersonSegmenter? segmenter;
    /// <summary>
    /// Set on the first failed creation or matte, after which CutOut returns null at once and never
    /// tries again.
    /// </summary>
    private bool segmenterFailed;
    private readonly OverlayPainter overlayPainter;
    private readonly CaptionPainter captionPainter;
    private CanvasRenderTarget? composed; // the mask-free frame, what masks reveal through
    /// <summary>
    /// The cut-out camera image and the camera frame time it was made for; NaN never equals a frame
    /// time, so nothing matches before the first matte.
    /// </summary>
    private ICanvasImage? cutImage;
    private double matteTime = double.NaN;
    /// <summary>
    /// Guards only the Planner reference, so Update and Draw on different threads swap and read it
    /// atomically.
    /// </summary>
    private readonly object gate = new();
    public FramePlanner Planner { get; private set; }
    /// <summary>Raised when a wallpaper finished rendering off the thread that draws.</summary>
    public Action? NeedsRedraw { get; set; }
    /// <summary>Preview path: wait until the chosen wallpaper's native art exists.</summary>
    public bool WaitForAssets { get; set; }
    /// <summary>
    /// Wallpaper names already handed to a background render; entries are never removed, so a name
    /// is started at most once per compositor.
    /// </summary>
    private readonly HashSet<string> rendering = new();

    /// <summary>A background that is not in the packaged gallery may still be native-rendered.</summary>
    private string? WallpaperFile(string? wallpaper)
    {
        // Preview mode blocks here until Resolve returns, so the first drawn frame already uses
        // the resolved art.
        if (WaitForAssets) return WallpaperArt.Resolve(wallpaper);
        var existing = WallpaperArt.ResolveExisting(wallpaper);
        if (existing != null) return existing;
        // Otherwise a missing wallpaper starts one background render and returns null, which sends
        // Backdrop to the gradient preset for now; NeedsRedraw is raised from the thread-pool
        // thread once Resolve returns a path.
        if (wallpaper != null && rendering.Add(wallpaper))
            _ = Task.Run(() => { if (WallpaperArt.Resolve(wallpaper) != null) NeedsRedraw?.Invoke(); });
        return null;
    }

    /// <summary>
    /// Loads the project's optional camera video and the recorded cursor images synchronously, so
    /// construction blocks on file decoding.
    /// </summary>
    public Compositor(FramePlanner planner, string projectFolder)
    {
        Planner = planner;
        this.projectFolder = projectFolder;
        captionPainter = new CaptionPainter(device);
        // The overlay painter gets the shadowless backdrop through a lambda that reads the Planner
        // property when called, so it follows planners swapped in by Update and shares slot 1 of
        // the cache.
        overlayPainter = new OverlayPainter(device, projectFolder, (w, h) => Backdrop(Planner, w, h, false));
        var cam = Path.Combine(projectFolder, "camera.mov");
        if (File.Exists(cam))
        {
            // Any failure while opening is logged, and the reader is disposed and nulled, so the
            // compositor then behaves as if there were no camera.
            try
            {
                cameraReader = new VideoReader(cam);
                // Same memory as the screen frame, no copy: the video MF wrote IS the CanvasBitmap.
                cameraFrame = Interop.Graphics.WrapBitmap(device, Interop.Graphics.SurfaceFrom(cameraReader.Frame));
                // The camera's pixel size is handed to the planner here, and Update repeats it for
                // every replacement planner.
                planner.WebcamSize = new Alletra.Core.Size(cameraReader.Width, cameraReader.Height);
            }
            catch (Exception ex) { CrashLog.Write("camera video", ex, cam); cameraReader?.Dispose(); cameraReader = null; }
        }
        // Only cursors whose PNG exists and decodes get an entry; the others leave DrawCursor to
        // fall back to the built-in art.
        foreach (var cursor in planner.CursorImages.Values)
        {
            var path = Path.Combine(projectFolder, "cursors", $"{cursor.Id}.png");
            if (!File.Exists(path)) continue;
            // Loaded at 96 DPI so one DIP equals one pixel, matching the 96 DPI render targets
            // used throughout.
            try { cursorImages[cursor.Id] = CanvasBitmap.LoadAsync(device, path, 96f).AsTask().GetAwaiter().GetResult(); }
            catch (Exception ex) { CrashLog.Write("cursor image", ex, path); }
        }
    }

    /// <summary>The editors pass a new projection (style change or accepted edit).</summary>
    public void Update(FramePlanner planner)
    {
        // The webcam size is set before the planner is published, so Draw never picks up a
        // replacement without it.
        if (cameraReader != null)
            planner.WebcamSize = new Alletra.Core.Size(cameraReader.Width, cameraReader.Height);
        lock (gate) Planner = planner;
    }

    /// <summary>Draws one frame into an already-open drawing session. Returns the plan for callers that align by it.</summary>
    public FramePlan Draw(CanvasDrawingSession ds, ICanvasImage? screen, int srcW, int srcH, double t, int W, int H)
    {
        FramePlanner planner;
        // The planner is read once under the lock and used for the whole frame; an Update during a
        // frame takes effect on the next Draw.
        lock (gate) planner = Planner;
        var plan = planner.Plan(t, W, H);
        var style = planner.Style;
        // Either blur kind sends the body through the scratch target below.
        var panBlurred = plan.PanBlur > 0 || plan.ZoomBlur > 0;
        var target = ds;
        CanvasDrawingSession? cutTarget = null;
        // A cut transition needs the finished frame as one image, so everything up to the overlays
        // draws into cutFrame and DrawCut puts it on the real target at the end; the target is
        // recreated whenever the output size changes.
        if (plan.Cut != null)
        {
            cutFrame ??= new CanvasRenderTarget(device, W, H, 96);
            if ((long)cutFrame.SizeInPixels.Width != W || (long)cutFrame.SizeInPixels.Height != H)
            { cutFrame.Dispose(); cutFrame = new CanvasRenderTarget(device, W, H, 96); }
            cutTarget = cutFrame.CreateDrawingSession();
            ds = cutTarget;
        }
        var frame = ds; // where the body lands: the mask-free frame when something needs it behind
        CanvasDrawingSession? composedTarget = null;
        // Pinned blur masks, overlays that need the frame behind them, and floating captions all
        // sample the mask-free frame. Composed is therefore only filled on frames that need it.
        if (plan.Masks.Any(m => m.Pinned && m.Kind == MaskKind.Blur) || OverlayPainter.NeedsFrameBehind(plan)
            || plan.Caption?.Style == CaptionStyle.Floating)
        {
            // Lower thirds float over the zoomed-away screen, so their pill needs the backdrop.
            composed ??= new CanvasRenderTarget(device, W, H, 96);
            if ((long)composed.SizeInPixels.Width != W || (long)composed.SizeInPixels.Height != H)
            { composed.Dispose(); composed = new CanvasRenderTarget(device, W, H, 96); }
            composedTarget = composed.CreateDrawingSession();
            frame = composedTarget;
        }
        var body = frame; // what the motion blur ghosts, so the screen-pinned mask is left out
        CanvasDrawingSession? motion = null;
        if (panBlurred)
        {
            // Recreated on a size change, with the old target disposed first.
            if (scratch == null || (long)scratch.SizeInPixels.Width != W || (long)scratch.SizeInPixels.Height != H)
            {
                scratch?.Dispose();
                scratch = new CanvasRenderTarget(device, W, H, 96);
            }
            motion = scratch.CreateDrawingSession();
            body = motion;
        }
        // Camera transform: the plan's focus point moves to the origin, is scaled by the zoom and
        // lands at the canvas centre. With focus (960,540), scale 2 and a 1920x1080 canvas, the
        // point (1000,540) maps to (40*2+960, 540) = (1040, 540).
        var cam = Matrix3x2.CreateTranslation(-(float)plan.Focus.X, -(float)plan.Focus.Y)
                * Matrix3x2.CreateScale((float)plan.Scale)
                * Matrix3x2.CreateTranslation(W / 2f, H / 2f);

        // Cleared to black so a reused scratch or composed target keeps nothing from the previous
        // frame.
        body.Clear(Colors.Black);
        var webcam = plan.Webcam;
        // A split at or below 0.001 counts as none, so tiny leftovers of an animation don't switch
        // to the split path.
        if (webcam is { Split: > 0.001 })
        {
            // The screen is no longer the frame's reason for being here: the split reveal puts it
            // into an inset card next to the camera (the camera itself is drawn further down).
            DrawSplitScreen(body, plan, planner, style, cam, screen, srcW, srcH, webcam.Split, W, H);
        }
        else
        {
            // The backdrop is drawn under the camera transform, so it zooms with the screen; the
            // shadowed slot is used only when a screen is drawn on it.
            body.Transform = cam;
            body.DrawImage(Backdrop(planner, W, H, withShadow: !plan.Screenless));
            if (plan.Screenless)
            {
                // Style minus the screen: blank is the gallery backdrop, black is what it used to be.
                if (plan.BlankFill == "black")
                    body.FillRectangle(0, 0, W, H, Colors.Black);
            }
            else
            {
                DrawScreen(body, plan, style, screen, srcW, srcH);
                DrawRipples(body, plan);
                if (plan.Cursor is { } c) DrawCursor(body, c, cam);
            }
        }
        // Reset so the layers drawn later, in canvas pixels, are not moved by the camera.
        body.Transform = Matrix3x2.Identity;
        if (motion != null)
        {
            // The scratch session has to be closed before the scratch target can be drawn as an
            // image.
            motion.Dispose();
            ICanvasImage image = scratch!;
            // Only pan blur gets the directional blur; with zoom blur alone the unblurred body is
            // drawn and ZoomBlur adds its faded copies on top.
            if (plan.PanBlur > 0)
                image = new DirectionalBlurEffect
                {
                    Source = image, BlurAmount = (float)(plan.PanBlur * 0.58), Angle = (float)-plan.PanBlurAngle,
                    BorderMode = EffectBorderMode.Hard, Optimization = EffectOptimization.Speed,
                };
            frame.DrawImage(image);
            if (plan.ZoomBlur > 0) ZoomBlur(frame, image, plan.ZoomBlur, W, H);
        }
        // Closes the composed session, then lays the mask-free frame onto the output or cut
        // target, where masks and overlays can still sample it.
        if (composedTarget != null)
        {
            composedTarget.Dispose();
            ds.DrawImage(composed!);
        }
        // Screen-pinned masks go on in canvas space after the motion blur, so they stay sharp and
        // don't ghost with the body; unpinned masks were already drawn inside DrawScreen.
        DrawMasks(ds, plan, style, screen, srcW, srcH, pinned: true);
        if (plan.Webcam is { } cam0) DrawWebcam(ds, cam0, style, W, H);
        // Annotations sit above the camera (the floating lower thirds) and above the screen masks.
        overlayPainter.Draw(ds, plan, planner.Brand, composed); // above the webcam, below the colour cut
        // cutFrame now holds everything up to the overlays; switching back to the caller's session
        // and drawing it through DrawCut applies the transition to that whole stack in one pass.
        if (cutTarget != null)
        {
            cutTarget.Dispose();
            ds = target;
            DrawCut(ds, cutFrame!, plan.Cut!, W, H); // after the motion blur, before keys.
        }
        // The shortcut pill and the caption come after the cut, so a transition never fades or
        // shifts them.
        if (plan.Shortcut is { } key) DrawShortcut(ds, key, W, H);
        if (plan.Caption is { } caption) captionPainter.Draw(ds, caption, W, H, composed, caption.FollowsBrand ? planner.Brand : null); // top-most: the verbatim title
        return plan;
    }

    /// <summary>Webcam activated. The frame behind is the plain style backdrop; the screen
    /// is the same mask stack in a centred card; the camera bubble shrinks to its tile.</summary>
    private void DrawSplitScreen(CanvasDrawingSession ds, FramePlan plan, FramePlanner planner, StyleConfig style,
        Matrix3x2 cam, ICanvasImage? screen, int srcW, int srcH, double split, int W, int H)
    {
        // The backdrop fills the canvas untransformed: in the split the screen no longer zooms
        // with it.
        ds.Transform = Matrix3x2.Identity;
        ds.DrawImage(Backdrop(planner, W, H, withShadow: false));
        var a = plan.Frame;
        // p0 and p1 are the frame's corners after the camera, so start is where the normal layout
        // would show the screen.
        var p0 = Vector2.Transform(new Vector2((float)a.MinX, (float)a.MinY), cam);
        var p1 = Vector2.Transform(new Vector2((float)a.MaxX, (float)a.MaxY), cam);
        // Clipped to the canvas so a mid zoom-out never tells CreateRoundedRectangle a negative size.
        var start = new Alletra.Core.Rect((double)p0.X, (double)p0.Y, p1.X - p0.X, p1.Y - p0.Y).Intersect(new Alletra.Core.Rect(0, 0, W, H));
        // end is the first of the two split rectangles, the screen's final tile.
        var end = CameraGeometry.SplitRects(W, H, planner.Layout.AreaSize).Item1;
        // Two blends by the same split: from moves from the projected rectangle toward the plan's
        // frame rect, and to moves from there toward the tile. At split 0.5, from is halfway
        // between start and the frame and to is halfway between from and the tile; at split 1,
        // from is the frame rect and to is the tile.
        var from = Mix(start, a, split);
        var to = Mix(from, end, split);
        // Maps the rectangle from onto to: move its corner to the origin, stretch by the width and
        // height ratios, then move it to the destination corner.
        var toCam = Matrix3x2.CreateTranslation((float)-from.X, (float)-from.Y)
            * Matrix3x2.CreateScale((float)(to.Width / from.Width), (float)(to.Height / from.Height))
            * Matrix3x2.CreateTranslation((float)to.X, (float)to.Y);
        if (style.Shadow > 0) // the card's lift off the backdrop, the same silhouette-blur recipe as the camera bubble.
        {
            // The corner radius stretched by the same vertical ratio the card gets.
            var reach = (float)(plan.Radius * to.Height / from.Height);
            using var sil = new CanvasCommandList(ds);
            // Opaque: the spot's alpha is where the shadow lands, so an alpha tint belongs in the
            // effect's ShadowColor, not stacked on top of the fill.
            using (var layer = sil.CreateDrawingSession()) layer.FillRoundedRectangle((float)to.X, (float)to.Y, (float)to.Width, (float)to.Height, reach, reach, Colors.Black);
            // Blur and offset scale with the output height: at 2160 rows they are 56 and 24
            // pixels. The shadow's opacity grows with split, from none at 0 to 0.8 times the style
            // shadow at 1.
            using var sp = new ShadowEffect { Source = sil, BlurAmount = 28f * H / 1080f, ShadowColor = Color.FromArgb((byte)Math.Round(255 * Math.Clamp(style.Shadow * 0.8 * split, 0, 1)), 0, 0, 0) };
            ds.DrawImage(sp, 0, 12f * H / 1080f);
        }
        // The clip is built under toCam, so the rounded from rectangle clips where it lands on to,
        // with corners that round in as split grows.
        ds.Transform = toCam;
        var radius = (float)(plan.Radius * split);
        using var clip = CanvasGeometry.CreateRoundedRectangle(ds, ToRect(from), radius, radius);
        using (ds.CreateLayer(1, clip))
        {
            // Screen content is projected by the camera first and then carried into the card by
            // toCam.
            var inner = cam * toCam;
            ds.Transform = inner;
            DrawScreen(ds, plan, style, screen, srcW, srcH);
            DrawRipples(ds, plan);
            if (plan.Cursor is { } c) DrawCursor(ds, c, inner);
        }
    }

    /// <summary>
    /// Blends two rectangles field by field: p 0 gives a, p 1 gives b, and values outside 0..1
    /// extrapolate.
    /// </summary>
    private static Alletra.Core.Rect Mix(Alletra.Core.Rect a, Alletra.Core.Rect b, double p) => new(a.X + (b.X - a.X) * p, a.Y + (b.Y - a.Y) * p,
        a.Width + (b.Width - a.Width) * p, a.Height + (b.Height - a.Height) * p);

    private void DrawWebcam(CanvasDrawingSession ds, WebcamPlan w, StyleConfig style, int W, int H)
    {
        if (cameraReader == null || cameraFrame == null) return;
        // A nearly invisible or collapsed bubble returns before the seek, so no camera frame is
        // decoded for it.
        if (w.Alpha <= 0.01 || w.Rect.Width <= 2) return;
        // Seeks the shared camera frame to the plan time, clamped at zero; cameraFrame then shows
        // that frame.
        cameraReader.Seek(Math.Max(0, w.VideoTime));
        var r = ToRect(w.Rect);
        var radius = (float)w.Radius;
        var alpha = (float)Math.Min(1, w.Alpha);
        // The shadow is skipped when the bubble spans 98% of the width or more, and when the
        // person cut-out dominates, so no rectangle shadow sits around a figure that has no
        // rectangle.
        if (w.Shadow > 0 && w.Rect.Width < W * 0.98 && w.Cutout < 0.5)
        {
            // At split 1 the bubble is the whole frame; a frame shadow around it is just a dark halo.
            using var sil = new CanvasCommandList(ds);
            using (var layer = sil.CreateDrawingSession()) layer.FillRoundedRectangle((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height, radius, radius, Colors.Black);
            using var sp = new ShadowEffect { Source = sil, BlurAmount = 18f * H / 1080f, ShadowColor = Color.FromArgb((byte)Math.Round(255 * Math.Min(1, w.Shadow) * alpha), 0, 0, 0) };
            ds.DrawImage(sp, 0, 8f * H / 1080f);
        }
        // Aspect fill: for a 400x400 bubble and a 1920x1080 frame the scale is max(0.208, 0.370) =
        // 0.370, so the frame draws 711x400, shifted 155.5 px left to centre it, and the bubble
        // clip trims the sides.
        var src = cameraFrame.Bounds;
        var scale = Math.Max(r.Width / src.Width, r.Height / src.Height); // aspect fill, keep the face
        var drawW = src.Width * scale;
        var drawH = src.Height * scale;
        var dest = new Rect(r.X + (r.Width - drawW) / 2, r.Y + (r.Height - drawH) / 2, drawW, drawH);
        // Mirroring flips about the bubble's vertical centre line before the transform already on
        // the session; the saved transform is restored at the end.
        var priorTransform = ds.Transform;
        if (w.Mirror)
            ds.Transform = Matrix3x2.CreateScale(-1, 1, new Vector2((float)(r.X + r.Width / 2), 0)) * priorTransform;

        // The framed bubble and the cut-out figure cross-fade: the rounded rectangle draws at
        // alpha times (1 - Cutout) and the matte at alpha times Cutout, and each side is skipped
        // once its share drops under about 1%.
        if (w.Cutout < 0.99)
        {
            using var shape = CanvasGeometry.CreateRoundedRectangle(ds, r, radius, radius);
            using (ds.CreateLayer(alpha * (float)(1 - w.Cutout), shape))
                ds.DrawImage(cameraFrame, dest, src, 1f, CanvasImageInterpolation.HighQualityCubic);
        }
        if (w.Cutout > 0.01)
        {
            // The cut-out draws through a plain rectangular layer, since the matte itself gives
            // the figure its outline.
            var matte = CutOut();
            if (matte != null)
                using (ds.CreateLayer(alpha * (float)w.Cutout, r))
                    ds.DrawImage(matte, dest, src, 1f, CanvasImageInterpolation.HighQualityCubic);
        }
        ds.Transform = priorTransform;
    }

    /// <summary>
    /// Returns the camera frame with its background masked out, rebuilt only when the camera frame
    /// time has moved; null when there is no camera, no segmenter or a failure.
    /// </summary>
    private ICanvasImage? CutOut()
    {
        if (cameraReader == null || cameraFrame == null || segmenterFailed) return null;
        if (cutImage != null && cameraReader.FrameTime == matteTime) return cutImage;
        // Created on first need; a null result marks segmentation as failed for good.
        segmenter ??= PersonSegmenter.TryCreate(device);
        if (segmenter == null) { segmenterFailed = true; return null; }
        try
        {
            // The matte comes at the model's size: a 256x256 matte over a 1920x1080 frame is
            // scaled by 7.5 across and 4.21875 down.
            var matte = segmenter.Matte(cameraFrame);
            cutImage?.Dispose();
            // The matte is at the model's resolution and may not be square; scale it to the frame.
            cutImage = new AlphaMaskEffect
            {
                Source = cameraFrame,
                AlphaMask = new Transform2DEffect
                {
                    Source = matte,
                    TransformMatrix = Matrix3x2.CreateScale((float)(cameraFrame.Bounds.Width / matte.Bounds.Width), (float)(cameraFrame.Bounds.Height / matte.Bounds.Height)),
                    InterpolationMode = CanvasImageInterpolation.HighQualityCubic,
                },
            };
            // With the frame time recorded, a later call on the same camera frame returns this
            // image without running the model again.
            matteTime = cameraReader.FrameTime;
        }
        catch (Exception ex) { CrashLog.Write("person segmentation", ex); segmenterFailed = true; return null; }
        return cutImage;
    }

    /// <summary>
    /// Returns the backdrop for this size, rebuilding only when the slot's key changed. The target
    /// belongs to the cache and is disposed on the next rebuild of its slot, so callers draw it
    /// straight away and don't dispose it.
    /// </summary>
    private CanvasRenderTarget Backdrop(FramePlanner planner, int W, int H, bool withShadow = true)
    {
        var style = planner.Style;
        // Slot 0 keeps the frame shadow; slot 1 is the plain background.
        var slot = withShadow ? 0 : 1;
        // The brand colours are in the key so editing the kit redraws the cached brand backdrop.
        var second = style.Background == BackgroundKind.Brand ? planner.Brand.BrandId is { } id ? Editor.Brands.Store.Load(id)?.Colors.Accent2 : null : null;
        // The second accent comes from the stored kit and is null when the background is not
        // Brand, there is no brand id or the kit doesn't load; every other background kind keys on
        // an empty string, so brand edits don't rebuild it.
        var bg = style.Background == BackgroundKind.Brand ? $"{planner.Brand.BrandId}|{planner.Brand.Surface}|{planner.Brand.Accent}|{second}" : "";
        // Reuse needs an existing target as well as an equal key; after InvalidateBackdrop the
        // slot is null, so an old key can't match.
        if (backdrops[slot] is { } cached && backdropKeys[slot] is { } key
            && key.W == W && key.H == H && key.style == style && key.bg == bg)
            return cached;
        // The slot's previous bitmap is disposed before the new one is stored with its key.
        backdrops[slot]?.Dispose();
        var bitmap = new CanvasRenderTarget(device, W, H, 96);
        backdrops[slot] = bitmap;
        backdropKeys[slot] = (W, H, style, bg);
        using var ds = bitmap.CreateDrawingSession();

        // A command list records the background so it can feed the blur below as an image; the
        // finally block disposes it even when drawing throws.
        var background = new CanvasCommandList(ds);
        try
        {
            // The background is recorded first, so its blur is one more effect over it.
            using (var draw = background.CreateDrawingSession())
            {
                // Only wallpaper and image backgrounds load a picture; an Image kind without a
                // path, a missing file or a failed decode yields null.
                var picture = style.Background switch
                {
                    BackgroundKind.Wallpaper => LoadBackground(WallpaperFile(style.Wallpaper)),
                    BackgroundKind.Image when style.BackgroundImage != null => LoadBackground(Path.Combine(projectFolder, style.BackgroundImage)),
                    _ => null,
                };
                // Tried in order: solid colour, brand kit, the loaded picture, then the gradient
                // preset. A Brand background without a brand id, or a wallpaper or image that gave
                // no picture, ends up on the gradient.
                if (style.Background == BackgroundKind.Solid) draw.Clear(ToColor(Rgba.Parse(style.BackgroundColor)));
                else if (style.Background == BackgroundKind.Brand && planner.Brand.BrandId != null) DrawBrandBackdrop(draw, planner.Brand, second, W, H);
                // Cover fill: the opaque background sits behind even a zoomed-away frame.
                else if (picture != null)
                {
                    // With a 1920x1080 canvas and a 1000x1000 picture, s = max(1.92, 1.08) = 1.92,
                    // so the picture draws at 1920x1920 at y = -420 and overflows equally top and
                    // bottom.
                    var s = Math.Max(W / (double)picture.SizeInPixels.Width, H / (double)picture.SizeInPixels.Height);
                    var (bw, bh) = (picture.SizeInPixels.Width * s, picture.SizeInPixels.Height * s);
                    draw.DrawImage(picture, new Rect((W - bw) / 2, (H - bh) / 2, bw, bh), picture.Bounds,
                        1f, CanvasImageInterpolation.HighQualityCubic);
                }
                else
                {
                    // BackgroundIndex picks the preset, and the gradient runs from the top-left
                    // corner to the bottom-right one.
                    var preset = BackgroundPreset.At(style.BackgroundIndex);
                    using var gradient = new CanvasLinearGradientBrush(draw, ToColor(preset.From), ToColor(preset.To))
                    { StartPoint = new Vector2(0, 0), EndPoint = new Vector2(W, H) };
                    draw.FillRectangle(0, 0, W, H, gradient);
                }
            }
            // The background blur radius comes from the style and the output height, and zero
            // draws the background unblurred; source and destination are both the canvas rect, so
            // the result is clipped to the bitmap.
            var radius = ShadowSpec.BackgroundBlur(style, H);
            ds.DrawImage(radius > 0 ? new GaussianBlurEffect { Source = background, BlurAmount = (float)radius, BorderMode = EffectBorderMode.Hard } : (ICanvasImage)background,
                new Rect(0, 0, W, H), new Rect(0, 0, W, H));
            // The frame shadow is baked into slot 0 only: a blurred rounded rectangle at the
            // planner's pixel frame, moved down by the spec's offset.
            if (withShadow && style.Shadow > 0)
            {
                var frame = planner.PixelFrame(W, H);
                // Example: a corner radius of 12 at 2160 rows becomes 24 pixels.
                var spec = ShadowSpec.For(style, H);
                // A blur radius scales with the output height, so the corner does too.
                var rr = (float)(style.CornerRadius * H / 1080);
                using var mask = new CanvasCommandList(ds);
                using (var silhouette = mask.CreateDrawingSession())
                {
                    silhouette.FillRoundedRectangle(new Rect(frame.X, frame.Y + spec.OffsetY, frame.Width, frame.Height), rr, rr,
                        Color.FromArgb((byte)Math.Round(Math.Clamp(spec.Opacity, 0, 1) * 255), 0, 0, 0));
                }
                // Soft border lets the blurred shadow spread past the silhouette.
                ds.DrawImage(new GaussianBlurEffect { Source = mask, BlurAmount = (float)spec.Blur, BorderMode = EffectBorderMode.Soft });
            }
        }
        finally { background.Dispose(); }
        return bitmap;
    }

    /// <summary>The brand backdrop: the kit's surface colour with two soft glows, the second accent
    /// (or the accent) in the top left and the accent pooled in the lower middle.</summary>
    private static void DrawBrandBackdrop(CanvasDrawingSession ds, BrandKit brand, string? accent2, int W, int H)
    {
        // Each glow is a radial gradient from the colour at the given opacity out to fully
        // transparent, filled across the whole canvas.
        void Glow(string hex, double alpha, double cx, double cy, double radius)
        {
            var c = Rgba.Parse(hex);
            using var glow = new CanvasRadialGradientBrush(ds,
                Color.FromArgb((byte)Math.Round(alpha * 255), c.R8, c.G8, c.B8),
                Color.FromArgb(0, c.R8, c.G8, c.B8)) { Center = new Vector2((float)cx, (float)cy), RadiusX = (float)radius, RadiusY = (float)radius };
            ds.FillRectangle(0, 0, W, H, glow);
        }
        // A surface with luminance above 0.5 gets the weaker glows: 0.10 and 0.22 opacity instead
        // of 0.18 and 0.55.
        var dark = BrandKit.Luminance(brand.Surface) > 0.5;
        ds.Clear(ToColor(Rgba.Parse(brand.Surface)));
        // Radii follow the longer side: at 1920x1080 the top-left glow reaches 960 px from (230.4,
        // -54) and the lower one 1440 px from (960, 1166.4), both centred just outside the canvas.
        var m = Math.Max(W, H);
        Glow(accent2 ?? brand.Accent, dark ? 0.10 : 0.18, W * 0.12, -H * 0.05, m * 0.5);
        Glow(brand.Accent, dark ? 0.22 : 0.55, W / 2.0, H * 1.08, m * 0.75);
    }

    /// <summary>
    /// Single-entry cache by path: a new path disposes the old bitmap before loading. A missing
    /// file returns null without touching the cache, and a failed decode leaves the image null and
    /// is tried again on the next call, since reuse needs a non-null image.
    /// </summary>
    private CanvasBitmap? LoadBackground(string? path)
    {
        if (path == null || !File.Exists(path)) return null;
        if (backgroundImageKey == path && backgroundImage != null) return backgroundImage;
        backgroundImage?.Dispose();
        // Decoded synchronously, blocking the calling thread until done.
        try { backgroundImage = CanvasBitmap.LoadAsync(device, path, 96f).AsTask().GetAwaiter().GetResult(); }
        catch (Exception) { backgroundImage = null; }
        backgroundImageKey = path;
        return backgroundImage;
    }

    private void DrawMasks(CanvasDrawingSession ds, FramePlan plan, StyleConfig style, ICanvasImage? screen, int srcW, int srcH, bool pinned)
    {
        if (plan.Masks.Count == 0) return;
        // Mask sizes scale with the output height: at 1080 rows the blur is 22 px and the corner 8
        // px, at 2160 rows 44 and 16.
        var scale = plan.Height;
        foreach (var m in plan.Masks)
        {
            // Each call handles one group: unpinned masks come from DrawScreen under the camera
            // transform, pinned ones from Draw in canvas space.
            if (m.Pinned != pinned) continue;
            var rect = ToRect(m.Rect);
            switch (m.Kind)
            {
                case MaskKind.Blur:
                {
                    // A pinned blur samples the composed mask-free frame, already in canvas space;
                    // an unpinned one samples the screen placed at the content rect. A null source
                    // skips the mask.
                    var source = pinned ? composed : PlacedScreen(plan, screen, srcW, srcH);
                    if (source == null) continue;
                    using var crop = new CropEffect { Source = source, SourceRectangle = rect };
                    // Clamping the crop's edges before the blur keeps the patch from fading into
                    // transparency at its border.
                    using var edge = new BorderEffect { Source = crop, ExtendX = CanvasEdgeBehavior.Clamp, ExtendY = CanvasEdgeBehavior.Clamp };
                    using var blur = new GaussianBlurEffect { Source = edge, BlurAmount = (float)(22 * scale / 1080), BorderMode = EffectBorderMode.Hard };
                    // A slight darkening so the blurred patch reads as a mask.
                    using var lifted = new ColorMatrixEffect { Source = blur, ColorMatrix = new Matrix5x4 { M11 = 1, M22 = 1, M33 = 1, M44 = 1, M51 = -0.08f, M52 = -0.08f, M53 = -0.08f } };
                    // The colour matrix keeps each channel and alpha but takes 0.08 off red, green
                    // and blue; the result is then clipped to a rounded rectangle.
                    var r = (float)(8.0 * scale / 1080);
                    using var shape = CanvasGeometry.CreateRoundedRectangle(ds, rect, r, r);
                    using (ds.CreateLayer(1, shape)) ds.DrawImage(lifted);
                    // Blur and highlight masks continue here, so only the remaining kinds reach the
                    // outline.
                    continue;
                }
                case MaskKind.Highlight:
                {
                    // A spotlight: everything around the mask is dimmed.
                    var area = pinned ? new Rect(0, 0, plan.Width, plan.Height) : ToRect(plan.Content);
                    var r = (float)(10.0 * scale / 1080);
                    using var room = CanvasGeometry.CreateRectangle(ds, area);
                    using var hole = CanvasGeometry.CreateRoundedRectangle(ds, rect, r, r);
                    // Taking the rounded hole out of the area leaves a ring-shaped geometry, so
                    // the masked region itself stays undimmed.
                    using var outside = room.CombineWith(hole, Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
                    ds.FillGeometry(outside, Color.FromArgb((byte)Math.Round(255 * Math.Clamp(m.Opacity, 0, 1)), 0, 0, 0));
                    continue;
                }
            }
            DrawOutline(ds, m, rect, scale);
        }
    }

    /// <summary>The screen texture through its own source crop at the content rect the next Draw would
    /// place it at, so blurred screen masks read exactly where the frame's screen content lands.</summary>
    private static ICanvasImage? PlacedScreen(FramePlan plan, ICanvasImage? screen, int srcW, int srcH)
    {
        if (screen == null) return null;
        // The normalized source crop becomes pixels, then the crop's corner is moved to the
        // content rect's corner at the content's size. Example: x 0.25 and width 0.5 of a
        // 1920-wide source give cropX 480 and cropW 960, and a 1000-wide content rect scales by
        // 1000/960.
        var c = plan.SourceCrop;
        var cropX = c.X * srcW;
        var cropY = c.Y * srcH;
        var cropW = c.Width * srcW;
        var cropH = c.Height * srcH;
        var content = plan.Content;
        return new Transform2DEffect
        {
            Source = screen,
            InterpolationMode = CanvasImageInterpolation.Linear,
            TransformMatrix = Matrix3x2.CreateTranslation((float)-cropX, (float)-cropY)
                * Matrix3x2.CreateScale((float)(content.Width / cropW), (float)(content.Height / cropH))
                * Matrix3x2.CreateTranslation((float)content.X, (float)content.Y),
        };
    }

    /// <summary>The trace ring around a mask: a blurred glow under a solid line, both drawn on
    /// along the path as the mask's progress advances.</summary>
    private void DrawOutline(CanvasDrawingSession ds, MaskPlan m, Rect r, double H)
    {
        // Turns a 0..1 fraction into a byte alpha, clamping values out of range.
        byte V(double t) => (byte)Math.Round(255 * Math.Clamp(t, 0, 1));
        // Nothing is drawn until the trace has started and is visible.
        if (m.Progress <= 0.001 || m.Alpha <= 0.001) return;
        // grow is 1 for a tiny mask and falls to 0 once its longer side reaches 12% of the height,
        // so small masks get a thicker line set further out. At H 1080 with a 65x40 mask, grow = 1
        // - 65/129.6 ≈ 0.498, the line is max(2.5, 5.49) ≈ 5.49 px and the ring sits about 10.97
        // px outside.
        var grow = Math.Max(0, Math.Min(1, 1 - Math.Max(r.Width, r.Height) / (0.12 * H)));
        var lerp = Math.Max(2.5, (4 + 3 * grow) * H / 1080); // line width, 4..7 at normalized scale
        var d = lerp * (1 + 2 * grow);                       // distance outside the mask
        var ri = new Rect(r.X - d, r.Y - d, r.Width + 2 * d, r.Height + 2 * d);
        // The corner is 14 px at 1080 rows but at most half the ring's height, so a thin ring
        // turns into a pill.
        var rounded = (float)Math.Min(14 * H / 1080, ri.Height / 2);

        // Round-cornered path: inset the corner arcs by the rounding so caps don't overhang at segment joins.
        using var path = new CanvasPathBuilder(ds);
        // The path starts just right of the top-left corner and runs clockwise, so the progress
        // dash grows along the top edge first.
        path.BeginFigure((float)ri.X + rounded, (float)ri.Y);
        path.AddLine((float)(ri.X + ri.Width) - rounded, (float)ri.Y);
        path.AddArc(new Vector2((float)(ri.X + ri.Width), (float)ri.Y + rounded), rounded, rounded, 0f, CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
        path.AddLine((float)(ri.X + ri.Width), (float)(ri.Y + ri.Height) - rounded);
        path.AddArc(new Vector2((float)(ri.X + ri.Width) - rounded, (float)(ri.Y + ri.Height)), rounded, rounded, 0f, CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
        path.AddLine((float)ri.X + rounded, (float)(ri.Y + ri.Height));
        path.AddArc(new Vector2((float)ri.X, (float)(ri.Y + ri.Height) - rounded), rounded, rounded, 0f, CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
        path.AddLine((float)ri.X, (float)ri.Y + rounded);
        path.AddArc(new Vector2((float)ri.X + rounded, (float)ri.Y), rounded, rounded, 0f, CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
        path.EndFigure(CanvasFigureLoop.Closed);

        // A single dash as long as the progress trims the stroke, so it fills the path in progress order.
        using var geometry = CanvasGeometry.CreatePath(path);
        // Custom dash lengths are multiples of the stroke width, hence the division by lerp. The
        // dash covers Progress of the perimeter and the gap twice the whole perimeter, so exactly
        // one dash shows: at progress 0.5 half the ring is drawn.
        var length = geometry.ComputePathLength();
        var style = new CanvasStrokeStyle
        {
            CustomDashStyle = new float[] { (float)(length * m.Progress / lerp), (float)(length * 2f / lerp) },
            DashCap = CanvasCapStyle.Round,
            StartCap = CanvasCapStyle.Round,
            EndCap = CanvasCapStyle.Round,
            LineJoin = CanvasLineJoin.Round,
        };
        // Falls back to a fixed default colour when the mask has none.
        var c = ToColor(Rgba.Parse(m.Color ?? "#2F7BFF"));

        // A blurred copy of the line underneath is the glow.
        using (var tRing = new CanvasCommandList(ds))
        {
            using (var layer = tRing.CreateDrawingSession())
                layer.DrawGeometry(geometry, Color.FromArgb(V(m.Alpha * 0.9), c.R, c.G, c.B), (float)lerp, style);
            using var blurred = new GaussianBlurEffect { Source = tRing, BlurAmount = (float)(lerp * (4 + 3 * grow) / 2), BorderMode = EffectBorderMode.Soft };
            ds.DrawImage(blurred);
        }
        ds.DrawGeometry(geometry, Color.FromArgb(V(m.Alpha), c.R, c.G, c.B), (float)lerp, style);
    }

    private void DrawScreen(CanvasDrawingSession ds, FramePlan plan, StyleConfig style, ICanvasImage? screen, int srcW, int srcH)
    {
        // Base screen first, then the unpinned masks, all under whatever transform the caller set,
        // so the masks move and zoom with the screen.
        DrawScreenBase(ds, plan, style, screen, srcW, srcH);
        DrawMasks(ds, plan, style, screen, srcW, srcH, pinned: false); // the animation layer
    }

    private void DrawScreenBase(CanvasDrawingSession ds, FramePlan plan, StyleConfig style, ICanvasImage? screen, int srcW, int srcH)
    {
        var fr = ToRect(plan.Frame);
        var cr = ToRect(plan.Content);

        // The inset is a rounded plate at the frame rect behind the content, in the style's colour
        // with its own opacity in place of the colour's alpha; it is skipped under half a pixel.
        if (plan.InsetPx > 0.5)
        {
            var inset = Rgba.Parse(style.InsetColor);
            inset = inset with { A = style.InsetOpacity };
            ds.FillRoundedRectangle(fr, (float)plan.Radius, (float)plan.Radius, ToColor(inset));
        }
        // Without a screen texture only the inset plate is drawn.
        if (screen == null) return;
        var crop = plan.SourceCrop;
        // SourceCrop is normalized, so it is multiplied by the texture size; that crop is drawn
        // into the content rect through a rounded clip with the content radius, using
        // nearest-neighbour sampling.
        var src = new Rect(crop.X * srcW, crop.Y * srcH, crop.Width * srcW, crop.Height * srcH);
        using var clip = CanvasGeometry.CreateRoundedRectangle(ds, cr, (float)plan.ContentRadius, (float)plan.ContentRadius);
        using (ds.CreateLayer(1, clip))
            ds.DrawImage(screen, cr, src, 1f, CanvasImageInterpolation.NearestNeighbor);
    }

    private void DrawRipples(CanvasDrawingSession ds, FramePlan plan)
    {
        if (plan.Ripples.Count == 0) return;
        // Ripples are clipped to the content rect, so they never spill onto the frame or the
        // backdrop.
        using var layer = ds.CreateLayer(1, ToRect(plan.Content));
        foreach (var r in plan.Ripples)
        {
            // The fill radius is 240/256 of the ripple's radius; the ring's width scales with it.
            var fill = (float)(r.Radius * 240.0 / 256.0);
            // With radius 256 the disc is 240 px at a quarter of the ripple's alpha, and the ring
            // is 28 px wide at full alpha, centred on the disc's edge.
            var center = new Vector2((float)r.Center.X, (float)r.Center.Y);
            ds.FillCircle(center, fill, Color.FromArgb((byte)(r.Alpha * 0.25 * 255), 255, 255, 255));
            ds.DrawCircle(center, fill, Color.FromArgb((byte)(r.Alpha * 255), 255, 255, 255), (float)(r.Radius * 2.0 * 14.0 / 256.0));
        }
    }

    private void DrawCursor(CanvasDrawingSession ds, CursorPlan c, Matrix3x2 cam)
    {
        // A kind string picks the vector art, and a recorded cursor uses its loaded image;
        // anything else, including a recorded cursor whose image is missing, goes to Art, which
        // draws the black arrow with a white edge for it.
        ICanvasImage? art = c.MacKind != null
            ? MacArt(c.MacKind)
            : c.Art == CursorArt.Recorded && cursorImages.TryGetValue(c.ImageId, out var custom) ? custom : Art(c.Art);
        if (art == null) return;
        // The art's measured bounds set the scale so the bitmap ends up exactly c.Size; the
        // hotspot offset comes after that scale, so it is in on-screen size units.
        var bounds = art.GetBounds(ds);
        // The art at its on-screen size, about the hotspot, then squish, rotation, position and the camera.
        var map = Matrix3x2.CreateScale((float)(c.Size.Width / bounds.Width), (float)(c.Size.Height / bounds.Height))
            * Matrix3x2.CreateTranslation((float)-c.Hotspot.X, (float)-c.Hotspot.Y)
            * Matrix3x2.CreateScale((float)c.Squish)
            * Matrix3x2.CreateRotation((float)c.Rotation)
            * Matrix3x2.CreateTranslation((float)c.Position.X, (float)c.Position.Y)
            * cam;
        // The map already contains the camera, so the session transform is reset and everything
        // below is placed in canvas pixels.
        ds.Transform = Matrix3x2.Identity;

        if (c.Art == CursorArt.Highlight && c.MacKind == null)
        {
            // A soft yellow halo under the cursor, drawn in canvas space so it zooms with the camera.
            var center = Vector2.Transform(new Vector2((float)c.Position.X, (float)c.Position.Y), cam);
            var zoom = MathF.Sqrt(cam.M11 * cam.M11 + cam.M12 * cam.M12); // the camera's scale: halo and cursor zoom together
            // The halo is 62% of the cursor width times the camera zoom: a 32 px cursor at zoom 2
            // gets a 39.68 px halo, and one under 1 px is skipped.
            var radius = (float)(c.Size.Width * 0.62) * zoom;
            if (radius > 1)
            {
                using var halo = new CanvasRadialGradientBrush(ds, new[]
                {
                    new CanvasGradientStop { Position = 0.0f, Color = Color.FromArgb((byte)(150 * c.Alpha), 255, 214, 51) },
                    new CanvasGradientStop { Position = 0.55f, Color = Color.FromArgb((byte)(95 * c.Alpha), 255, 214, 51) },
                    new CanvasGradientStop { Position = 1.0f, Color = Color.FromArgb(0, 255, 214, 51) },
                }) { Center = center, RadiusX = radius, RadiusY = radius };
                ds.FillCircle(center, radius, halo);
            }
        }
        ICanvasImage image = new Transform2DEffect { Source = art, TransformMatrix = map, InterpolationMode = CanvasImageInterpolation.HighQualityCubic };
        if (c.Blur > 0)
        {
            // The blur is in canvas space, so it carries the camera's scale too.
            var zoom = MathF.Sqrt(cam.M11 * cam.M11 + cam.M12 * cam.M12);
            image = new DirectionalBlurEffect
            {
                Source = image, BlurAmount = (float)(c.Blur * 0.58) * zoom, Angle = (float)-c.BlurAngle, BorderMode = EffectBorderMode.Soft,
            };
        }
        // Opacity is added only below 0.999, sparing an effect for the usual fully opaque cursor.
        if (c.Alpha < 0.999)
            image = new OpacityEffect { Source = image, Opacity = (float)c.Alpha };
        ds.DrawImage(image);
    }

    /// <summary>Vector renderings of the mac system cursors, drawn at 8 device px per point:
    /// I-beam, open hand, crosshair, resize arrows and the arrow with its disabled sign.</summary>
    internal CanvasRenderTarget MacArt(string kind)
    {
        // Built once per kind and kept until Dispose; the bitmap is the kind's size in points
        // times 8 pixels.
        if (macArts.TryGetValue(kind, out var cached)) return cached;
        var info = MacCursors.Info(kind);
        var bitmap = new CanvasRenderTarget(device, (float)(info.Width * 8), (float)(info.Height * 8), 96);
        using (var ds = bitmap.CreateDrawingSession())
        {
            ds.Clear(Colors.Transparent);
            ds.Antialiasing = CanvasAntialiasing.Antialiased;
            // Shapes are given in points and this scale turns them into bitmap pixels; cases that
            // set their own transform apply the scale of 8 last.
            ds.Transform = Matrix3x2.CreateScale(8);
            var (white, ink) = (Colors.White, Color.FromArgb(255, 20, 20, 20));
            var outline = new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round, StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round };
            switch (kind)
            {
                case "ibeam":
                    // A wide white stroke under a narrow dark one reads as a dark beam with a
                    // white outline.
                    IBeam(white, 3.4f, 3.2f);
                    IBeam(ink, 1.4f, 1.3f);
                    break;
                case "hand":
                {
                    // An open hand: four fingers and a thumb as capsules over the palm.
                    var shape = Union(new[] {
                        Capsule(5.3f, 1.2f, 4.6f, 14f, 2.3f), Capsule(9.9f, 6.6f, 3.9f, 9.5f, 1.95f),
                        Capsule(13.8f, 7.6f, 3.7f, 8.5f, 1.85f), Capsule(17.5f, 9.2f, 3.4f, 7f, 1.7f),
                        Capsule(5.3f, 11.5f, 15.6f, 9.5f, 3.5f), Capsule(1.6f, 11.4f, 7.2f, 3.7f, 1.85f).Transform(Matrix3x2.CreateRotation(0.38f, new Vector2(5f, 13f))),
                    });
                    // White palm and fingers with a dark edge, then three translucent lines to
                    // part the fingers.
                    Lined(shape, white, ink, 1.15f);
                    foreach (var fx in new[] { 9.9f, 13.8f, 17.5f })
                        ds.DrawLine(fx, 10f, fx, 14.5f, Color.FromArgb(150, 20, 20, 20), 0.8f, outline);
                    break;
                }
                case "cross":
                    // The same two passes, white then dark, give the crosshair its outline.
                    foreach (var (width, c) in new[] { (3.2f, white), (1.2f, ink) })
                    {
                        ds.DrawLine(10.5f, 1.5f, 10.5f, 19.5f, c, width, outline);
                        ds.DrawLine(1.5f, 10.5f, 19.5f, 10.5f, c, width, outline);
                    }
                    break;
                case "sizeWE":
                    // The resize arrows are coloured the other way round from the hand: dark fill,
                    // white edge.
                    Lined(Arrow(10.5f, 6.5f, 9.5f), ink, white, 1.2f);
                    break;
                case "sizeNS":
                    // The vertical arrow is the horizontal one turned a quarter about its centre
                    // and moved 4 points down, before the scale.
                    ds.Transform = Matrix3x2.CreateRotation(MathF.PI / 2, new Vector2(6.5f, 6.5f)) * Matrix3x2.CreateTranslation(0, 4) * Matrix3x2.CreateScale(8);
                    Lined(Arrow(6.5f, 6.5f, 9.5f), ink, white, 1.2f);
                    break;
                case "sizeNWSE" or "sizeNESW":
                    // The diagonals turn the arrow by plus or minus an eighth of a turn about its
                    // centre.
                    ds.Transform = Matrix3x2.CreateRotation(kind == "sizeNWSE" ? MathF.PI / 4 : -MathF.PI / 4, new Vector2(10.5f, 10.5f)) * Matrix3x2.CreateScale(8);
                    Lined(Arrow(10.5f, 10.5f, 9.5f), ink, white, 1.2f);
                    break;
                case "sizeAll":
                    // The four-way arrow is the union of the horizontal arrow and a copy turned a
                    // quarter turn.
                    Lined(Union(new[] { Arrow(11.5f, 11.5f, 10.5f), Arrow(11.5f, 11.5f, 10.5f).Transform(Matrix3x2.CreateRotation(MathF.PI / 2, new Vector2(11.5f, 11.5f))) }), ink, white, 1.2f);
                    break;
                // Any other kind string, unknown ones included, draws the pointer arrow; "no" adds
                // a white disc with a red ring and slash at its lower right.
                default:
                    Lined(Polygon(new[] { (1f, 1f), (1f, 17.6f), (5.1f, 13.9f), (7.7f, 19.9f), (10.2f, 18.8f), (7.7f, 12.9f), (12.9f, 12.8f) }), ink, white, 1.3f);
                    if (kind == "no")
                    {
                        ds.FillCircle(13.4f, 17.6f, 4.8f, white);
                        ds.DrawCircle(13.4f, 17.6f, 3.6f, Color.FromArgb(255, 230, 50, 50), 1.5f);
                        ds.DrawLine(10.9f, 20.1f, 15.9f, 15.1f, Color.FromArgb(255, 230, 50, 50), 1.5f);
                    }
                    break;
            }

            void Lined(CanvasGeometry g, Color fill, Color edge, float edgeWidth)
            {
                ds.FillGeometry(g, fill);
                ds.DrawGeometry(g, edge, edgeWidth, outline);
            }

            CanvasGeometry Polygon((float X, float Y)[] pts)
            {
                using var builder = new CanvasPathBuilder(ds);
                builder.BeginFigure(pts[0].X, pts[0].Y);
                for (var i = 1; i < pts.Length; i++) builder.AddLine(pts[i].X, pts[i].Y);
                builder.EndFigure(CanvasFigureLoop.Closed);
                return CanvasGeometry.CreatePath(builder);
            }

            CanvasGeometry Capsule(float x, float y, float w, float h, float r) =>
                CanvasGeometry.CreateRoundedRectangle(ds, x, y, w, h, r, r);

            // Folds the parts left to right into one geometry; the array has to hold at least one
            // part.
            static CanvasGeometry Union(CanvasGeometry[] parts)
            {
                var shape = parts[0];
                for (var i = 1; i < parts.Length; i++) shape = shape.CombineWith(parts[i], Matrix3x2.Identity, CanvasGeometryCombine.Union);
                return shape;
            }

            // The double-headed resize arrow: two heads joined by a bar, with a cross bar in the middle.
            CanvasGeometry Arrow(float cx, float cy, float half)
            {
                const float head = 5.4f; // the arrowhead's length along the axis
                // With half 9.5 and head 5.4 the bar runs 9.2 points from cx - 4.6 to cx + 4.6,
                // overlapping each head's base by half a point so the union has no gap.
                return Union(new[] {
                    Polygon(new[] { (cx - half, cy), (cx - half + head, cy - 4.3f), (cx - half + head, cy + 4.3f) }),
                    Polygon(new[] { (cx + half, cy), (cx + half - head, cy - 4.3f), (cx + half - head, cy + 4.3f) }),
                    CanvasGeometry.CreateRectangle(ds, cx - half + head - 0.5f, cy - 0.9f, 2f * (half - head) + 1f, 1.8f),
                    CanvasGeometry.CreateRectangle(ds, cx - 0.9f, cy - 4.3f, 1.8f, 8.6f),
                });
            }

            // stem and serif are the stroke widths of the vertical bar and of the two caps.
            void IBeam(Color c, float stem, float serif)
            {
                ds.DrawLine(4f, 2.3f, 4f, 16.7f, c, stem, outline);
                ds.DrawLine(1.9f, 1.8f, 6.1f, 1.8f, c, serif, outline);
                ds.DrawLine(1.9f, 17.2f, 6.1f, 17.2f, c, serif, outline);
            }
        }
        macArts[kind] = bitmap;
        return bitmap;
    }

    private CanvasRenderTarget? Art(CursorArt art)
    {
        if (arts.TryGetValue(art, out var cached)) return cached;
        CanvasRenderTarget bitmap;
        // Click and Hold are translucent circles on 128 and 256 px bitmaps; every other value
        // draws the pointer arrow on 160x208 pixels, 20x26 points at 8 px each.
        if (art is CursorArt.Click or CursorArt.Hold)
        {
            bitmap = new CanvasRenderTarget(device, art == CursorArt.Click ? 128 : 256, art == CursorArt.Click ? 128 : 256, 96);
            using var ds = bitmap.CreateDrawingSession();
            ds.Clear(Colors.Transparent);
            if (art == CursorArt.Click)
            {
                ds.FillCircle(64, 64, 58, Color.FromArgb(140, 255, 255, 255));
                ds.DrawCircle(64, 64, 58, Color.FromArgb(64, 0, 0, 0), 4);
            }
            else
            {
                ds.FillCircle(128, 128, 120, Color.FromArgb(64, 255, 255, 255));
                ds.DrawCircle(128, 128, 120, Colors.White, 14);
            }
        }
        else
        {
            bitmap = new CanvasRenderTarget(device, 160, 208, 96);
            using var ds = bitmap.CreateDrawingSession();
            ds.Clear(Colors.Transparent);
            ds.Transform = Matrix3x2.CreateScale(8);
            // White gets a white fill with a near-black edge; Black and every other arrow value
            // get a black fill with a white edge.
            var (fill, edge) = art == CursorArt.White
                ? (Colors.White, Color.FromArgb(230, 0, 0, 0))
                : (Colors.Black, Colors.White);
            using var path = new CanvasPathBuilder(ds);
            path.BeginFigure(2f, 2f);
            foreach (var (x, y) in new[] { (2f, 20f), (6.5f, 15.5f), (9.5f, 22.5f), (12.5f, 21.2f), (9.6f, 14.4f), (15.5f, 14.4f) })
                path.AddLine(x, y);
            path.EndFigure(CanvasFigureLoop.Closed);
            using var tip = CanvasGeometry.CreatePath(path);
            ds.FillGeometry(tip, fill);
            ds.DrawGeometry(tip, edge, 1.4f, new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round });
        }
        arts[art] = bitmap;
        return bitmap;
    }

    /// <summary>The cut transitions, applied to the finished frame.</summary>
    private static void DrawCut(CanvasDrawingSession ds, ICanvasImage frame, CutPlan cut, int W, int H)
    {
        // x is the cut's strength, and each case scales its effect by it.
        var x = cut.Amount;
        var centre = new Vector2(W / 2f, H / 2f);
        var whole = new Rect(0, 0, W, H);
        switch (cut.Kind)
        {
            case CutTransition.Dip: // fade through black, or through white for the flash.
            case CutTransition.Flash:
                ds.DrawImage(frame);
                var flash = cut.Kind == CutTransition.Flash;
                // Dip uses x as the black overlay's alpha; Flash uses white at 95% of x, so at x =
                // 1 the alpha is round(242.25) = 242 and a trace of the frame remains.
                ds.FillRectangle(whole, Color.FromArgb((byte)Math.Round(255 * (flash ? x * 0.95 : x)), flash ? (byte)255 : (byte)0, flash ? (byte)255 : (byte)0, flash ? (byte)255 : (byte)0));
                break;
            case CutTransition.Blur:
                // The blur reaches 38 px at 1080 rows when x is 1.
                ds.DrawImage(new GaussianBlurEffect { Source = frame, BlurAmount = (float)(x * 38 * H / 1080), BorderMode = EffectBorderMode.Hard });
                break;
            case CutTransition.Zoom: // a zoom into the centre with a zoom blur.
                // The push about the canvas centre reaches 35% extra scale before the cut and 20%
                // after it, and the zoom blur adds up to 18 units of reach.
                var scale = (float)(1 + (cut.Before ? 0.35 : 0.2) * x);
                var pushed = new Transform2DEffect { Source = frame, TransformMatrix = Matrix3x2.CreateScale(scale, centre) };
                ds.Clear(Colors.Black);
                ds.DrawImage(pushed);
                ZoomBlur(ds, pushed, x * 18, W, H);
                break;
            case CutTransition.Whip: // a horizontal shift carried by motion blur.
                // The shift runs left before the cut and right after it, up to 16% of the width:
                // 307.2 px at 1920 wide and x = 1. The blur grows with the width, 70 px at 1920
                // wide times the same 0.58 factor as the pan blur.
                var dx = (float)((cut.Before ? -1 : 1) * W * 0.16 * x);
                var shifted = new Transform2DEffect { Source = frame, TransformMatrix = Matrix3x2.CreateTranslation(dx, 0) };
                ds.Clear(Colors.Black);
                ds.DrawImage(new DirectionalBlurEffect { Source = shifted, BlurAmount = (float)(x * 70 * W / 1920 * 0.58), Angle = 0, BorderMode = EffectBorderMode.Hard, Optimization = EffectOptimization.Speed });
                break;
            default: // glitch: an RGB split plus a torn strip.
                // The red channel and the green-blue pair become two images, drawn shifted
                // opposite ways with additive blending so they recombine where they overlap; the
                // session's blend mode is put back afterwards.
                var shift = (float)(x * 18 * W / 1920);
                var red = new ColorMatrixEffect { Source = frame, ColorMatrix = new Matrix5x4 { M11 = 1, M44 = 1 } };
                var blue = new ColorMatrixEffect { Source = frame, ColorMatrix = new Matrix5x4 { M22 = 1, M33 = 1, M44 = 1 } };
                ds.Clear(Colors.Black);
                var blend = ds.Blend;
                ds.Blend = CanvasBlend.Add;
                ds.DrawImage(new Transform2DEffect { Source = red, TransformMatrix = Matrix3x2.CreateTranslation(shift, 0) });
                ds.DrawImage(new Transform2DEffect { Source = blue, TransformMatrix = Matrix3x2.CreateTranslation(-shift, 0) });
                ds.Blend = blend;
                // The torn strip's row steps 30 times per second of cut time: at 0.5, (15 * 37) %
                // 100 = 55, so an 8%-tall strip from 55% of the height is redrawn shifted right by
                // three times the split.
                var tearY = H * ((int)(cut.Time * 30) * 37 % 100) / 100.0;
                ds.DrawImage(frame, new Rect(shift * 3, tearY, W, H * 0.08), new Rect(0, tearY, W, H * 0.08));
                break;
        }
    }

    /// <summary>A zoom blur approximated by fading, scaled copies about the centre.</summary>
    private static void ZoomBlur(CanvasDrawingSession ds, ICanvasImage image, double amount, int W, int H)
    {
        // Five copies at growing scale and falling opacity, 1/2 down to 1/6. reach is the largest
        // extra scale: amount 18 on a 1920-wide canvas gives 36/1920 = 0.01875, so the copies
        // scale from 1.00375 to 1.01875.
        var reach = (float)(amount * 2.0 / Math.Max(W, H));
        for (var step = 1; step < 6; step++)
        {
            var scale = 1 + reach * step / 5;
            var t = Matrix3x2.CreateScale(scale, new Vector2(W / 2f, H / 2f));
            ds.DrawImage(new Transform2DEffect { Source = image, TransformMatrix = t }, 0, 0, new Rect(0, 0, W, H), 1f / (step + 1));
        }
    }

    /// <summary>The key-chip pill: dark rounded box with a light cap per key, centred above the bottom edge.</summary>
    /// <remarks>Cached per keys and unit: it rebuilds only when the unit scale changes.</remarks>
    private void DrawShortcut(CanvasDrawingSession ds, ShortcutPlan k, int W, int H)
    {
        // The cache key is the keys plus the unit to two decimals: keys Ctrl and C at unit 1.234
        // give "Ctrl+C@123".
        var key = $"{string.Join("+", k.Keys)}@{Math.Round(k.Unit * 100)}";
        if (!shortcutPills.TryGetValue(key, out var pill))
        {
            // Past 32 entries every cached pill is disposed and the cache starts empty.
            if (shortcutPills.Count > 32)
            {
                foreach (var cached in shortcutPills.Values) cached.Dispose();
                shortcutPills.Clear(); // one loop's handful of units is the steady state; the cap only bounds drags between zoom levels
            }
            pill = ShortcutPill(k.Keys, (float)k.Unit);
            shortcutPills[key] = pill;
        }
        // The pill is scaled by Scale, centred across, and placed so its bottom edge sits Bottom
        // pixels above the canvas bottom; Alpha is its draw opacity.
        var size = pill.Size;
        var x = W / 2f - (float)(size.Width * k.Scale / 2);
        var y = H - (float)k.Bottom - (float)(size.Height * k.Scale);
        ds.DrawImage(new Transform2DEffect { Source = pill, TransformMatrix = Matrix3x2.CreateScale((float)k.Scale) * Matrix3x2.CreateTranslation(x, y) },
            0, 0, new Rect(0, 0, W, H), (float)k.Alpha);
    }

    private CanvasRenderTarget ShortcutPill(IReadOnlyList<string> keys, float unit)
    {
        // All sizes are multiples of unit, and each cap is at least 64 units wide or the text
        // width plus 32. At unit 1 with texts 20 and 80 wide, the caps are 64 and 112, the pill 64
        // + 112 + 10 + 28 = 214 wide and 64 + 28 = 92 high.
        var u = unit;
        var cap = 64 * u;
        var pad = 10 * u;
        var marginX = 14 * u;
        var marginY = 14 * u;
        var format = new CanvasTextFormat { FontFamily = "Segoe UI Variable Display, Segoe UI", FontSize = 40 * u, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        // The large layout box keeps each key's text on one line.
        var layouts = keys.Select(s => new CanvasTextLayout(device, s, format, 10000, 1000)).ToList();
        var caps = layouts.Select(l => Math.Max(cap, (float)l.LayoutBounds.Width + 32 * u)).ToList();
        var width = caps.Sum() + pad * (keys.Count - 1) + marginX * 2;
        var height = cap + marginY * 2;
        // The target is rounded up to whole pixels.
        var target = new CanvasRenderTarget(device, (float)Math.Ceiling(width), (float)Math.Ceiling(height), 96);
        using var ds = target.CreateDrawingSession();
        ds.Clear(Colors.Transparent);
        ds.FillRoundedRectangle(0, 0, width, height, 22 * u, 22 * u, Color.FromArgb(209, 20, 20, 20));
        var x = marginX;
        for (var i = 0; i < keys.Count; i++)
        {
            ds.FillRoundedRectangle(x, marginY, caps[i], cap, 12 * u, 12 * u, Color.FromArgb(31, 255, 255, 255));
            var bounds = layouts[i].LayoutBounds;
            // Text is centred in its cap by the measured layout bounds.
            ds.DrawTextLayout(layouts[i], x + (caps[i] - (float)bounds.Width) / 2, marginY + (cap - (float)bounds.Height) / 2, Colors.White);
            x += caps[i] + pad;
        }
        // The text layouts are disposed once drawn; the returned bitmap is owned by the pill
        // cache.
        foreach (var layout in layouts) layout.Dispose();
        return target;
    }

    /// <summary>
    /// Negative sizes are clamped to zero, so geometry and layers never receive a negative
    /// rectangle.
    /// </summary>
    private static Rect ToRect(Alletra.Core.Rect r) => new(r.X, r.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));
    /// <summary>
    /// Converts Rgba to a platform colour through its 8-bit channels.
    /// </summary>
    public static Color ToColor(Rgba c) => Color.FromArgb(c.A8, c.R8, c.G8, c.B8);

    /// <summary>Drops the cached backdrops so the next frame rebuilds them.</summary>
    public void InvalidateBackdrop()
    {
        // The keys stay in place; a null slot can't match, so the next Backdrop call rebuilds.
        // This is needed when the backdrop's content changes while size, style and brand string
        // stay equal.
        for (var i = 0; i < backdrops.Length; i++) { backdrops[i]?.Dispose(); backdrops[i] = null; }
    }

    /// <summary>
    /// Releases the cached bitmaps, the offscreen targets, the matte, the segmenter, both painters
    /// and finally the camera.
    /// </summary>
    public void Dispose()
    {
        foreach (var b in cursorImages.Values) b.Dispose();
        foreach (var b in macArts.Values) b.Dispose();
        foreach (var b in arts.Values) b.Dispose();
        foreach (var b in shortcutPills.Values) b.Dispose();
        backgroundImage?.Dispose();
        foreach (var b in backdrops) b?.Dispose();
        scratch?.Dispose();
        composed?.Dispose();
        cutFrame?.Dispose();
        cutImage?.Dispose();
        segmenter?.Dispose();
        overlayPainter.Dispose();
        captionPainter.Dispose();
        // The camera bitmap shares the reader's buffer; the reader goes last.
        cameraFrame?.Dispose();
        cameraReader?.Dispose();
    }
}
