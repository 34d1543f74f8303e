using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>Build brandkit.js once the scenes were styled (or read it back).</summary>
internal static class ShowcaseBrand
{ // Derive the kit from the shots' styles and the site's own signals. Everything
  // comes from pixels + styles - nothing hardcoded per product. Fields the probe
  // could not see fall back to fixed defaults.
    private static string Hex(double r, double g, double b) =>
        $"#{(int)Math.Round(Math.Clamp(r, 0, 1) * 255):X2}{(int)Math.Round(Math.Clamp(g, 0, 1) * 255):X2}{(int)Math.Round(Math.Clamp(b, 0, 1) * 255):X2}";

    private static (double r, double g, double b) Rgb(string hex)
    {
        string h = hex.TrimStart('#');
        // The three-digit shorthand is doubled per digit, so "#abc" reads as "aabbcc".
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        // A malformed hex yields mid gray rather than throwing, so later contrast checks still get
        // a number.
        return h.Length == 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out int n)
            ? ((n >> 16 & 0xFF) / 255.0, (n >> 8 & 0xFF) / 255.0, (n & 0xFF) / 255.0)
            : (0.5, 0.5, 0.5);
    }

    /// <summary>
    /// This is sRGB channel linearization: the linear segment holds up to 0.03928, and the 2.4
    /// power curve applies above it.
    /// </summary>
    private static double Lin(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    public static double Luminance(string hex)
    {
        var (r, g, b) = Rgb(hex);
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
    }

    public static double Contrast(string a, string b)
    {
        double x = Luminance(a), y = Luminance(b);
        // The +0.05 keeps the ratio finite on pure black. Results range from 1 (same color) to 21
        // (black on white).
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    // a over b at alpha t.
    public static string Mix(string a, string b, double t)
    {
        var (ar, ag, ab) = Rgb(a);
        var (br, bg, bb) = Rgb(b);
        return Hex(ar + (br - ar) * t, ag + (bg - ag) * t, ab + (bb - ab) * t);
    }

    // A dark ground reads as dark; WCAG luminance, no hand rule.
    private static bool IsDark(string hex) => Luminance(hex) < 0.3;

    private static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out string s) ? s : null;
    private static double? Num(JsonNode n) => n is JsonValue v && v.TryGetValue<double>(out double d) ? d : null;

    private static string[] Ramp(string tint)
    {
        string[] ramp = new string[11];          // step 50..950
        for (int i = 0; i < 11; i++)
        {
            // Lightness runs from 0.97 at step 50 down to 0.97 - 10 * 0.087 = 0.10 at step 950.
            // Each gray is then pulled 6% toward the tint.
            double l = 0.97 - i * 0.087;
            string gray = Hex(l, l, l);
            ramp[i] = Mix(gray, tint, 0.06);
        }
        return ramp;
    }

    // The value a site's pages agree on, judged from its rendered shots.
    public static string Median(IEnumerable<string> values) =>
        values.GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";

    public static string Make(FilmBrief b, JsonObject site, IReadOnlyList<JsonObject> styles, string folder)
    {
        JsonObject probe = site?["probe"] as JsonObject ?? new JsonObject();

        // ---- mode: the render's own call, else the site's, else the brief's ----
        var modes = styles.Select(s => Str(s["mode"])).Where(m => m != null).ToList();
        // Light wins only with a strict majority of the shots' calls, so a tie goes dark: 2
        // "light" out of 4 gives 4 > 4, false, so "dark".
        string mode = modes.Count > 0
            ? modes.Count(m => m == "light") * 2 > modes.Count ? "light" : "dark"
            : site?["light"] is JsonValue lv && lv.TryGetValue<bool>(out bool l) ? (l ? "light" : "dark")
            : b.Light ? "light" : "dark";
        bool dark = mode == "dark";

        // When the site's own mode matches, keep the site's own ground;
        // otherwise take the accent ramp's end.
        bool flips = site?["light"] is JsonValue fv && fv.TryGetValue<bool>(out bool f) && f == !dark;
        string[] ramp = Ramp(b.Accent);
        // flips is true only when the site's own light flag agrees with the chosen mode. Only then
        // is the site's measured bg kept; otherwise the ground is the ramp's lightest or darkest
        // step.
        string bg = (flips ? Str(site?["bg"]) : null) ?? (dark ? ramp[10] : ramp[0]);

        // ---- surfaces: from whatever the probe lifted off the page ----
        var card = probe["card"] as JsonObject ?? new JsonObject();
        // In light mode the surface is always pure white, whatever the ground.
        string surface = dark ? Mix(bg, "#FFFFFF", 0.04) : "#FFFFFF";
        string surface2 = dark ? Mix(bg, "#FFFFFF", 0.08) : Mix(bg, "#000000", 0.035);
        string border = dark ? Mix(bg, "#FFFFFF", 0.11) : Mix(bg, "#000000", 0.09);
        if (flips && card["bg"] is JsonArray cb && cb.FirstOrDefault() is JsonNode cn)
        {
            string cv = Str(cn);
            // The card color replaces the surface only when it differs from bg and falls on the
            // same side of the dark threshold. This keeps a light card off a dark ground.
            if (cv != null && !cv.Equals(bg, StringComparison.OrdinalIgnoreCase)
                && IsDark(cv) == dark)                       // the card: the site's own alt ground
            {
                surface = cv;
                surface2 = dark ? Mix(cv, "#FFFFFF", 0.05) : Mix(cv, "#000000", 0.035);
            }
        }

        // ---- ink: the measured text color when it holds enough contrast ----
        string ink = dark ? ramp[0] : ramp[10];
        // muted is mixed from the ramp ink before any override above, so it never follows the
        // site's measured text color.
        string muted = Mix(ink, bg, 0.45);
        // Ink is taken from the site only in the matching mode, and only at 7:1 contrast or more
        // against bg.
        if (flips && Str(site?["text"]) is string ct && Contrast(ct, bg) >= 7) ink = ct;
        // Neither the ramp end nor the site color is trusted below 7:1, so this near-black or
        // near-white is the last resort.
        if (Contrast(ink, bg) < 7) ink = dark ? "#F5F6F7" : "#0B0C0E";

        var color = new JsonObject
        {
            ["primary"] = b.Accent, ["accent"] = b.Accent2,
            ["bg"] = bg, ["surface"] = surface, ["surface2"] = surface2,
            ["text"] = ink, ["muted"] = muted, ["border"] = border,
            ["neutral"] = new JsonArray(ramp.Select(n => (JsonNode)JsonValue.Create(n)).ToArray()),
        };
        // Every string under probe.semantic is written into color. A key such as "bg" or "primary"
        // there replaces the value set above.
        if (probe["semantic"] is JsonObject sem)
            foreach (var (k, node) in sem)
                if (Str(node) is string v) color[k] = v;

        // ---- type: the site's faces, else the shots' voice ----
        var fonts = site?["fonts"] as JsonObject ?? new JsonObject();
        string voice = Median(styles.Select(s => Str(s["font"]) ?? "").Where(s => s.Length > 0));
        string display = Str(fonts["display"]) ?? (voice == "serif" ? "Instrument Serif" : "Geist");
        var font = new JsonObject
        {
            ["display"] = display,
            ["text"] = Str(fonts["text"]) ?? Str(fonts["display"]) ?? "Geist",
            ["mono"] = Str(fonts["mono"]) ?? "Geist Mono",
        };

        // The site's real font files: ship them, so every render of this film
        // shows the same face instead of falling back per machine.
        var faces = new JsonArray();
        if (Str(site?["fontsDir"]) is string fontsDir && site?["fontFiles"] is JsonArray ff && ff.Count > 0)
        {
            string outDir = Path.Combine(folder, "assets", "fonts");
            Directory.CreateDirectory(outDir);
            foreach (var e in ff.OfType<JsonObject>())
            {
                if (Str(e["file"]) is not string file || Str(e["family"]) is not string family) continue;
                // Both the source and the target must stay inside their folders. A file name with
                // ".." or a rooted path is skipped.
                if (!Within(fontsDir, Path.Combine(fontsDir, file)) || !Within(outDir, Path.Combine(outDir, file))) continue;
                try
                {
                    File.Copy(Path.Combine(fontsDir, file), Path.Combine(outDir, file), overwrite: true);
                }
                catch (IOException) { continue; }
                faces.Add(new JsonObject
                {
                    ["family"] = family,
                    ["src"] = "assets/fonts/" + file,
                    ["weight"] = Str(e["weight"]) ?? "400",
                    ["style"] = Str(e["style"]) ?? "normal",
                });
            }
        }
        if (faces.Count > 0) font["faces"] = faces;

        // ---- corners: the probe's measured radii, else the shots' median,
        // rounded and kept within 0..32. ----
        double?[] rs =
        {
            ModeRadius("input") ?? Shot("sm"),
            ModeRadius("button") ?? Shot("md"),
            ModeRadius("card") ?? Shot("lg"),
        };
        // Each radius entry is [px, share]. The first entry with a positive px wins.
        double? ModeRadius(string cls) => (probe[cls]?["radius"] as JsonArray)?
            .Select(lp => Num((lp as JsonArray)?.FirstOrDefault()))
            .FirstOrDefault(r => r > 0);   // [px, share]
        List<double> Shots(string op) => styles
            .Select(s => Num((s["radius"] as JsonObject)?[op]))
            .Where(r => r.HasValue).Select(r => r!.Value).OrderBy(r => r)
            .ToList();
        // This takes the upper middle of the sorted values: of 4 values it picks index 2.
        double? Shot(string op) { var all = Shots(op); return all.Count > 0 ? all[all.Count / 2] : null; }
        // Radii are rounded and clamped to 0..32 before gaps are filled, so a measured 40 becomes
        // 32.
        rs = rs.Select(r => r.HasValue ? Math.Min(32, Math.Max(0, Math.Round(r.Value))) : (double?)null).ToArray();
        if (rs.Any(r => r is null))
        {
            var common = rs.Where(r => r.HasValue).Select(r => r!.Value).ToList();
            double tight = common.Count > 0 ? common[0] : 8, loose = common.Count > 0 ? common.Max() : 12;
            // Missing slots are derived from the smallest and largest known radii. With only md =
            // 10: sm = max(4, 7.5) = 7.5 and lg = max(15, 10) = 15. With none known, sm 6, md 8,
            // lg 12.
            rs = new double?[] { rs[0] ?? Math.Max(4, tight * 0.75), rs[1] ?? tight, rs[2] ?? Math.Max(tight * 1.5, loose) };
        }
        // Sorting forces sm <= md <= lg, so a measured value can land in a different slot than it
        // was probed for.
        double[] rp = rs.Select(r => r!.Value).OrderBy(r => r).ToArray();
        var radius = new JsonObject { ["sm"] = rp[0], ["md"] = rp[1], ["lg"] = rp[2], ["pill"] = 999 };
        int spacing = 8;

        // ---- shape of the interface: all decisions above, nothing copied ----
        string density = Median(styles.Select(s => Str(s["density"]) ?? "").Where(s => s.Length > 0));
        // With no density from the shots, a button 34px tall or less reads as compact. A missing
        // height counts as 40, which gives comfortable.
        if (density.Length == 0) density = (Num(probe["button"]?["height"]) ?? 40) <= 34 ? "compact" : "comfortable";
        bool fill = Median(styles.Select(s => Str(s["icons"]) ?? "").Where(s => s.Length > 0)) == "fill";
        var icon = new JsonObject { ["set"] = fill ? "phosphor" : "lucide", ["stroke"] = 1.5 };

        // ---- voice: real interface copy the model shot, a drift guard ----
        var voiceWords = new JsonArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string w in styles.SelectMany(s => s["voice"] as JsonArray is { } a ? a.Select(Str) : Array.Empty<string>())
            .Concat(probe["voice"] as JsonArray is { } pv ? pv.Select(Str) : Array.Empty<string>()))
        {
            string v = w?.Trim() ?? "";
            // Words are trimmed, kept at 2..60 characters, and compared case-insensitively, so the
            // first spelling seen is the one kept.
            if (v.Length < 2 || v.Length > 60 || !seen.Add(v)) continue;
            if (System.Text.RegularExpressions.Regex.IsMatch(v, @"(?i)cookie|privacy policy|accept all|©")) continue;
            voiceWords.Add(v);
            // The shots' words come before the probe's, and the list stops at 16.
            if (voiceWords.Count >= 16) break;
        }

        var brand = new JsonObject
        {
            ["name"] = b.Product.Length > 0 ? b.Product : b.Company,
            ["mode"] = mode, ["color"] = color, ["font"] = font,
            ["radius"] = radius, ["spacing"] = spacing, ["icon"] = icon,
            ["density"] = density, ["voice"] = voiceWords,
        };
        // The logo is referenced only when the file already sits in the folder's assets.
        if (File.Exists(Path.Combine(folder, "assets", "logo.png"))) brand["logo"] = "assets/logo.png";

        File.WriteAllText(Path.Combine(folder, "brandkit.js"), Js(brand));
        return Summary(brand);
    }

    /// <summary>The kit as brandkit.js's own format.</summary>
    public static string Js(JsonObject brand) =>
        "M.brand = " + brand.ToJsonString(new System.Text.Json.JsonSerializerOptions
        { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + ";\n";

    /// <summary>One readable line about the kit that was shipped.</summary>
    public static string Summary(JsonObject brand)
    {
        JsonNode color = brand["color"], font = brand["font"], radius = brand["radius"], icon = brand["icon"];
        string faces = font is JsonObject fo && fo["faces"] is JsonArray fa && fa.Count > 0
            ? " (the real font files)" : "";
        // Only the first 8 voice words appear in the summary line.
        string voice = string.Join(", ", (brand["voice"] as JsonArray ?? new JsonArray()).Take(8).Select(v => $"“{v}”"));
        return $"{brand["mode"]} UI · fonts: display {Get(font, "display")}, text {Get(font, "text")}, " +
            $"mono {Get(font, "mono")}{faces} · primary {Get(color, "primary")}, bg {Get(color, "bg")}, " +
            $"surface {Get(color, "surface")}, text {Get(color, "text")} · radius {Get(radius, "sm")}/" +
            $"{Get(radius, "md")}/{Get(radius, "lg")}px · spacing {brand["spacing"]}px · {brand["density"]} · " +
            $"icons {Get(icon, "set")} {Get(icon, "stroke")}" + (voice.Length == 0 ? "" : $" · voice: {voice}");
    }

    /// <summary>The kit an existing folder was built with, for a scene improvised outside the render.</summary>
    public static JsonObject Read(string folder)
    {
        try
        {
            string js = File.ReadAllText(Path.Combine(folder, "brandkit.js"));
            int a = js.IndexOf('{'), z = js.LastIndexOf('}');
            // The object is taken from the first '{' to the last '}', which skips the "M.brand = "
            // prefix and the trailing ";". No braces gives null.
            return a >= 0 && z > a ? JsonNode.Parse(js[a..(z + 1)]) as JsonObject : null;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        { // no kit yet: the scene stands on its own
            return null;
        }
    }

    // Whether a path lies below the given folder once both are resolved.
    private static bool Within(string baseDir, string path)
    {
        string rel = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
        // ".", "..", a rooted result or anything climbing out with ".." counts as outside. The
        // folder itself is not "within" itself.
        return rel != "." && rel != ".." && !Path.IsPathRooted(rel)
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    // A key's text, or "-" when it is missing.
    internal static string Get(JsonNode o, string k) => (o as JsonObject)?[k]?.ToString() ?? "-";
}
