/*
 * Keeps one window per process in step with the shared batch export queue. Show either brings the
 * open window to the front or builds a new one. A new window subscribes to the queue's Changed
 * event and paints once. Each later change repaints the title, summary, overall bar, one row per
 * item and the action buttons from scratch. Closing, by the system or by Done, sets the closed
 * flag: queue changes then no longer repaint, WindowHandle returns 0, and the Closed hook drops
 * the subscription and the static reference.
 */
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Library;

using UI = Alletra.App.Theme.UI;

/// <summary>The batch export's window: each queued project's state, the batch's progress and time left, and its actions.</summary>
internal sealed class BatchExportWindow
{
    /// <summary>
    /// The window Show hands back while its closed flag is still false; the Closed hook sets it to
    /// null.
    /// </summary>
    public static BatchExportWindow? Current { get; private set; }

    private readonly Window window;
    private readonly StackPanel rows = new() { Spacing = 6 };
    private readonly TextBlock title = UI.Text("", 20, UI.Bold), summary = UI.Text("", 12.5, color: Tokens.SecondaryText);
    private readonly ProgressBar total = new() { Maximum = 1 };
    private readonly StackPanel actions = UI.HStack(8);
    private readonly Action changed;
    private bool closed;

    /// <summary>
    /// Returns 0 once the window has closed or Close has run, instead of asking for the handle of a
    /// closed window.
    /// </summary>
    public nint WindowHandle => closed ? 0 : Windowing.Handle(window);

    public static void Show()
    {
        if (Current is { closed: false } open) { Windowing.BringToFront(open.window); return; }
        Current = new BatchExportWindow();
    }

    private BatchExportWindow()
    {
        window = Windowing.Create("Batch Export", 560, 520, 460, 360);
        var page = UI.VStack(14, title, summary, total,
            new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 320 }, actions);
        page.Padding = new Thickness(24, 48, 24, 24);
        window.Content = new Grid { Children = { page } };

        // The queue raises Changed on the UI thread that started it; each change repaints the window.
        changed = () => { if (!closed) Paint(); };
        BatchExport.Shared.Changed += changed;
        // The handler is removed here, so the shared queue stops holding and repainting a window
        // that is gone.
        window.Hooks().Closed += (_, _) =>
        {
            closed = true;
            BatchExport.Shared.Changed -= changed;
            if (Current == this) Current = null;
        };
        Paint();
        if (UiTest.Active)
        {
            // Tests get an off-screen window that doesn't take focus.
            window.AppWindow.MoveAndResize(new(-4000, 40, 560, 520));
            window.AppWindow.Show(false);
        }
        else window.Activate();
    }

    private void Paint()
    {
        var batch = BatchExport.Shared;
        // Three cases by precedence: an empty queue, a running one naming its current position, or
        // a finished one such as "Exported 3 of 5".
        title.Text = batch.Total == 0 ? "Nothing exporting"
            : batch.Running ? $"Exporting {batch.Position}" : $"Exported {batch.Succeeded} of {batch.Total}";
        // While running, a known SecondsLeft gives an estimate and null gives the placeholder.
        // Once stopped, failures come before the output folder, and with no folder the line is
        // empty.
        summary.Text = batch.Running
            ? (batch.SecondsLeft is { } left ? $"About {ExportSheet.FormatDuration(left)} left" : "Estimating time left…")
            : batch.Failed > 0 ? $"{batch.Failed} didn't export." : batch.Folder ?? "";
        total.Value = batch.Progress;

        // Rows and buttons are rebuilt rather than updated, so each Paint shows the queue's
        // current items and state.
        rows.Children.Clear();
        foreach (var item in batch.Items) rows.Children.Add(Row(item));

        actions.Children.Clear();
        // An idle queue with no Folder gets no buttons at all.
        if (batch.Running)
        {
            actions.Children.Add(UI.SecondaryButton("Skip This One", batch.Skip));
            actions.Children.Add(UI.SecondaryButton("Stop All", batch.Stop));
        }
        else if (batch.Folder is { } folder)
        {
            // SingleFile, when set, is revealed in place of the folder.
            actions.Children.Add(UI.SecondaryButton("Show in Explorer", () => Reveal(batch.SingleFile ?? folder)));
            actions.Children.Add(UI.AccentButton("Done", () => { batch.Dismiss(); Close(); }, 28));
        }
    }

    private static FrameworkElement Row(BatchExport.Item item)
    {
        // Running shows Progress as a whole percent, so 0.42 reads as 42% in an English culture;
        // any phase not listed falls to Skipped.
        var state = item.State switch
        {
            BatchExport.Phase.Waiting => "Waiting",
            BatchExport.Phase.Running => $"{item.Progress:P0}",
            BatchExport.Phase.Done => item.Bytes is { } bytes ? ExportSheet.FormatBytes(bytes) : "Done",
            BatchExport.Phase.Failed => item.Error ?? "Failed",
            _ => "Skipped",
        };
        var name = UI.Text(item.Name, 13, UI.Medium);
        var detail = UI.Text(state, 11.5, color: item.State == BatchExport.Phase.Failed ? Tokens.AccentText : Tokens.SecondaryText);
        var trailing = UI.HStack(6);
        // Only failed or skipped items offer Retry.
        if (item.State is BatchExport.Phase.Failed or BatchExport.Phase.Skipped)
            trailing.Children.Add(UI.SecondaryButton("Retry", () => BatchExport.Shared.Retry(item)));
        if (item.Output is { } output)
            trailing.Children.Add(UI.SecondaryButton("", () => Reveal(output), symbol: "folder"));
        return UI.Row(UI.VStack(2, name, detail,
            new ProgressBar { Maximum = 1, Value = item.Fraction, Visibility = item.State == BatchExport.Phase.Running ? Visibility.Visible : Visibility.Collapsed }),
            trailing);
    }

    /// <summary>
    /// An existing file goes to ShowInExplorer; any other path, a folder included, goes to
    /// SettingsChrome.Open.
    /// </summary>
    private static void Reveal(string path)
    {
        // Explorer selects a file, or opens a folder; if it can't start, nothing happens.
        try { if (File.Exists(path)) LibraryStore.ShowInExplorer(path); else SettingsChrome.Open(path); }
        catch (Exception) { }
    }

    private void Close()
    {
        // Setting closed before closing the window stops repaints at once and makes a second call
        // return early.
        if (closed) return;
        closed = true;
        try { window.Close(); } catch (Exception) { }
    }
}
