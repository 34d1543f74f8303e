using System;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// Turns everything that can go wrong between Alletra and Anthropic into one
/// failure type carrying the kind a caller acts on.
/// </summary>
public sealed class ClaudeFailure : Exception
{
    /// <summary>What a caller acts on.</summary>
    public ClaudeErrorKind Kind { get; }
    /// <summary>HTTP status that produced this, or 0 when n/a.</summary>
    public int Status { get; }
    /// <summary>Server-specified wait (429, or an overloaded 529).</summary>
    public TimeSpan? RetryAfter { get; }
    /// <summary>The route itself is at fault (key, sign-in, credit, allowance): a fallback moves on rather than retrying it.</summary>
    public bool ProviderSpecific => Kind is ClaudeErrorKind.Auth or ClaudeErrorKind.CreditExhausted or ClaudeErrorKind.RateLimit;

    public ClaudeFailure(string message, ClaudeErrorKind kind = ClaudeErrorKind.Other, int status = 0,
        TimeSpan? retryAfter = null, Exception? inner = null) : base(message, inner)
    {
        Kind = kind;
        Status = status;
        RetryAfter = retryAfter;
    }
}

/// <summary>
/// Converts HTTP failures and stream-error frames into one <see cref="ClaudeFailure"/>
/// carrying a kind and a friendly message. The body parsing here is deliberately
/// tolerant: a gateway error page or an empty body must degrade to a useful
/// message, never to a JSON exception that masks the real cause.
/// </summary>
public static class ClaudeErrors
{
    /// <summary>Build a failure from a non-2xx response. <paramref name="retryAfter"/> comes from the Retry-After header, if any.</summary>
    public static ClaudeFailure FromHttp(int status, string body, TimeSpan? retryAfter = null)
    {
        string? type = null, message = null;
        try
        {
            // An empty body, or an HTML gateway page, throws JsonException and leaves type and
            // message null.
            if (JsonNode.Parse(body) is JsonObject root && root["error"] is JsonObject error)
            {
                // GetValue<string> throws InvalidOperationException if "type" is not a string;
                // only JsonException is caught above.
                type = error["type"]?.GetValue<string>();
                message = error["message"]?.GetValue<string>();
            }
        }
        catch (JsonException) { }

        var kind = Classify(status, type, message);
        // Example: a 2,000-character HTML page is kept as its first 600 characters after the
        // status.
        string detail = body.Length > 600 ? body[..600] : body;
        string tail = string.IsNullOrEmpty(message) ? $"{status} {detail}".TrimEnd() : $"{status} {type ?? "error"}: {message}";
        return new ClaudeFailure("Claude error: " + tail, kind, status, retryAfter);
    }

    /// <summary>
    /// Classify by kind. Rate limits and exhausted credit are kept apart: the
    /// two have different cadences (hourly resets vs a balance that never returns).
    /// </summary>
    public static ClaudeErrorKind Classify(int status, string? type, string? message)
    {
        // Text is checked before status, so a 400 or 429 whose message mentions a credit balance
        // still becomes CreditExhausted.
        string m = (message ?? "").ToLowerInvariant();
        // Balance/usage exhaustion is the one authentication-adjacent failure a
        // user can fix without help — it gets its own kind.
        if (m.Contains("credit balance") || m.Contains("usage limit") || m.Contains("out of credits"))
            return ClaudeErrorKind.CreditExhausted;
        // The order decides overlaps: a 529 is Overloaded, not Server, because it is tested before
        // the status >= 500 rule.
        if (status == 401 || status == 403 || type == "authentication_error" || type == "permission_error")
            return ClaudeErrorKind.Auth;
        if (status == 402 || type == "billing_error")
            return ClaudeErrorKind.CreditExhausted;
        if (status == 429 || type == "rate_limit_error")
            return ClaudeErrorKind.RateLimit;
        if (status == 529 || type == "overloaded_error")
            return ClaudeErrorKind.Overloaded;
        if (status >= 500 || type == "api_error")
            return ClaudeErrorKind.Server;
        if (status == 400 || status == 413 || type == "invalid_request_error")
            return ClaudeErrorKind.BadRequest;
        return ClaudeErrorKind.Other;
    }

    public static ClaudeFailure FromStreamError(JsonObject? error)
    {
        string? type = error?["type"]?.GetValue<string>();
        string message = error?["message"]?.GetValue<string>() ?? "stream failed";
        var kind = Classify(0, type, message);
        // With status 0, only the type or text can classify; an unknown stream error counts as
        // Server unless it is explicitly invalid_request_error.
        if (kind is ClaudeErrorKind.Other or ClaudeErrorKind.BadRequest)
            kind = type == "invalid_request_error" ? ClaudeErrorKind.BadRequest : ClaudeErrorKind.Server;
        return new ClaudeFailure("Claude error: " + message, kind);
    }

    /// <summary>Retry-After per RFC 9110: a delta-seconds or an HTTP-date, always <em>from
    /// now</em> — a count of seconds reads the same whatever "now" we measure in, a date
    /// only resolves against the clock it is compared to, so that clock is ours.</summary>
    public static TimeSpan? ParseRetryAfter(string? value, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        TimeSpan? delay = null;
        // Example: "30" gives 30 s, "1.5" gives 1.5 s; an HTTP-date is resolved against now, and a
        // past date becomes zero after the clamp.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            delay = TimeSpan.FromSeconds(seconds);
        else if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            delay = at - now;

        // Honour the server's wait, kept between zero and two minutes.
        return delay is { } d ? TimeSpan.FromSeconds(Math.Clamp(d.TotalSeconds, 0, 120)) : null;
    }

    /// <summary>Whether an error reads as a usage/rate limit rather than a hard API fault, from its kind first, else its text.</summary>
    public static bool IsLimit(Exception e)
    {
        // A limit kind is decisive when present; the text below covers foreign
        // exceptions (a server's own localhost response, a wrapped socket error)
        // that never went through Classify.
        if (e is ClaudeFailure { Kind: ClaudeErrorKind.RateLimit or ClaudeErrorKind.CreditExhausted })
            return true;
        // Matching "429" anywhere in the text also matches unrelated numbers that contain it.
        string m = e.Message.ToLowerInvariant();
        return new[] { "usage limit", "rate limit", "rate_limit", "limit reached", "quota", "429",
                       "too many requests", "out of credits", "credit balance" }.Any(m.Contains);
    }
}
