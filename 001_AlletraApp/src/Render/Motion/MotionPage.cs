using System.Text.Json;
using System.Text.Json.Nodes;
using static Alletra.App.Editor.Brands;
using Alletra.Core;

namespace Alletra.App.Render.Motion;

/// <summary>
/// The motion runtime lives under Assets, inside the install folder.</summary>
internal static class MotionPage
{
    public static string RuntimeFolder => Path.Combine(AppContext.BaseDirectory, "Assets", "motion");

    /// <summary>
    /// Put a scene's motion on disk, in the project folder — the runtime, anime.min.js, one screen
    /// folder, and the brand's own fonts. The preview is served from this folder like everything
    /// else, so it animates from the same JavaScript.
    /// </summary>
    public static void Prepare(string id, JsonObject data, double duration, BrandKit brand, string folder,
        string? name = null)
    {
        Directory.CreateDirectory(folder);
        string runtime = Path.Combine(folder, "motion");
        // The runtime is copied on every prepare, so an existing motion folder is refreshed from
        // the install folder along with film.js.
        CopyFolder(RuntimeFolder, runtime);

        string screens = Path.Combine(RuntimeFolder, "screens");
        string kit = File.ReadAllText(Path.Combine(screens, "_kit.js"));
        string screen = File.ReadAllText(Path.Combine(screens, id + ".js"));
        // Cloned so that setting duration leaves the caller's data untouched.
        JsonObject live = (JsonObject)data.DeepClone();
        live["duration"] = duration;
        string payload = live.ToJsonString(new JsonSerializerOptions
        { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        string film = $"// name: {name ?? id}\n" +
            $"window.MZ_DATA = window.__MZ_LIVE || {payload.Replace("</", "<\\/")};\n" +
            kit + "\n" + screen + "\n";
        File.WriteAllText(Path.Combine(folder, "film.js"), film);

        // marks.js is the page's own boxes; an existing one is kept as it is, otherwise it starts empty.
        File.WriteAllText(Path.Combine(folder, "marks.js"),
            File.Exists(Path.Combine(folder, "marks.js")) ? File.ReadAllText(Path.Combine(folder, "marks.js")) : "");

        InstallBrand(brand, folder);
        File.WriteAllText(Path.Combine(folder, "index.html"), Page(brand));
    }

    /// <summary>The page for a scene that is blank — the builder's starting point for one it grows itself.</summary>
    public static void PrepareBlank(string folder, BrandKit brand)
    {
        Directory.CreateDirectory(folder);
        string runtime = Path.Combine(folder, "motion");
        if (!File.Exists(Path.Combine(runtime, "runtime.js"))) CopyFolder(RuntimeFolder, runtime);
        InstallBrand(brand, folder);
        File.WriteAllText(Path.Combine(folder, "index.html"), Page(brand));
        // Written only when absent, so boxes already on the page survive another prepare.
        if (!File.Exists(Path.Combine(folder, "marks.js"))) File.WriteAllText(Path.Combine(folder, "marks.js"), "");
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (string dir in Directory.EnumerateDirectories(from))
            CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Carry the brand's own files into the page's folder — the fonts to draw with and the logo to
    /// stamp with — so what renders is the brand's artwork and not a web font's guess at it.
    /// </summary>
    private static void InstallBrand(BrandKit kit, string folder)
    {
        BrandProfile? profile = Store.Load(kit.BrandId);
        // Without a stored profile no brand folder is written, and Page falls back to the kit's
        // colours and system fonts.
        if (profile is null) return;
        string into = Path.Combine(folder, "brand");
        // Distinct stops a file shared by the display and body faces, or used as both logos, from
        // being copied twice.
        foreach (string file in profile.Display.Files.Concat(profile.Body.Files).Select(f => f.File)
            .Concat(new[] { profile.Logo, profile.LogoInverse }.Where(f => f is not null).Select(f => f!))
            .Distinct())
        {
            string? source = Store.PathOf(profile, file);
            // A file the store cannot place is skipped, not treated as an error.
            if (source is null) continue;
            string target = Path.Combine(into, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // An existing file is left as it is, so a changed brand file with the same name is not
            // copied again.
            if (!File.Exists(target)) File.Copy(source, target);
        }
    }

    private static string CssFont(FontChoice f) => f switch
    {
        FontChoice.Sans => "'Segoe UI Variable Display', 'Segoe UI', system-ui, sans-serif",
        FontChoice.Rounded => "'Segoe UI Variable Display', 'Nunito', 'Segoe UI', system-ui, sans-serif",
        FontChoice.Serif => "'Cambria', Georgia, serif",
        FontChoice.Mono => "'Cascadia Mono', Consolas, monospace",
        FontChoice.Display => "'Bahnschrift', 'Segoe UI', sans-serif",
        FontChoice.Grotesk => "'Arial', 'Helvetica Neue', sans-serif",
        FontChoice.Condensed => "'Bahnschrift Condensed', 'Arial Narrow', sans-serif",
        FontChoice.Didone => "'Bodoni MT', 'Didot', serif",
        FontChoice.Slab => "'Rockwell', 'Sitka Text', serif",
        FontChoice.Marker => "'Ink Free', 'Segoe Print', cursive",
        FontChoice.Script => "'Segoe Script', 'Lucida Handwriting', cursive",
        _ => "'Century Gothic', 'Segoe UI', sans-serif",
    };

    public static string Page(BrandKit brand)
    {
        string font = CssFont(brand.Font);
        string head = CssFont(brand.HeadingFont ?? brand.Font);
        // This starting accent2 is always replaced in one branch or the other below.
        string accent2 = SiteParse.Mix(brand.Accent, "#FFFFFF", 0),
               brandFonts = "", brandColors = "", brandScript = "",
               hf = head, bf = font;

        // The brand's own fonts are @font-face'd from its own files, so the render matches the kit rather
        // than each machine's nearest family.
        BrandProfile? profile = Store.Load(brand.BrandId);
        if (profile is not null)
        {
            accent2 = profile.Colors.Accent2 ?? Shift(brand.Accent);
            brandFonts = FontFaces(profile);
            // The brand family comes first and only when it has files; the system stack behind it
            // remains the fallback.
            if (profile.Display.Files.Count > 0) hf = $"'{profile.Display.Family}', {head}";
            if (profile.Body.Files.Count > 0) bf = $"'{profile.Body.Family}', {font}";
            brandColors = $"--accent-2:{accent2};--surface-solid:{profile.Colors.Surface};--bg-2:{profile.Colors.Surface};--muted:{profile.Colors.Muted};" +
                $"--border:{(profile.Colors.IsLight ? "rgba(0,0,0,.10)" : "rgba(255,255,255,.10)")};" +
                $"--ground:{profile.Colors.Background};--ground-text:{profile.Colors.Text};--ground-muted:{profile.Colors.Muted};" +
                (profile.Colors.IsLight ? "--ground-line:rgba(0,0,0,.08);--ground-shadow:rgba(0,0,0,.18);" : "");
            var kit = new JsonObject
            {
                ["name"] = profile.Name,
                ["logo"] = profile.Logo is null ? null : "brand/" + profile.Logo,
                ["logoInverse"] = profile.LogoInverse is null ? null : "brand/" + profile.LogoInverse,
                ["light"] = profile.Colors.IsLight,
                ["tagline"] = profile.Tagline,
                ["colors"] = new JsonObject
                {
                    ["bg"] = profile.Colors.Background, ["surface"] = profile.Colors.Surface,
                    ["text"] = profile.Colors.Text, ["muted"] = profile.Colors.Muted,
                    ["accent"] = profile.Colors.Accent, ["accent2"] = accent2,
                },
                ["fonts"] = new JsonObject
                {
                    ["display"] = profile.Display.Family, ["body"] = profile.Body.Family,
                    ["displayWeight"] = profile.Display.Weight, ["displayTracking"] = profile.Display.Tracking,
                },
            };
            // The same "</" escaping as in film.js, since this JSON is written straight into a
            // script tag.
            brandScript = "<script>window.MZ_BRAND = " +
                kit.ToJsonString().Replace("</", "<\\/") + ";</script>";
        }
        else
        {
            accent2 = Shift(brand.Accent);
            // Only a light surface gets ground variables here; a dark one leaves them to
            // runtime.css.
            if (BrandKit.Luminance(brand.Surface) > 0.5)
                brandColors = $"--ground:{brand.Surface};--ground-text:{brand.Text};" +
                    $"--ground-muted:color-mix(in srgb,{brand.Text} 62%,transparent);" +
                    $"--ground-line:rgba(0,0,0,.08);--ground-shadow:rgba(0,0,0,.18);";
        }
        return $@"<!doctype html><html><head><meta charset=""utf-8""><link rel=""stylesheet"" href=""motion/runtime.css"">
<style>{brandFonts}:root{{--accent:{brand.Accent};--accent-2:{accent2};--text:{brand.Text};--surface-solid:{brand.Surface};--bg:{brand.Surface};
{brandColors}--font-display:{hf};--font-body:{bf};}}
html,body,#stage{{background:transparent !important;}}</style>{brandScript}
<script src=""motion/anime.min.js""></script><script src=""motion/runtime.js""></script></head>
<body><div id=""stage""></div>
<script src=""marks.js""></script><script src=""film.js""></script>
<script>M.start()</script></body></html>";
    }

    /// <summary>
    /// The same saturation and brightness with the hue turned a little, so a ramp led by the accent
    /// has somewhere else to go. A grey comes back unchanged.
    /// </summary>
    private static string Shift(string hex)
    {
        Rgba c = Rgba.Parse(hex);
        double max = Math.Max(c.R, Math.Max(c.G, c.B)), min = Math.Min(c.R, Math.Min(c.G, c.B));
        double d = max - min;
        // With no spread between channels the hue is undefined and d would divide by zero, so a
        // grey comes back as it was given.
        if (d < 1e-6) return hex;
        // Adding 6 when G is below B keeps the red-sector hue from going negative before the turn.
        double h = max == c.R ? (c.G - c.B) / d + (c.G < c.B ? 6 : 0)
                 : max == c.G ? (c.B - c.R) / d + 2
                 : (c.R - c.G) / d + 4;
        // Hue is held in 0–1 here; adding 0.08 turns it by about 29 degrees and the modulo wraps
        // it, so 0.95 becomes 0.03.
        h = (h / 6 + 0.08) % 1;
        double s = max == 0 ? 0 : d / max, v = max;
        double f(double n)
        {
            // Standard HSV-to-RGB: n of 5, 3 and 1 give red, green and blue. For pure red (h 0.08,
            // s 1, v 1), f(5) is 1, f(3) is about 0.48 and f(1) is 0, an orange.
            double k = (n + h * 6) % 6;
            return v - v * s * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1));
        }
        return new Rgba(f(5), f(3), f(1), 1).HexString;
    }

    /// <summary>
    /// Every face the brand owns, mapped from its filename, so the brand's own type is there whether
    /// or not the machine has these families installed.
    /// </summary>
    private static string FontFaces(BrandProfile b)
    {
        var s = new System.Text.StringBuilder();
        foreach (BrandFont font in new[] { b.Display, b.Body })
            foreach (BrandFontFile face in font.Files)
            {
                string ext = Path.GetExtension(face.File).TrimStart('.').ToLowerInvariant();
                string kind = ext switch { "woff2" => "woff2", "woff" => "woff",
                    "ttf" => "truetype", "otf" => "opentype", _ => ext };
                // font-display:block holds text back until the face loads, so the first frames do
                // not draw in a fallback font.
                s.Append($"@font-face{{font-family:'{font.Family}';src:url('brand/{face.File}') format('{kind}');" +
                    $"font-weight:{face.Weight};font-style:{face.Style};font-display:block;}}\n");
            }
        return s.ToString();
    }
}
