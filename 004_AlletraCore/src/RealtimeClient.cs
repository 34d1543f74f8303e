using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// A small Phoenix-channels client for Supabase Realtime: presence, broadcast and postgres changes carried together on one private channel per topic.
///
/// It joins with a project token that expires, so <see cref="UpdateTokenAsync"/> pushes a refreshed one to every joined topic, and every topic is joined
/// again with a fresh token when the connection is rebuilt.
/// </summary>
public sealed partial class RealtimeClient(Func<Uri> baseUrl, Func<string> apiKey, Func<Task<string>> token) : IDisposable
{
	public event Action<string, string, JsonElement>? Broadcast;
	/// <summary>topic, participants that arrived (track key → state), keys that left, and whether this is the complete list</summary>
	public event Action<string, IReadOnlyDictionary<string, JsonElement>, IReadOnlyCollection<string>, bool>? Presence;
	public event Action<bool>? ConnectionChanged;

	public bool Connected { get; private set; }

	/// <summary>
	/// Topic → ref of its latest phx_join. An empty string means it is joined but no join has gone
	/// out yet, so Remove gives null only for a topic that was never joined.
	/// </summary>
	private readonly Dictionary<string, string?> joined = [];
	private readonly Dictionary<string, string> presenceKeys = [];
	private readonly Dictionary<string, JsonObject> tracked = [];
	private CancellationTokenSource? run;
	private ClientWebSocket? socket;
	private readonly object gate = new();
	private readonly SemaphoreSlim sendLock = new(1, 1);
	private int nextRef;

	private static Uri SocketUrl(Uri baseUrl, string key) => new UriBuilder(new Uri(baseUrl, "realtime/v1/websocket"))
	{
		Scheme = baseUrl.Scheme == "https" ? "wss" : "ws",
		Query = "apikey=" + Uri.EscapeDataString(key) + "&vsn=1.0.0"
	}.Uri;

	/// <summary>Joins (or re-announces) a topic, optionally remembering the presence key this client is tracked under.</summary>
	public void Join(string topic, string? presenceKey = null)
	{
		lock (gate)
		{
			// A repeat Join keeps the existing ref rather than resetting it.
			if (!joined.ContainsKey(topic))
				joined[topic] = "";
			if (presenceKey != null)
				presenceKeys[topic] = presenceKey;
		}
		EnsureRunning();
		// If the socket isn't open yet, this frame is dropped. The loop joins every topic again
		// once it connects, which covers that case.
		_ = SendJoinAsync(topic);
	}

	public void Leave(string topic)
	{
		string? reference;
		lock (gate)
		{
			joined.Remove(topic, out reference);
			presenceKeys.Remove(topic);
			tracked.Remove(topic);
		}
		if (reference != null)
			_ = SendAsync(Frame("realtime:" + topic, "phx_leave", [], null));
	}

	public IReadOnlyCollection<string> Topics { get { lock (gate) return [.. joined.Keys]; } }

	private void EnsureRunning()
	{
		lock (gate)
		{
			// Only one loop runs per client. Dispose clears run, so a later Join starts a fresh
			// one.
			if (run != null) return;
			run = new CancellationTokenSource();
			_ = Task.Run(() => LoopAsync(run.Token));
		}
	}

	private async Task LoopAsync(CancellationToken cancel)
	{
		var pause = TimeSpan.FromSeconds(1);
		while (!cancel.IsCancellationRequested)
		{
			try
			{
				using var ws = new ClientWebSocket();
				// Publishing the socket lets SendAsync reach it. Frames sent before this point are
				// dropped.
				socket = ws;

				using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
				// The 15-second cap applies to the connect only, and it is linked so Dispose
				// aborts a hanging connect too.
				connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
				await ws.ConnectAsync(SocketUrl(baseUrl(), apiKey()), connectTimeout.Token);

				Connected = true;
				ConnectionChanged?.Invoke(true);
				// The backoff resets only after a connect succeeds.
				pause = TimeSpan.FromSeconds(1);

				// Topics is a snapshot, so a concurrent Join or Leave can't break the enumeration.
				// Each join fetches a fresh token.
				foreach (var topic in Topics) await SendJoinAsync(topic);

				using var beat = new CancellationTokenSource();
				using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, beat.Token);
				// SendAsync targets whatever socket is current, so the heartbeat must be stopped
				// (beat) when this connection ends. Otherwise it would keep beating on the next
				// one.
				_ = Task.Run(() => HeartbeatAsync(ws, linked.Token));

				// This returns on a Close frame or a non-open state, and throws on a broken
				// socket. Either way the loop reconnects.
				try { await ReceiveAsync(ws, cancel); }
				finally { beat.Cancel(); }
			}
			catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
			catch (Exception) { /* reconnect below */ }
			finally
			{
				socket = null;
				if (Connected) { Connected = false; ConnectionChanged?.Invoke(false); }
			}

			try { await Task.Delay(pause, cancel); } catch (OperationCanceledException) { return; }
			// Waits go 1, 2, 4, 8, 16, 30, 30… seconds.
			pause = TimeSpan.FromSeconds(Math.Min(30, pause.TotalSeconds * 2));
		}
	}

	private async Task HeartbeatAsync(ClientWebSocket ws, CancellationToken cancel)
	{
		try
		{
			while (!cancel.IsCancellationRequested)
			{
				await Task.Delay(TimeSpan.FromSeconds(25), cancel);
				await SendAsync(Frame("phoenix", "heartbeat", [], null));
			}
		}
		catch (Exception) { /* the receive loop notices a broken socket and reconnects */ }
	}

	private async Task ReceiveAsync(ClientWebSocket ws, CancellationToken cancel)
	{
		// Frames larger than the buffer arrive in pieces and are collected in message until
		// EndOfMessage.
		var buffer = new byte[16 * 1024];
		var message = new System.IO.MemoryStream();

		while (ws.State == WebSocketState.Open && !cancel.IsCancellationRequested)
		{
			var result = await ws.ReceiveAsync(buffer, cancel);
			if (result.MessageType == WebSocketMessageType.Close) return;

			message.Write(buffer, 0, result.Count);
			if (!result.EndOfMessage) continue;

			// GetBuffer avoids a copy, but its array can be longer than the message, hence the
			// explicit Length.
			var raw = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
			message.SetLength(0);
			Handle(raw);
		}
	}

	/// <summary>Announces (or updates) what this client is. The state is re-sent on every rejoin, so a reconnect simply tells everyone where we are again.</summary>
	public Task TrackAsync(string topic, JsonObject state)
	{
		// Remembered so SendJoinAsync can re-track it after every rejoin.
		lock (gate) tracked[topic] = state;
		// The state stays in tracked, and a JsonNode can have only one parent, so the payload gets
		// a clone.
		return SendAsync(Frame("realtime:" + topic, "presence", new JsonObject
		{
			["type"] = "presence",
			["event"] = "track",
			["payload"] = state.DeepClone()
		}, null));
	}

	/// <summary>Turns a presence payload into who arrived and who left; the last meta of each track key is taken as its state.</summary>
	public void HandlePresence(string topic, bool full, JsonElement payload)
	{
		var joins = new Dictionary<string, JsonElement>();
		var leaves = new List<string>();

		void Read(JsonElement group, Action<string, JsonElement?> each)
		{
			if (group.ValueKind != JsonValueKind.Object) return;
			foreach (var track in group.EnumerateObject())
			{
				JsonElement? state = null;
				if (track.Value.ValueKind == JsonValueKind.Object && track.Value.TryGetProperty("metas", out var metas) && metas.ValueKind == JsonValueKind.Array)
					foreach (var meta in metas.EnumerateArray()) state = meta.Clone();
				each(track.Name, state);
			}
		}

		// A full list is a plain key → {metas} map with no leaves.
		if (full) Read(payload, (key, state) => { if (state is { } s) joins[key] = s; });
		else
		{
			if (payload.TryGetProperty("joins", out var joinGroup)) Read(joinGroup, (key, state) => { if (state is { } s) joins[key] = s; });
			if (payload.TryGetProperty("leaves", out var leaveGroup)) Read(leaveGroup, (key, _) => leaves.Add(key));
		}

		Presence?.Invoke(topic, joins, leaves, full);
	}

	private string Frame(string topic, string eventName, JsonObject payload, string? joinRef = null) => new JsonObject
	{
		["topic"] = topic,
		["event"] = eventName,
		["payload"] = payload,
		["ref"] = Interlocked.Increment(ref nextRef).ToString(),
		["join_ref"] = joinRef
	}.ToJsonString();

	private async Task SendJoinAsync(string topic)
	{
		// The token is awaited before taking the lock, since a lock can't span an await.
		var key = await token();
		var reference = Interlocked.Increment(ref nextRef).ToString();
		string? presenceKey;
		JsonObject? mine;
		lock (gate)
		{
			// A Leave during the await must not bring the topic back.
			if (!joined.ContainsKey(topic)) return;
			joined[topic] = reference;
			presenceKeys.TryGetValue(topic, out presenceKey);
			tracked.TryGetValue(topic, out mine);
		}

		var config = new JsonObject
		{
			["config"] = new JsonObject
			{
				// this client never receives its own broadcasts
				["broadcast"] = new JsonObject { ["ack"] = false, ["self"] = false },
				["presence"] = new JsonObject { ["key"] = presenceKey ?? "" },
				["postgres_changes"] = new JsonArray(),
				["private"] = true
			},
			["access_token"] = key
		};

		await SendAsync(Frame("realtime:" + topic, "phx_join", config, reference));
		// Without this, presence would be lost after a reconnect.
		if (mine != null) await TrackAsync(topic, mine);
	}

	/// <summary>Pushes a refreshed project token to every joined topic.</summary>
	public async Task UpdateTokenAsync(string access)
	{
		// Topics joined later get their token through token() in SendJoinAsync instead.
		foreach (var topic in Topics)
			await SendAsync(Frame("realtime:" + topic, "access_token", new JsonObject { ["access_token"] = access }));
	}

	private async Task SendAsync(string json)
	{
		// Read once so the check and the send use the same socket. With no open socket the frame
		// is silently dropped.
		var ws = socket;
		if (ws == null || ws.State != WebSocketState.Open) return;

		// A ClientWebSocket allows one send at a time. Heartbeats, joins and tracks all share it.
		await sendLock.WaitAsync();
		try
		{
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
			await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, timeout.Token);
		}
		catch (Exception) { /* the frame is dropped */ }
		finally { sendLock.Release(); }
	}

	public void Dispose()
	{
		CancellationTokenSource? stop;
		// The loop is taken out under the lock but cancelled outside it.
		lock (gate) { stop = run; run = null; joined.Clear(); }
		stop?.Cancel();
		// Abort wakes a pending receive that cancellation alone might leave waiting.
		try { socket?.Abort(); } catch (Exception) { }
	}
}
