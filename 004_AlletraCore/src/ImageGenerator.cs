/*
 * Turns a text prompt into image bytes. A route plan is built, with personal keys first where
 * allowed and then the managed routes, and each entry is wrapped as a FallbackRoute for the
 * FallbackRunner, which tries them in order. Each attempt builds a Gemini or OpenAI JSON body and
 * sends it either straight to the provider with the key or through the managed service, under a
 * 180-second limit. Timeouts, bad statuses and network errors all become ClaudeFailure, so the
 * runner can move on. The JSON reply is then decoded from base64 and checked for an image
 * signature.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

public static class ImageProviders
{
    /// <summary>
    /// Only Gemini is told apart here and in Id and Integration; any other provider value gets the
    /// OpenAI title, id and integration.
    /// </summary>
    public static string Title(this ImageProvider p) =>
        p == ImageProvider.Gemini ? "Google · Nano Banana" : "OpenAI · GPT Image";

    public static string Id(this ImageProvider p) =>
        p == ImageProvider.Gemini ? "gemini" : "openai";

    public static IntegrationProvider Integration(this ImageProvider p) =>
        p == ImageProvider.Gemini ? IntegrationProvider.Gemini : IntegrationProvider.OpenAi;

    /// The model each provider draws with, unless the environment names another.
    public static string Model(this ImageProvider p)
    {
        // An environment value that is null or empty falls back to the built-in model name; any
        // other value is used exactly as given.
        if (p == ImageProvider.Gemini)
        {
            var gemini = ClaudeEndpoints.Environment("ALLETRA_GEMINI_IMAGE_MODEL");
            return string.IsNullOrEmpty(gemini) ? "gemini-3-pro-image-preview" : gemini;
        }
        var openAi = ClaudeEndpoints.Environment("ALLETRA_OPENAI_IMAGE_MODEL");
        return string.IsNullOrEmpty(openAi) ? "gpt-image-1" : openAi;
    }

    /// The preferred provider first, then every other one.
    public static List<ImageProvider> Order(ImageProvider preferred)
    {
        var order = new List<ImageProvider> { preferred };
        // For example, Order(Gemini) gives Gemini, then every other enum value in declaration
        // order, so each provider appears exactly once.
        order.AddRange(Enum.GetValues<ImageProvider>().Where(p => p != preferred));
        return order;
    }
}

/// Pictures, for the image-making modes: the user's own keys first where they're allowed, then
/// Alletra's managed route, each in the order of the preferred provider.
public sealed class ImageGenerator
{
    private HttpClient _http;
    private IntegrationsModel _integrations;
    private AlletraAi _alletra;

    /// <summary>
    /// Without a runner passed in, resting state is shared with the rest of the app through
    /// FallbackRunner.Shared.
    /// </summary>
    private readonly FallbackRunner _runner;

    public ImageGenerator(HttpClient http, IntegrationsModel integrations, AlletraAi alletra, FallbackRunner? runner = null)
    {
        _http = http;
        _integrations = integrations;
        _alletra = alletra;
        _runner = runner ?? FallbackRunner.Shared;
    }

    public static string GeminiBase
    {
        get
        {
            var url = ClaudeEndpoints.Environment("ALLETRA_GEMINI_URL");
            // A trailing slash is trimmed from an override so the path appended in OnceAsync
            // doesn't produce a double slash.
            return string.IsNullOrEmpty(url) ? "https://generativelanguage.googleapis.com" : url.TrimEnd('/');
        }
    }

    public static string OpenAiBase
    {
        get
        {
            var url = ClaudeEndpoints.Environment("ALLETRA_OPENAI_URL");
            return string.IsNullOrEmpty(url) ? "https://api.openai.com" : url.TrimEnd('/');
        }
    }

    /// The ordered route plan: the caller's own keys first (only where own keys are allowed and
    /// there's one to spend), then the managed route for every provider.
    public List<(string Name, ImageProvider Provider, bool Personal)> Plan(ImageProvider preferred)
    {
        var order = ImageProviders.Order(preferred);
        var plan = new List<(string, ImageProvider, bool)>();
        // Personal entries are only added for providers with a stored key. For example, with only
        // a Gemini key and Gemini preferred, the plan is that key, then the managed Gemini route,
        // then the managed entries for the remaining providers.
        if (_integrations.OwnKeysAllowed)
        {
            foreach (var p in order)
                if (_integrations.HasPersonalKey(p.Integration()))
                    plan.Add(("Your " + p.Title() + " key", p, true));
        }
        foreach (var p in order)
            plan.Add(("Alletra · " + p.Title(), p, false));
        return plan;
    }

    /// <summary>
    /// The personal key is read inside the route's lambda, so it is looked up when that route
    /// actually runs, not when the plan is built. A null provider means the user's preferred image
    /// provider.
    /// </summary>
    public Task<byte[]> GenerateAsync(
        string prompt, ImageProvider? provider = null, bool portrait = false,
        CancellationToken cancel = default)
        => _runner.RunAsync(Plan(provider ?? _integrations.PreferredImage)
            .Select(step => new FallbackRoute<byte[]>(
                step.Name,
                c => OnceAsync(prompt, step.Provider, portrait,
                    step.Personal ? _integrations.PersonalKey(step.Provider.Integration()) : null, c)))
            .ToList(), cancel);

    /// One attempt: through the managed service when there's no key, straight to the provider otherwise.
    private async Task<byte[]> OnceAsync(string prompt, ImageProvider provider, bool portrait, string? key, CancellationToken cancel)
    {
        var model = provider.Model();
        JsonObject body;
        Uri url;
        if (provider == ImageProvider.Gemini)
        {
            // This URL is only used on the direct, keyed path; the managed path never reads it.
            url = new Uri(GeminiBase + "/v1beta/models/" + model + ":generateContent");
            body = new JsonObject
            {
                ["contents"] = new JsonArray(new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = prompt }) }),
                ["generationConfig"] = new JsonObject
                {
                    ["responseModalities"] = new JsonArray("IMAGE"),
                    ["imageConfig"] = new JsonObject { ["aspectRatio"] = portrait ? "9:16" : "16:9" },
                },
            };
            // The managed request carries only the provider id and this body, so the model has to
            // go in the body. The direct Gemini call carries the model in the URL instead.
            if (key is null)
                body["model"] = model;
        }
        else
        {
            url = new Uri(OpenAiBase + "/v1/images/generations");
            body = new JsonObject
            {
                ["model"] = model,
                ["prompt"] = prompt,
                ["n"] = 1,
                ["size"] = portrait ? "1024x1536" : "1536x1024",
            };
        }

        // Attempt timeout: a hung socket mustn't hold up the rest of the routes.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The limit is linked to the caller's token, so a caller cancelling still stops the
        // attempt straight away.
        limit.CancelAfter(TimeSpan.FromSeconds(180));
        string json;
        try
        {
            HttpRequestMessage request;
            if (key is null)
            {
                // On the managed path the request, including where it goes, comes from the managed
                // service, and no key is attached.
                request = await _alletra.RequestAsync(provider.Id(), body.ToJsonString(), null, false, limit.Token).ConfigureAwait(false);
            }
            else
            {
                request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
                };
                // Gemini takes its key in a header of its own, while OpenAI takes a bearer
                // Authorization header.
                if (provider == ImageProvider.Gemini)
                    request.Headers.TryAddWithoutValidation("x-goog-api-key", key);
                else
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
            }
            // Both the request and the response are disposed once the body has been read.
            using (request)
            using (var response = await _http.SendAsync(request, limit.Token).ConfigureAwait(false))
            {
                // Any status other than 200 counts as a failure. The managed path gets its error
                // from AlletraAi.Error, while the direct path classifies the status itself.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw key is null ? AlletraAi.Error((int)response.StatusCode, false)
                        : new ClaudeFailure($"{provider.Title()} couldn't generate the image ({(int)response.StatusCode}).",
                            ClaudeErrors.Classify((int)response.StatusCode, null, null), (int)response.StatusCode);
                json = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The filter only matches when the caller didn't cancel, so this is the 180-second
            // limit firing. It is rethrown as a Timeout failure so the runner tries the next
            // route.
            throw new ClaudeFailure(provider.Title() + " didn't answer in time.", ClaudeErrorKind.Timeout);
        }
        catch (HttpRequestException error)
        {
            // A network failure carries status 0 and keeps the original exception as its inner
            // cause.
            throw new ClaudeFailure("Couldn't reach " + provider.Title() + ": " + error.Message, ClaudeErrorKind.Network, 0, null, error);
        }
        // Decode runs outside the try, so its own ClaudeFailure reaches the runner unchanged.
        return Decode(json, provider);
    }

    /// The picture inside a provider's response, or a failure saying there wasn't a usable one.
    public static byte[] Decode(string json, ImageProvider provider)
    {
        // Malformed JSON → we say so, not crash.
        JsonObject? root;
        // JSON that parses but isn't an object leaves root null. For example, "[]" therefore ends
        // in the "no usable image" failure rather than a crash.
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { throw new ClaudeFailure(provider.Title() + " returned an unreadable image response.", ClaudeErrorKind.Other); }

        // The image arrives inline as base64.
        string? b64 = provider == ImageProvider.Gemini
            ? root?["candidates"] is JsonArray candidates
              && candidates.FirstOrDefault()?["content"]?["parts"] is JsonArray parts
              ? parts.Select(p => (string?)p?["inlineData"]?["data"]).FirstOrDefault(d => d != null)
              : null
            : root?["data"] is JsonArray data
              ? (string?)data.FirstOrDefault()?["b64_json"]
              : null;

        byte[]? bytes = null;
        if (b64 != null)
        {
            // Malformed base64 is swallowed here, leaving bytes null so it falls into the same
            // failure as a missing image.
            try { bytes = Convert.FromBase64String(b64); } catch (FormatException) { }
        }
        // Missing or unreadable base64, or bytes without an image signature.
        if (bytes == null || !LooksLikeImage(bytes))
            throw new ClaudeFailure(provider.Title() + " returned no usable image.", ClaudeErrorKind.Other);
        return bytes;
    }

    /// Whether the bytes start with a PNG, JPEG or RIFF/WebP signature.
    public static bool LooksLikeImage(byte[] b) =>
        (b.Length > 12 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71) ||
        (b.Length > 12 && b[0] == 255 && b[1] == 216) ||
        (b.Length > 12 && b[0] == 82 && b[1] == 73 && b[2] == 70 && b[3] == 70 && b[8] == 87);
}
