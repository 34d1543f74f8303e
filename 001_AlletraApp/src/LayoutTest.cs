using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Alletra.App;

using Control = Microsoft.UI.Xaml.Controls.Control;

/// <summary>
/// Checks that the editor and library fit at a given size. Walks the
/// window's live element tree and reports every element that extends
/// past the window's left or right edge, or past the right edge of the
/// container it's laid out inside -- using the same transform the layout
/// uses, no pixel sampling. Run as `layout <editor|library> <w> <h>`,
/// where w and h are in DIPs, or `layout all [min]` for every open window.
/// </summary>
internal static class LayoutTest
{
    // One walk over a window's element tree. `root` is the content
    // element; `found` collects every visible element whose bounds
    // extend past the window's right edge, its left edge, or past
    // the right edge of its layout container. Positions are in root's
    // coordinates -- the same DIP space the window sizes itself in.
    // An element inside a ScrollViewer isn't reported, since
    // scrolling is allowed there.

    public static void Run(string arg, Action<string> say)
    {
        // Tokens are split on single spaces with empties dropped, so repeated spaces between
        // arguments are harmless; an empty argument gives zero parts and falls through to the
        // usage message.
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length > 0 && parts[0] == "all")
        {
            // Every open window: resized to its minimum size with `min`, otherwise scanned at its
            // current size. Windows without content, and the test window, are skipped.
            foreach (var w in PerfTest.LiveWindows())
            {
                // Comparing by title keeps the harness's own window out of the scan; a content
                // root that isn't a FrameworkElement has no ActualWidth to measure against.
                if (w.Content is not FrameworkElement content || w.Title == "Alletra test")
                {
                    continue;
                }
                double scale = content.XamlRoot?.RasterizationScale ?? 1;
                // With `min`, windows are only moved and resized here and never scanned, so a
                // second `layout all` run is needed to report at that size.
                if (parts.Length > 1 && parts[1] == "min")
                {
                    // AppWindow sizes are physical pixels while the preferred minimums are passed
                    // through unscaled; height is floored at 500 so a small or unset minimum
                    // height still gives a usable window.
                    if (w.AppWindow.Presenter is OverlappedPresenter p && p.PreferredMinimumWidth is > 0)
                    {
                        w.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(-4000, 40,
                            p.PreferredMinimumWidth ?? 1000, Math.Max(p.PreferredMinimumHeight ?? 500, 500)));
                    }
                }
                else
                {
                    var win = w.AppWindow.Size;
                    // The window size is divided by the rasterization scale to print DIPs; at 150%
                    // a 1500x900 window reads as 1000x600.
                    Scan(content, say, $"\"{w.Title}\" ({content.ActualWidth:0}x{content.ActualHeight:0} DIP, window {win.Width / scale:0}x{win.Height / scale:0})");
                }
            }
            return;
        }

        if (parts.Length < 3 || !int.TryParse(parts[1], out int w0) || !int.TryParse(parts[2], out int h0))
        {
            say("layout <editor|library> <width> <height>");
            return;
        }

        // The chosen window, moved off screen and sized to the given DIPs, then laid out.
        FrameworkElement? root;
        Action<RectInt32> place;
        if (parts[0] == "editor")
        {
            if (Alletra.App.UI.Editor.EditorWindow.Last is not { } editor)
            {
                say("layout: no editor");
                return;
            }
            root = editor.TestRootElement;
            place = editor.TestPlace;
        }
        else if (parts[0] == "library")
        {
            if (Alletra.App.UI.Library.LibraryWindow.Test is not { } library)
            {
                say("layout: no library");
                return;
            }
            root = library.TestRoot;
            place = library.TestPlace;
        }
        else
        {
            say("layout: editor | library");
            return;
        }
        if (root is null)
        {
            say("layout: no root");
            return;
        }

        double scale0 = root.XamlRoot?.RasterizationScale ?? 1;
        // Placement takes physical pixels, so DIPs are multiplied by the scale: 1000 DIP at 1.25
        // becomes 1250 px. The x of -4000 keeps the window off every monitor while it is measured.
        place(new RectInt32(-4000, 40, (int)(w0 * scale0), (int)(h0 * scale0)));

        // Forces a synchronous layout pass so ActualWidth and transforms reflect the new size
        // before scanning.
        root.UpdateLayout();
        Scan(root, say, $"{parts[0]} {w0}x{h0}");
    }

    public static void Scan(FrameworkElement root, Action<string> say, string title)
    {
        var found = new List<string>();
        Walk(root, 0);

        say($"layout {title}: window {root.ActualWidth:0}x{root.ActualHeight:0}, {found.Count} cut-off element(s)");
        // Output is capped at 40 lines, but the header still reports the full count.
        foreach (var f in found.Take(40))
        {
            say("  " + f);
        }

        void Walk(DependencyObject node, int depth)
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                // Collapsed, sub-pixel and near-transparent elements are skipped, but their
                // children are still walked because the recursion below runs for every child.
                if (child is FrameworkElement fe && fe.Visibility == Visibility.Visible && fe.ActualWidth > 1 && fe.ActualHeight > 1 && fe.Opacity > 0.01)
                {
                    try
                    {
                        // Where the element's edges are, in the root's coordinates.
                        var e = fe.TransformToVisual(root).TransformBounds(new Windows.Foundation.Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                        double pastRight = e.Right - root.ActualWidth;
                        var parent = VisualTreeHelper.GetParent(fe) as FrameworkElement;
                        double pastContainer = 0;
                        // Scroll hosts and Canvas are excluded as containers because their
                        // children may legitimately lie outside the parent's bounds.
                        if (parent is not null and not ScrollViewer and not ScrollContentPresenter and not Canvas && parent.ActualWidth > 1)
                        {
                            var p = parent.TransformToVisual(root).TransformBounds(new Windows.Foundation.Rect(0, 0, parent.ActualWidth, parent.ActualHeight));
                            pastContainer = e.Right - p.Right;
                        }
                        // A 1.5 DIP tolerance absorbs rounding from layout rounding and scale
                        // transforms. Only one issue is reported per element, window edges taking
                        // precedence over the container.
                        string? issue =
                            pastRight > 1.5 ? $"{pastRight:0} px past the window's right edge" :
                            e.Left < -1.5 ? $"{-e.Left:0} px past the left edge" :
                            pastContainer > 1.5 && IsLeaf(fe) ? $"{pastContainer:0} px past its container ({parent!.GetType().Name} {parent.ActualWidth:0}px)" :
                            null;
                        if (issue is not null && !InsideScroller(fe))
                        {
                            found.Add($"{Describe(fe)} at {e.X:0},{e.Y:0} {e.Width:0}x{e.Height:0}: {issue}");
                        }
                    }
                    catch (Exception) { }
                }
                Walk(child, depth + 1);
            }
        }
    }

    private static bool IsLeaf(FrameworkElement f)
        => f is TextBlock or Image || ((f is Border b) && b.Child == null) || f is Microsoft.UI.Xaml.Shapes.Shape || f is Control;

    /// <summary>True if any ancestor is a ScrollViewer, whose content is allowed to extend past its container.</summary>
    private static bool InsideScroller(DependencyObject f)
    {
        for (var p = VisualTreeHelper.GetParent(f); p != null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is ScrollViewer)
            {
                return true;
            }
        }
        return false;
    }

    private static string Describe(FrameworkElement f)
    {
        // TextBlock text is truncated to 24 characters to keep each report line short.
        string text = f is TextBlock t ? " \"" + (t.Text.Length > 24 ? t.Text[..24] : t.Text) + "\"" : f is Alletra.App.Theme.VectorIcon ? " icon" : "";
        var inside = new List<string>();
        int d = 0;
        // Up to three ancestors are listed nearest first, joined with "<", as in "TextBlock in
        // StackPanel<Grid<Border".
        for (var p = VisualTreeHelper.GetParent(f); p != null && d < 3; p = VisualTreeHelper.GetParent(p), d++)
        {
            inside.Add(p.GetType().Name);
        }
        return f.GetType().Name + text + " in " + string.Join("<", inside);
    }
}
