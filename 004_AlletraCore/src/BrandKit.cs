using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>
/// A brand kit: the colours, fonts and logo the app works with. One brand
/// for now, because a solo user has one identity — but it is a brand and
/// not "the theme", so a second never means renaming a pile of fields.
/// </summary>
public sealed class BrandKit
{
    /// <summary>
    /// DisplayFamily, BodyFamily and Extra are left out of SameAs, so changing only those does not
    /// register as a different brand.
    /// </summary>
    public string BrandId { get; set; } = "brand";
    public string Accent { get; set; } = "#2F7BFF";
    public string Text { get; set; } = "#FFFFFF";
    public string Surface { get; set; } = "#111216";
    public FontChoice Font { get; set; } = FontChoice.Sans;
    public FontChoice? HeadingFont { get; set; }

    /// <summary>The style's family names, which live as loose strings in
    /// the engine's theme entry.</summary>
    public string? DisplayFamily { get; set; }
    public string? BodyFamily { get; set; }

    /// <summary>
    /// Keeps unknown JSON keys so that reading and then writing a project does not drop them.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Shallow copy: Extra is the same dictionary in both copies, so editing it through one changes
    /// the other.
    /// </summary>
    public BrandKit Copy() => (BrandKit)MemberwiseClone();

    /// <summary>Equality for the undo stamp, which is reference-based. <c>record</c>
    /// would give this value equality, but <c>Extra</c> is a dictionary — so this
    /// stays explicit and says which fields count.</summary>
    public bool SameAs(BrandKit o) => BrandId == o.BrandId && Accent == o.Accent && Text == o.Text
        && Surface == o.Surface && Font == o.Font
        && (HeadingFont ?? Font) == (o.HeadingFont ?? o.Font);

    /// <summary>Resolve the locked roles the UI asks for by name. Anything
    /// else is treated as a colour, so a call can come in either way.</summary>
    public Rgba? Resolve(string? spec) => spec switch
    {
        null => null,
        "accent"   => Parse(Accent),
        "text"     => Parse(Text),
        "surface"  => Parse(Surface),
        "muted"    => Parse(Text, 0.7),
        "onAccent" => Luminance(Accent) > 0.6 ? Parse("#0B0B0B") : Parse("#FFFFFF"),
        "onSurface"=> Luminance(Surface) > 0.6 ? Parse("#111111") : Parse("#FFFFFF"),
        _ => Parse(spec),
    };

    /// <summary>Parse <c>#RRGGBB</c> or <c>#RRGGBBAA</c>.</summary>
    public static Rgba Parse(string hex, double? alpha = null)
    {
        // Accepts the hex with or without a leading '#' and with surrounding spaces. Any length
        // other than 8 digits is read as #RRGGBB.
        string h = hex.Trim().TrimStart('#');
        // Text that is not hex parses as 0, so a bad value gives opaque black (or black at the
        // given alpha) and never throws.
        uint v = uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var n) ? n : 0;
        bool wide = h.Length == 8;
        double r = (v >> (wide ? 24 : 16) & 0xFF) / 255.0;
        double g = (v >> (wide ? 16 : 8) & 0xFF) / 255.0, b = (v >> (wide ? 8 : 0) & 0xFF) / 255.0;
        // An explicit alpha overrides the string's own, e.g. Parse("#FFFFFFCC", 0.7) yields alpha
        // 0.7 and not 0.8.
        return new Rgba(r, g, b, alpha ?? (wide ? (v & 0xFF) / 255.0 : 1));
    }

    /// <summary>Perceptual luminance, for picking a legible text colour.</summary>
    public static double Luminance(string hex)
    {
        var c = Parse(hex);
        // Rec. 601 weights on 0–1 channels, e.g. "#2F7BFF" gives about 0.299·0.18 + 0.587·0.48 +
        // 0.114·1.0 ≈ 0.44, below 0.6, so onAccent picks white.
        return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
    }

    /// <summary>
    /// The first entry is the plain defaults, so choosing it resets every colour and font.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, BrandKit Kit)> Palettes =
    [
        ("Alletra",     new BrandKit()),
        ("Paper",     new BrandKit { Accent = "#FF5A36", Text = "#121212", Surface = "#FBF7F0", Font = FontChoice.Display, HeadingFont = FontChoice.Serif }),
        ("Mint",      new BrandKit { Accent = "#19C59A", Text = "#FFFFFF", Surface = "#0C1F1A", Font = FontChoice.Rounded }),
        ("Sunset",    new BrandKit { Accent = "#FF7A45", Text = "#FFFFFF", Surface = "#2A1222", Font = FontChoice.Display, HeadingFont = FontChoice.Futura }),
        ("Lilac",     new BrandKit { Accent = "#9B7BFF", Text = "#FFFFFF", Surface = "#17132A", Font = FontChoice.Sans, HeadingFont = FontChoice.Rounded }),
        ("Editorial", new BrandKit { Accent = "#E6C36A", Text = "#F5F1E8", Surface = "#141414", Font = FontChoice.Grotesk, HeadingFont = FontChoice.Didone }),
        ("Bold",      new BrandKit { Accent = "#FFE14D", Text = "#0B0B0B", Surface = "#FFFFFF", Font = FontChoice.Condensed, HeadingFont = FontChoice.Condensed }),
        ("Ocean",     new BrandKit { Accent = "#38BDF8", Text = "#EAF6FF", Surface = "#0A1626", Font = FontChoice.Sans, HeadingFont = FontChoice.Grotesk }),
    ];
}
