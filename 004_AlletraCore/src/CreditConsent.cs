using System.Threading;

namespace Alletra.Core;

/// Makes sure the user has decided how to reach Claude before the app spends anything:
///   • Claude Credits → the spend goes ahead, and the operation remembers that it's approved.
///   • their own Claude account → they're sent off to Connections, and what they set up there
///     governs from then on.
/// A remembered choice means the question isn't asked again.
public sealed class CreditConsent : ICreditGate
{
    /// One question per key, together with every wait that's sharing it.
    private sealed class Prompt
    {
        /// <summary>
        /// Cancelled only when the last waiter leaves before the answer arrives; ShowAsync treats
        /// it as "no answer" and returns null.
        /// </summary>
        public readonly CancellationTokenSource Cancel = new();
        /// <summary>
        /// Replaced under the lock by the real question before any waiter can read it, so the
        /// completed null here is never awaited.
        /// </summary>
        public Task<CreditAnswer?> Answer = Task.FromResult<CreditAnswer?>(null);
        /// <summary>
        /// Guarded by _gate: counts the AuthorizeAsync calls sharing this question; the one that
        /// takes it to zero withdraws it.
        /// </summary>
        public int Waiters;
    }

    private readonly IntegrationsModel _integrations;
    private readonly Func<CreditDetails> _details;
    private readonly Func<CreditDetails, CancellationToken, Task<CreditAnswer>> _present;
    private readonly Action _openConnections;
    private readonly object _gate = new();
    private readonly Dictionary<string, Prompt> _prompts = new();
    private readonly SemaphoreSlim _screen = new(1, 1);

    public CreditConsent(
        IntegrationsModel integrations,
        Func<CreditDetails> details,
        Func<CreditDetails, CancellationToken, Task<CreditAnswer>> present,
        Action openConnections)
    {
        _integrations = integrations;
        _details = details;
        _present = present;
        _openConnections = openConnections;
    }

    public string? CurrentKey => _integrations.CreditKey;

    public async Task AuthorizeAsync(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        // Read once so the question, the cache entry and the final check all refer to the same
        // key; a later change of key makes the answer void.
        var key = CurrentKey;

        // Already decided for what's being paid for. Deciding again is exactly the repeated
        // permission slip this is meant to avoid.
        var operation = ClaudeCreditScope.Operation;
        // A null scope means nothing is remembered per operation, so the choice below is consulted
        // on every call.
        if (operation?.IsApproved(key) == true)
            return;

        var choice = _integrations.CreditChoice;
        if (choice == ClaudeCreditChoice.Credits)
        {
            operation?.Approve(key);
            return;
        }
        if (choice == ClaudeCreditChoice.Connect)
        {
            // Their own connection is what they've chosen, so there's nothing to ask.
            _openConnections();
            // The caller's spend is stopped here even though nothing failed; the user is sent to
            // Connections instead.
            throw new OperationCanceledException();
        }

        // Two streams that both need Claude at the same moment mustn't put up two windows. Whoever's
        // first starts the question; the others wait on that same answer instead of asking again.
        // No clock is running while they do — nothing here has failed, so nothing is timing out.
        Prompt prompt;
        lock (_gate)
        {
            if (!_prompts.TryGetValue(key, out prompt!))
            {
                prompt = new Prompt();
                _prompts[key] = prompt;
                var shown = prompt;
                // Run on the thread pool so ShowAsync never starts inside the lock; "shown" pins
                // this Prompt for the lambda.
                prompt.Answer = Task.Run(() => ShowAsync(key, shown));
            }
            prompt.Waiters++;
        }

        CreditAnswer? answer;
        try
        {
            // Each waiter keeps its own patience. When the last of them goes, the question is
            // withdrawn — there's nothing waiting for the answer, so there's nothing to ask for.
            var gone = new TaskCompletionSource();
            using var registration = cancel.Register(() => gone.TrySetResult());
            // Only this caller's token is raced, so one waiter giving up doesn't cancel the shared
            // question for the others.
            if (await Task.WhenAny(prompt.Answer, gone.Task).ConfigureAwait(false) != prompt.Answer)
                throw new OperationCanceledException(cancel);
            answer = await prompt.Answer.ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // The reference check stops a waiter from removing a newer Prompt that replaced
                // this one under the same key.
                if (--prompt.Waiters == 0 && _prompts.TryGetValue(key, out var current) && ReferenceEquals(current, prompt))
                {
                    // An answer already finished is left alone; cancelling then would have no
                    // effect on what the others read.
                    if (!prompt.Answer.IsCompleted) prompt.Cancel.Cancel();
                    _prompts.Remove(key);
                }
            }
        }

        // An answer given for an account that is no longer current is not honoured, even if it
        // chose Credits.
        if (answer is null || key != CurrentKey)
            throw new OperationCanceledException();
        if (answer.Choice == ClaudeCreditChoice.Credits)
        {
            operation?.Approve(key);
            return;
        }
        // Reached for a Connect answer too: ShowAsync has already opened Connections, so the spend
        // itself is still refused.
        throw new OperationCanceledException();
    }

    /// One question at a time. If the account changed while this was waiting for its turn, the
    /// question just isn't asked at all.
    private async Task<CreditAnswer?> ShowAsync(string key, Prompt prompt)
    {
        try
        {
            // _screen lets only one window be up at a time across all keys; a withdrawn question
            // gives up its place in the queue.
            await _screen.WaitAsync(prompt.Cancel.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        try
        {
            // Checked after the wait, since the account may have changed while another key's
            // window was showing.
            if (key != CurrentKey) return null;

            CreditAnswer? answer;
            try
            {
                answer = await _present(_details(), prompt.Cancel.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                answer = null; // closed as such rather than through the window's own button
            }
            // Stored only if the key is still current, so a remembered choice never lands on a
            // different account.
            if (answer is not null && answer.Remember && key == CurrentKey)
                _integrations.CreditChoice = answer.Choice;
            if (answer?.Choice == ClaudeCreditChoice.Connect && key == CurrentKey)
            {
                // Their own connection is what they were asking for: route through it, switch it
                // on, and take them to where it's set up. The account decides which route applies.
                _integrations.Preferred = _integrations.ForTeam ? ClaudeRoute.CompanyConnection : ClaudeRoute.PersonalAccount;
                _integrations.SubscriptionEnabled = true;
                _openConnections();
            }
            return answer;
        }
        finally
        {
            // Released in finally so a thrown _present or _details never leaves every later
            // question blocked.
            _screen.Release();
            lock (_gate)
                if (_prompts.TryGetValue(key, out var current) && ReferenceEquals(current, prompt))
                    _prompts.Remove(key);
        }
    }

}
