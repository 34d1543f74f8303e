/*
 * Pulls a brand profile out of a page's HTML and CSS using regular expressions only. Read is the
 * entry point. It takes the name and description from meta tags and the title, then derives
 * background, text, accent and palette colours from html/body rules, custom properties and how
 * often each colour appears. It then reads fonts, icon and stylesheet links, and a header logo.
 * Every hex and rgb() value is normalised to uppercase #RRGGBB, so counting, equality and
 * exclusion compare like with like. Each lookup returns null or an empty result when its pattern
 * finds nothing.
 */
using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>Reads a site's own visual identity out of the HTML and stylesheets it ships. Deliberately regex arithmetic, not a DOM or CSS engine — it returns nothing rather than guess.</summary>
public static partial class SiteParse
{
    [GeneratedRegex(@"<meta\b[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex MetaTag();
    [GeneratedRegex(@"<link\b[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex LinkTag();
    /// <summary>
    /// The lookbehind skips numeric entities such as &amp;#123;. The longest-first alternation
    /// followed by \b rejects runs of 5, 7 or 9 or more digits, so #12345 fails every branch.
    /// </summary>
    [GeneratedRegex(@"(?<!&)#([0-9a-fA-F]{8}|[0-9a-fA-F]{6}|[0-9a-fA-F]{4}|[0-9a-fA-F]{3})\b")] private static partial Regex HexColour();
    /// <summary>
    /// Only the three integer channels are captured, and any alpha is ignored. Percentage channels
    /// do not match, because the % breaks the separator.
    /// </summary>
    [GeneratedRegex(@"rgba?\(\s*(\d{1,3})[\s,]+(\d{1,3})[\s,]+(\d{1,3})")] private static partial Regex RgbColour();

    public static string? Meta(string html, string key)
    {
        foreach (Match m in MetaTag().Matches(html))
        {
            string t = m.Value;
            // The escaped key must equal the whole quoted value of property or name, so og:title
            // does not match og:title:x. Attributes are tested separately, so their order in the
            // tag does not matter.
            if (!Regex.Match(t, @"(?:property|name)\s*=\s*[""']" + Regex.Escape(key) + @"[""']", RegexOptions.IgnoreCase).Success) continue;
            var c = Regex.Match(t, @"content\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            // Group 1 holds a double-quoted content value and group 2 a single-quoted one. A tag
            // that names the key but has no content is skipped and the search goes on.
            if (c.Success) return Decode(c.Groups[1].Success ? c.Groups[1].Value : c.Groups[2].Value).Trim();
        }
        return null;
    }

    public static string Title(string html)
    {
        // A title longer than 200 characters or containing a '<' does not match and gives an empty
        // string, not null.
        var m = Regex.Match(html, @"<title[^>]*>([^<]{1,200})</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? Decode(m.Groups[1].Value).Trim() : "";
    }

    /// <summary>The name a brand actually uses — "Stripe" out of "Stripe – Financial infrastructure".</summary>
    public static string ShortName(string s)
    {
        // Text is cut at the first separator of any kind, then at a spaced hyphen, so Coca-Cola
        // survives and "Acme Blog | Home" gives "Acme Blog". If the text starts with a separator,
        // as in "| Home", the head is empty and the whole trimmed string is returned.
        string head = s.Split('·', '|', '–', '—', ':')[0].Split(" - ")[0].Trim();
        return head.Length > 0 ? head : s.Trim();
    }

    private static string Decode(string s) => System.Net.WebUtility.HtmlDecode(s);

    // MARK: Links and logos

    public static List<Uri> Links(string html, Uri page, params string[] rels)
    {
        var result = new List<Uri>();
        foreach (Match m in LinkTag().Matches(html))
        {
            string tag = m.Value;
            var rel = Regex.Match(tag, @"rel\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
            // rel can list several space-separated tokens. A wanted rel matches either one token
            // or the whole value, which is how the two-word "shortcut icon" is found.
            if (!rel.Success || !rels.Any(r => rel.Groups[1].Value.Split(' ').Contains(r, StringComparer.OrdinalIgnoreCase) ||
                                                rel.Groups[1].Value.Equals(r, StringComparison.OrdinalIgnoreCase))) continue;
            var href = Regex.Match(tag, @"href\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
            // href is resolved against the page URI, so relative paths work. Anything that does
            // not end up as http or https, such as data: or mailto:, is dropped.
            if (href.Success && Uri.TryCreate(page, Decode(href.Groups[1].Value), out var url) && url.Scheme is "http" or "https")
                result.Add(url);
        }
        return result;
    }

    /// <summary>The wordmark, not the first image on the page. Look inside the header; fall back to an attribute that says it is the logo — and refuse outright if neither is true.</summary>
    public static Uri? HeaderLogo(string html, Uri page)
    {
        // This lazily matches the first header element of at most 6000 characters. Without one,
        // only the first 8000 characters of the page are scanned.
        var header = Regex.Match(html, @"<header[\s\S]{0,6000}?</header>", RegexOptions.IgnoreCase);
        string region = header.Success ? header.Value : html[..Math.Min(html.Length, 8000)];
        foreach (Match img in Regex.Matches(region, @"<img[^>]+>", RegexOptions.IgnoreCase))
        {
            string t = img.Value;
            var src = Regex.Match(t, @"src\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
            if (!src.Success) continue;
            // Inside a real header, any image with a src counts. In the fallback region, the tag
            // itself must mention logo, brand or wordmark somewhere.
            bool isLogo = Regex.IsMatch(t, @"logo|brand|wordmark", RegexOptions.IgnoreCase) || header.Success;
            if (isLogo && Uri.TryCreate(page, Decode(src.Groups[1].Value), out var url) && url.Scheme is "http" or "https")
                return url;
        }
        return null;
    }

    // MARK: Colours

    /// <summary>Every distinct colour in the CSS, most-used first, neutrals dropped. A background or text colour is not a palette.</summary>
    public static List<string> Colours(string css, bool includeNeutrals = false)
    {
        var counts = new Dictionary<string, int>();
        foreach (string c in AllColours(css))
        {
            if (!includeNeutrals && Saturation(c) < 0.25) continue;
            counts[c] = counts.GetValueOrDefault(c) + 1;
        }
        // Ties in count are broken by ordinal key, so the order is the same on every run.
        return counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key).ToList();
    }

    public static IEnumerable<string> AllColours(string css)
    {
        foreach (Match m in HexColour().Matches(css))
        {
            // The four-digit form keeps its first three digits and loses the alpha digit, so #0af8
            // also gives #00AAFF.
            string h = m.Groups[1].Value;
            if (h.Length is 3 or 4) h = string.Concat(h.Take(3).Select(c => $"{c}{c}"));   // #0af -> 00aaff
            else if (h.Length == 8) h = h[..6];                                            // drop the alpha
            else if (h.Length != 6) continue;
            yield return "#" + h.ToUpperInvariant();
        }
        // Channels above 255 are clamped, so rgb(300, 10, 5) yields #FF0A05. All hex matches are
        // yielded before any rgb() match, whatever their position.
        foreach (Match m in RgbColour().Matches(css))
            if (int.TryParse(m.Groups[1].Value, out int r) && int.TryParse(m.Groups[2].Value, out int g) && int.TryParse(m.Groups[3].Value, out int b))
                yield return $"#{Math.Clamp(r, 0, 255):X2}{Math.Clamp(g, 0, 255):X2}{Math.Clamp(b, 0, 255):X2}";
    }

    /// <summary>A named custom property — --accent, --brand, --primary — anywhere in the sheet.</summary>
    public static string? Variable(string css, params string[] names)
    {
        foreach (string name in names)
        {
            // The name may sit anywhere in the property, so primary matches --color-primary-500.
            // Names are tried in the order given, and only the first declaration for each name is
            // read. If its value holds no literal colour, such as var(--x), the next name is
            // tried.
            var m = Regex.Match(css, @"--[\w-]*" + Regex.Escape(name) + @"[\w-]*\s*:\s*([^;}]+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string? c = AllColours(m.Groups[1].Value).FirstOrDefault();
                if (c != null) return c;
            }
        }
        return null;
    }

    /// <summary>background and color on html/body/:root — the two colours a page is actually drawn in.</summary>
    public static (string? Background, string? Text) BodyColours(string css)
    {
        string? bg = null, fg = null;
        // This matches rules whose selector list is only html, body and :root, such as "html, body
        // {". A rule like "body.dark {" fails because the brace must follow directly.
        foreach (Match rule in Regex.Matches(css, @"(?:^|[}\s,])(?:html|body|:root)\s*(?:,\s*(?:html|body|:root)\s*)*\{([^}]*)\}", RegexOptions.IgnoreCase))
        {
            string body = rule.Groups[1].Value;
            var b = Regex.Match(body, @"background(?:-color)?\s*:\s*([^;]+)", RegexOptions.IgnoreCase);
            // The first rule that supplies each colour wins. With the shorthand, the first colour
            // in the value is taken, so "background: url(a.png) #fff" gives #FFFFFF.
            if (bg == null && b.Success) bg = AllColours(b.Groups[1].Value).FirstOrDefault();
            // The lookbehind keeps background-color and border-color from being read as the text
            // colour.
            var f = Regex.Match(body, @"(?<![-\w])color\s*:\s*([^;]+)", RegexOptions.IgnoreCase);
            if (fg == null && f.Success) fg = AllColours(f.Groups[1].Value).FirstOrDefault();
        }
        return (bg, fg);
    }

    // MARK: Fonts

    /// <summary>The body and heading families, read out of the rules that actually set them.</summary>
    public static (string? Heading, string? Body) FontFamilies(string css)
    {
        string? body = FamilyFor("body|html|:root", css), heading = FamilyFor("h1|h2|h1,h2,h3", css);
        // Each side falls back to the other, so a sheet that only styles body still yields a
        // heading font.
        return (heading ?? body, body ?? heading);
    }

    /// <summary>
    /// These are generic keywords, system stacks and common web-safe families. They are skipped
    /// when picking a brand family.
    /// </summary>
    private static readonly string[] Generic =
    {
        "sans-serif", "serif", "monospace", "system-ui", "ui-sans-serif", "ui-serif", "ui-monospace",
        "cursive", "fantasy", "-apple-system", "BlinkMacSystemFont", "Segoe UI", "Roboto",
        "Helvetica", "Arial", "inherit", "initial"
    };

    private static string? FamilyFor(string selectors, string css)
    {
        // selectors is inserted raw as a regex alternation. Further comma-separated selectors may
        // follow before the brace.
        foreach (Match rule in Regex.Matches(css, @"(?:^|[}\s,])(?:" + selectors + @")\s*(?:,\s*[\w.#:-]+\s*)*\{([^}]*)\}", RegexOptions.IgnoreCase))
        {
            var m = Regex.Match(rule.Groups[1].Value, @"font-family\s*:\s*([^;}]+)", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            // The first family in the stack that is neither generic nor a var() reference is
            // taken. If a rule has none, the next matching rule is tried.
            foreach (string raw in m.Groups[1].Value.Split(','))
            {
                string name = raw.Trim().Trim('"', '\'');
                if (name.Length > 0 && !name.StartsWith("var(", StringComparison.Ordinal) && !Generic.Contains(name, StringComparer.OrdinalIgnoreCase))
                    return name;
            }
        }
        return null;
    }

    // MARK: Fonts the page actually ships

    /// <summary>The page's own `@font-face` rules, each with the best file it references — so the overlay can be set in the brand's typeface rather than picked for its name.</summary>
    public static List<SiteFontFace> FontFaces(string css, Uri stylesheet)
    {
        var faces = new List<SiteFontFace>();
        foreach (Match rule in Regex.Matches(css, @"@font-face\s*\{([^}]*)\}", RegexOptions.IgnoreCase))
        {
            string body = rule.Groups[1].Value;
            var family = Regex.Match(body, @"font-family\s*:\s*[""']?([^;""']+)[""']?", RegexOptions.IgnoreCase);
            if (!family.Success) continue;

            var weight = Regex.Match(body, @"font-weight\s*:\s*([^;]+)", RegexOptions.IgnoreCase);
            var style  = Regex.Match(body, @"font-style\s*:\s*([^;]+)", RegexOptions.IgnoreCase);

            // A @font-face may name the same face in several formats. Keep the most usable one: TrueType, then OpenType, then WOFF2, then WOFF.
            Uri? file = null; int rank = int.MaxValue;
            // url() values are resolved against the stylesheet URI, as CSS does, not against the
            // page.
            foreach (Match src in Regex.Matches(body, @"url\(\s*[""']?([^)""']+)[""']?\s*\)", RegexOptions.IgnoreCase))
            {
                string raw = src.Groups[1].Value;
                if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(stylesheet, raw, out var url) || url.Scheme is not ("http" or "https")) continue;
                // Lower rank wins, and only a strictly lower rank replaces the pick, so the first
                // of several equal-ranked files stays. An unknown extension ranks 9 but is still
                // used if nothing better is listed.
                int r = Path.GetExtension(url.AbsolutePath).ToLowerInvariant() switch
                {
                    ".ttf" => 0, ".otf" => 1, ".woff2" => 2, ".woff" => 3, _ => 9
                };
                if (r < rank) { file = url; rank = r; }
            }
            // A face without a usable http(s) file is dropped. Weight defaults to 400. Style
            // counts as italic only when its value contains italic, so oblique becomes normal.
            if (file != null)
                faces.Add(new SiteFontFace(family.Groups[1].Value.Trim(),
                    weight.Success ? weight.Groups[1].Value.Trim().Replace("normal", "400").Replace("bold", "700") : "400",
                    style.Success && style.Groups[1].Value.Contains("italic") ? "italic" : "normal",
                    file));
        }
        return faces;
    }

    // MARK: Colour maths

    private static (double H, double S, double L) Hsl(string hex)
    {
        // Channels are treated as 0–1 fractions, which is why Mix scales them by 255. For #FF0000
        // this gives l 0.5, d 1, s 1 and hue 0.
        var c = Rgba.Parse(hex);
        double r = c.R, g = c.G, b = c.B;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double l = (max + min) / 2;
        if (max == min) return (0, 0, l);
        double d = max - min;
        double s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        // Hue is counted in sixths before the *60. The +6 keeps it positive when red is largest
        // and g < b, so #FF00FF gives 5, which is 300°.
        double h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        return (h * 60, s, l);
    }

    /// <summary>
    /// Colours drops anything under 0.25 and Read rejects a named accent under 0.15.
    /// </summary>
    public static double Saturation(string hex)
    {
        var (_, s, l) = Hsl(hex);
        return l < 0.08 || l > 0.94 ? 0 : s;   // pure black, white and grey are not the brand
    }

    /// <summary>Simple per-channel mix — enough for a border colour to read against a background.</summary>
    public static string Mix(string a, string b, double t)
    {
        var x = Rgba.Parse(a);
        var y = Rgba.Parse(b);
        // Each channel is interpolated linearly. For #000000 and #FFFFFF at t 0.5 this gives
        // 127.5, which rounds to 128, so the result is #808080.
        string Ch(double p, double q) => ((int)Math.Round((p + (q - p) * t) * 255)).ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        return "#" + Ch(x.R, y.R) + Ch(x.G, y.G) + Ch(x.B, y.B);
    }

    public static SiteBrand Read(string html, string css, Uri page)
    {
        var b = new SiteBrand();
        // The name prefers og:site_name, then the shortened title, and otherwise ends as an empty
        // string, never null.
        b.Name = Meta(html, "og:site_name") is { Length: > 0 } n ? n : (Title(html) is { Length: > 0 } t ? SiteParse.ShortName(t) : "");
        b.Description = Meta(html, "og:description") ?? Meta(html, "description") ?? "";

        // The HTML is scanned with the CSS, so inline style blocks and colours written in the
        // markup count in every lookup.
        string both = html + "\n" + css;

        string? theme = Meta(html, "theme-color");
        var body = BodyColours(both);
        // The background comes from an html/body/:root rule first, then the theme-color meta, then
        // a custom property named like background or bg.
        string? bg = body.Background ?? (theme is null ? null : AllColours(theme).FirstOrDefault()) ?? Variable(both, "background", "bg");
        string? text = body.Text ?? Variable(both, "foreground", "text");

        // Background and text are removed, so a tinted page background is never chosen as the
        // accent.
        var colours = Colours(both).Where(c => !c.Equals(bg, StringComparison.OrdinalIgnoreCase) && !c.Equals(text, StringComparison.OrdinalIgnoreCase)).ToList();

        string? accent = Variable(both, "primary", "brand", "accent");
        // A near-neutral named accent such as --primary: #111 is discarded. The fallback is null
        // when no colours remain.
        if (accent is null || Saturation(accent) < 0.15) accent = colours.FirstOrDefault();     // the most-used colour that is not a neutral

        b.Background = bg;
        b.Text = text;
        b.Accent = accent;
        // This picks the first colour whose hue differs from the accent by more than 20 degrees.
        // With no accent, each colour is compared with itself, so Accent2 stays null.
        b.Accent2 = colours.FirstOrDefault(c => !c.Equals(accent, StringComparison.OrdinalIgnoreCase) && Math.Abs(Hsl(c).H - Hsl(accent ?? c).H) > 20);
        b.Palette = colours.Take(8).ToList();
        b.Monochrome = colours.Count == 0;                // a near-black-and-white brand, where `--accent: #111` would be wrong

        string? scheme = Meta(html, "color-scheme");
        // Without a background, a color-scheme that does not start with dark counts as light, so
        // "light dark" is light. With neither a background nor a scheme, the result is null.
        b.IsLight = bg is null ? scheme is null ? null : !scheme.StartsWith("dark", StringComparison.OrdinalIgnoreCase)
                               : BrandKit.Luminance(bg) > 0.5;

        var fonts = FontFamilies(both); b.HeadingFont = fonts.Heading; b.BodyFont = fonts.Body;

        b.IconUrls  = Links(html, page, "apple-touch-icon", "apple-touch-icon-precomposed", "icon", "shortcut icon");
        b.Stylesheets = Links(html, page, "stylesheet");
        b.LogoUrl   = HeaderLogo(html, page);
        return b;
    }
}
