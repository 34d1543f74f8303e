/*
 * Creates a share link for a video in order: a server call makes the link row, then the poster and
 * video are uploaded to the paths that row returns, the stored size is patched and the link list
 * reloaded. Progress goes through a callback tagged with the stage. If any step after the row
 * exists throws, the row is deleted before the exception is rethrown.
 */
namespace Alletra.Core;

/// <summary>Make a video into a link: the row first, then the poster and then the video itself, so the bytes have somewhere to go by the time they arrive.</summary>
public sealed class ShareService
{
    public sealed class Video
    {
        public double Duration { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public byte[]? Poster { get; init; }
        public string File { get; init; } = "";
    }

    public enum Stage { Making, Uploading }

    private readonly Cloud cloud;
    private readonly MediaTransfer transfer;

    public ShareService(Cloud cloud, MediaTransfer transfer)
    {
        this.cloud = cloud;
        this.transfer = transfer;
    }

    public async Task<ShareLink> CreateAsync(Guid team, string title, Guid? project, Video video,
        LinkOptions options, Action<Stage, double>? progress = null, CancellationToken cancel = default)
    {
        progress?.Invoke(Stage.Making, 0);
        ShareLink? share = null;
        try
        {
            var slug = options.Slug.Trim().ToLowerInvariant();
            // Password is sent only for Private links, and a non-empty slug and indexing only for
            // Public ones.
            share = await cloud.Client.RpcAsync<ShareLink>("create_share", new
            {
                p_team = team, p_title = title, p_project = project, p_duration = video.Duration,
                p_width = video.Width, p_height = video.Height, p_allow_comments = options.AllowComments,
                p_allow_download = options.AllowDownload,
                p_kind = LinkKindInfo.Raw(options.Kind),
                p_password = options.Kind == LinkKind.Private ? options.Password : null,
                p_expires_at = options.ExpiresAt,
                p_slug = options.Kind == LinkKind.Public && slug.Length > 0 ? slug : null,
                p_indexable = options.Kind == LinkKind.Public && options.Indexable,
            }, cancel).ConfigureAwait(false);

            // Size is read before uploading so progress can report a fraction; Math.Max below
            // keeps an empty file from dividing by zero.
            var bytes = new FileInfo(video.File).Length;
            progress?.Invoke(Stage.Uploading, 0);
            if (share.PosterPath is { Length: > 0 } poster && video.Poster is { Length: > 0 } data)
            {
                // A failed poster upload is ignored so the video still goes up, though
                // cancellation still propagates.
                try { await transfer.UploadAsync(data, "reviews", poster, "image/jpeg", cancel).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            await transfer.UploadAsync(video.File, "reviews", share.VideoPath ?? "", "video/mp4",
                sent => progress?.Invoke(Stage.Uploading, (double)sent / Math.Max(1, bytes)), cancel).ConfigureAwait(false);
            // Recording the size is likewise best-effort.
            try { await cloud.Client.PatchAsync(new Q("share_links").Eq("id", share.Id), new { video_size = bytes }, cancel).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            await cloud.LoadLinksAsync().ConfigureAwait(false);
            return share;
        }
        catch
        {
            if (share != null)
            {
                // Cleanup failures are swallowed so the original exception reaches the caller.
                try { await cloud.Client.DeleteAsync(new Q("share_links").Eq("id", share.Id)).ConfigureAwait(false); }
                catch (Exception) { }
            }
            throw;
        }
    }
}
