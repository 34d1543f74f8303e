using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// One way back from a dead end, in preference order.
public sealed record FallbackRoute<T>(string Name, Func<CancellationToken, Task<T>> Run);

/// Thrown when every way back has dead-ended — so the user knows nobody ran off on them.
public sealed class FallbackFailure(IReadOnlyList<string> attempts, string? lastError) : Exception
{
    public IReadOnlyList<string> Attempts { get; } = attempts;
    public string? LastError { get; } = lastError;
}

/// Keeps a request from going silent just because one way to make it dead-ended: the routes are
/// tried in preference order, and a route that fails on its own terms sits out for a while.
///
/// Resting is in-memory only: restarting clears it, so a route is never quietly disabled for
/// somebody who has since got sorted out.
///
/// `Now` and `Delay` are seams for tests to pin time and skip real sleeps.
public sealed class FallbackRunner
{
    /// Seams for tests — production never touches either.
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// Receives the caller's token, so cancelling during a backoff ends the run with
    /// OperationCanceledException.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
        (t, c) => Task.Delay(t, c);
    /// How long to keep trying before giving up to the caller. Tests pass a much smaller value.
    public TimeSpan AttemptLimit { get; init; } = TimeSpan.FromMinutes(40);
    /// How long a provider sits out after it dead-ends on its own terms.
    public TimeSpan RestFor { get; init; } = TimeSpan.FromMinutes(15);
    /// The wait before the second attempt across the whole chain (doubling from there). Tests
    /// pass zero so a chain of transient failures doesn't sit through a real sleep.
    public TimeSpan FirstBackoff { get; init; } = TimeSpan.FromSeconds(3);

    /// How many times the last route on the list is tried in one pass before moving on.
    public int LastRouteAttempts { get; init; } = 4;

    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _resting = new();

    public FallbackRunner()
    {
    }

    /// The one the app uses. Anything else — a test's ladder, a probe with routes of its own —
    /// builds its own so resting there can't touch what the app is doing, and vice versa.
    public static FallbackRunner Shared { get; } = new();

    /// Take resting down now — a chain is being started from zero, and one that has just been told
    /// off must not find every door closed before it has been through them.
    public void ClearResting()
    {
        lock (_gate) _resting.Clear();
    }

    /// Whether a route is still cooling off from its last dead end.
    public bool IsResting(string name)
    {
        // An expiry that has passed counts as not resting; the entry stays in the map and is
        // simply ignored.
        lock (_gate) return _resting.TryGetValue(name, out var until) && until > Now();
    }

    /// Runs `work` under its own time limit. Running out of that time is reported as a timeout,
    /// not as a cancellation the caller never sent.
    public static async Task<T> DeadlineAsync<T>(
        TimeSpan limit, string what, Func<CancellationToken, Task<T>> work, CancellationToken cancel)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        linked.CancelAfter(limit);
        try
        {
            return await work(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested && linked.IsCancellationRequested)
        {
            throw new ClaudeFailure(
                $"{what} didn't answer in {(int)limit.TotalSeconds} s.", ClaudeErrorKind.Timeout);
        }
    }

    public async Task<T> RunAsync<T>(IReadOnlyList<FallbackRoute<T>> routes, CancellationToken cancel)
    {
        var attempts = new List<string>();
        string? lastError = null;
        // Checked only between passes, so a pass already started runs to its end even past the
        // deadline.
        var deadline = Now() + AttemptLimit;
        var backoff = FirstBackoff;
        // At least one try even if LastRouteAttempts is zero or negative.
        var passes = Math.Max(1, LastRouteAttempts);

        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            var now = Now();
            // Resting routes sit this pass out.
            List<FallbackRoute<T>> eligible;
            lock (_gate)
                eligible = routes.Where(r => !_resting.TryGetValue(r.Name, out var until) || until <= now).ToList();
            for (var i = 0; i < eligible.Count; i++)
            {
                var route = eligible[i];
                var last = i == eligible.Count - 1;
                // Only the last eligible route is repeated; e.g. with 3 routes and the default 4,
                // one pass makes up to 1 + 1 + 4 = 6 calls.
                var reps = last ? passes : 1;
                for (var r = 0; r < reps; r++)
                {
                    cancel.ThrowIfCancellationRequested();
                    try
                    {
                        // Each route gets the caller's token only; any per-attempt limit must come
                        // from the route itself.
                        return await route.Run(cancel).ConfigureAwait(false);
                    }
                    catch (ClaudeFailure ex) when (ex.ProviderSpecific)
                    {
                        // This way back is gone, not the request. Left out of the failure message
                        // on purpose — naming providers isn't something anybody should see.
                        lock (_gate) _resting[route.Name] = Now().AddTicks(RestFor.Ticks);
                        lastError = ex.Message;
                        // Stops repeating this route for the pass; resting keeps it out of later
                        // passes for RestFor.
                        break;
                    }
                    catch (ClaudeFailure ex)
                    {
                        // This provider didn't answer the request this time; the next one may.
                        lastError = ex.Message;
                        // Only these messages reach FallbackFailure.Attempts, so it lists what was
                        // tried without the provider-specific ones.
                        attempts.Add(ex.Message);
                    }
                }
            }

            cancel.ThrowIfCancellationRequested();
            if (Now() >= deadline) break;

            // The wait doubles, and stops at ninety seconds.
            await Delay(backoff, cancel).ConfigureAwait(false);
            // From the default 3 s: 3, 6, 12, 24, 48, then 90 for every wait after.
            backoff = TimeSpan.FromSeconds(Math.Min(90, backoff.TotalSeconds * 2));
        }

        // Also reached when every route rested the whole time, in which case Attempts can be
        // empty.
        throw new FallbackFailure(attempts, lastError);
    }
}
