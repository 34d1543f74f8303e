using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Alletra.Core;

/// <summary>Routes Claude calls through the full rung set.</summary>
public sealed class ClaudeRouter : IClaude
{
    private ClaudeClient client;
    private IClaudeEnvironment environment;
    private IClaudeCredentials credentials;
    private readonly FallbackRunner runner;

    public ClaudeRouter(ClaudeClient client, IClaudeEnvironment environment,
                        IClaudeCredentials credentials, FallbackRunner? runner = null)
    {
        this.client      = client;
        this.environment = environment;
        this.credentials = credentials;
        this.runner      = runner ?? FallbackRunner.Shared;
    }

    /// <summary>The current rung order for the live state of preferences and credentials. Exposed for tests and the UI.</summary>
    public List<ClaudeRoute> Routes()
    {
        return ClaudeRoutes.For(
            environment.OwnKeysAllowed, environment.Preferred,
            environment.SubscriptionEnabled, credentials.HasAccount,
            hasPersonalKey: !string.IsNullOrEmpty(credentials.PersonalApiKey),
            forTeam: environment.ForTeam);
    }

    private List<ClaudeRoute> RoutesFrom(ClaudeRoute? from)
    {
        var all = Routes();
        // A start rung absent from the current order falls back to the full list rather than an
        // empty one.
        if (from is { } start && all.IndexOf(start) is var starting and >= 0)
        {
            // Keeps the start rung and every rung after it, e.g. index 1 of four rungs gives
            // three.
            return all.GetRange(starting, all.Count - starting);
        }
        return all;
    }

    // Interface methods — forward to the current order. A caller starting at rung k uses the
    // overloads below to force that start.
    public Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default)
        => CompleteAsync(request, from: null, cancel);

    public Task<ClaudeReply> CompleteAsync(ClaudeRequest request, ClaudeRoute? from,
                                           CancellationToken cancel = default)
        => ClaudeCreditScope.WithOperationAsync(() => runner.RunAsync(
            RoutesFrom(from).Select(r => new FallbackRoute<ClaudeReply>(
                ClaudeRoutes.Title(r), c => client.RunAsync(r, request, null, c))).ToList(), cancel));

    /// <summary>
    /// Rung-aware streaming: runs the full rung set, and if a rung dies mid-stream after at least
    /// one item is already out, emits a single ClaudeRestarted marker so the UI can drop the stale
    /// partial output before the next rung resumes writing. The stream itself still completes on
    /// first success, like CompleteAsync.
    /// </summary>
    public async IAsyncEnumerable<ClaudeStreamItem> StreamAsync(ClaudeRequest request,
                                                               [EnumeratorCancellation] CancellationToken cancel = default)
    {
        // Unbounded so TryWrite from the item callback never fails for lack of room; the pump is
        // never blocked by a slow reader.
        var channel = Channel.CreateUnbounded<ClaudeStreamItem>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        // Cancelled in the finally block so the pump stops when the consumer quits early, not only
        // when the caller's token fires.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Counts items written by the current rung; shared between rung callbacks on the pump
        // thread, hence the Interlocked and Volatile access.
        var emitted = 0;

        var pump = Task.Run(async () =>
        {
            try
            {
                await ClaudeCreditScope.WithOperationAsync(() => runner.RunAsync(
                    RoutesFrom(null).Select(r => new FallbackRoute<ClaudeReply>(
                        ClaudeRoutes.Title(r), async c =>
                        {
                            // A later rung sees a nonzero count only if an earlier rung wrote
                            // items and then failed, so the restart marker appears once per failed
                            // partial rung and never before the first rung.
                            if (Volatile.Read(ref emitted) > 0)
                            {
                                // Reset before the marker so each rung starts counting from zero.
                                Interlocked.Exchange(ref emitted, 0);
                                channel.Writer.TryWrite(new ClaudeRestarted(ClaudeRoutes.Title(r)));
                            }
                            return await client.RunAsync(r, request,
                                item => { Interlocked.Increment(ref emitted); channel.Writer.TryWrite(item); },
                                c).ConfigureAwait(false);
                        })).ToList(), stop.Token)).ConfigureAwait(false);
                // Completing the writer ends the reader's loop; a failure instead completes it
                // with the exception, which the reader rethrows.
                channel.Writer.TryComplete();
            }
            catch (Exception e) { channel.Writer.TryComplete(e); }
        });

        try
        {
            await foreach (var item in channel.Reader.ReadAllAsync(cancel).ConfigureAwait(false))
            {
                yield return item;
            }
        }
        finally
        {
            stop.Cancel();
            // Awaited so the pump never outlives the enumerator; its error already reached the
            // reader through the channel.
            try { await pump.ConfigureAwait(false); } catch { }   // pump died / cancelled — nothing left to report
        }
    }
}
