using System.Text.Json;

namespace Alletra.Core;

public sealed partial class RealtimeClient
{
	/// <summary>Reads one Phoenix frame: broadcasts and presence go to their events, the topic without its <c>realtime:</c> prefix.</summary>
	private void Handle(string raw)
	{
		try
		{
			using var doc = JsonDocument.Parse(raw);
			var frame = doc.RootElement;
			if (frame.ValueKind != JsonValueKind.Object
				|| !frame.TryGetProperty("topic", out var t) || t.GetString() is not { } topic
				|| !frame.TryGetProperty("event", out var e) || !frame.TryGetProperty("payload", out var payload)) return;
			if (topic.StartsWith("realtime:", StringComparison.Ordinal)) topic = topic["realtime:".Length..];
			switch (e.GetString())
			{
				case "broadcast":
					if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("event", out var name) && name.GetString() is { } n)
						Broadcast?.Invoke(topic, n, payload.TryGetProperty("payload", out var inner) ? inner.Clone() : default);
					break;
				case "presence_state":
					HandlePresence(topic, true, payload);
					break;
				case "presence_diff":
					if (payload.ValueKind == JsonValueKind.Object) HandlePresence(topic, false, payload);
					break;
			}
		}
		catch (Exception ex) when (ex is JsonException or InvalidOperationException) { /* a frame we can't read is dropped */ }
	}
}
