using Alletra.App.Interop;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// <summary>The bar kept up, out of the capture, while a take runs: stop, the time, pause, restart and delete.</summary>
internal sealed class RecordingWidget
{
    const double Width = 280, Height = 52;

    public Window Window { get; }

    readonly RollingTime time;
    readonly VectorIcon pauseIcon;
    readonly Border flag;
    readonly TextBlock saving;
    readonly StackPanel buttons;
    readonly Border stop;

    public RecordingWidget(Display display, Action finish, Action pause, Action restart, Action delete)
    {
        Window = Windowing.Hud(Width, Height, toolWindow: true);
        Window.Title = "Alletra recording";

        // The stop button: a white square in a red circle.
        var square = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = Tokens.White };
        var disc = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Child = square,
            Background = Tokens.Fixed(Color.FromArgb(255, 0xFF, 0x3B, 0x30)),
        };
        stop = HudChrome.Button(disc, finish, 40, 40, "Stop recording");

        time = new RollingTime(15, UI.Semibold, HudChrome.White(0.92)) { Template = "0:00:00" };
        time.Text = "0:00";
        flag = new Border { Child = HudChrome.Icon("flag", 14, 0.92), Opacity = 0, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        saving = HudChrome.Text("Saving…", 13, UI.Medium, 0.75);
        saving.Visibility = Visibility.Collapsed;
        saving.VerticalAlignment = VerticalAlignment.Center;

        pauseIcon = HudChrome.Vector("pause.circle", 18);
        buttons = UI.HStack(2,
            HudChrome.Button(pauseIcon, pause, 36, 36, "Pause or resume"),
            HudChrome.Button(HudChrome.Icon("arrow.counterclockwise", 16), restart, 36, 36, "Restart recording"),
            HudChrome.Button(HudChrome.Icon("trash", 16), delete, 36, 36, "Delete recording"));
        buttons.VerticalAlignment = VerticalAlignment.Center;

        var row = new Grid { Margin = new Thickness(6, 0, 8, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stop.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(stop);
        var middle = UI.HStack(0, time, flag, saving);
        middle.Margin = new Thickness(8, 0, 8, 0);
        middle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(middle, 1);
        row.Children.Add(middle);
        Grid.SetColumn(buttons, 2);
        row.Children.Add(buttons);

        var root = new Grid { Background = Tokens.Clear, Children = { row } };
        Window.Content = HudChrome.Glass(root);
        HudChrome.DragMoves(Window, root);

        var w = (int)Math.Ceiling(Width * display.Scale);
        var h = (int)Math.Ceiling(Height * display.Scale);
        var work = display.WorkArea;
        HudChrome.Place(Window, work.Left + (work.Width - w) / 2, work.Bottom - h - (int)(40 * display.Scale), w, h);
        // The widget must never end up in the video it controls.
        Native.ExcludeFromCapture(Windowing.Handle(Window));
        HudChrome.Show(Window, false, null, 0.15);
    }

    /// <summary>Shows the time recorded, or what is left of <paramref name="limit"/> seconds
    /// when the plan caps the take, and whether it is paused.</summary>
    public void Update(double elapsed, bool paused, double? limit)
    {
        time.CountsDown = limit is not null;
        time.Text = RecorderController.Clock(limit is { } cap ? Math.Max(0, cap - elapsed) : elapsed);
        pauseIcon.Symbol = paused ? "play.circle" : "pause.circle";
        time.Foreground = HudChrome.White(paused ? 0.5 : 0.92);
    }

    /// <summary>A flag was added: the flag glyph shows for a moment beside the time.</summary>
    public void ShowFlag()
    {
        flag.Opacity = 1;
        Motion.Fade(flag, 0, 0.4, 1.2);
    }

    /// <summary>The take is being written: the buttons go and "Saving…" stays until the widget closes.</summary>
    public void ShowSaving()
    {
        SetBusy(true);
        buttons.Visibility = Visibility.Collapsed;
        saving.Visibility = Visibility.Visible;
    }

    /// <summary>Disables every button while a restart or delete runs.</summary>
    public void SetBusy(bool busy)
    {
        HudChrome.SetEnabled(stop, !busy);
        HudChrome.SetEnabled(buttons, !busy);
    }

    public void Close() => Window.Close();
}
