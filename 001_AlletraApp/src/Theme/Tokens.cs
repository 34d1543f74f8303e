using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.Globalization;
using Windows.UI;
using Windows.UI.ViewManagement;
using AppSettings = Alletra.App.Settings;

namespace Alletra.App.Theme;

/// <summary>
/// Alletra's single source of truth for color, type, and motion.
/// Every brush is a <b>live binding</b>: flipping palettes at runtime
/// repaints XAML without rebuilding a single control.
///
/// The palette follows Windows itself (Settings → Personalization →
/// Colors) unless an explicit Light/Dark choice is stored, and answers
/// live when that changes.
/// </summary>
internal static class Tokens
{
    // ── Alletra accents (the app's own, not the user's)
    public static readonly Color Accent = Hex(0x1F6FE0);
    public static readonly Color AccentRecorder = Hex(0x7361FF);
    public static readonly Color RecordRed = Hex(0xFF3F3F);
    public static readonly Color ClipEdge = Hex(0x4299FF);

    /// <summary>
    /// Starts as true so the brushes have a defined mode before Start. Until Apply runs, however,
    /// the brushes still hold their default colors.
    /// </summary>
    public static bool IsDark { get; private set; } = true;

    // Surfaces
    public static readonly SolidColorBrush Window = new();
    public static readonly SolidColorBrush Panel = new();
    /// <summary>Opaque well (a list, the timeline track).</summary>
    public static readonly SolidColorBrush Field = new();
    public static readonly SolidColorBrush Hairline = new();

    // Text
    public static readonly SolidColorBrush Primary = new();
    public static readonly SolidColorBrush SecondaryText = new();
    public static readonly SolidColorBrush TertiaryText = new();
    public static readonly SolidColorBrush QuaternaryText = new();

    // Chrome
    public static readonly SolidColorBrush Raised = new();
    public static readonly SolidColorBrush CardShadow = new();
    public static readonly SolidColorBrush AccentBrush = new(Accent);
    public static readonly SolidColorBrush AccentText = new(Accent);
    /// <summary>Primary ink pinned white over an accent or clip fill.</summary>
    public static readonly SolidColorBrush White = new(Colors.White);
    public static readonly SolidColorBrush Black = new(Colors.Black);
    public static readonly SolidColorBrush Clear = new(Colors.Transparent);

    // Ink by alpha, repainted by Apply
    private static readonly Dictionary<double, SolidColorBrush> primaryAt = new();
    public static SolidColorBrush PrimaryAt(double opacity)
    {
        double key = Math.Round(opacity, 3);
        // Keys are rounded to 3 decimals, so 0.5 and 0.5001 share one brush. Apply recolors every
        // cached brush when the mode changes.
        if (!primaryAt.TryGetValue(key, out var b)) primaryAt[key] = b =
            new SolidColorBrush(WithAlpha(IsDark ? Colors.White : Colors.Black, key));
        return b;
    }
    public static SolidColorBrush AccentAt(double opacity) => Fixed(Accent, opacity);
    public static SolidColorBrush WhiteAt(double opacity) => Fixed(Colors.White, opacity);
    public static SolidColorBrush BlackAt(double opacity) => Fixed(Colors.Black, opacity);

    // Spares for fixed inks that cannot repaint when Apply runs.
    private static readonly Dictionary<(Color, double), SolidColorBrush> fixedBrushes = new();
    /// <summary>
    /// Brushes are cached by color and rounded opacity. They are never recolored by Apply, so they
    /// must not carry mode-dependent inks.
    /// </summary>
    public static SolidColorBrush Fixed(Color c, double opacity = 1) =>
        fixedBrushes.TryGetValue((c, Math.Round(opacity, 3)), out var b)
            ? b : fixedBrushes[(c, Math.Round(opacity, 3))] = new SolidColorBrush(WithAlpha(c, opacity));

    /// <summary>Palette follows Windows and answers when that changes.</summary>
    private static UISettings settings = null!;

    public static void Start(DispatcherQueue ui)
    {
        settings = new UISettings();
        Apply(Chosen());
        // ColorValuesChanged is raised off the UI thread, so Apply is marshalled to the UI queue.
        // Brushes must only be changed on that thread.
        settings.ColorValuesChanged += (s, _) =>
            ui.TryEnqueue(() => Apply(Chosen()));
    }

    // ── Appearance
    // Light | Auto | Dark switch. Every surface tone is a brush and the caller
    // rebinds on Changed.

    /// <summary>"system" (Auto), "light", or "dark".</summary>
    public static string Appearance => AppSettings.Get("appearance", "system");

    public static void SetAppearance(string mode)
    {
        AppSettings.Set("appearance", mode);
        // The mode is stored before Apply so that Chosen reads the new value. An unknown string
        // behaves like "system".
        Apply(Chosen());
    }

    /// <summary>Whether the effective palette is dark, honoring an explicit Light/Dark choice.</summary>
    private static bool Chosen() => Appearance switch
    {
        "light" => false,
        "dark" => true,
        _ => settings is { } s && SystemIsDark(s)
    };

    private static bool SystemIsDark(UISettings s)
    {
        var bg = s.GetColorValue(UIColorType.Background);
        // The threshold is half of the maximum channel sum of 765. A background of #202020 (sum
        // 96) counts as dark.
        return bg.R + bg.G + bg.B < 382;   // dark system background ⇒ Alletra dark
    }

    public static void Apply(bool dark)
    {
        IsDark = dark;
        Window.Color = dark ? Hex(0x0E0E10) : Hex(0xEAEAED);
        Panel.Color = dark ? Hex(0x18181B) : Colors.White;
        Field.Color = dark
            ? WithAlpha(Colors.White, 0.055)
            : WithAlpha(Colors.Black, 0.045);
        Hairline.Color = dark
            ? WithAlpha(Colors.White, 0.070)
            : WithAlpha(Colors.Black, 0.085);

        Primary.Color = dark ? Colors.White : Colors.Black;
        SecondaryText.Color = dark ? WithAlpha(Colors.White, 0.64) : WithAlpha(Colors.Black, 0.68);
        TertiaryText.Color = dark ? WithAlpha(Colors.White, 0.50) : WithAlpha(Colors.Black, 0.58);
        QuaternaryText.Color = dark ? WithAlpha(Colors.White, 0.22) : WithAlpha(Colors.Black, 0.16);

        Raised.Color = dark ? WithAlpha(Colors.White, 0.13) : Colors.White;
        CardShadow.Color = dark
            ? Colors.Transparent
            : WithAlpha(Colors.Black, 0.06);
        AccentText.Color = dark ? Hex(0x4B96FF) : Hex(0x1858B8);

        // Ink translucency tracks the palette
        foreach (var (op, b) in primaryAt)
            b.Color = WithAlpha(dark ? Colors.White : Colors.Black, op);

        // This fires after every brush has been rewritten, so handlers see a consistent palette.
        Changed?.Invoke();
    }

    /// <summary>Fires after Apply rewrites the palette; rebind in this handler anything that cannot repaint.</summary>
    public static event Action? Changed;

    public static ElementTheme ElementTheme => IsDark ? ElementTheme.Dark : ElementTheme.Light;

    // ── Type
    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public const double CardRadius = 14;

    // ── Helpers
    public static Color Hex(uint hex, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(alpha * 255),
            (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

    public static Color WithAlpha(Color c, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);

    /// <summary>"#RRGGBB" → Color; unparsable input gives black.</summary>
    public static Color Parse(string hex) =>
        Hex(uint.TryParse((hex ?? "").Trim().TrimStart('#'),
            NumberStyles.HexNumber, null, out var h) ? h : 0);

    /// <summary>Color → "#RRGGBB".</summary>
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>WCAG 2.x contrast ratio between two opaque colors (1…21).</summary>
    public static double Contrast(Color a, Color b)
    {
        double Lum(Color c)
        {
            double Ch(byte v)
            {
                double s = v / 255.0;
                return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
        }
        double la = Lum(a), lb = Lum(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>"top" at opacity <c>a</c> over an opaque "under", for contrast math on tinted fills.</summary>
    public static Color Over(Color top, Color under, double a) =>
        Color.FromArgb(255,
            (byte)Math.Round(top.R * a + under.R * (1 - a)),
            (byte)Math.Round(top.G * a + under.G * (1 - a)),
            (byte)Math.Round(top.B * a + under.B * (1 - a)));

    /// <summary>
    /// Deepens a fill (toward black) until its pinned-white ink meets AA
    /// 4.5:1, subject to the family's shape: each step only lowers luminance,
    /// so ordering (highlight &lt; background &lt; rail) is preserved.
    /// </summary>
    public static Color FillUnderWhite(Color c)
    {
        c = Color.FromArgb(255, c.R, c.G, c.B);
        // The loop stops at 4.6 rather than 4.5 to leave margin for rounding. It runs at most 50
        // steps of 4% toward black, and the result is always opaque.
        for (int i = 0; i < 50 && Contrast(Colors.White, c) < 4.6; i++)
            c = Over(Colors.Black, c, 0.04);
        return c;
    }

    /// <summary>
    /// Moves an ink toward the current mode's ink (white when dark, black when
    /// light) until it is legible on every surface beneath it: the window, the
    /// panel, and a focus fill over the panel.
    /// </summary>
    public static Color InkOnSurfaces(Color c)
    {
        c = Color.FromArgb(255, c.R, c.G, c.B);
        var ink = IsDark ? Colors.White : Colors.Black;
        var emphasisTop = c;
        for (int i = 0; i < 50; i++)
        {
            // These are read on each pass so the check uses the current palette.
            var w = Window.Color; var p = Panel.Color;
            // This models a 14% focus fill of the original ink over the panel. It is fixed at the
            // starting color and does not follow c.
            var pressed = Over(emphasisTop, p, 0.14);
            if (Math.Min(Math.Min(Contrast(c, w), Contrast(c, p)), Contrast(c, pressed)) >= 4.6) break;
            // Each step mixes 4% of the mode's ink into c. After 50 steps the result is returned
            // even if it is still below 4.6.
            c = Over(ink, c, 0.04);
        }
        return c;
    }
}
