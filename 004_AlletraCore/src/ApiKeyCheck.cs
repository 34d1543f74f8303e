namespace Alletra.Core;

/// <summary>
/// Asks Anthropic whether a key works.
///
/// The answer is worth having before the settings sheet closes, but it is not worth
/// a failed save when the network is down: the key is stored first, and a failed
/// check reads as "saved, but we could not check".
/// </summary>
public static class ApiKeyCheck
{
    public enum Result { Valid, Rejected, Unreachable }

    public static async Task<(Result Result, string Message)> ValidateAsync(HttpClient http, string key, CancellationToken cancel)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The 20-second limit is linked to the caller's token, so either one ends the request.
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ClaudeEndpoints.Models);
            // The key is trimmed here too, so stray whitespace pasted with it does not cause a
            // rejection.
            request.Headers.TryAddWithoutValidation("x-api-key", key.Trim());
            request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");

            using var reply = await http.SendAsync(request, limit.Token).ConfigureAwait(false);
            // A 429 still proves the key was accepted, so it counts as valid; any other unexpected
            // status is reported as unreachable, not rejected.
            return reply.StatusCode switch
            {
                System.Net.HttpStatusCode.OK => (Result.Valid, "The key works."),
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    => (Result.Rejected, "Anthropic didn't accept this key. Check it and try again."),
                System.Net.HttpStatusCode.TooManyRequests
                    => (Result.Valid, "The key works (Anthropic is rate limiting right now)."),
                _ => (Result.Unreachable, $"Couldn't check the key ({(int)reply.StatusCode}). It was saved anyway.")
            };
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Reached only when the 20-second limit fired; a cancel from the caller is not caught
            // and propagates.
            return (Result.Unreachable, "Anthropic didn't answer. The key was saved anyway.");
        }
        catch (HttpRequestException)
        {
            // Network failures become an Unreachable result instead of an exception, since the key
            // is already stored.
            return (Result.Unreachable, "Couldn't reach Anthropic to check the key. It was saved anyway.");
        }
    }
}
