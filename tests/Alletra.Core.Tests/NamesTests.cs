using System.Net;
using System.Text;

namespace Alletra.Core.Tests;

/// <summary>Values written under one name are read back under the same one.</summary>
public class NamesTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("alletra-names").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    sealed class Fake : HttpMessageHandler
    {
        public readonly List<string> Bodies = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            if (request.Content is not null) Bodies.Add(await request.Content.ReadAsStringAsync(cancel));
            return new(HttpStatusCode.Created) { Content = new StringContent("", Encoding.UTF8, "application/json") };
        }
    }

    sealed class Prefs : IPreferenceStore
    {
        public string? Get(string key) => null;
        public void Set(string key, string? value) { }
    }

    [Fact]
    public async Task A_comment_at_a_moment_is_stored_in_the_column_the_comments_are_read_from()
    {
        new CloudLink { ProjectId = Guid.NewGuid(), TeamId = Guid.NewGuid() }.Save(dir);
        var fake = new Fake();
        var http = new HttpClient(fake);
        var cloud = new Cloud(new CloudClient(http, () => new Uri("http://cloud.test/"), () => "anon", new MemorySessionStore()));
        var transfer = new MediaTransfer(http, () => new Uri("http://media.test/"), _ => Task.FromResult(""), new PreferencePendingUploads(new Prefs()));
        var sync = new ProjectSync(dir, cloud, transfer, new ShareService(cloud, transfer));

        await sync.AddCommentAsync("Tighten this cut", 12.5);

        Assert.Equal(12.5, CloudJson.Read<Comment>(Assert.Single(fake.Bodies))!.TimeSec);
    }
}
