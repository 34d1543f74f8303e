using System;
using System.Collections.Generic;

namespace Alletra.Core;

/// <summary>
/// The standard Mac cursor kinds, keyed by name.
/// </summary>
public static class MacCursors
{
    /// <summary>Every kind.</summary>
    public static readonly IReadOnlyList<string> All = ["arrow", "ibeam", "hand", "cross", "sizeWE", "sizeNS", "sizeNWSE", "sizeNESW", "sizeAll", "no"];

    public const string Arrow = "arrow";
    public const string IBeam = "ibeam";
    public const string Hand = "hand";
    public const string Cross = "cross";
    public const string SizeWE = "sizeWE";
    public const string SizeNS = "sizeNS";
    public const string SizeNWSE = "sizeNWSE";
    public const string SizeNESW = "sizeNESW";
    public const string SizeAll = "sizeAll";
    public const string No = "no";

    /// <summary>Metadata for a kind: the size and hotspot of its image (the arrow's for unknown kinds).</summary>
    public static CursorImageInfo Info(string kind) => kind switch
    {
        IBeam => new CursorImageInfo { Id = -1, Width = 8, Height = 19, HotX = 4, HotY = 9.5 },
        Hand => new CursorImageInfo { Id = -1, Width = 23, Height = 24, HotX = 7.6, HotY = 1.2 },
        Cross => new CursorImageInfo { Id = -1, Width = 21, Height = 21, HotX = 10.5, HotY = 10.5 },
        SizeWE => new CursorImageInfo { Id = -1, Width = 21, Height = 13, HotX = 10.5, HotY = 6.5 },
        SizeNS => new CursorImageInfo { Id = -1, Width = 13, Height = 21, HotX = 6.5, HotY = 10.5 },
        SizeNWSE or SizeNESW => new CursorImageInfo { Id = -1, Width = 21, Height = 21, HotX = 10.5, HotY = 10.5 },
        SizeAll => new CursorImageInfo { Id = -1, Width = 23, Height = 23, HotX = 11.5, HotY = 11.5 },
        No => new CursorImageInfo { Id = -1, Width = 20, Height = 24, HotX = 1, HotY = 1 },
        _ => new CursorImageInfo { Id = -1, Width = 15, Height = 22, HotX = 1, HotY = 1 },
    };

    /// <summary>Name the kind a recorded cursor plays as, or null if it doesn't match any.</summary>
    public static string KindOf(CursorImageInfo recorded)
    {
        // A non-empty recorded name always wins over the size and hotspot checks; "default" is
        // read as the arrow.
        if (!string.IsNullOrEmpty(recorded.Kind))
            return recorded.Kind is "default" ? Arrow : recorded.Kind;               // a named cursor (default → arrow)
        var (width, height, hotX, hotY) = (recorded.Width, recorded.Height, recorded.HotX, recorded.HotY);
        // Images with no positive size can't be measured, so they match no kind.
        if (width <= 0 || height <= 0) return null;
        // This is tested first, so every later rule only sees hotspots more than 2 from the
        // top-left corner on at least one axis.
        if (hotX <= 2 && hotY <= 2) return Arrow;                                   // hotspot in the corner
        // For example, Info(Hand) gives 23×24 with hotspot (7.6, 1.2): 7.6 < 23 × 0.45 = 10.35,
        // and the sides differ by 1.
        if (hotY <= 3 && hotX > 2 && hotX < width * 0.45 && Math.Abs(width - height) <= 3) return Hand; // hand: index finger up
        // For example, Info(IBeam) gives 8×19: 19 > 8 × 1.35 = 10.8, and the hotspot's x is
        // exactly half the width.
        if (height > width * 1.35 && Math.Abs(hotX - width / 2) <= width * 0.2) return IBeam;           // tall, hotspot centred horizontally
        // Only reached by shapes that are not tall, since those were taken as the I-beam above.
        if (Math.Abs(hotX - width / 2) <= width * 0.15 && Math.Abs(hotY - height / 2) <= height * 0.15 && Math.Abs(width - height) <= 2) return Cross; // square, hotspot central
        return null;
    }
}
