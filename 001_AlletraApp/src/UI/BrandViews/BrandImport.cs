using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.Text;

namespace Alletra.App.UI.BrandViews;

// Brand import from Figma: a straight API read. A file link and a personal access token go in, and a
// guess of colours and text styles comes out. Nothing is sent anywhere but Figma.
internal static class BrandImport
{
    public sealed class Found
    {
        public string? Name { get; set; }
        public string? DisplayFont { get; set; }
        public string? BodyFont { get; set; }
        public Dictionary<string, string> Colors { get; } = new();
        /// <summary>Named colours that did not fit a role. Kept rather than thrown away.</summary>
        public List<(string Name, string Hex)> Extras { get; } = new();
    }

    /// <summary>Read a Figma file's styles: published colour styles, and text styles in it.</summary>
    public static async Task<Found> FromFigma(string link, string token, CancellationToken cancel = default)
    {
        // Only the key segment after /file/ or /design/ is kept; query strings and node ids in the
        // link are ignored.
        var key = Regex.Match(link, @"figma\.com/(?:file|design)/([A-Za-z0-9]+)");
        if (!key.Success) throw new InvalidOperationException("That isn't a Figma file link.");

        var o = await Get($"files/{key.Groups[1].Value}/styles");
        var styles = o.TryGetProperty("meta", out var meta) && meta.TryGetProperty("styles", out var list)
            ? list.EnumerateArray().ToList()
            : new List<JsonElement>();
        // Files with no published styles stop here, before the second request is made.
        if (styles.Count == 0)
            throw new InvalidOperationException("This file has no published colour or text styles.");

        // Style nodes give the NAMES; the values live on the nodes themselves.
        var ids = string.Join(",", styles.Select(s => s.TryGetProperty("node_id", out var v) ? v.GetString() : null).Where(n => n != null).Take(300));
        // Node ids are joined by commas and escaped as one query value; at most 300 go in one
        // request.
        var root = await Get($"files/{key.Groups[1].Value}/nodes?ids={Uri.EscapeDataString(ids)}");
        // When the reply has no "nodes" object this stays default, and the ValueKind test below
        // then skips every style.
        var nodes = root.TryGetProperty("nodes", out var n) ? n : default;

        var found = new Found();
        var pairs = new List<(string Name, string Hex)>();
        var fonts = new List<(string Family, double Size)>();
        foreach (var st in styles)
        {
            if (!st.TryGetProperty("node_id", out var idEl)) continue;
            var id = idEl.GetString();
            // Styles whose node did not come back, including those past the 300 cap, are dropped
            // without error.
            if (id == null || nodes.ValueKind != JsonValueKind.Object || !nodes.TryGetProperty(id, out var wrap)) continue;
            if (!wrap.TryGetProperty("document", out var doc)) continue;
            var name = st.TryGetProperty("name", out var sn) ? sn.GetString() ?? "" : "";
            var type = st.TryGetProperty("style_type", out var ty) ? ty.GetString() : null;

            if (type == "FILL" && doc.TryGetProperty("fills", out var fills) && fills.GetArrayLength() > 0)
            {
                // Only the first fill counts, and only when it is solid; gradients and images give
                // no colour.
                var f = fills[0];
                if (f.TryGetProperty("type", out var ft) && ft.GetString() == "SOLID" && f.TryGetProperty("color", out var c))
                    pairs.Add((name, Hex(c.GetProperty("r").GetDouble(), c.GetProperty("g").GetDouble(), c.GetProperty("b").GetDouble())));
            }
            if (type == "TEXT" && doc.TryGetProperty("style", out var t) && t.TryGetProperty("fontFamily", out var ff))
                fonts.Add((ff.GetString() ?? "", t.TryGetProperty("fontSize", out var fs) ? fs.GetDouble() : 16));
        }

        // Map colours onto the slots by name. Whatever does not fit a named role goes to Extras.
        var map = new (string Role, string[] Words)[]
        {
            ("background", new[] { "background", "bg", "canvas", "base" }),
            ("surface", new[] { "surface", "card", "panel" }),
            ("text", new[] { "text", "foreground", "fg", "ink" }),
            ("muted", new[] { "muted", "secondary text", "subtle", "tertiary" }),
            ("accent", new[] { "primary", "brand", "accent" }),
            ("accent2", new[] { "secondary", "accent 2", "accent2" }),
        };
        foreach (var (name, hex) in pairs)
        {
            var low = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
            // The first role in table order that is still empty and has one of its words, not
            // set inside a longer word (a camel-case part or a plural counts), in the name wins.
            // "Secondary text" matches "text" before "muted", and "Primary" on a second colour
            // goes to Extras because accent is already filled.
            var hit = map.FirstOrDefault(r => !found.Colors.ContainsKey(r.Role)
                && r.Words.Any(w => Regex.IsMatch(low, $"(?<![a-z]){Regex.Escape(w)}s?(?![a-z])")));
            if (hit.Role != null) found.Colors[hit.Role] = hex;
            else if (found.Extras.Count < 6) found.Extras.Add((name.Split('/').Last(), hex));
        }

        // The most common family at text sizes is the body; the largest size is the display.
        if (fonts.Count > 0)
        {
            // On equal sizes MaxBy keeps the first one met.
            found.DisplayFont = fonts.MaxBy(t => t.Size).Family;
            // When no style is 20 or smaller, the first family read is used. Ties in count go to
            // the family seen first.
            found.BodyFont = fonts.Where(t => t.Size <= 20).GroupBy(t => t.Family).OrderByDescending(g => g.Count())
                                  .FirstOrDefault()?.Key ?? fonts[0].Family;
        }
        return found;

        async Task<JsonElement> Get(string path)
        {
            // Each call makes and disposes its own client; the 30 second timeout applies to each
            // request.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var rq = new HttpRequestMessage(HttpMethod.Get, $"https://api.figma.com/v1/{path}");
            rq.Headers.Add("X-Figma-Token", token.Trim());
            using var rs = await http.SendAsync(rq, cancel);
            if (!rs.IsSuccessStatusCode)
                throw new InvalidOperationException(rs.StatusCode == HttpStatusCode.Forbidden
                    ? "Figma refused the token. Check it can read this file."
                    : $"Figma answered {(int)rs.StatusCode}.");
            var s = await rs.Content.ReadAsStreamAsync(cancel);
            using var doc = await JsonDocument.ParseAsync(s, cancellationToken: cancel);
            // Clone lets the element outlive the JsonDocument, which is disposed when this
            // returns.
            return doc.RootElement.Clone();
        }

        static string Hex(double r, double g, double b) =>
            $"#{(int)Math.Round(r * 255):X2}{(int)Math.Round(g * 255):X2}{(int)Math.Round(b * 255):X2}";
    }

    /// <summary>Fill the editor's fields from what was found.</summary>
    public static List<string> Apply(Found found, BrandProfile b)
    {
        var taken = new List<string>();
        // An existing name is only replaced when it is empty or still the placeholder. Found.Name
        // is never set in FromFigma, so no name is taken from Figma here.
        if (found.Name is { Length: > 0 } name && (b.Name.Length == 0 || b.Name == "New brand")) { b.Name = name; taken.Add("name"); }

        int n = 0;
        void set(string role, Action<string> w)
        {
            // Hex values that are not "#RRGGBB" are skipped without error and are not counted.
            if (found.Colors.TryGetValue(role, out var hex) && NormalizeHex(hex) is { } h) { w(h); n++; }
        }
        set("background", h => b.Colors.Background = h);
        set("surface", h => b.Colors.Surface = h);
        set("text", h => b.Colors.Text = h);
        set("muted", h => b.Colors.Muted = h);
        set("accent", h => b.Colors.Accent = h);
        set("accent2", h => b.Colors.Accent2 = h);
        var extras = found.Extras.Where(e => NormalizeHex(e.Hex) != null).Take(8)
                          .Select(e => new BrandNamedColor { Name = e.Name.Length == 0 ? "Brand" : e.Name, Hex = NormalizeHex(e.Hex)! })
                          .ToList();
        // Extras replace the brand's whole extras list rather than adding to it; n counts every
        // extra written.
        if (extras.Count > 0) { b.Colors.Extras = extras; n += extras.Count; }
        if (n > 0) taken.Add($"{n} colours");

        // A font is only replaced when the family differs, so importing again with the same fonts
        // adds nothing to the banner.
        if (found.DisplayFont is { Length: > 0 } f && f != b.Display.Family)
        { b.Display = new BrandFont { Family = f, Fallback = BrandFontGuess.Choice(f) }; taken.Add("heading font"); }
        if (found.BodyFont is { Length: > 0 } f2 && f2 != b.Body.Family)
        { b.Body = new BrandFont { Family = f2, Fallback = BrandFontGuess.Choice(f2), Weight = 400, Tracking = 0 }; taken.Add("text font"); }
        return taken;
    }

    /// <summary>
    /// Only exact "#RRGGBB" passes, upper-cased; three-digit and alpha forms give null.
    /// </summary>
    internal static string? NormalizeHex(string? s) =>
        s is { Length: 7 } h && h[0] == '#' && h[1..].All(Uri.IsHexDigit) ? h.ToUpperInvariant() : null;
}
