using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Alletra.App.Theme;
using Windows.Foundation;
using Windows.UI.Text;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.Recorder;

/// <summary>Rolling digits: each character lives in a fixed-width clipped window and is
/// replaced in place when it changes.</summary>
internal sealed class RollingTime : StackPanel
{
    private readonly double size;
    private readonly FontWeight weight;
    private Brush foreground;
    private double digitWidth, colonWidth, height;
    private readonly List<(Grid Window, TextBlock Cell)> cells = new();
    private string shown = "";

    public RollingTime(double size, FontWeight weight, Brush foreground)
    {
        (this.size, this.weight, this.foreground) = (size, weight, foreground);
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        // Digits are measured once, so each slot keeps a fixed width.
        double m = Measure("0").Width; digitWidth = Measure("00").Width - m;
        // The colon's advance is measured the same way, by difference against the two-digit
        // string.
        colonWidth = Measure("0:0").Width - Measure("00").Width;
        height = Math.Ceiling(Measure("0").Height);
    }

    public bool CountsDown { get; set; }

    /// <summary>Recolours the current digits too, not just through future rebuilds.</summary>
    public Brush Foreground
    {
        get => foreground;
        set { foreground = value; foreach (var c in cells) c.Cell.Foreground = value; }
    }

    /// <summary>The fixed template that sets the clock's minimum width.</summary>
    public string Template
    {
        // Only digits count as digit width; every other character, separator or not, is sized as a
        // colon.
        set => MinWidth = value.Sum(c => char.IsDigit(c) ? digitWidth : colonWidth);
    }

    /// <summary>One rolling character.</summary>
    private TextBlock Make(char c)
    {
        var cell = Theme.UI.Text(c.ToString(), size, weight, foreground, true);
        cell.HorizontalAlignment = HorizontalAlignment.Center;
        cell.VerticalAlignment = VerticalAlignment.Center;
        return cell;
    }

    private Size Measure(string s)
    {
        UIElement t = Theme.UI.Text(s, size, weight, foreground, true);
        t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return t.DesiredSize;
    }

    /// <summary>The displayed string; setting it replaces only the characters that changed.</summary>
    public string Text
    {
        get => shown;
        set
        {
            if (value == shown) return;
            // First value, a different length, or not yet loaded: build the cells.
            if (shown.Length != value.Length || !IsLoaded)
            {
                Children.Clear(); cells.Clear();
                foreach (char c in value)
                {
                    var window = new Grid { Width = char.IsDigit(c) ? digitWidth : colonWidth, Height = height };
                    // The clip is 2 pixels wider on each side so glyph overhang is not cut while
                    // anything outside the fixed window still is.
                    window.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(-2, 0, window.Width + 4, height) };
                    var cell = Make(c);
                    window.Children.Add(cell);
                    Children.Add(window);
                    cells.Add((window, cell));
                }
                shown = value;
                return;
            }
            // Lengths match here, so index i is valid in both strings and in cells; only changed
            // characters get new text.
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == shown[i]) continue;
                // The window width is kept as built, so a digit replaced by a non-digit keeps the
                // digit slot.
                cells[i].Cell.Text = value[i].ToString();
            }
            shown = value;
        }
    }
}
