/*
 * Holds one frame's composition as properties that the preview and the export both read; width,
 * height and times are fixed at construction, and the rest can be set afterwards. ToCanvas moves a
 * screen point so that Focus lands at the canvas centre and distances scale by Scale. With a 1920
 * × 1080 canvas, Focus (500, 300) and Scale 2, screen point (600, 300) maps to (1160, 540).
 * CursorPlan holds the cursor's drawing in the same canvas space.
 */
namespace Alletra.Core;

/// <summary>
/// Everything about a frame's composition that both the preview and the export agree on.
/// </summary>
public sealed class FramePlan
{
    public double Width { get; init; }
    public double Height { get; init; }

    public double SourceTime { get; init; }
    public double OutputTime { get; init; }

    public CutPlan? Cut { get; set; }
    public double OutputDuration { get; init; }
    public bool Screenless { get; set; }
    public string? BlankFill { get; set; }
    public Rect SourceCrop { get; set; } = Rect.Unit;
    public Rect Frame { get; set; }
    public Rect Content { get; set; }
    /// <summary>
    /// Defaulting to 1 means ToCanvas only recentres on Focus until a scale is set.
    /// </summary>
    public double Scale { get; set; } = 1;
    public double Radius { get; set; }
    public double ContentRadius { get; set; }
    public double InsetPx { get; set; }
    public Point Focus { get; set; }
    public CursorPlan? Cursor { get; set; }
    public WebcamPlan? Webcam { get; set; }
    public IReadOnlyList<RipplePlan> Ripples { get; set; } = Array.Empty<RipplePlan>();
    public IReadOnlyList<MaskPlan> Masks { get; set; } = Array.Empty<MaskPlan>();
    public IReadOnlyList<OverlayPlan> Overlays { get; set; } = Array.Empty<OverlayPlan>();
    public double PanBlur { get; set; }
    public double PanBlurAngle { get; set; }
    public double ZoomBlur { get; set; }
    public ShortcutPlan? Shortcut { get; set; }
    public CaptionPlan? Caption { get; set; }

    /// <summary>Screen to canvas space, at the frame's time.</summary>
    public Point ToCanvas(Point screenPoint) =>
        new((screenPoint.X - Focus.X) * Scale + Width / 2, (screenPoint.Y - Focus.Y) * Scale + Height / 2);
}

/// <summary>The cursor as the export should draw it, in canvas space and at the frame's time.</summary>
public sealed class CursorPlan
{
    public CursorArt Art { get; init; }
    public string? MacKind { get; init; }
    public Point Position { get; init; }
    public Size Size { get; init; }
    public Point Hotspot { get; init; }
    public double Rotation { get; init; }
    public double Blur { get; init; }
    public double BlurAngle { get; init; }
    /// <summary>
    /// Both default to 1 rather than the zero a double would otherwise take.
    /// </summary>
    public double Squish { get; init; } = 1;
    public double Alpha { get; init; } = 1;
    public int ImageId { get; init; } = -1;
}
