/*
 * Turns a typed web address into a saved brand profile by fetching the page and up to four
 * stylesheets, then filling in colours, logos and fonts one step at a time. Run works through the
 * six steps in a fixed order: site, colours then logo, the timed reveal of the palette, fonts, and
 * two steps it always marks as skipped. After each step the profile is saved and Changed is
 * raised, so the app can redraw from Steps, ShownColors, Finished and Failure. Cancel stops any
 * pending fetch or pause through the one shared token.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Alletra.App.Render;
using Alletra.App.UI.BrandViews;
using Alletra.Core;

namespace Alletra.App.Editor;

/// Reads a website and builds a brand from it — colours, logo, fonts — showing
/// every step as it happens instead of one spinner. Watching it work is what
/// makes a wait feel fast.
///
/// Nothing here touches the UI. The app draws the steps from <see cref="Steps"/>
/// and is told when something changes.
sealed class BrandBuilder
{
    /// <summary>
    /// The members are declared in the same order as the list built in the constructor, so the
    /// first step here is also the first step shown.
    /// </summary>
    public enum StepId { Site, Logo, Colors, Fonts, Product, Voice }
    public enum StepState { Waiting, Working, Done, Skipped }

    public sealed class Step
    {
        public Step(StepId id, string title) { Id = id; Title = title; Detail = ""; }
        public StepId Id { get; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public StepState State { get; set; }
    }

    private readonly string site;
    /// <summary>
    /// One source for the whole build. Every pause and download takes its token, so a single Cancel
    /// call stops the run wherever it is.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();

    public BrandProfile Brand { get; private set; }
    public List<Step> Steps { get; }
    /// <summary>
    /// The number of palette chips shown so far. It climbs from 0 to Palette.Count during the
    /// colours step.
    /// </summary>
    public int ShownColors { get; private set; }
    public bool Finished { get; private set; }
    public string? Failure { get; private set; }

    public event Action? Changed;

    public BrandBuilder(string input)
    {
        var url = input.Trim();
        foreach (var scheme in new[] { "https://", "http://" })
            if (url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) url = url[scheme.Length..];
        url = url.TrimEnd('/');
        site = url;

        var host = url.Replace("www.", "", StringComparison.OrdinalIgnoreCase).Split('/')[0];
        // If the host begins with a dot, the first label is empty and the name falls back to the
        // whole host.
        var name = host.Split('.')[0];
        Brand = new BrandProfile
        {
            Name = name.Length == 0 ? host : char.ToUpperInvariant(name[0]) + name[1..],
            Website = host,
        };

        Steps = new List<Step>
        {
            new(StepId.Site,    "Reading " + host),
            new(StepId.Logo,    "Finding your logo"),
            new(StepId.Colors,  "Pulling your colours"),
            new(StepId.Fonts,   "Getting your fonts"),
            new(StepId.Product, "Looking for your product"),
            new(StepId.Voice,   "Learning how you talk"),
        };
    }

    /// The palette chips the app animates in, so you see the brand arrive.
    public List<(string Name, string Hex)> Palette
    {
        get
        {
            // Always the four fixed roles, then Accent 2 if there is one, then the extra colours.
            // When the colours come from ColoursFrom, that is four to eight entries.
            var c = Brand.Colors;
            var list = new List<(string, string)>
            {
                ("Background", c.Background), ("Surface", c.Surface),
                ("Text", c.Text), ("Accent", c.Accent),
            };
            if (c.Accent2 != null) list.Add(("Accent 2", c.Accent2));
            list.AddRange(c.Extras.Select(e => (e.Name, e.Hex)));
            return list;
        }
    }

    public void Cancel() => cancel.Cancel();

    private void Set(StepId id, StepState state, string? detail = null)
    {
        // First finds every StepId, because the constructor adds one step for each.
        var step = Steps.First(s => s.Id == id);
        step.State = state;
        if (detail != null) step.Detail = detail;
        Changed?.Invoke();
    }

    private static Task Pause(double seconds, CancellationToken token) =>
        Task.Delay(TimeSpan.FromSeconds(seconds), token);

    public async Task BuildAsync()
    {
        // When the build is cancelled it simply stops. Finished stays false and Changed is not
        // raised.
        try { await Run(); }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            CrashLog.Write("building a brand", e);
            Failure = "Something went wrong reading " + site + ".";
            // Steps that already finished keep their state. Only the ones still waiting or running
            // become Skipped.
            foreach (var s in Steps.Where(s => s.State is StepState.Waiting or StepState.Working))
                s.State = StepState.Skipped;
            Brands.Save(Brand);
            Finished = true;
            Changed?.Invoke();
        }
    }

    private async Task Run()
    {
        var token = cancel.Token;

        Set(StepId.Site, StepState.Working);
        // If the address cannot be parsed, page is null, nothing is fetched, and the site is
        // treated as unreadable below.
        Uri.TryCreate("https://" + site, UriKind.Absolute, out var page);
        var html = page != null ? await Web.Text(page, 3_000_000, token) : null;
        SiteBrand? read = null;

        if (html != null && page != null)
        {
            // Stylesheets are fetched one after another. A sheet whose download returns null is
            // left out of both the joined text and the font faces.
            var links = SiteParse.Links(html, page, "stylesheet").Take(4).ToList();
            var css = new List<(Uri Link, string Text)>();
            foreach (var link in links)
            {
                var sheet = await Web.Text(link, 1_500_000, token);
                if (sheet != null) css.Add((link, sheet));
            }
            var joined = string.Join("\n", css.Select(c => c.Text));
            // Parsing runs on the thread pool. The token only stops it from starting, not once it
            // is running.
            read = await Task.Run(() => SiteParse.Read(html, joined, page), token);
            // Each sheet is parsed for @font-face rules together with its own link, not as part of
            // the joined text.
            read.Faces = css.SelectMany(c => SiteParse.FontFaces(c.Text, c.Link)).ToList();
        }

        // A page counts as read only if at least one of these was found: a name, an accent or an
        // icon.
        if (read == null || (read.Name.Length == 0 && read.Accent == null && read.IconUrls.Count == 0))
        {
            Set(StepId.Site, StepState.Skipped, "Couldn't open " + site + ". Check the address, or build the brand by hand.");
            Failure = "Alletra couldn't read " + site + ".";
            // Only Site keeps the message above. Every other step is marked Skipped without
            // raising Changed for each one.
            foreach (var s in Steps.Where(s => s.Id != StepId.Site)) s.State = StepState.Skipped;
            Brands.Save(Brand);
            Finished = true;
            Changed?.Invoke();
            return;
        }

        if (read.Name.Length > 0) Brand.Name = SiteParse.ShortName(read.Name);
        // Descriptions longer than 140 characters are dropped rather than cut short.
        Brand.Tagline = read.Description.Length <= 140 ? read.Description : "";
        Set(StepId.Site, StepState.Done, read.Name.Length > 0 ? Brand.Name : site);
        Brands.Save(Brand);

        // Colours first, because the logo check needs the ground.
        Set(StepId.Logo, StepState.Working);
        // LogoReads checks each logo against Brand.Colors.Background, so the colours have to be
        // set before FindLogo runs.
        Brand.Colors = ColoursFrom(read);
        await Pause(0.35, token);

        await FindLogo(read, token);
        var logoFound = Brand.Logo != null || Brand.LogoInverse != null;
        Set(StepId.Logo, logoFound ? StepState.Done : StepState.Skipped,
            !logoFound ? "Not found — drop yours in" : Brand.Logo == null ? "Found it (for light grounds)" : "Found it");
        Brands.Save(Brand);

        // Colours. One at a time, which is the whole point of this screen.
        Set(StepId.Colors, StepState.Working);
        Brand.Banned = new List<string>();
        ShownColors = 0;
        var palette = Palette;
        // Each pause reveals one more chip. Eight colours take about 1.8 seconds, with Changed
        // raised once for each.
        for (int i = 1; i <= palette.Count; i++)
        {
            await Pause(0.22, token);
            ShownColors = i;
            Changed?.Invoke();
        }
        Set(StepId.Colors, StepState.Done, read.Monochrome ? "Black and white, no brand hue" : palette.Count + " colours");
        Brands.Save(Brand);

        Set(StepId.Fonts, StepState.Working);
        await FindFonts(read, token);
        Brands.Save(Brand);
        BrandFonts.Forget();
        // The fonts count as found if either face saved any file. They count as rendered only if a
        // stored file can be located and BrandFonts can give it a family name.
        var found = Brand.Display.Files.Count > 0 || Brand.Body.Files.Count > 0;
        var rendered = found && Brand.Display.Files.Concat(Brand.Body.Files)
            .Any(f => Brands.Store.PathOf(Brand, f.File) is { } p && BrandFonts.FamilyOf(p) != null);
        // If heading and body share a family, the label is just that name. Otherwise it reads like
        // "Serif + Sans".
        var label = Brand.Display.Family == Brand.Body.Family
            ? Brand.Display.Family
            : Brand.Display.Family + " + " + Brand.Body.Family;
        Set(StepId.Fonts, found ? StepState.Done : StepState.Skipped,
            !found ? "Couldn't download them — using the closest match"
            : rendered ? label
            : label + " (web font files: Windows uses the closest match until you add .ttf files)");

        Set(StepId.Product, StepState.Skipped, "Add screens of your product");
        Set(StepId.Voice, StepState.Skipped, "Add your voice by hand — Claude reads it once you connect it");
        Brands.Save(Brand);

        Finished = true;
        Changed?.Invoke();
    }

    // ---------------------------------------------------------------- colours

    /// Turns a handful of scraped colours into eight roles. Any of them can be
    /// edited afterwards, but nothing should need you to start from nothing.
    private BrandColors ColoursFrom(SiteBrand sb)
    {
        // If the site does not say whether it is light or dark, the background's luminance
        // decides. With neither available, the dark defaults are used.
        var light = sb.IsLight ?? (sb.Background != null && BrandKit.Luminance(sb.Background) > 0.5);
        var c = new BrandColors
        {
            Background = sb.Background ?? (light ? "#FFFFFF" : "#0B0B0D"),
            Text = sb.Text ?? (light ? "#111111" : "#FFFFFF"),
        };
        // A light ground is mixed toward black with weight 0.04, and a dark ground toward white
        // with weight 0.07.
        c.Surface = SiteParse.Mix(c.Background, light ? "#000000" : "#FFFFFF", light ? 0.04 : 0.07);
        c.Muted = SiteParse.Mix(c.Text, c.Background, 0.42);
        c.Accent = sb.Accent ?? sb.Palette.FirstOrDefault() ?? (light ? "#111111" : "#FFFFFF");
        // A second accent is kept only if it differs from the first, ignoring case.
        c.Accent2 = sb.Accent2 is { } a2 && !a2.Equals(c.Accent, StringComparison.OrdinalIgnoreCase) ? a2 : null;

        // Anything else the site uses, kept under its own name.
        var used = new HashSet<string>(new[] { c.Background, c.Text, c.Accent, c.Accent2 ?? "" }
            .Select(x => x.ToUpperInvariant()));
        // At most three palette colours that are not already used, named "Brand 1" to "Brand 3" in
        // the order the site lists them.
        c.Extras = sb.Palette
            .Where(p => !used.Contains(p.ToUpperInvariant()))
            .Take(3).Select((hex, i) => new BrandNamedColor { Name = "Brand " + (i + 1), Hex = hex })
            .ToList();
        return c;
    }

    // ----------------------------------------------------------------- images

    private async Task FindLogo(SiteBrand sb, CancellationToken token)
    {
        // However many logos a brand has, one reads on one ground and fails on
        // the other. So instead of picking one and hoping, look at them and file
        // each according to what it shows. Whatever you switch the app to, there
        // is a logo that shows.
        var candidates = new List<(byte[] Data, string Ext)>();

        // The wordmark is added before any icon, so when both read on the background it is the one
        // that becomes Logo.
        if (sb.LogoUrl is { } logo && await Web.Bytes(logo, 3_000_000, token) is { } wordmark
            && await Decodes(wordmark, logo))
        {
            candidates.Add((wordmark, Ext(logo)));
        }

        // Only the first four listed icons are ranked. Ties keep their listed order. The loop
        // stops after the first icon that downloads and decodes, so at most one icon is added.
        foreach (var icon in sb.IconUrls.Take(4).OrderByDescending(IconRank))
        {
            if (await Web.Bytes(icon, 2_000_000, token) is not { } data) continue;
            if (!await Decodes(data, icon)) continue;
            // The first square-ish icon also becomes the small mark, but only if the brand does
            // not have one yet.
            if (Brand.Mark == null && await Squareish(data, icon))
                Brand.Mark = Brands.Store.ImportData(data, Ext(icon), Brand, "mark");
            candidates.Add((data, Ext(icon)));
            break;
        }

        // /favicon.ico is tried only when the site listed no icons at all, not when the listed
        // icons failed.
        if (candidates.Count == 0 && sb.IconUrls.Count == 0
            && Uri.TryCreate("https://" + site + "/favicon.ico", UriKind.Absolute, out var fav)
            && await Web.Bytes(fav, 1_000_000, token) is { } ico && await Decodes(ico, fav))
        {
            candidates.Add((ico, "ico"));
        }

        foreach (var (data, ext) in candidates)
        {
            // A candidate that reads on the background fills Logo, and one that does not fills
            // LogoInverse. A candidate whose slot is already taken is dropped.
            bool readsOn = await LogoReads(data, Brand.Colors.Background);
            if (readsOn && Brand.Logo == null)
                Brand.Logo = Brands.Store.ImportData(data, ext, Brand, "logo");
            else if (!readsOn && Brand.LogoInverse == null)
                Brand.LogoInverse = Brands.Store.ImportData(data, ext, Brand, "logo-inverse");
        }
    }

    /// Prefer the full-size touch icon, then any PNG.
    private static int IconRank(Uri u)
    {
        // For example, "/apple-touch-icon.png" ranks 2, "/favicon-32.png" ranks 1, and
        // "/favicon.ico" ranks 0.
        var p = u.AbsolutePath;
        if (p.Contains("apple-touch", StringComparison.OrdinalIgnoreCase)) return 2;
        return p.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    private static string Ext(Uri u)
    {
        var e = Path.GetExtension(u.AbsolutePath).TrimStart('.').ToLowerInvariant();
        // An extension of one to four characters is kept, such as "svg" or "jpeg". Anything else,
        // including no extension, is stored as "png".
        return e.Length > 0 && e.Length <= 4 ? e : "png";
    }

    /// Can the platform read this at all? Refusing is better than importing a
    /// file we will not be able to draw.
    static async Task<bool> Decodes(byte[] data, Uri source)
    {
        if (Ext(source) == "svg") // WIC does not take SVG.
        {
            var text = System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 400));
            // Looks at the first 400 bytes or fewer, as text. The data is accepted if that text
            // contains "<svg", or if the very first byte is '<'.
            return text.Contains("<svg", StringComparison.OrdinalIgnoreCase) || (data.Length > 0 && data[0] == '<');
        }
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            return decoder.PixelWidth > 0 && decoder.PixelHeight > 0;
        }
        catch { return false; }
    }

    /// Icons are usually square marks; a wide hero graphic that happens to be in
    /// the list is not one, and saving it would make the settings panel a banner.
    static async Task<bool> Squareish(byte[] data, Uri source)
    {
        if (Ext(source) == "svg") return false;
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            if (decoder.PixelHeight == 0) return false;
            double ratio = (double)decoder.PixelWidth / decoder.PixelHeight;
            // Accepts width-to-height ratios strictly between 0.75 and 1.25. For example, 160×140
            // (1.14) passes and 200×150 (1.33) fails.
            return Math.Abs(ratio - 1.0) < 0.25;
        }
        catch { return false; }
    }

    /// Is this logo readable on this surface? The brightness of the mark's own
    /// pixels is measured against the ground, so it works for any brand rather
    /// than comparing against one colour.
    public static async Task<bool> LogoReads(byte[] data, string ground)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // The image is scaled to 48×48 whatever its shape, so the loop below always reads
            // 2,304 pixels of four bytes each.
            var transform = new BitmapTransform { ScaledWidth = 48, ScaledHeight = 48 };
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight, transform,
                ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            var bytes = pixels.DetachPixelData();

            double sum = 0; int ink = 0;
            for (int i = 0; i < 48 * 48; i++)
            {
                int o = i * 4;
                // Only pixels at least half opaque count as ink. Their brightness uses the 0.299,
                // 0.587, 0.114 weights for red, green and blue.
                if (bytes[o + 3] / 255.0 <= 0.5) continue;
                sum += 0.299 * bytes[o] / 255.0
                     + 0.587 * bytes[o + 1] / 255.0
                     + 0.114 * bytes[o + 2] / 255.0;
                ink++;
            }
            if (ink == 0) return true;     // nothing to read; leave it alone
            // More than 2,073 ink pixels (90% of 2,304) means the image is nearly opaque all over.
            if (ink > 48 * 48 * 0.9) return true; // a photo, not a logo
            // The mean ink brightness must differ from the ground's luminance by more than 0.25.
            // For example, ink averaging 0.1 on a ground of 0.9 gives 0.8, so the logo reads.
            return Math.Abs(sum / ink - BrandKit.Luminance(ground)) > 0.25;
        }
        catch { return true; }
    }

    // ------------------------------------------------------------------ fonts

    private async Task FindFonts(SiteBrand sb, CancellationToken token)
    {
        // Each role falls back to the other's family name, and to "Inter" if the site gave
        // neither.
        Brand.Display = await FaceFor(sb.HeadingFont, sb.BodyFont, true);
        Brand.Body = await FaceFor(sb.BodyFont, sb.HeadingFont, false);

        async Task<BrandFont> FaceFor(string? family, string? fallbackName, bool heading)
        {
            var name = family ?? fallbackName ?? "Inter";
            var font = new BrandFont { Family = name, Fallback = BrandFontGuess.Choice(name) };

            // Files are matched on the site's own family, not on the fallback name. Up to six are
            // downloaded, one after another.
            var files = sb.Faces.Where(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase))
                .Take(6);
            foreach (var face in files)
            {
                if (await Web.Bytes(face.Url, 3_000_000, token) is not { } data) continue;
                var ext = Path.GetExtension(face.Url.AbsolutePath).TrimStart('.').ToLowerInvariant();
                // For example, "Open Sans" at weight "700" in italic is stored as
                // "fonts/OpenSans-700-italic", with "woff2" used when the URL has no extension.
                var path = Brands.Store.ImportData(data,
                    ext is { Length: > 0 } ? ext : "woff2",
                    Brand, "fonts/" + new string(name.Where(char.IsLetterOrDigit).ToArray())
                           + "-" + face.Weight.Replace(' ', '-') + (face.Style == "italic" ? "-italic" : ""));
                if (path != null) font.Files.Add(new BrandFontFile { File = path, Weight = face.Weight, Style = face.Style });
            }

            // The name Windows renders with, so what we draw is what we promised.
            if (font.Files.Count > 0
                && Brands.Store.PathOf(Brand, font.Files[0].File) is { } first)
                font.NativeFamily = BrandFonts.FamilyOf(first) ?? name;

            font.Weight = heading ? 700 : 400;
            font.Tracking = heading ? -0.02 : 0;
            return font;
        }
    }
}
