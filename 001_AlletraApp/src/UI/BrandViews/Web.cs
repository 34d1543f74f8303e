using System.Net.Http;
using System.Text;

namespace Alletra.App.UI.BrandViews;

/// <summary>A capped download of a public page or file; null for a failure, an error status or too large a body.</summary>
internal static class Web
{
    private static readonly HttpClient http = Make();

    private static HttpClient Make()
    {
        var client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Mozilla/5.0 (Windows NT 10.0; Win64; x64) Alletra/{Updates.ShortVersion}");
        return client;
    }

    /// <summary>The body as text, in the charset the server names (UTF-8 otherwise).</summary>
    public static async Task<string?> Text(Uri url, int maxBytes, CancellationToken cancel)
    {
        var (data, charset) = await Get(url, maxBytes, cancel);
        if (data is null) return null;
        Encoding encoding;
        try { encoding = charset is { Length: > 0 } ? Encoding.GetEncoding(charset.Trim('"')) : Encoding.UTF8; }
        catch (ArgumentException) { encoding = Encoding.UTF8; }
        return encoding.GetString(data);
    }

    public static async Task<byte[]?> Bytes(Uri url, int maxBytes, CancellationToken cancel) =>
        (await Get(url, maxBytes, cancel)).Data;

    private static async Task<(byte[]? Data, string? Charset)> Get(Uri url, int maxBytes, CancellationToken cancel)
    {
        if (url.Scheme is not ("http" or "https")) return (null, null);
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > maxBytes) return (null, null);
            await using var stream = await response.Content.ReadAsStreamAsync(cancel);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            for (int n; (n = await stream.ReadAsync(chunk, cancel)) > 0;)
            {
                // A body without a declared length is cut off at the cap rather than read whole.
                if (buffer.Length + n > maxBytes) return (null, null);
                buffer.Write(chunk, 0, n);
            }
            return (buffer.ToArray(), response.Content.Headers.ContentType?.CharSet);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return (null, null);
        }
    }
}
