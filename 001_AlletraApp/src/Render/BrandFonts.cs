using Microsoft.Graphics.Canvas.Text;
using Alletra.Core;

namespace Alletra.App.Render;

/// Resolves a brand kit's heading and body fonts. An installed family is used by name;
/// otherwise the kit's own font file is addressed as "file-uri#Family".
internal static class BrandFonts
{
    private static readonly Dictionary<string, string?> cache = new();

    /// The font family to use for the kit's heading or body text, or null when the kit
    /// names none or it can't be resolved.
    public static string? Family(BrandKit kit, bool heading)
    {
        var family = heading ? kit.DisplayFamily : kit.BodyFamily;
        if (family is null || kit.BrandId is null) return null;
        var key = $"{kit.BrandId}|{heading}|{family}";
        // Failed lookups are cached as null too, so an unresolvable font is not retried until
        // Forget.
        lock (cache) return cache.TryGetValue(key, out var v) ? v : cache[key] = Resolve(kit.BrandId, heading, family);
    }

    private static HashSet<string>? installed;
    private static string? Resolve(string brandId, bool heading, string name)
    {
        // The installed family list is read once per process and matched case-insensitively. Fonts
        // installed later are not seen until restart.
        installed ??= new HashSet<string>(CanvasTextFormat.GetSystemFontFamilies(), StringComparer.OrdinalIgnoreCase);
        if (installed.Contains(name)) return name;
        // Bundled starters keep their files under the install folder's Assets/BrandFonts;
        // other brands keep them in the brand store.
        var starter = brandId.StartsWith("starter-", StringComparison.Ordinal)
            ? BrandStarters.ById(brandId["starter-".Length..])?.Profile : null;
        var profile = starter ?? Editor.Brands.Store.Load(brandId);
        if (profile is null) return null;
        var font = heading ? profile.Display : profile.Body;
        // The file chosen is the one closest in weight to the target. For example, a heading at
        // 700 with files 400 and 600 picks 600. Body text always aims at 400.
        var file = font.Files.OrderBy(f => Math.Abs(WeightOf(f.Weight) - (heading ? font.Weight : 400)))
            .FirstOrDefault();
        var path = starter is not null && file is not null
            ? Path.Combine(AppContext.BaseDirectory, "Assets", "BrandFonts", Path.GetFileName(file.File))
            : Editor.Brands.Store.PathOf(profile, file?.File);
        if (path is null || !File.Exists(path)) return null;
        // A file whose family name can't be read resolves to nothing.
        var registered = FamilyOf(path);
        if (registered is null) return null;
        return new Uri(path).AbsoluteUri + "#" + registered;
    }

    /// The family name a font file registers itself under — what a #fragment must match.
    public static string? FamilyOf(string path)
    {
        try
        {
            using var set = new CanvasFontSet(new Uri(path));
            var names = set.GetPropertyValues(CanvasFontPropertyIdentifier.FamilyName);
            return names.Length > 0 ? names[0].Value : null;
        }
        catch (Exception) { return null; }
    }

    private static int WeightOf(string css) =>
        int.TryParse(css.Split(' ')[0], out var w) ? w : 400;

    /// Files behind a "path#Family" entry are addressed afresh — a replaced file must not
    /// be served from the cache.
    public static void Forget() { lock (cache) cache.Clear(); }
}
