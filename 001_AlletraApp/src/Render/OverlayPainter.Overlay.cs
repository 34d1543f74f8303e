/*
 * Renders scene overlays through a LaunchEngine created on first use, and decides whether a frame
 * needs a baked copy beneath its overlays. DrawLaunch compiles a scene into a graph once per clip
 * and frame size, and recompiles when the identity string of scene JSON, duration and brand fields
 * changes. DrawLaunchSample caches by template, look, size and brand fields for editor previews.
 */
using Alletra.App.Render.Launch;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;
using Windows.UI;
using System.Text.Json;

namespace Alletra.App.Render;

internal sealed partial class OverlayPainter : IDisposable
{
    // ── Dynamic scene engine ────────────────────────────────────────────────

    LaunchEngine? launch;
    /// <summary>
    /// Maps a cache key to the identity the graph was built from, plus the graph itself; a
    /// differing identity under the same key triggers a rebuild.
    /// </summary>
    readonly Dictionary<string, (string Key, MGraph Graph)> launchGraphs = [];

    void DrawLaunch(CanvasDrawingSession ds, Alletra.Core.OverlayPlan op, JsonElement element, Alletra.Core.BrandKit brand, Alletra.Core.FramePlan plan)
    {
        var W = (int)plan.Width;
        var H = (int)plan.Height;
        if (W < 2 || H < 2) return;
        launch ??= new LaunchEngine(device);
        var clip = op.Clip;
        var key = $"{clip.Id}|{W}x{H}";
        // Embedding the raw JSON means any edit to the scene, the duration or the listed brand
        // fields compiles a fresh graph.
        var identity = $"{element.GetRawText()}|{clip.Duration:0.###}|{brand.Accent}|{brand.Font}|{brand.HeadingFont}|{brand.BrandId}|{brand.DisplayFamily}";
        if (!launchGraphs.TryGetValue(key, out var cached) || cached.Key != identity)
        {
            var scene = Alletra.Core.LaunchScene.FromElement(element);
            // A scene that cannot be parsed draws nothing and leaves the cache unchanged.
            if (scene is null) return;
            // Once the cache holds more than 24 graphs it is emptied all at once, and later frames
            // recompile what they need.
            if (launchGraphs.Count > 24) launchGraphs.Clear();
            cached = (identity, SceneCompiler.Compile(launch, scene, clip.Duration, W, H, brand, OverlayImage));
            launchGraphs[key] = cached;
        }
        launch.Render(ds, cached.Graph, op.LocalTime, W, H);
    }

    /// <summary>Editor-preview sample: renders a scene at <paramref name="local"/> seconds with the
    /// caller's drawing session. Same interpreter as the export path.</summary>
    public void DrawLaunchSample(CanvasDrawingSession ds, Alletra.Core.LaunchScene scene, double duration, Alletra.Core.BrandKit brand, double local, int W, int H)
    {
        launch ??= new LaunchEngine(device);
        var key = $"sample|{scene.Template}|{scene.Look}|{W}x{H}|{brand.Accent}|{brand.Font}|{brand.HeadingFont}|{brand.BrandId}";
        if (!launchGraphs.TryGetValue(key, out var cached))
        {
            if (launchGraphs.Count > 24) launchGraphs.Clear();
            // Sample graphs get an image lookup that always returns null.
            cached = (key, SceneCompiler.Compile(launch, scene, duration, W, H, brand, _ => null));
            launchGraphs[key] = cached;
        }
        launch.Render(ds, cached.Graph, local, W, H);
    }

    // ── Overlays: glass over a real backdrop ────────────────────────────────

    /// <summary>Whether the plan needs the frame baked before the overlays draw: transitions, backdrop
    /// panels, glass shapes and effects that read the frame. Plain overlays skip it.</summary>
    public static bool NeedsFrameBehind(Alletra.Core.FramePlan plan) =>
        HasActiveTransition(plan) ||
        plan.Overlays.Any(HasBackdrop) ||
        plan.Overlays.Any(o => o.Layers.Any(l =>
            (l.Layer.Glass && l.Layer.Kind == Alletra.Core.LayerKind.Shape) ||
            (l.Layer.Kind == Alletra.Core.LayerKind.Effect && ReadsFrame(l.Layer.Effect))));

    static bool HasBackdrop(Alletra.Core.OverlayPlan op) => op.Clip.Media?.Backdrop is not null;

    /// <summary>
    /// A cubic ease-out on input clamped to 0..1; for example, 0.5 gives 0.875.
    /// </summary>
    static double Ease(double x)
    {
        var c = Math.Clamp(x, 0, 1);
        return 1 - Math.Pow(1 - c, 3);
    }
}
