/*
 * Shows a small floating progress pill in the bottom-right corner of the primary screen while the
 * launch film renders, and calls back to reopen the full window when it is tapped. Show builds the
 * content and starts a 500 ms timer that redraws the progress ring and status line from the
 * model's tracker. Window and timer are static, so at most one pill exists, and Show first tears
 * down any earlier one through Hide.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.Text;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Windowing;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Alletra.App.UI.Launch;

// Small pill shown while the launch film is being made: it carries progress and takes a click to bring the window back.
internal static class MiniPill
{
    private static Window? window;
    private static UiTimer? timer;
    /// <summary>
    /// Tests read the native handle; it is zero while no pill is open.
    /// </summary>
    public static IntPtr TestHandle => window is null ? IntPtr.Zero : Windowing.Handle(window);

    public static void Show(LaunchCreatorModel model, Action reopen)
    {
        Hide();
        var pill = Windowing.Hud(320, 72);
        window = pill;
        var theme = Tokens.Parse(model.Accent);

        // A track circle with an accent-colored arc sweeping clockwise from the top as the film's progress grows.
        // A wand sits in the middle.
        var track = new Ellipse { Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(38, 255, 255, 255)), StrokeThickness = 3, Width = 30, Height = 30 };
        // The ring's 36 DIP box centers its arc at (18, 18) with radius 15, which lines up with
        // the 30 DIP track circle under it.
        var ring = new Path { Stroke = new SolidColorBrush(theme), StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, Width = 36, Height = 36 };
        var wand = Theme.UI.Icon("wand.and.stars", 12, Tokens.White);
        wand.HorizontalAlignment = HorizontalAlignment.Center;
        wand.VerticalAlignment = VerticalAlignment.Center;
        var glyph = new Grid { Width = 36, Height = 36, Children = { track, ring, wand } };
        var title = Theme.UI.Text("Making your launch video", 12.5, weight: Theme.UI.Semibold, foreground: Tokens.White);
        var detail = Theme.UI.Text("", 11, foreground: new SolidColorBrush(Windows.UI.Color.FromArgb(166, 255, 255, 255)));
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        var restore = Theme.UI.Icon("arrow.up.left.and.arrow.down.right", 11, Tokens.WhiteAt(0.5));

        void Refresh()
        {
            var tracker = model.Tracker;
            detail.Text = ((tracker.Phase is { } phase ? FilmPhases.Title(phase) : null) ?? "Starting") + " · " + tracker.RemainingText;
            // The clamp keeps the arc's end from landing on its start point, since an arc whose
            // two ends coincide draws nothing at 0 or at 100 percent.
            var fraction = Math.Clamp(tracker.Overall, 0.001, 0.999);
            const double rDip = 15;
            // Angles start at the top (minus a quarter turn); at fraction 0.25 the angle is 0, so
            // the arc ends at (33, 18), a quarter sweep clockwise to the right side.
            var angle = fraction * 2 * Math.PI - Math.PI / 2;
            var geometry = new PathGeometry();
            var figure = new PathFigure { StartPoint = new Point(18, 18 - rDip) };
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(18 + rDip * Math.Cos(angle), 18 + rDip * Math.Sin(angle)),
                Size = new Size(rDip, rDip),
                IsLargeArc = fraction > 0.5,
                SweepDirection = SweepDirection.Clockwise,
            });
            geometry.Figures.Add(figure);
            ring.Data = geometry;
        }

        var body = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(14, 0, 14, 0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 20, 20, 24)),
            CornerRadius = new CornerRadius(18),
        };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(glyph);
        var text = Theme.UI.VStack(2, title, detail);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        body.Children.Add(text);
        restore.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(restore, 2);
        body.Children.Add(restore);
        ToolTipService.SetToolTip(body, "Show progress");
        body.Tapped += (_, _) => reopen();
        pill.Content = body;
        Refresh();

        // The timer runs on the pill's own dispatcher queue, so Refresh touches the controls on
        // their UI thread.
        timer = UiTimers.CreateWeakTimer(pill.DispatcherQueue);
        timer.Interval = TimeSpan.FromMilliseconds(500);
        timer.Tick += (_, _) => Refresh();
        timer.Start();

        var work = DisplayArea.Primary.WorkArea;
        var scale = Windowing.Scale(pill);
        // The 320 × 72 DIP pill sits 20 DIP in from the right and bottom edges of the work area;
        // at scale 1.5 it is 480 × 108 pixels placed 510 pixels left of the right edge.
        pill.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(work.X + work.Width - (int)(340 * scale), work.Y + work.Height - (int)(92 * scale),
            (int)(320 * scale), (int)(72 * scale)));
        // Under UI tests the pill is parked off-screen but still shown, so it stays reachable by
        // handle.
        if (UiTest.Active) pill.AppWindow.Move(new Windows.Graphics.PointInt32(-4000, 200));
        // Passing false shows the pill without activating it, so it does not steal focus from
        // whatever the user moved on to.
        pill.AppWindow.Show(false);
    }

    public static void Hide()
    {
        timer?.Stop();
        timer = null;
        var current = window;
        if (current is null) return;
        // The field is cleared before Close so a repeated Hide returns early, and close errors are
        // ignored.
        window = null;
        try { current.Close(); } catch (Exception) { }
    }
}
