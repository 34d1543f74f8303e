/*
 * Drives live windows from text commands and reports each finding as a line through the say
 * callback. Run takes the command word, passes the rest as its argument, and dispatches to a
 * handler. Handlers pick windows by title with Windows, walk visual trees with Tree, and act on
 * shown, named elements from Pressables, using automation peers where the control offers them.
 * Audit judges clipping, contrast, overlap and unnamed tab stops; its contrast check composites a
 * background from ancestors and covering siblings. The popup helpers read the open popups of each
 * window's XamlRoot, and only Menus is asynchronous, pausing between presses.
 */
using System.Collections;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using static Alletra.App.UiTest;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;

namespace Alletra.App;

using Control = Microsoft.UI.Xaml.Controls.Control;

/// <summary>A stranger's first minute, scripted: which windows exist, how big, what their
/// controls are called, and an independent walk over whether anything is clipped, overlapping
/// or unreadable.  Everything here runs on the visual tree of a live window — nothing is
/// re-described — so what it says is what is on the screen.</summary>
static class QaTest
{
    /// <summary>
    /// The first token picks the command and the trimmed remainder is its argument, so "invoke
    /// Save@Editor" gives sub "Save@Editor". Only the menus case returns a task that is still
    /// running; every other case has finished its work before it returns.
    /// </summary>
    public static Task Run(string arg, Action<string> say)
    {
        // A count of 2 keeps any spaces inside the argument, so window titles and control names
        // that contain spaces stay whole.
        var parts = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
        var sub = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "windows":
                foreach (var w in Windows()) say($"qa window \"{w.Title}\" {Size(w)}");
                return null!;
            case "audit":
                foreach (var w in Windows(sub)) Audit(w, say);
                return null!;
            case "tabs":
                foreach (var w in Windows(sub)) Tabs(w, say);
                return null!;
            case "names":
                foreach (var w in Windows(sub))
                    say($"qa names \"{w.Title}\": " + string.Join(" | ", Pressables(w).Select(e => Name(e))));
                return null!;
            case "invoke":
            {
                // Text before the first '@' is the control name and text after it narrows the
                // window title, so "Open@Main" gives name "Open" and where "Main". With no '@',
                // where is empty and every window is searched.
                var (name, where) = sub.Contains('@') ? (sub[..sub.IndexOf('@')], sub[(sub.IndexOf('@') + 1)..]) : (sub, "");
                foreach (var w in Windows(where))
                    foreach (var e in Pressables(w))
                        if (string.Equals(Name(e), name, StringComparison.OrdinalIgnoreCase))
                        {
                            // The search stops at the first case-insensitive match in tree order,
                            // so later elements with the same name, in this window or later ones,
                            // are never pressed.
                            say($"qa invoke \"{name}\" in \"{w.Title}\": " + (Press(e) ? "pressed" : "no action"));
                            return null!;
                        }
                say($"qa invoke \"{name}\": NOT FOUND");
                return null!;
            }
            case "popups":
                Popups(say);
                return null!;
            case "popupinvoke":
                say("qa popupinvoke: " + PopupInvoke(sub));
                return null!;
            case "popupclose":
                say($"qa popupclose: closed {ClosePopups()}");
                return null!;
            case "menus":
                return Menus(sub, say);
            case "shot":
            {
                var toks = sub.Split(' ', 2);
                // The first token is the window title with underscores standing for spaces, so
                // "Main_View" matches titles containing "Main View". The remainder is handed to
                // CaptureWindow as toks[1], so a second token must be present.
                var w = Windows(toks[0].Replace('_', ' ')).FirstOrDefault();
                say(w is null ? $"qa shot: no window \"{toks[0]}\"" : CaptureWindow(WinRT.Interop.WindowNative.GetWindowHandle(w), toks[1]));
                return null!;
            }
            case "size":
            {
                var toks = sub.Split(' ');
                // The last token is "WxH" in logical pixels. The tokens before it are joined, with
                // underscores turned into spaces, to narrow the window; if there are none, the
                // title is empty and every window is resized.
                var wh = toks[^1].Split('x');
                foreach (var w in Windows(string.Join(' ', toks[..^1]).Replace('_', ' ')))
                {
                    // MoveAndResize works in physical pixels, so the logical size is multiplied by
                    // the rasterization scale: at 1.5, "800x600" becomes 1200x900. The scale falls
                    // back to 1 without a XamlRoot, and the window is placed at x −4000, y 40.
                    var scale = (w.Content as FrameworkElement)?.XamlRoot?.RasterizationScale ?? 1;
                    w.AppWindow.MoveAndResize(new(-4000, 40, (int)(int.Parse(wh[0]) * scale), (int)(int.Parse(wh[1]) * scale)));
                    say($"qa size \"{w.Title}\" {wh[0]}x{wh[1]}");
                }
                return null!;
            }
            case "theme":
            {
                // Any argument other than exactly "light" selects dark, including an empty one.
                var dark = sub != "light";
                Tokens.Apply(dark);
                foreach (var w in Windows(""))
                    if (w.Content is FrameworkElement fe) fe.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
                say($"qa theme {(dark ? "dark" : "light")}");
                return null!;
            }
            default:
                say("qa: windows | audit | tabs | names | invoke | popups | popupinvoke | popupclose | menus | shot | size | theme");
                return null!;
        }
    }

    /// <summary>Every window except the self-test's own.  <paramref name="title"/> narrows.</summary>
    static List<Window> Windows(string title = "")
        => PerfTest.LiveWindows().Where(w => w.Title != "Alletra test"
            && w.Content is not null && (title.Length == 0 || (w.Title ?? "").Contains(title, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>
    /// Reports the root's rendered size in logical pixels, rounded to whole numbers, or "?" when
    /// the content is not a FrameworkElement.
    /// </summary>
    static string Size(Window w) => (w.Content as FrameworkElement) is { } f ? $"{f.ActualWidth:0}x{f.ActualHeight:0}" : "?";

    /// <summary>
    /// Lazy preorder depth-first walk that uses an explicit stack instead of recursion. Children
    /// are pushed last to first so that they pop in their visual order, and the root is yielded
    /// first.
    /// </summary>
    static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            yield return n;
            for (int i = VisualTreeHelper.GetChildrenCount(n) - 1; i >= 0; i--)
                stack.Push(VisualTreeHelper.GetChild(n, i));
        }
    }

    /// <summary>Shown means the element and every ancestor are Visible, not faded out
    /// (an ItemsRepeater's off-screen container is collapsed and Opacity 0), and have area.</summary>
    static bool Shown(FrameworkElement f)
    {
        // The walk goes all the way to the root, and an Opacity below 0.02 counts as hidden.
        for (var d = (DependencyObject)f; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is UIElement el && (el.Visibility != Visibility.Visible || el.Opacity < 0.02)) return false;
        // Both dimensions must be over 1, so hairline and zero-size elements never count as shown.
        return f.ActualWidth > 1 && f.ActualHeight > 1;
    }

    /// <summary>The cumulative Opacity of an element and its ancestors.  A TextBlock can be
    /// fully opaque while a Border behind it is dimmed to 50%, so its own Foreground alpha
    /// is not what the eye sees.</summary>
    static double ChainOpacity(DependencyObject f)
    {
        // A fully opaque TextBlock inside a 0.5 panel inside a 0.8 border gives a product of 0.4.
        double chain = 1;
        for (var d = f; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is UIElement el) chain *= el.Opacity;
        return chain;
    }

    /// <summary>
    /// A missing or empty automation name becomes "", so callers test its Length.
    /// </summary>
    static string Name(DependencyObject e) => AutomationProperties.GetName(e) is { Length: > 0 } n ? n : "";

    /// <summary>
    /// Shown, named elements that take Tab focus or are buttons; text boxes are left out. The list
    /// keeps Tree's order, which is what names reports and what invoke searches.
    /// </summary>
    static List<FrameworkElement> Pressables(Window w)
        => w.Content is { } root
            ? Tree(root).OfType<FrameworkElement>()
                .Where(f => Shown(f) && Name(f).Length > 0
                    && (f.IsTabStop || f is ButtonBase) && f is not TextBox).ToList()
            : [];

    static bool Press(FrameworkElement e)
    {
        // Buttons go through the automation Invoke pattern, the same route an accessibility client
        // takes, rather than through their click handlers directly.
        if (e is ButtonBase b && FrameworkElementAutomationPeer.CreatePeerForElement(b)?.GetPattern(PatternInterface.Invoke) is IInvokeProvider ip)
        {
            ip.Invoke();
            return true;
        }
        // A ToggleSwitch flips IsOn directly. Any other element is handed to Theme.UI.TryPress,
        // and its result is returned as is.
        if (e is ToggleSwitch ts) { ts.IsOn = !ts.IsOn; return true; }
        return Theme.UI.TryPress(e);
    }

    /// <summary>
    /// Lays the window out once, runs LayoutTest.Scan, and then makes a single tree walk that fills
    /// four lists. The texts it gathers feed a pairwise overlap pass afterwards. The summary counts
    /// include duplicates, while the detail lines are de-duplicated and capped.
    /// </summary>
    static void Audit(Window w, Action<string> say)
    {
        if (w.Content is not FrameworkElement root) return;
        // Forcing a layout pass makes ActualWidth, IsTextTrimmed and the transforms reflect the
        // window's current size before anything is measured.
        root.UpdateLayout();
        LayoutTest.Scan(root, say, $"\"{w.Title}\"");
        List<string> trimmed = [], lowContrast = [], unnamed = [];
        List<(Rect r, TextBlock t)> texts = [];
        // The window colour is the base under every layer that Background composites.
        Color chromeCol = Tokens.Window.Color;
        foreach (var d in Tree(root))
        {
            if (d is not FrameworkElement f || !Shown(f)) continue;
            Rect r;
            // TransformToVisual can throw for an element it cannot relate to root; such elements
            // are skipped rather than failing the audit.
            try { r = f.TransformToVisual(root).TransformBounds(new Rect(0, 0, f.ActualWidth, f.ActualHeight)); }
            catch { continue; }
            // Only elements entirely outside root's bounds are skipped; partly visible ones are
            // still audited.
            if (r.Right < 0 || r.Bottom < 0 || r.Left > root.ActualWidth || r.Top > root.ActualHeight) continue;

            if (d is TextBlock t && t.Text.Length > 0)
            {
                // Trimmed text is reported only when neither it nor any ancestor carries a
                // tooltip.
                if (t.IsTextTrimmed && !HasTip(t)) trimmed.Add($"\"{Short(t.Text)}\" ({r.Width:0}px)");
                if (t.Foreground is SolidColorBrush fg && IsEnabled(t))
                {
                    var bg = Background(t, chromeCol);
                    // Effective alpha is the brush alpha times the chain opacity. Alpha 204 (0.8)
                    // under a chain of 0.5 gives 0.4, so the ink is 40% text colour over 60%
                    // background.
                    var a = fg.Color.A / 255d * ChainOpacity(t);
                    var ink = Over(Color.FromArgb(255, fg.Color.R, fg.Color.G, fg.Color.B), bg, a);
                    var ratio = Contrast(ink, bg);
                    // Large text is 24px or more, or 18.66px or more at weight 600 or above; it
                    // needs 3:1 contrast, and other text needs 4.5:1.
                    var large = t.FontSize >= 24 || (t.FontSize >= 18.66 && t.FontWeight.Weight >= 600);
                    if (ratio < (large ? 3 : 4.5)) lowContrast.Add($"\"{Short(t.Text)}\" {ratio:0.0}:1 ({t.FontSize:0.#}px)");
                }
                // Every non-empty shown text joins the overlap list, whether or not its contrast
                // was checked.
                texts.Add((r, t));
            }

            // Text boxes, scroll viewers and list views take focus but are left out of the unnamed
            // check.
            if (f.IsTabStop && f is not TextBox and not ScrollViewer and not ListViewBase)
            {
                // An element counts as unnamed only when its automation name is empty and it is
                // not a ContentControl with string Content, a ScrollContentPresenter, or a
                // ToggleSwitch with a Header.
                var cc = Name(f).Length == 0 && d is not (ContentControl { Content: string } or ScrollContentPresenter or ToggleSwitch { Header: not null });
                // These two are excluded by type name, not by type.
                if (cc && d.GetType().Name is not ("Popup" or "RootScrollViewer"))
                    unnamed.Add($"{d.GetType().Name}@{r.X:0},{r.Y:0}");
            }
        }
        // Geometry, independent of text pairing: any two text shapes overlapping.
        List<string> overlaps = [];
        // Checks every pair of texts, so 200 texts means 19,900 comparisons.
        for (int i = 0; i < texts.Count; i++)
            for (int j = i + 1; j < texts.Count; j++)
            {
                var a = texts[i].r; var b = texts[j].r;
                // ix and iy are the widths of the intersection, and both must exceed 3px. Texts
                // spanning 0–100 and 98–150 horizontally give ix 2, which is ignored.
                var ix = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                var iy = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
                // A pair is not reported when either text's chain opacity is below 0.95.
                if (ix > 3 && iy > 3 && !Related(texts[i].t, texts[j].t))
                    overlaps.Add($"\"{Short(texts[i].t.Text)}\" × \"{Short(texts[j].t.Text)}\"");
            }
        say($"qa audit \"{w.Title}\" {Size(w)}: {trimmed.Count} trimmed, {lowContrast.Count} low-contrast, {overlaps.Count} overlapping, {unnamed.Count} unnamed tab stops");
        // Distinct collapses identical entries, and each list is capped at 25 lines, or 40 for
        // contrast.
        foreach (var x in trimmed.Distinct().Take(25)) say($"  trimmed {x}");
        foreach (var x in lowContrast.Distinct().Take(40)) say($"  contrast {x}");
        foreach (var x in overlaps.Distinct().Take(25)) say($"  overlap {x}");
        foreach (var x in unnamed.Distinct().Take(25)) say($"  unnamed {x}");
    }

    /// <summary>
    /// Checks the element itself and then each ancestor.
    /// </summary>
    static bool HasTip(DependencyObject t)
    {
        for (var d = t; d is not null; d = VisualTreeHelper.GetParent(d))
            if (ToolTipService.GetToolTip(d) is not null) return true;
        return false;
    }

    /// <summary>Disabled anywhere in the chain is fine for contrast (WCAG exempts inactive
    /// components), and so is artwork and anything faded that cannot be hit.</summary>
    static bool IsEnabled(DependencyObject t)
    {
        // The text is exempt if anywhere up the chain there is a disabled Control, something
        // Theme.UI.IsArtwork accepts, or a non-hit-testable element at opacity 0.5 or below.
        for (var d = t; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Control { IsEnabled: false }) return false;
            if (Theme.UI.IsArtwork(d)) return false;
            if (d is UIElement { IsHitTestVisible: false, Opacity: <= 0.5 }) return false;
        }
        return true;
    }

    static bool Related(TextBlock a, TextBlock b) => ChainOpacity(a) < 0.95 || ChainOpacity(b) < 0.95;

    /// <summary>
    /// A 50-character string becomes its first 40 characters followed by "…".
    /// </summary>
    static string Short(string s) => s.Length <= 40 ? s : s[..40] + "…";

    /// <summary>The colour behind an element: the backgrounds of its ancestors and of the earlier
    /// siblings that cover its centre, painted bottom-to-top over the window colour.  The walk
    /// stops at the first layer that is fully opaque.</summary>
    static Color Background(FrameworkElement f, Color window)
    {
        // Layers are recorded nearest first and composited in reverse order below.
        List<(Color c, double opacity)> layers = [];
        // The centre is in window coordinates; when it cannot be measured it is null, Covers then
        // returns false, and siblings are ignored.
        var centre = Centre(f);
        // child is the element on the path to f inside the current panel, so only siblings before
        // it, which are drawn beneath it, are examined.
        DependencyObject child = f;
        for (var d = VisualTreeHelper.GetParent(f); d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Panel panel)
            {
                var opaque = false;
                // Siblings are scanned from the nearest one beneath downward, and the scan ends at
                // the first opaque one.
                for (int j = panel.Children.IndexOf(child as UIElement) - 1; j >= 0 && !opaque; j--)
                    if (panel.Children[j] is FrameworkElement k && k.Visibility == Visibility.Visible && k.Opacity > 0.02 && Covers(k, centre))
                        opaque = AddLayer(k, k switch
                        {
                            Panel p => p.Background,
                            Border bd => bd.Background,
                            Control ct => ct.Background,
                            Microsoft.UI.Xaml.Shapes.Shape sh => sh.Fill,
                            _ => null,
                        }, k.Opacity);
                // An opaque sibling hides the panel's own background and everything above it, so
                // the walk ends here.
                if (opaque) break;
            }
            // After the siblings comes the ancestor's own background; Shape fills are considered
            // only for siblings.
            if (d is FrameworkElement g)
            {
                Brush? brush = d switch
                {
                    Panel p => p.Background,
                    Border bd => bd.Background,
                    Control ct => ct.Background,
                    _ => null,
                };
                // Only the brush's alpha and Opacity weight this layer; the ancestor element's
                // Opacity is passed as 1.
                if (AddLayer(g, brush, 1)) break;
            }
            child = d;
        }
        // The walk starts from the window colour and paints the farthest layer first. Layers
        // [white at 0.5, opaque black] give black, then white at 0.5 over it, which is
        // (127,127,127).
        var colour = window;
        for (int i = layers.Count - 1; i >= 0; i--)
            colour = Over(layers[i].c, colour, layers[i].opacity);
        return colour;

        // Records one layer; true when it hides everything beneath it.  <paramref name="owner"/>
        // anchors gradient stops so a wash is sampled at the spot being measured, not its middle.
        bool AddLayer(FrameworkElement? owner, Brush? b, double opacity)
        {
            // A linear gradient is sampled at the measured point, other gradients use the middle
            // stop by index, and acrylic uses its FallbackColor. Other brushes, such as image
            // brushes, add no layer.
            Color? c = b switch
            {
                SolidColorBrush s => s.Color,
                LinearGradientBrush lg when lg.GradientStops.Count > 0 => Sample(lg, owner, centre),
                GradientBrush gb when gb.GradientStops.Count > 0 => gb.GradientStops[gb.GradientStops.Count / 2].Color,
                // FallbackColor returns the authored constant; the acrylic itself is rendered by the compositor.
                AcrylicBrush acr => acr.FallbackColor,
                _ => null,
            };
            // A missing or fully transparent colour adds nothing and does not stop the walk.
            if (c is not { A: var al } || al == 0) return false;
            // The weight is colour alpha × brush Opacity × element opacity. Alpha is stripped from
            // the stored colour because it already lives in the weight; alpha 128 at full opacity
            // gives about 0.502.
            var weight = al / 255d * b!.Opacity * opacity;
            layers.Add((Color.FromArgb(255, c.Value.R, c.Value.G, c.Value.B), weight));
            // The 0.999 tolerance treats alpha 255 at opacity 1 as opaque despite floating-point
            // rounding.
            return weight >= 0.999;
        }
    }

    /// <summary>
    /// Returns the element's centre in window coordinates, or null when the transform throws.
    /// </summary>
    static Point? Centre(FrameworkElement f)
    {
        try { return f.TransformToVisual(null).TransformPoint(new(f.ActualWidth / 2, f.ActualHeight / 2)); } catch { return null; }
    }

    /// <summary>Whether window point <paramref name="centre"/> is over <paramref name="s"/>.
    /// False where unmeasurable.</summary>
    static bool Covers(FrameworkElement? s, Point? centre)
    {
        if (centre is not Point p || s is null || s.ActualWidth < 1 || s.ActualHeight < 1) return false;
        try
        {
            // The window point is mapped into s's local space, and the bounds test includes the
            // edges.
            var q = s.TransformToVisual(null).Inverse.TransformPoint(p);
            return q.X >= 0 && q.Y >= 0 && q.X <= s.ActualWidth && q.Y <= s.ActualHeight;
        }
        catch { return false; }
    }

    /// <summary>The SPOT on a gradient under a point, not the middle stop: projected onto the
    /// brush's own axis and clamped to [0,1].</summary>
    static Color Sample(LinearGradientBrush g, FrameworkElement? owner, Point? centre)
    {
        // Stops are sorted because the interpolation below needs ascending offsets.
        var stops = g.GradientStops.OrderBy(s => s.Offset).ToList();
        // t stays 0.5 without a point or owner size, for absolute mapping mode, for a zero-length
        // axis, or when the transform throws.
        var t = 0.5;
        if (centre is Point p && owner is { ActualWidth: > 0, ActualHeight: > 0 }
            && g.MappingMode == BrushMappingMode.RelativeToBoundingBox)
            try
            {
                var q = owner.TransformToVisual(null).Inverse.TransformPoint(p);
                // u and v express the point as fractions of the owner's box, the same coordinates
                // that a RelativeToBoundingBox brush uses.
                var u = q.X / owner.ActualWidth;
                var v = q.Y / owner.ActualHeight;
                double dx = g.EndPoint.X - g.StartPoint.X;
                double dy = g.EndPoint.Y - g.StartPoint.Y;
                double denominator = dx * dx + dy * dy;
                // Projects onto the axis: t = ((P−S)·D)/|D|². With Start (0,0), End (1,0) and u
                // 0.25, t is 0.25; points before Start clamp to 0.
                if (denominator > 1e-9) t = Math.Clamp(((u - g.StartPoint.X) * dx + (v - g.StartPoint.Y) * dy) / denominator, 0, 1);
            }
            catch { }
        // Before the first stop, the result is that stop's colour.
        if (t <= stops[0].Offset) return stops[0].Color;
        for (int i = 1; i < stops.Count; i++)
            if (t <= stops[i].Offset)
            {
                var (lo, hi) = (stops[i - 1], stops[i]);
                // Every channel, alpha included, is interpolated, and coincident stops take the
                // upper colour. From black at 0 to white at 1, t 0.25 gives 63.75, rounded to 64.
                var k = hi.Offset - lo.Offset < 1e-9 ? 1 : (t - lo.Offset) / (hi.Offset - lo.Offset);
                byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * k);
                return Color.FromArgb(L(lo.Color.A, hi.Color.A), L(lo.Color.R, hi.Color.R), L(lo.Color.G, hi.Color.G), L(lo.Color.B, hi.Color.B));
            }
        // Past the last stop, the result is that stop's colour.
        return stops[^1].Color;
    }

    /// <summary>
    /// Blends top over under with weight a and returns an opaque colour; the byte cast truncates,
    /// so 255 at 0.4 over 0 gives 102.
    /// </summary>
    static Color Over(Color top, Color under, double a) => Color.FromArgb(255,
        (byte)(top.R * a + under.R * (1 - a)), (byte)(top.G * a + under.G * (1 - a)), (byte)(top.B * a + under.B * (1 - a)));

    /// <summary>
    /// Relative luminance from linearised sRGB channels, running from 0 for black to 1 for white.
    /// </summary>
    static double Lum(Color c)
    {
        static double C(byte v) { var s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        return 0.2126 * C(c.R) + 0.7152 * C(c.G) + 0.0722 * C(c.B);
    }

    /// <summary>
    /// The ratio does not depend on argument order and runs from 1 to 21; white against black is
    /// 1.05/0.05 = 21.
    /// </summary>
    static double Contrast(Color a, Color b) { var (la, lb) = (Lum(a), Lum(b)); return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05); }

    /// <summary>The walk Tab actually takes, reading the focus the runtime puts where it belongs
    /// rather than deciding for it.  Unnamed stops are listed: a blind user cannot use those.</summary>
    static void Tabs(Window w, Action<string> say)
    {
        // Really moves keyboard focus, so focus is left on the last element visited.
        if (w.Content is not FrameworkElement root) return;
        var order = new List<string>();
        // SearchRoot confines FindNextElement to this window's content.
        var options = new FindNextElementOptions { SearchRoot = root.XamlRoot.Content };
        DependencyObject? f = FocusManager.FindFirstFocusableElement(root);
        var seen = new HashSet<DependencyObject> { };
        // The walk ends at null, after 120 steps, or at the first revisit, where seen.Add returns
        // false; that covers focus cycling back to the start.
        for (int i = 0; f is not null && i < 120 && seen.Add(f); i++)
        {
            var name = Name(f);
            // An unnamed stop is shown in brackets as its type name, or as "field" plus a text
            // box's placeholder or header.
            order.Add(name.Length > 0 ? name :
                "[" + (f is TextBox box ? "field " + (box.PlaceholderText is { Length: > 0 } ph ? ph : box.Header?.ToString() ?? "") : f.GetType().Name) + "]");
            if (f is not UIElement u) break;
            // FindNextElement searches from the element that currently has focus, so focus must
            // move before each step.
            u.Focus(FocusState.Keyboard);
            f = FocusManager.FindNextElement(FocusNavigationDirection.Next, options);
        }
        say($"qa tabs \"{w.Title}\" ({order.Count}): " + string.Join(" → ", order));
    }

    /// <summary>
    /// Lazily yields the open popups of each window's XamlRoot; windows without a XamlRoot are
    /// skipped.
    /// </summary>
    static IEnumerable<Popup> OpenPopups()
    {
        foreach (var w in Windows())
            if (w.Content is FrameworkElement fe && fe.XamlRoot is not null)
                foreach (var p in VisualTreeHelper.GetOpenPopupsForXamlRoot(fe.XamlRoot)) yield return p;
    }

    /// <summary>
    /// For each open popup with a child, lists its menu items if there are any, and otherwise up to
    /// 12 non-empty texts.
    /// </summary>
    static void Popups(Action<string> say)
    {
        bool any = false;
        foreach (var p in OpenPopups())
        {
            if (p.Child is null) continue;
            any = true;
            var items = Tree(p.Child).OfType<MenuFlyoutItemBase>().ToList();
            if (items.Count == 0)
            {
                var txt = Tree(p.Child).OfType<TextBlock>().Where(t => t.Text.Length > 0).Select(t => t.Text).Take(12);
                say($"qa popup ({p.Child.GetType().Name}): " + string.Join(" | ", txt));
            }
            else say("qa menu: " + string.Join(" | ", items.Select(Describe)));
        }
        if (!any) say("qa popups: none open");
    }

    /// <summary>
    /// A checked toggle item "Wrap" with a Control+W accelerator reads "✓ Wrap [Control+W]".
    /// </summary>
    static string Describe(MenuFlyoutItemBase item) => item switch
    {
        MenuFlyoutSeparator => "—",
        MenuFlyoutSubItem s => s.Text + " ▸" + (s.IsEnabled ? "" : " (disabled)"),
        ToggleMenuFlyoutItem t => (t.IsChecked ? "✓ " : "") + t.Text + (t.IsEnabled ? "" : " (disabled)") + Accel(t),
        RadioMenuFlyoutItem r => (r.IsChecked ? "● " : "") + r.Text + (r.IsEnabled ? "" : " (disabled)") + Accel(r),
        MenuFlyoutItem m => m.Text + (m.IsEnabled ? "" : " (disabled)") + Accel(m),
        _ => item.GetType().Name,
    };

    /// <summary>
    /// Override text wins; otherwise only the first accelerator is shown, and with none the result
    /// is "".
    /// </summary>
    static string Accel(MenuFlyoutItem m) => m.KeyboardAcceleratorTextOverride is { Length: > 0 } o
        ? $" [{o}]" : m.KeyboardAccelerators.Count > 0
        ? $" [{m.KeyboardAccelerators[0].Modifiers}+{m.KeyboardAccelerators[0].Key}]" : "";

    /// <summary>
    /// For each matching window, presses each pressable whose name avoids the skip words and that
    /// Theme.UI.HasPressAction accepts. After each press it waits, reports whatever popups are
    /// open, and closes them.
    /// </summary>
    static async Task Menus(string title, Action<string> say)
    {
        // Buttons that would destroy data are skipped: auditing "Remove" must not delete anything.
        string[] skip = ["close", "quit", "record", "export", "delete", "discard", "sign out", "remove", "leave", "minimize", "maximize", "restore"];
        foreach (var w in Windows(title))
        {
            // Skip words match as case-insensitive substrings, so "Removed items" is skipped too.
            var buttons = Pressables(w).Where(b => !skip.Any(s => Name(b).Contains(s, StringComparison.OrdinalIgnoreCase))).ToList();
            // The count still includes buttons that HasPressAction later passes over.
            say($"qa menus \"{w.Title}\": {buttons.Count} buttons");
            foreach (var b in buttons)
            {
                // Leftover popups are closed first so that the ones reported afterwards belong to
                // this press.
                ClosePopups();
                if (!Theme.UI.HasPressAction(b)) continue;
                try { Press(b); } catch (Exception ex) { say($"  {Name(b)}: THREW {ex.GetType().Name}: {ex.Message}"); continue; }
                // The 350 ms pause gives a flyout time to open, and the later 120 ms gives it time
                // to close.
                await Task.Delay(350);
                foreach (var p in OpenPopups().Where(p => p.Child is not null).ToList())
                {
                    var items = Tree(p.Child!).OfType<MenuFlyoutItemBase>().ToList();
                    say($"  {Name(b)} → " + (items.Count > 0 ? string.Join(" | ", items.Select(Describe)) : $"({p.Child!.GetType().Name})"));
                }
                ClosePopups();
                await Task.Delay(120);
            }
        }
    }

    /// <summary>
    /// Takes a snapshot with ToList before setting IsOpen, then returns how many popups it set
    /// closed.
    /// </summary>
    static int ClosePopups()
    {
        int n = 0;
        foreach (var p in OpenPopups().ToList()) { p.IsOpen = false; n++; }
        return n;
    }

    /// <summary>
    /// Searches popups in order: first MenuFlyoutItems by text, then submenus to expand through
    /// ExpandCollapse. The first text match decides the result, even when that item is disabled.
    /// </summary>
    static string PopupInvoke(string text)
    {
        foreach (var p in OpenPopups())
        {
            if (p.Child is null) continue;
            foreach (var it in Tree(p.Child).OfType<MenuFlyoutItem>())
                if (string.Equals(it.Text, text, StringComparison.OrdinalIgnoreCase))
                {
                    if (!it.IsEnabled) return $"\"{text}\" is disabled";
                    if (FrameworkElementAutomationPeer.CreatePeerForElement(it)?.GetPattern(PatternInterface.Invoke) is IInvokeProvider ip)
                    { ip.Invoke(); return $"pressed \"{text}\""; }
                    return $"\"{text}\" has no invoke";
                }
            foreach (var sub in Tree(p.Child).OfType<MenuFlyoutSubItem>())
                if (string.Equals(sub.Text, text, StringComparison.OrdinalIgnoreCase)
                    && FrameworkElementAutomationPeer.CreatePeerForElement(sub)?.GetPattern(PatternInterface.ExpandCollapse) is IExpandCollapseProvider ec)
                { ec.Expand(); return $"opened \"{text}\""; }
        }
        return $"\"{text}\" NOT FOUND";
    }
}
