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

    public CutPlan? Cut { get; init; }
    public double OutputDuration { get; init; }
    public bool Screenless { get; init; }
    public string? BlankFill { get; init; }
    /// <summary>
    /// Defaults to the whole source.
    /// </summary>
    public Rect SourceCrop { get; init; } = Rect.Unit;
    public Rect Frame { get; init; }
    public Rect Content { get; init; }
    /// <summary>
    /// 1 means no zoom. Scale multiplies screen distances in ToCanvas.
    /// </summary>
    public double Scale { get; init; } = 1;
    public double Radius { get; init; }
    public double ContentRadius { get; init; }
    public double InsetPx { get; init; }
    public Point Focus { get; init; }
    public CursorPlan? Cursor { get; init; }
    public WebcamPlan? Webcam { get; init; }
    public IReadOnlyList<RipplePlan> Ripples { get; init; } = Array.Empty<RipplePlan>();
    public IReadOnlyList<MaskPlan> Masks { get; init; } = Array.Empty<MaskPlan>();
    public IReadOnlyList<OverlayPlan> Overlays { get; init; } = Array.Empty<OverlayPlan>();
    public double PanBlur { get; init; }
    public double PanBlurAngle { get; init; }
    public double ZoomBlur { get; init; }
    public ShortcutPlan? Shortcut { get; init; }
    public CaptionPlan? Caption { get; init; }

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
    /// 1 leaves the cursor shape unchanged.
    /// </summary>
    public double Squish { get; init; } = 1;
    /// <summary>
    /// Defaults to fully visible.
    /// </summary>
    public double Alpha { get; init; } = 1;
    public int ImageId { get; init; } = -1;
}
