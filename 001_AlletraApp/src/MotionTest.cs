/*
 * Samples motion in the newest editor window to confirm its animations play. Run picks a mode from
 * the argument and returns a task that completes when sampling ends, or at once when no editor is
 * open or the mode is unknown. Sample reads each part's composition visual every 16 ms into one
 * list per part and summarizes the lists with Describe when time is up. Frames captures the window
 * every 30 ms, reduces each capture to a brightness grid, and compares every other grid with the
 * last one. Both use repeating timers on the current thread's dispatcher queue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Alletra.App;

/// <summary>
/// Checks that the editor's opening animation and spring motion
/// actually play, by sampling the composition visual's opacity,
/// offset and scale on the UI thread over a short time after a
/// path is invoked and printing the series.
/// Run as `motion &lt;editor|frames|spring&gt;`: editor samples the
/// most recent editor window's parts from the moment it is revealed,
/// spring starts a spring on the editor's timeline part, and frames
/// captures the editor window repeatedly and reports each region's
/// difference from the last capture.
/// </summary>
internal static class MotionTest
{
    private sealed record Reading(double T, float Opacity, float X, float Y, float Scale);

    private static Reading Read(UIElement e, double t)
    {
        var v = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(e);
        // Only the X component of scale is kept, so a part scaled only vertically reads as still.
        return new Reading(t, v.Opacity, v.Offset.X, v.Offset.Y, v.Scale.X);
    }

    /// <summary>A part counts as animated if its opacity, offset or scale moved by more than a small threshold, so sub-pixel jitter doesn't read as motion.</summary>
    private static string Describe(string name, List<Reading> r)
    {
        bool animated =
            r.Select(x => x.Opacity).Max() - r.Select(x => x.Opacity).Min() > 0.01 ||
            r.Select(x => x.Y).Max() - r.Select(x => x.Y).Min() > 0.3 ||
            r.Select(x => x.X).Max() - r.Select(x => x.X).Min() > 0.3 ||
            r.Select(x => x.Scale).Max() - r.Select(x => x.Scale).Min() > 0.001;
        // The list is never empty here, because Sample only calls Describe for logs with readings;
        // First, Max and Min would throw on an empty list.
        var first = r.First();
        var last = r.Last();
        // The trailing series shows every sixth opacity reading, about one per 0.1 s at the
        // nominal 16 ms interval.
        return $"{name}: {(animated ? "ANIMATED" : "still")} opacity {first.Opacity:0.00}→{last.Opacity:0.00} (min {r.Select(x => x.Opacity).Min():0.00}) offset x {first.X:0.0}→{last.X:0.0}, y {first.Y:0.0}→{last.Y:0.0} scale {first.Scale:0.000}→{last.Scale:0.000}" +
            " | opacity " + string.Join(" ", r.Where((_, i) => i % 6 == 0).Select(a => a.Opacity.ToString("0.0")));
    }

    public static Task Run(string arg, Action<string> say)
    {
        var done = new TaskCompletionSource();
        var queue = DispatcherQueue.GetForCurrentThread();
        switch (arg.Trim())
        {
            // Each `when` guard falls through to the plain case of the same name when no editor
            // exists, and that case completes the task so the caller doesn't wait forever.
            case "editor" when Alletra.App.UI.Editor.EditorWindow.Last is { } editor:
                say($"motion editor: entrance enabled {Alletra.App.Theme.WindowEntrance.Enabled}, reduced {Alletra.App.Theme.WindowEntrance.Reduced}");
                // Sampling starts only once the editor reports it has been revealed, so the
                // readings cover the entrance from its start, for 1.8 s.
                editor.TestWhenRevealed(() => Sample(editor.TestParts, say, queue, done, 1.8));
                break;
            case "editor":
                say("motion: no editor");
                done.SetResult();
                break;
            case "spring" when Alletra.App.UI.Editor.EditorWindow.Last is { } editor2:
            {
                var panel = editor2.TestParts.First(p => p.Item1 == "timeline").Item2;
                // The panel is pushed 40 down first so the spring back to zero has distance to
                // cover; First throws if no part is named "timeline".
                panel.Translation = new System.Numerics.Vector3(0, 40, 0);
                Alletra.App.Theme.Motion.Spring(panel, "Translation", System.Numerics.Vector3.Zero, 0.5, 0.86, 0);
                Sample(new[] { ("spring translation 40→0", panel) }, say, queue, done, 1.2);
                break;
            }
            case "spring":
                say("motion: no editor");
                done.SetResult();
                break;
            case "frames" when Alletra.App.UI.Editor.EditorWindow.Last is { } editor3:
                Frames(editor3.WindowHandle, say, queue, done, 2.2);
                break;
            case "frames":
                say("motion: no editor");
                done.SetResult();
                break;
            default:
                say("motion: editor | spring | frames");
                done.SetResult();
                break;
        }
        return done.Task;
    }

    /// <summary>Captures the window every 30 ms and reports, for every other capture, how far each region's brightness is from the last capture's.</summary>
    private static void Frames(nint hwnd, Action<string> say, DispatcherQueue queue, TaskCompletionSource done, double seconds)
    {
        var grids = new List<(double T, byte[] Grid, int W, int H)>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var timer = UiTimers.CreateWeakTimer(queue);
        timer.Interval = TimeSpan.FromMilliseconds(30);
        timer.IsRepeating = true;
        timer.Tick += (t, _) =>
        {
            var (bgra, w, h) = UiTest.CaptureBgra(hwnd);
            // Each 4x4 cell is represented by its top-left pixel, whose B, G and R bytes are
            // averaged and alpha is ignored. A 1000x600 capture gives a 250x150 grid; integer
            // division drops leftover edge pixels.
            int cell = 4;
            int cw = w / cell, ch = h / cell;
            var grid = new byte[cw * ch];
            for (int y = 0; y < ch; y++)
            {
                for (int x = 0; x < cw; x++)
                {
                    // Byte offset of pixel (x*4, y*4), at four bytes per pixel.
                    int i = ((y * cell * w) + x * cell) * 4;
                    grid[y * cw + x] = (byte)((bgra[i] + bgra[i + 1] + bgra[i + 2]) / 3);
                }
            }
            grids.Add((clock.Elapsed.TotalSeconds, grid, cw, ch));
            // Capturing continues until the time is up; the capture taken on that tick becomes the
            // reference.
            if (clock.Elapsed.TotalSeconds < seconds)
            {
                return;
            }
            t.Stop();
            var fin = grids[^1];
            // Regions are fractions of the grid as Left, Top, Right, Bottom. On a 250x150 grid,
            // "stage" spans columns 62 to 249 and rows 10 to 89.
            var regions = new (string Name, double Left, double Top, double Right, double Bottom)[]
            {
                ("top", 0.05, 0, 0.95, 0.05), ("side", 0, 0.07, 0.22, 0.95), ("stage", 0.25, 0.07, 1, 0.6),
                ("timeline", 0.25, 0.65, 1, 1), ("all", 0, 0, 1, 1),
            };
            // Even-indexed captures only, to halve the output.
            foreach (var (T, frame, fw, fh) in grids.Where((_, i) => i % 2 == 0))
            {
                var line = string.Join("  ", regions.Select(r =>
                {
                    double sum = 0;
                    int count = 0;
                    for (int y = (int)(r.Top * fh); y < (int)(r.Bottom * fh); y++)
                    {
                        for (int x = (int)(r.Left * fw); x < (int)(r.Right * fw); x++)
                        {
                            // The distance is the mean absolute brightness difference per cell, so
                            // 0.0 means the region already matches the final frame.
                            sum += Math.Abs(frame[(y * fw) + x] - fin.Grid[(y * fw) + x]);
                            count++;
                        }
                    }
                    // A region can round to no cells on a very small grid, so an empty region
                    // reports 0 instead of dividing by zero.
                    return $"{r.Name} {(count == 0 ? 0 : sum / count):0.0}";
                }));
                say($"{T:0.00}s distance from final: {line}");
            }
            done.TrySetResult();
        };
        timer.Start();
    }

    private static void Sample(
        (string Name, UIElement El)[] parts, Action<string> say, DispatcherQueue queue,
        TaskCompletionSource done, double seconds)
    {
        // One reading list per part name; two parts with the same name would make ToDictionary
        // throw.
        var logs = parts.ToDictionary(p => p.Name, _ => new List<Reading>());
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var timer = UiTimers.CreateWeakTimer(queue);
        timer.Interval = TimeSpan.FromMilliseconds(16);
        timer.IsRepeating = true;
        timer.Tick += (t, _) =>
        {
            foreach (var (name, el) in parts)
            {
                // A failed read is skipped, so a part's list can be shorter than others or empty,
                // and empty lists are left out of the report below.
                try { logs[name].Add(Read(el, clock.Elapsed.TotalSeconds)); } catch (Exception) { }
            }
            if (clock.Elapsed.TotalSeconds >= seconds)
            {
                t.Stop();
                foreach (var (name, log) in logs)
                {
                    if (log.Count > 0)
                    {
                        say(Describe(name, log));
                    }
                }
                done.TrySetResult();
            }
        };
        timer.Start();
    }
}
