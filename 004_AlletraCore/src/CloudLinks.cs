/*
 * Sends a partial update of a share link's settings in one remote call, then reloads the cloud's
 * link list so local state reflects the change.
 */
namespace Alletra.Core;

/// <summary>Changing what a link allows, after it exists.</summary>
public static class CloudLinks
{
    public static async Task UpdateLinkAsync(this Cloud cloud, ShareLink link,
        LinkKind? kind = null, string? password = null, DateTimeOffset? expiresAt = null, bool clearExpiry = false,
        string? slug = null, bool? indexable = null, bool? allowComments = null, bool? allowDownload = null,
        CancellationToken cancel = default)
    {
        // Every parameter is sent, nulls included; clearExpiry travels as its own flag beside
        // expiresAt, and kind is converted to its raw form only when given.
        await cloud.Client.RpcAsync("set_share_settings", new
        {
            p_id = link.Id, p_kind = kind == null ? null : LinkKindInfo.Raw(kind.Value),
            p_password = password, p_expires_at = expiresAt, p_clear_expiry = clearExpiry, p_slug = slug,
            p_indexable = indexable, p_allow_comments = allowComments, p_allow_download = allowDownload,
        }, cancel).ConfigureAwait(false);
        await cloud.LoadLinksAsync().ConfigureAwait(false);
    }
}
