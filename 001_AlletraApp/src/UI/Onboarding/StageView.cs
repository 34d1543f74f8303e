using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Onboarding;

/// A shared drawing surface. `Paint` is called on a timer at `Fps` frames per second
/// with the seconds elapsed since the view was loaded.
internal sealed class StageView : Grid
{
    public delegate void Painter(Microsoft.Graphics.Canvas.CanvasDrawingSession ds, float width, float height, double t);

    private CanvasControl? canvas;

    private readonly UiTimer timer;
    private readonly Painter paint;
    private DateTime started = DateTime.UtcNow;
    private DateTime lastFrame = DateTime.UtcNow;
    private bool alive = true;
    private int failures;

    /// Called each frame, before painting, with the clamped time since the previous frame.
    public Action<double>? Tick;

    public StageView(Painter paint, double fps = 30)
    {
        this.paint = paint;
        Fps = fps;
        canvas = new CanvasControl { ClearColor = Microsoft.UI.Colors.Transparent, UseSharedDevice = true };
        canvas.Draw += OnDraw;
        Children.Add(canvas);
        // On this thread's queue, weakly held.
        timer = UiTimers.CreateWeakTimer(DispatcherQueue.GetForCurrentThread());
        timer.IsRepeating = true;
        timer.Tick += (_, _) => { if (!Paused && alive && Fps > 0) canvas?.Invalidate(); };
        Loaded += (_, _) =>
        {
            // A view that has already unloaded stays stopped.
            if (!alive) return;
            started = DateTime.UtcNow;
            lastFrame = started;
            // At 30 fps the interval is 1000 / 30 ≈ 33.3 ms; a zero or negative Fps falls back to
            // one second, and the tick never invalidates then.
            timer.Interval = TimeSpan.FromMilliseconds(Fps > 0 ? 1000 / Fps : 1000);
            timer.Start();
        };
        Unloaded += (_, _) =>
        {
            // Stop the ticker: dispatcher timers started for a visit otherwise live for
            // the whole process, repainting a hidden page forever.
            timer.Stop();
            // Once unloaded, the view never restarts: Loaded returns early and ticks stop
            // invalidating.
            alive = false;
            // Get the native canvas off the visual tree before collection.
            if (canvas is not null)
            {
                canvas.Draw -= OnDraw;
                canvas.RemoveFromVisualTree();
                canvas = null;
            }
        };
    }

    public double Fps { get; set; } = 30;
    public bool Paused { get; set; }

    /// A monotonic clock in seconds. Scene tests pin it to a frame.
    public double Clock => Kit.TestClock ?? (DateTime.UtcNow - started).TotalSeconds;

    public void Restart()
    {
        started = DateTime.UtcNow;
        lastFrame = started;
    }

    public void Redraw() => canvas?.Invalidate();

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs e)
    {
        var now = DateTime.UtcNow;
        // dt is measured between actual draws, so timer jitter and paused gaps show up here; the
        // clamp to 0.1 s keeps a long pause from reaching Tick as one huge step.
        var dt = (now - lastFrame).TotalSeconds;
        lastFrame = now;
        Tick?.Invoke(Math.Clamp(dt, 0, 0.1));
        // A control transiently at zero size during re-arrangement must not paint.
        if (sender.ActualWidth < 24 || sender.ActualHeight < 24) return;
        try
        {
            paint(e.DrawingSession, (float)sender.ActualWidth, (float)sender.ActualHeight, Clock);
        }
        catch (Exception ex)
        {
            // Only the first three failures are logged, so a failing scene cannot flood the log.
            if (++failures <= 3) CrashLog.Write("onboarding drawing", ex);
            // A scene that keeps throwing must not keep redrawing every frame.
            if (failures >= 20) Paused = true;
        }
    }
}
