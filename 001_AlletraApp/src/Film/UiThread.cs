using Microsoft.UI.Dispatching;
using Alletra.App.Claude;

namespace Alletra.App.Film;

// Runs a background phase's UI updates where they belong. The runner stays
// on the thread that started it (each test expects so); the signals that call
// WinUI — progress, live previews, drafts — go through here instead.
internal static class UiThread
{
    public static Task<T> RunAsync<T>(Func<Task<T>> work)
    {
        // Null when no UI queue was registered; then, like when already on the UI thread, the work
        // runs inline.
        var queue = AiServices.Ui;
        if (queue == null || queue.HasThreadAccess)
            return work();
        // Continuations run asynchronously so the awaiting caller doesn't resume inside the UI
        // queue's callback.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TryEnqueue fails once the queue is shutting down; the task then faults instead of never
        // finishing.
        if (!queue.TryEnqueue(async () =>
        {
            try { done.SetResult(await work()); }
            catch (OperationCanceledException oce) { done.SetCanceled(oce.CancellationToken); }
            catch (Exception ex) { done.SetException(ex); }
        }))
            done.SetException(new InvalidOperationException("The app is closing."));
        return done.Task;
    }

    public static Task RunAsync(Func<Task> work) =>
        RunAsync<bool>(async () => { await work(); return true; });
}
