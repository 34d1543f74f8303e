using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>The Messages API body for a request: always streamed, since the client reads it as SSE.</summary>
public static class ClaudeBody
{
    /// <summary>The body is the same on every route; the hosted route forwards it unchanged.</summary>
    public static JsonObject Build(ClaudeRequest request, ClaudeRoute route)
    {
        var body = new JsonObject
        {
            ["model"] = request.Model,
            ["max_tokens"] = request.MaxTokens,
            ["stream"] = true,
            ["messages"] = request.Messages.DeepClone(),
        };
        if (request.System.Length > 0)
        {
            var system = ClaudeContent.Text(request.System);
            if (request.CacheSystem) system["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
            body["system"] = new JsonArray(system);
        }
        if (request.IsToolTurn) body["tools"] = request.Tools!.DeepClone();
        return body;
    }

    public static string Serialize(JsonObject body) => body.ToJsonString();
}
