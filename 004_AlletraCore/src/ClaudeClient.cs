using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Alletra.Core;

/// <summary>
/// The three clocks that bound a Claude call. Idle catches a wedged connection,
/// TotalSend caps an ordinary call, TotalTool caps a tool turn; which ceiling
/// applies is chosen by what kind of call it is.
/// </summary>
public sealed record ClaudeTimeouts
{
    /// <summary>Longest silence tolerated while waiting for the headers, and
    /// between reads of a reply that has started. Each wait gets its own
    /// disposable link scope.</summary>
    public TimeSpan Idle { get; init; } = TimeSpan.FromSeconds(300);
    /// <summary>
    /// Idle is not a total: a reply that keeps sending at least once per Idle interval is bounded
    /// only by the total ceiling picked in RunAsync.
    /// </summary>
    public TimeSpan TotalSend { get; init; } = TimeSpan.FromMinutes(60);
    public TimeSpan TotalTool { get; init; } = TimeSpan.FromMinutes(30);
}

/// <summary>
/// The whole path between "act for me" and Claude's answer: chooses a route,
/// writes the current request, reads the typed stream back, and returns one
/// ClaudeReply — or one named ClaudeFailure, so callers never see an HTTP
/// status code or a socket error.
///
/// Once a byte has reached the caller the request is never replayed, and a
/// stream that closes without its completion event is reported as a failure
/// rather than returned as a complete answer.
/// </summary>
public sealed class ClaudeClient
{
    private HttpClient http;
    private IClaudeCredentials credentials;
    private AlletraAi alletra;
    private readonly ClaudeLedger ledger;
    private readonly ClaudeTimeouts limits;

    public ClaudeClient(HttpClient http, IClaudeCredentials credentials, AlletraAi alletra, ClaudeLedger? ledger = null,
        ClaudeTimeouts? timeouts = null)
    {
        this.http = http;
        this.credentials = credentials;
        this.alletra = alletra;
        this.ledger = ledger ?? ClaudeLedger.Shared;
        this.limits = timeouts ?? new ClaudeTimeouts();
    }

    /// <summary>Where a route sends the conversation, for placing it in the transcript.</summary>
    public static string RouteLabel(ClaudeRoute route) => route switch
    {
        ClaudeRoute.Subscription => "Claude account",
        ClaudeRoute.Alletra => "Alletra service",
        _ => "Your API key",
    };

    /// <summary>
    /// Returns the reply or throws ClaudeFailure; a caller's Stop surfaces as a bare
    /// OperationCanceledException, and every ClaudeStreamItem plus one closing ClaudeDone go to
    /// onItem.
    /// </summary>
    public async Task<ClaudeReply> RunAsync(ClaudeRoute route, ClaudeRequest request,
        Action<ClaudeStreamItem>? onItem, CancellationToken cancel)
    {
        // A rejected account credential is renewed once and the request resent.
        string? accountToken = null;
        // Renewal happens at most once per call; a second 401 on the account route throws Auth
        // instead of looping.
        bool renewed = false;
        // The total ceiling for each attempt is chosen from the request: tool
        // turns get the tool budget, everything else the send budget.
        while (true)
        {
            // A fresh total scope per attempt, so a renewal retry gets the full budget again
            // rather than what the rejected attempt left over.
            using var total = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            total.CancelAfter(request.IsToolTurn ? limits.TotalTool : limits.TotalSend);

            try
            {
                // The body is rebuilt on every attempt because the previous HttpRequestMessage and
                // its content were disposed at the end of that iteration.
                string body = ClaudeBody.Serialize(ClaudeBody.Build(request, route));
                using var message = await BuildAsync(route, body, accountToken, total.Token).ConfigureAwait(false);

                // Remember what was sent from the account so the one documented
                // retry — on that exact credential being rejected — resends it.
                if (route == ClaudeRoute.Subscription) accountToken = message.Headers.Authorization?.Parameter;

                using var response = await SendAsync(message, total.Token).ConfigureAwait(false);

                // A revoked or rotated subscription credential is the account
                // analogue of a stale device token: re-read it once rather than failing.
                if (response.StatusCode == HttpStatusCode.Unauthorized
                    && route == ClaudeRoute.Subscription && accountToken != null)
                {
                    // Reaching here means the renewed token was also rejected.
                    if (renewed) throw new ClaudeFailure("Your Claude account session was rejected. Sign in with Claude again.", ClaudeErrorKind.Auth, 401);
                    // The rejected token is passed so the credential store can tell whether it was
                    // already replaced; the new one is sent by BuildAsync on the next pass.
                    accountToken = await credentials.RenewAsync(accountToken, total.Token).ConfigureAwait(false);
                    renewed = true;
                    continue;
                }

                // Any status other than exactly 200 counts as a failure, including other 2xx
                // codes.
                if (response.StatusCode != HttpStatusCode.OK) throw await FailureAsync(route, response, total.Token).ConfigureAwait(false);

                // Both the caller's token and the total source go in, so the reader can tell a
                // Stop, an idle stall and the ceiling apart.
                ClaudeReply reply = await ReadAsync(response, request, onItem, cancel, total).ConfigureAwait(false);
                // Usage is recorded before the cut-off check, so a truncated reply is still
                // counted.
                ledger.Record(request.Model, reply.Usage, request.Purpose, RouteLabel(route));

                // Tool turns may legitimately stop at max_tokens, so only plain replies treat it
                // as a failure.
                if (!request.IsToolTurn && reply.StopReason == "max_tokens")
                    throw new ClaudeFailure($"Claude's reply was cut off ({request.MaxTokens} tokens).", ClaudeErrorKind.CutOff);

                onItem?.Invoke(new ClaudeDone(reply));
                return reply;
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested && total.IsCancellationRequested)
            {
                // Our own ceiling fired (distinct from the caller's Stop, which throws the bare OperationCanceledException).
                throw new ClaudeFailure("Claude didn't finish in time.", ClaudeErrorKind.Timeout);
            }
            catch (HttpRequestException e)
            {
                // Status 0 marks a failure with no HTTP response behind it.
                throw new ClaudeFailure("Couldn't reach Claude: " + e.Message, ClaudeErrorKind.Network, 0, null, e);
            }
            catch (IOException e)
            {
                throw new ClaudeFailure("The connection to Claude dropped: " + e.Message, ClaudeErrorKind.Network, 0, null, e);
            }
        }
    }

    private async Task<HttpRequestMessage> BuildAsync(ClaudeRoute route, string body, string? token, CancellationToken cancel)
    {
        switch (route)
        {
            case ClaudeRoute.Subscription:
                // Only the first attempt fetches the stored account token; a retry arrives with
                // the renewed one.
                if (token == null) token = await credentials.AccountTokenAsync(cancel).ConfigureAwait(false);
                var message = new HttpRequestMessage(HttpMethod.Post, ClaudeEndpoints.Messages);
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                message.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20,claude-code-20250219");
                message.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
                message.Content = new StringContent(body, Encoding.UTF8, "application/json");
                return message;
            case ClaudeRoute.Alletra:
                // Same provider contract, through the hosted service.
                return await alletra.RequestAsync("anthropic", body, null, true, cancel).ConfigureAwait(false);
            default:
                string key = credentials.PersonalApiKey;
                // Status 401 lets callers handle a missing key like a rejected one.
                if (string.IsNullOrEmpty(key)) throw new ClaudeFailure("Add a Claude API key in Settings → Integrations.", ClaudeErrorKind.Auth, 401);
                var keyMessage = new HttpRequestMessage(HttpMethod.Post, ClaudeEndpoints.Messages);
                keyMessage.Headers.TryAddWithoutValidation("x-api-key", key);
                keyMessage.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
                keyMessage.Content = new StringContent(body, Encoding.UTF8, "application/json");
                return keyMessage;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken cancel)
    {
        // Idle clock 1: wedged before headers. Armed in its own named link scope
        // so it is disposed cleanly on every path and can neither leak nor
        // misattribute cancellation.
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        headers.CancelAfter(limits.Idle);
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body can be streamed;
            // from then on only the read loop's idle clock guards it.
            return await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested && headers.IsCancellationRequested)
        {
            throw new ClaudeFailure("Claude didn't answer.", ClaudeErrorKind.Timeout);
        }
    }

    private async Task<ClaudeFailure> FailureAsync(ClaudeRoute route, HttpResponseMessage response, CancellationToken cancel)
    {
        int status = (int)response.StatusCode;
        // Hosted-service errors are mapped by AlletraAi from the status alone; their body is not
        // read.
        if (route == ClaudeRoute.Alletra) return AlletraAi.Error(status, false);

        string body;
        try
        {
            // At most 4096 bytes are read, so a large error page cannot stall or swell the
            // failure.
            body = await ReadBodyAsync(response, 4096, cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or HttpRequestException) { body = ""; }

        // The typed header is tried first; the raw string is only parsed when the typed parse
        // produced nothing. A past HTTP-date gives a negative span, clamped to zero below.
        TimeSpan? delay = response.Headers.RetryAfter is { } h
            ? (h.Delta ?? (h.Date is { } at ? at - DateTimeOffset.UtcNow : (TimeSpan?)null))
            : ClaudeErrors.ParseRetryAfter(response.Headers.TryGetValues("retry-after", out var v) ? v.FirstOrDefault() : null, DateTimeOffset.UtcNow);

        // Never act on an absurd wait from the server (an overloaded hour, or a
        // malformed value) — cap it at the retry ceiling so we never sleep that long.
        if (delay is { } d) delay = TimeSpan.FromSeconds(Math.Clamp(d.TotalSeconds, 0, 120));

        return ClaudeErrors.FromHttp(status, body, delay);
    }

    private static async Task<string> ReadBodyAsync(HttpResponseMessage response, int max, CancellationToken cancel)
    {
        // Read at most max bytes of the body, then dispose it.
        var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        try
        {
            var buffer = new byte[max];
            int total = 0;
            while (total < max)
            {
                int read = await stream.ReadAsync(buffer, total, max - total, cancel).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
            }
            // A multibyte character split at the byte limit decodes to a replacement character,
            // not an error.
            return Encoding.UTF8.GetString(buffer, 0, total);
        }
        finally { await stream.DisposeAsync(); }
    }

    private async Task<ClaudeReply> ReadAsync(HttpResponseMessage response, ClaudeRequest request,
        Action<ClaudeStreamItem>? onItem, CancellationToken cancel, CancellationTokenSource total)
    {
        var parser = new SseParser();
        var stream = new MessageStream();

        // The body is read as an SSE stream, one json per `data:` line, and
        // disposed on the clean-completion return and on every throw.
        var body = await response.Content.ReadAsStreamAsync(total.Token).ConfigureAwait(false);
        try
        {
            var buffer = new byte[16 * 1024];
            while (true)
            {
                // A fresh idle scope per read: reset on each chunk, disposed at
                // the end of the iteration. total.Token links the outer ceilings;
                // the combination tells us which one fired.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(total.Token);
                idle.CancelAfter(limits.Idle);
                int n;
                // body.ReadAsync may return any count from 1 to the buffer size; the parser must
                // accept events split across chunks.
                try { n = await body.ReadAsync(buffer, idle.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested && idle.IsCancellationRequested && !total.IsCancellationRequested)
                {
                    // Caller's Stop still propagates bare OperationCanceledException and skips this.
                    throw new ClaudeFailure("Claude stopped sending its reply.", ClaudeErrorKind.Timeout);
                }
                if (n == 0) break;

                foreach (SseEvent evt in parser.Feed(buffer.AsSpan(0, n)))
                {
                    // Frames with no data, such as comments and keep-alives, are skipped.
                    if (evt.Data.Length == 0) continue;
                    JsonObject? obj;
                    try { obj = JsonNode.Parse(evt.Data) as JsonObject; }
                    catch (System.Text.Json.JsonException) { continue; }
                    if (obj == null) continue;
                    ClaudeStreamItem? item = stream.Apply(obj);
                    if (item != null) onItem?.Invoke(item);
                }

                // Stops at the completion event without waiting for the server to close the
                // connection.
                if (stream.Completed) break;
            }

            ClaudeReply reply = stream.Reply();

            // A stream without its completion event, or a plain reply with no
            // text, is reported rather than returned as a complete answer.
            bool textWithoutCompletion = !request.IsToolTurn && string.IsNullOrWhiteSpace(reply.Text);
            // Example: a plain reply whose stream completed but carried only whitespace still
            // throws StreamEnded.
            if (!stream.Completed || textWithoutCompletion)
                throw new ClaudeFailure(request.IsToolTurn ? "Claude's response stream ended early." : "Claude's response stream ended before a complete reply arrived.", ClaudeErrorKind.StreamEnded);

            return reply;
        }
        finally { await body.DisposeAsync(); }
    }
}
