/*
 * Test doubles: Fake replaces an HttpClient's handler, records each request with its body read as
 * text, and replies through the supplied function. Prefs keeps preferences in a plain dictionary.
 */
namespace Alletra.Core.Tests;

/// <summary>Answers every request through the given function and keeps what was asked.</summary>
sealed class Fake(Func<HttpRequestMessage, string?, HttpResponseMessage> answer) : HttpMessageHandler
{
    public readonly List<(HttpRequestMessage Request, string? Body)> Seen = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // The body is read before answering so the answer function can inspect it. It is null when
        // the request has no content.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancel);
        // Seen is a plain List, so the lock keeps concurrent sends from corrupting it.
        lock (Seen) Seen.Add((request, body));
        return answer(request, body);
    }
}

sealed class Prefs : IPreferenceStore
{
    public readonly Dictionary<string, string?> Values = [];
    /// <summary>
    /// A key that was never set reads as null.
    /// </summary>
    public string? Get(string key) => Values.GetValueOrDefault(key);
    public void Set(string key, string? value) => Values[key] = value;
}
