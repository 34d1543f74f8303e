using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Composition;
using Alletra.Core;

namespace Alletra.App.Render.Launch;

// The 3D scene graph. Every node projects through the one camera, so parallax and layering
// are decided in a single place.

internal sealed class MNode
{
    /// <summary>
    /// Shared across all nodes so every node gets a distinct Id, even when built on different
    /// threads; group and text rasters are cached by this Id.
    /// </summary>
    private static int counter;
    public int Id { get; } = Interlocked.Increment(ref counter);

    public MKind Kind { get; }
    public double Width { get; }
    public double Height { get; }
    public List<MNode> Children { get; } = [];

    // Content source — exactly one of these, per kind.
    public Action<ArtContext, double, double, double>? Paint { get; init; }     // static art: painted once per size
    /// <summary>
    /// Cache key for static art; nodes sharing a key and pixel size share one raster, so two
    /// different paints must not reuse a key.
    /// </summary>
    public string Key { get; init; } = "";
    /// <summary>
    /// Called with the scene time; a new string forces a new raster, and an unchanged one reuses
    /// the cached raster.
    /// </summary>
    public Func<double, string>? LiveKey { get; init; }        // live content: re-keyed over time
    public Action<ArtContext, double, double, double, double>? PaintLive { get; init; }
    public KineticText? Text { get; init; }
    public CanvasBitmap? Bitmap { get; init; }                 // image content
    public Windows.Foundation.Rect Source { get; init; }
    /// <summary>
    /// Corner radius in source-bitmap pixels; it is scaled with the image when painted, and 0 means
    /// square corners.
    /// </summary>
    public double SourceRadius { get; init; }
    public string ImageId { get; init; } = "";

    /// <summary>
    /// Fields, not properties, so At and the scene setup can swap in a new track after
    /// construction.
    /// </summary>
    public MTrack X = new(0), Y = new(0), Z = new(0);
    public MTrack RotX = new(0), RotY = new(0), RotZ = new(0);
    public MTrack Scale = new(1), Opacity = new(1), Blur = new(0);
    /// <summary>
    /// On by default; turn it off for nodes that move fast but should stay sharp.
    /// </summary>
    public bool MotionBlur = true;
    /// <summary>
    /// Glass nodes blur whatever has already been drawn behind them, so they depend on their place
    /// in the draw order.
    /// </summary>
    public bool Glass;

    private MNode(MKind kind, double width, double height) { Kind = kind; Width = width; Height = height; }

    public static MNode Art(string key, double w, double h, Action<ArtContext, double, double, double> paint) =>
        new(MKind.Art, w, h) { Key = key, Paint = paint };

    public static MNode Live(Func<double, string> key, double w, double h,
        Action<ArtContext, double, double, double, double> paint) =>
        new(MKind.Live, w, h) { LiveKey = key, PaintLive = paint };

    public static MNode TextNode(KineticText text, double w, double h) =>
        new(MKind.Text, w, h) { Text = text };

    public static MNode Group(IEnumerable<MNode> children, double w, double h)
    {
        var g = new MNode(MKind.Group, w, h);
        g.Children.AddRange(children);
        return g;
    }

    public static MNode Image(string id, CanvasBitmap bitmap, Windows.Foundation.Rect source,
        double radiusSource, double w, double h) =>
        new(MKind.Image, w, h) { ImageId = id, Bitmap = bitmap, Source = source, SourceRadius = radiusSource };

    /// <summary>
    /// Replaces any keyframed X/Y with constant tracks; call it before adding keyframes, not after.
    /// </summary>
    public MNode At(double x, double y) { X = new(x); Y = new(y); return this; }
}

internal sealed class MCamera
{
    // Camera motion is keyframed too (push-ins, pans, rolls, drifts).
    public MTrack X = new(0), Y = new(0), Zoom = new(1), Roll = new(0);
    // Depth of field: how strongly z away from focus blurs. 0 off.
    public double Dof;
    /// <summary>
    /// Z value that stays sharp when Dof is above 0.
    /// </summary>
    public MTrack Focus = new(0);
}

// The scene as an ordered list — back to front.
// The background function draws the world behind the camera (it belongs to the scene).
internal sealed class MGraph
{
    /// <summary>
    /// Gets the session, width, height and time; it runs first each frame, so anything it draws
    /// sits behind every node.
    /// </summary>
    public required Action<CanvasDrawingSession, double, double, double> Background { get; init; }
    public List<MNode> Nodes { get; init; } = [];
    public MCamera Camera { get; init; } = new();
}
