/*
 * Maps the zoom, layout and mask enums to the titles, subtitles and symbol names the UI shows, and
 * defines the three timed range types a project stores: masks, layouts and zooms. Each range has a
 * Guid, a Start and an End, and nullable flags. JsonIgnore properties read those flags with null
 * treated as the default. A JsonExtensionData dictionary keeps JSON properties the class has no
 * member for. Copy on each range is shallow, and MaskRange.Dragged holds the geometry for moving
 * or resizing a mask rectangle.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

public static class ZoomModeInfo
{
    public static string Title(this ZoomMode m) => m switch
    {
        ZoomMode.FollowClicks => "Auto",
        ZoomMode.FollowMouse => "Follow mouse",
        _ => "Manual",
    };
}

public static class LayoutKindInfo
{
    public static string Title(this LayoutKind k) => k switch
    {
        LayoutKind.Fullscreen => "Camera only",
        LayoutKind.Hide => "Screen only",
        LayoutKind.Standard => "Overlay",
        LayoutKind.Split => "Split screen",
        LayoutKind.Custom => "Custom",
        _ => "Cutout",
    };

    public static string Subtitle(this LayoutKind k) => k switch
    {
        LayoutKind.Fullscreen => "Show camera in fullscreen mode",
        LayoutKind.Hide => "Only show the screen and hide the camera",
        LayoutKind.Standard => "Camera bubble over the screen",
        LayoutKind.Split => "Screen and camera side by side",
        LayoutKind.Custom => "Camera bubble where you place it",
        _ => "You, without your background, over the screen",
    };

    public static string Symbol(this LayoutKind k) => k switch
    {
        LayoutKind.Fullscreen => "person.crop.rectangle.fill",
        LayoutKind.Hide => "video.slash",
        LayoutKind.Standard => "pip",
        LayoutKind.Split => "rectangle.split.2x1",
        LayoutKind.Custom => "person.crop.circle",
        _ => "person.fill",
    };

    /// <summary>
    /// Only Split and Cutout have a matching layout kind; every other camera layout maps to
    /// Standard.
    /// </summary>
    public static LayoutKind Kind(this CameraLayout l) => l switch
    {
        CameraLayout.Split => LayoutKind.Split,
        CameraLayout.Cutout => LayoutKind.Cutout,
        _ => LayoutKind.Standard,
    };
}

public static class MaskKindInfo
{
    public static string Title(this MaskKind k) => k switch
    {
        MaskKind.Blur => "Sensitive data",
        MaskKind.Highlight => "Highlight",
        _ => "Outline",
    };

    public static string Symbol(this MaskKind k) => k switch
    {
        MaskKind.Blur => "eye.slash",
        MaskKind.Highlight => "light.max",
        _ => "rectangle.dashed",
    };
}

public sealed class MaskRange
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Start { get; set; }
    public double End { get; set; }
    public Rect Rect { get; set; } = new(0.3, 0.3, 0.4, 0.3);
    public MaskKind Kind { get; set; }
    public double Opacity { get; set; } = 0.6;

    /// <summary>
    /// Null and false both mean enabled, and IsEnabled folds them together, so JSON without this
    /// field still reads as on.
    /// </summary>
    public bool? Disabled { get; set; }

    /// <summary>Pinned to the frame instead of being part of the composition: its
    /// coordinates then stay where they are as the camera moves.</summary>
    public bool? PinnedToFrame { get; set; }

    /// <summary>Highlight colour. Null falls back to the default, so a
    /// project read back without it looks exactly as it did.</summary>
    public string? Color { get; set; }

    /// <summary>
    /// Collects JSON properties this class has no member for, so a round trip through
    /// System.Text.Json writes them back out instead of dropping them.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore] public bool IsEnabled => !(Disabled ?? false);

    [JsonIgnore] public bool IsPinned => PinnedToFrame ?? false;

    /// <summary>
    /// MemberwiseClone is shallow: the copy keeps the same Id and shares the Extra dictionary with
    /// the original.
    /// </summary>
    public MaskRange Copy() => (MaskRange)MemberwiseClone();

    /// <summary>Move a rectangle by a screen drag, or — when <paramref name="handle"/>
    /// names a corner or edge — resize it from that one.</summary>
    public static Rect Dragged(Rect start, double dx, double dy, (int X, int Y)? handle)
    {
        Rect r;
        // A handle's X and Y act as signs. Negative moves the min edge, positive moves the max
        // edge, and zero leaves both edges on that axis alone.
        if (handle is { } h)
        {
            double ax = start.MinX, bx = start.MaxX, ay = start.MinY, by = start.MaxY;
            if (h.X < 0) ax += dx; else if (h.X > 0) bx += dx;
            if (h.Y < 0) ay += dy; else if (h.Y > 0) by += dy;
            // Min and Abs let a drag cross the opposite edge and flip the rectangle instead of
            // giving it a negative size, and each side keeps at least 0.03. Example: MinX 0.2,
            // MaxX 0.6, handle X = 1 and dx = -0.5 give bx = 0.1, so the new rectangle starts at
            // 0.1 with width 0.1.
            r = new Rect(Math.Min(ax, bx), Math.Min(ay, by), Math.Max(0.03, Math.Abs(bx - ax)), Math.Max(0.03, Math.Abs(by - ay)));
        }
        else
        {
            r = start.Offset(dx, dy);
        }
        // Clamps only the position so the rectangle stays inside the 0–1 frame, and keeps its
        // size: MinX 0.8 with width 0.4 becomes 0.6.
        return new Rect(Math.Min(Math.Max(0, r.MinX), 1 - r.Width), Math.Min(Math.Max(0, r.MinY), 1 - r.Height), r.Width, r.Height);
    }
}

public sealed class LayoutRange
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Start { get; set; }
    public double End { get; set; }
    public LayoutKind Kind { get; set; } = LayoutKind.Fullscreen;

    /// <summary>Where the bubble sits during this stretch.</summary>
    public CameraPosition? Position { get; set; }

    public double? Size { get; set; }

    public bool? Disabled { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore] public bool IsEnabled => !(Disabled ?? false);

    /// <summary>
    /// Shallow, like MaskRange.Copy: same Id and a shared Extra.
    /// </summary>
    public LayoutRange Copy() => (LayoutRange)MemberwiseClone();
}

public sealed class ZoomRange
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Start { get; set; }
    public double End { get; set; }
    public double Scale { get; set; } = 2;
    /// <summary>Where to zoom to, normalized 0–1.</summary>
    public Point Point { get; set; } = new(0.5, 0.5);
    public ZoomMode Mode { get; set; }

    /// <summary>Set by the auto-zoom pass.</summary>
    public bool IsAuto { get; set; }

    public bool? Disabled { get; set; }

    /// <summary>Cut straight into and out of this zoom instead of gliding.</summary>
    public bool? Instant { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore] public bool IsEnabled => !(Disabled ?? false);
    /// <summary>
    /// Instant, like Disabled, treats null as false.
    /// </summary>
    [JsonIgnore] public bool IsInstant => Instant ?? false;

    public ZoomRange Copy() => (ZoomRange)MemberwiseClone();
}
