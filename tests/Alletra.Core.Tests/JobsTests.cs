using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace Alletra.Core.Tests;

/// <summary>The Core jobs the other test files leave out: AI design (job 4) and the cloud's realtime frames and roles (job 6).</summary>
public class JobsTests
{
    sealed class Claude(string reply) : IClaude
    {
        public Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default) =>
            Task.FromResult(new ClaudeReply { Content = [ClaudeContent.Text(reply)], StopReason = "end_turn" });

        public async IAsyncEnumerable<ClaudeStreamItem> StreamAsync(ClaudeRequest request,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel = default)
        {
            yield return new ClaudeDone(await CompleteAsync(request, cancel));
        }
    }

    [Fact]
    public async Task AiDesigner_builds_each_direction_from_the_spec_and_fails_when_none_reads()
    {
        var spec = """{"name":"Speaker","center":[0.3,1.4],"duration":60,"layers":[{"kind":"text","rect":[0,0,1,1],"text":"Jane Doe"},{"kind":"sparkle","rect":[0,0,1,1]}]}""";
        var made = await new AiDesigner(new Claude("Here:\n```json\n" + spec + "\n```")).MakeAsync("name tag", AiComponentKind.LowerThird, null!, false, new BrandKit(), count: 2);

        Assert.Equal([AiDesigner.Directions[0].Style, AiDesigner.Directions[1].Style], made.Select(m => m.Direction));
        var t = made[0].Template;
        Assert.Equal((TemplateCategory.LowerThirds, 20.0, new Point(0.3, 1)), (t.Category, t.Duration, t.Center));
        Assert.Equal("Jane Doe", t.Design.Layers.Single().Text);
        await Assert.ThrowsAsync<AiCreateFailure>(() => new AiDesigner(new Claude("Sorry, no.")).MakeAsync("x", AiComponentKind.Auto, null!, false, new BrandKit()));
    }

    [Fact]
    public async Task Realtime_skips_an_unreadable_frame_and_hands_on_a_broadcast_without_the_prefix()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        using var realtime = new RealtimeClient(() => new Uri($"http://127.0.0.1:{port}/"), () => "anon", () => Task.FromResult("token"));
        var got = new TaskCompletionSource<(string, string, string?)>();
        realtime.Broadcast += (topic, name, payload) => got.TrySetResult((topic, name, payload.GetProperty("id").GetString()));

        realtime.Join("team:1");
        var context = await http.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("anon", context.Request.QueryString["apikey"]);
        var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        foreach (var frame in new[] { "not json", """{"topic":"realtime:team:1","event":"broadcast","payload":{"type":"broadcast","event":"projects","payload":{"id":"p1"}},"ref":null}""" })
            await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, default);

        Assert.Equal(("team:1", "projects", "p1"), await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void A_role_the_app_does_not_know_reads_as_viewer()
    {
        var invite = CloudJson.Read<Invite>("""{"code":"A","role":"guest"}""")!;
        Assert.Equal(TeamRole.Viewer, invite.Role);
        Assert.False(invite.Role.CanEdit() || invite.Role.CanManage());
        Assert.Equal("admin", CloudJson.Read<Invite>("""{"role":"Admin"}""")!.Role.Raw());
    }
}
