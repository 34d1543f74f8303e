namespace Alletra.Core;


/// <summary>One RGBA color with 0-1 channels, parsed from "#RRGGBB".</summary>
public readonly record struct Rgba(double R, double G, double B, double A = 1)
{
    public static Rgba Hex(uint hex) => new((hex >> 16 & 0xFF) / 255.0, (hex >> 8 & 0xFF) / 255.0, (hex & 0xFF) / 255.0, 1);

    public static Rgba Parse(string hex)
    {
        // Anything that is not hex parses as opaque black; eight hex digits lose their top byte in
        // Hex, so alpha is ignored.
        if (!uint.TryParse((hex ?? "").Trim().TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out var v))
            return new(0, 0, 0, 1);
        return Hex(v);
    }

    /// <summary>
    /// Channels are not clamped here, unlike the byte accessors, so out-of-range values print more
    /// than two digits.
    /// </summary>
    public string HexString => $"#{(int)Math.Round(R * 255):X2}{(int)Math.Round(G * 255):X2}{(int)Math.Round(B * 255):X2}";
    public byte R8 => (byte)Math.Round(Math.Clamp(R, 0, 1) * 255);
    public byte G8 => (byte)Math.Round(Math.Clamp(G, 0, 1) * 255);
    public byte B8 => (byte)Math.Round(Math.Clamp(B, 0, 1) * 255);
    public byte A8 => (byte)Math.Round(Math.Clamp(A, 0, 1) * 255);
}

/// <summary>
/// A two-color gradient offered as a background swatch. <see cref="All"/> is the ordered
/// preset list; <see cref="At"/> clamps an index into it.
/// </summary>
public sealed record BackgroundPreset(string Name, Rgba From, Rgba To)
{
    public static readonly IReadOnlyList<BackgroundPreset> All =
    [
        new("Sunset", Rgba.Hex(0xFF7E5F), Rgba.Hex(0xFEB47B)),
        new("Lagoon", Rgba.Hex(0x1C92D2), Rgba.Hex(0xA0F1EA)),
        new("Violet", Rgba.Hex(0x4E3CC9), Rgba.Hex(0xC471ED)),
        new("Forest", Rgba.Hex(0x134E5E), Rgba.Hex(0x71B280)),
        new("Graphite", Rgba.Hex(0x232526), Rgba.Hex(0x5A5F63)),
        new("Paper", Rgba.Hex(0xECE9E6), Rgba.Hex(0xFFFFFF)),
        new("Peach", Rgba.Hex(0xFFB199), Rgba.Hex(0xFF0844)),
        new("Ocean", Rgba.Hex(0x2E3192), Rgba.Hex(0x1BFFFF)),
        new("Mint", Rgba.Hex(0x0BA360), Rgba.Hex(0x3CBA92)),
        new("Dusk", Rgba.Hex(0x2C3E50), Rgba.Hex(0xFD746C)),
        new("Lilac", Rgba.Hex(0xE0C3FC), Rgba.Hex(0x8EC5FC)),
        new("Night", Rgba.Hex(0x0F2027), Rgba.Hex(0x2C5364)),
    ];

    /// <summary>
    /// Out-of-range indices, including negatives, fall back to the first or last preset.
    /// </summary>
    public static BackgroundPreset At(int index) => All[Math.Clamp(index, 0, All.Count - 1)];
}

/// <summary>
/// The shadow under the subject and the background blur radius, scaled from a 1080-pixel
/// reference height.
/// </summary>
public readonly record struct ShadowSpec(double Opacity, double OffsetY, double Blur)
{
    /// <summary>
    /// Directional shadows sit further down with a tighter blur; at H = 540 the offset is 21 and
    /// blur 14.
    /// </summary>
    public static ShadowSpec For(StyleConfig s, double H) => s.ShadowDirectional
        ? new(s.Shadow, 42 * H / 1080, 28 * H / 1080)
        : new(s.Shadow, 18 * H / 1080, 40 * H / 1080);

    /// <summary>
    /// Setting 1 at H = 1080 gives a 40-pixel radius.
    /// </summary>
    public static double BackgroundBlur(StyleConfig s, double H) => s.BackgroundBlur * 40 * H / 1080;
}
