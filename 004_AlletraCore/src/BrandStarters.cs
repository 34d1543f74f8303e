/*
 * Builds a fixed catalogue of eight visual presets, each pairing a short id, name and blurb with a
 * complete BrandProfile. Font turns a bundled list of font files into a BrandFont, and Make fills
 * a profile's colours, fonts, style notes and variety. Static fields initialise in textual order,
 * so the font arrays must stay above All; otherwise Font would receive null arrays and Select
 * would throw. ById finds a preset by its short id.
 */
namespace Alletra.Core;

/// <summary>
/// Ready-made visual presets. Nobody should need to know what a hex code is to get a professional
/// look, and nobody should need to name fonts. Each starter is a complete starting point with
/// colours, display and body fonts, house style notes and a variety level.
/// </summary>
public static class BrandStarters
{
    /// <summary>
    /// Id holds the bare id such as "ink", while Profile.Id carries the "starter-" prefix that Make
    /// adds.
    /// </summary>
    public sealed record Starter(string Id, string Name, string Blurb, BrandProfile Profile);

    /// <summary>
    /// The family name also becomes NativeFamily, and each file name gets the "fonts/" folder
    /// prefix, so ("Inter.ttf", "100 900") becomes a BrandFontFile with File "fonts/Inter.ttf" and
    /// Weight "100 900".
    /// </summary>
    static BrandFont Font(string family, (string File, string Weight)[] files, int weight,
        double tracking, FontChoice fallback) =>
        new()
        {
            Family = family,
            Files = files.Select(f => new BrandFontFile { File = $"fonts/{f.File}", Weight = f.Weight }).ToList(),
            NativeFamily = family,
            Weight = weight,
            Tracking = tracking,
            Fallback = fallback
        };

    // ---- bundled font files, as (file, weight) pairs ----------------------
    static readonly (string File, string Weight)[] Geist = [
        ("Geist-Regular.ttf", "400"), ("Geist-Medium.ttf", "500"),
        ("Geist-SemiBold.ttf", "600"), ("Geist-Bold.ttf", "700")];

    /// <summary>
    /// A single file stands for the whole weight span from 100 to 900, while Geist lists one file
    /// per weight.
    /// </summary>
    static readonly (string File, string Weight)[] Inter = [("Inter.ttf", "100 900")];
    static readonly (string File, string Weight)[] Serif = [("InstrumentSerif-Regular.ttf", "400")];
    static readonly (string File, string Weight)[] Archivo = [("Archivo-Variable.ttf", "100 900")];

    /// <summary>
    /// Make's colour arguments run background, surface, text, muted, accent, then accent2. Accent2
    /// may be null, as in "paper" and "ember". Ids should stay unique, because ById returns the
    /// first match.
    /// </summary>
    public static readonly IReadOnlyList<Starter> All =
    [
        Make("midnight", "Midnight", "Dark, precise, quietly lit — the modern dev-tool look",
            "#08090A", "#141516", "#F7F8F8", "#8A8F98", "#5E6AD2", "#8B93FF",
            Font("Inter", Inter, 600, -0.035, FontChoice.Sans),
            Font("Inter", Inter, 400, 0, FontChoice.Sans),
            house: ["Hairline borders and soft inner light instead of heavy shadows",
                    "Product UI floats in deep, quiet space"],
            signature: ["A slow light sweep across the product on the reveal"]),

        Make("ink", "Ink", "Bright, confident, gradient-lit — the fintech classic",
            "#FFFFFF", "#F6F9FC", "#0A2540", "#425466", "#635BFF", "#00D4FF",
            Font("Inter", Inter, 700, -0.03, FontChoice.Sans),
            Font("Inter", Inter, 400, 0, FontChoice.Sans),
            house: ["Diagonal colour gradients behind product shots",
                    "Generous white space; one idea per frame"],
            signature: ["A tilted gradient band that sweeps in behind the headline"]),

        Make("paper", "Paper", "Editorial and calm — serif headlines on clean white",
            "#FFFFFF", "#F7F6F3", "#191919", "#787774", "#2383E2", null,
            Font("Instrument Serif", Serif, 400, -0.01, FontChoice.Serif),
            Font("Inter", Inter, 400, 0, FontChoice.Sans),
            house: ["Serif for headlines, never for UI text",
                    "Soft paper surfaces with thin rules"],
            variety: 0.4),

        Make("mono", "Mono", "Black and white, sharp type, nothing extra",
            "#000000", "#111111", "#EDEDED", "#A1A1A1", "#FFFFFF", "#0070F3",
            Font("Geist", Geist, 600, -0.045, FontChoice.Sans),
            Font("Geist", Geist, 400, 0, FontChoice.Sans),
            house: ["Monochrome first; colour only to point at something",
                    "Grid lines and crisp edges"],
            signature: ["Kinetic type that snaps in on the beat"],
            banned: ["gradients"]),

        Make("signal", "Signal", "Electric blue on near-black — bold launch energy",
            "#0A0A0A", "#161618", "#FFFFFF", "#9B9BA1", "#0099FF", "#5CC7FF",
            Font("Geist", Geist, 700, -0.05, FontChoice.Sans),
            Font("Geist", Geist, 400, 0, FontChoice.Sans),
            house: ["Blue glow rising from below the product",
                    "Big tight headlines, one per scene"],
            signature: ["Headlines that stomp in, word by word"],
            variety: 0.6),

        Make("citrus", "Citrus", "Playful and loud — a friendly consumer startup",
            "#FFFFFF", "#F3F7EE", "#1A1A1A", "#5F6B5A", "#58CC02", "#FFC800",
            Font("Archivo", Archivo, 800, -0.02, FontChoice.Display),
            Font("Inter", Inter, 400, 0, FontChoice.Sans),
            house: ["Rounded, chunky shapes and bouncy entrances",
                    "Bright colour blocks behind words"],
            variety: 0.7),

        Make("ember", "Ember", "Warm, human and thoughtful — an AI lab feel",
            "#FAF9F5", "#F0EEE6", "#141413", "#6B6A63", "#D97757", null,
            Font("Instrument Serif", Serif, 400, -0.015, FontChoice.Serif),
            Font("Inter", Inter, 400, 0, FontChoice.Sans),
            house: ["Warm neutrals; never pure white",
                    "Slow, considered motion"],
            variety: 0.4),

        Make("aurora", "Aurora", "Dark with an emerald glow — the open-source backend look",
            "#121212", "#1C1C1C", "#EDEDED", "#8F8F8F", "#3ECF8E", "#24B47E",
            Font("Geist", Geist, 600, -0.035, FontChoice.Sans),
            Font("Geist", Geist, 400, 0, FontChoice.Sans),
            house: ["Code and product side by side",
                    "Green used sparingly, as light"])
    ];

    /// <summary>
    /// Signature and banned default to null and become empty lists, and variety defaults to 0.5,
    /// which "midnight" and "aurora" keep.
    /// </summary>
    static Starter Make(string id, string name, string blurb,
        string bg, string surface, string text, string muted, string accent, string? accent2,
        BrandFont display, BrandFont body, string[] house, string[]? signature = null,
        string[]? banned = null, double variety = 0.5)
    {
        // "Colors = { ... }" sets properties on the Colors object the profile already holds
        // instead of replacing it. The spread expressions copy each array into a new collection,
        // so the profile does not share storage with the arrays passed in.
        var p = new BrandProfile
        {
            Name = name,
            Id = "starter-" + id,
            Colors =
            {
                Background = bg, Surface = surface, Text = text, Muted = muted,
                Accent = accent, Accent2 = accent2
            },
            Display = display,
            Body = body,
            House = [.. house],
            Signature = [.. signature ?? []],
            Banned = [.. banned ?? []],
            Variety = variety
        };
        // The starter keeps the bare id while the profile gets the prefixed one, so "mono" pairs
        // with a profile whose Id is "starter-mono".
        return new Starter(id, name, blurb, p);
    }

    /// <summary>
    /// Matching is exact and case-sensitive on the bare id, so "mono" finds a preset, while "Mono"
    /// or "starter-mono" returns null.
    /// </summary>
    public static Starter? ById(string id) => All.FirstOrDefault(s => s.Id == id);
}
