namespace Alletra.Core;

using System.Text.Json.Serialization;

/// <summary>What probing a media file found out about it.</summary>
public sealed class ProbedFile
{
    public double? Duration { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    /// <summary>JPEG poster frame, for videos.</summary>
    public byte[]? Thumbnail { get; set; }
}

/// <summary>
/// The team's media library: the assets the team has added, uploaded under its
/// own folder in object storage.
/// </summary>
public sealed class WorkspaceLibrary
{
    Cloud cloud;
    MediaTransfer transfer;
    ILibraryProbe probe;
    string cacheRoot;

    public WorkspaceLibrary(Cloud cloud, MediaTransfer transfer, ILibraryProbe probe, string cacheRoot)
    {
        this.cloud = cloud;
        this.transfer = transfer;
        this.probe = probe;
        this.cacheRoot = cacheRoot;
    }

    static readonly HashSet<string> Videos = new() { "mp4", "mov", "m4v", "mkv", "avi", "webm", "mpg", "mpeg", "wmv", "mts", "m2ts" };
    static readonly HashSet<string> Images = new() { "png", "jpg", "jpeg", "gif", "webp", "bmp", "heic", "heif", "tif", "tiff", "avif" };
    static readonly HashSet<string> Audios = new() { "mp3", "m4a", "wav", "aac", "flac", "ogg", "oga", "aif", "aiff", "opus", "wma" };

    /// <summary>The kind a supported file extension maps to.</summary>
    public static string? KindOf(string path)
    {
        // The match ignores case, so "clip.MOV" counts as video; a file with no extension maps to
        // null.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return Videos.Contains(ext) ? "video" : Images.Contains(ext) ? "image" : Audios.Contains(ext) ? "audio" : null;
    }

    /// <summary>
    /// Uploads files into the team's library. Bytes already in the bucket are
    /// registered without being sent again, so adding the same file twice costs
    /// nothing beyond one more library row.
    /// </summary>
    public async Task AddAsync(IEnumerable<string> paths, Action<double>? progress = null, CancellationToken cancel = default)
    {
        // Both a chosen team and a signed-in user are needed; viewers are refused on the next
        // line.
        if (cloud.TeamId is not Guid teamId || cloud.UserId is not Guid me)
            throw new CloudException("Choose a workspace first.");
        if (!cloud.CanEdit(teamId)) throw new CloudException("Viewers can't add to the library.");
        var team = teamId.ToString().ToLowerInvariant();

        // Unsupported or missing files are dropped without an error; the call only fails when
        // nothing is left.
        var files = paths.Where(p => KindOf(p) is not null && File.Exists(p)).ToList();
        if (files.Count == 0) throw new CloudException("Add videos, images or audio files.");
        var sizes = files.Select(f => new FileInfo(f).Length).ToList();
        // At least 1 keeps the progress division defined when every file is empty.
        var total = Math.Max(1L, sizes.Sum());

        long done = 0;
        progress?.Invoke(0);

        for (var i = 0; i < files.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var file = files[i];
            var size = sizes[i];
            var kind = KindOf(file)!;

            // Hashing runs off the calling thread, since it reads the whole file.
            var sha = await Task.Run(() => MediaTransfer.Sha256Of(file, cancel), cancel).ConfigureAwait(false);

            // Already stored for this workspace: bytes somebody added before are
            // reused, not sent again.
            var existing = await cloud.Client.GetAsync<Row>(
                new Q("media_objects").Select("sha256").Eq("team_id", teamId).Eq("sha256", sha),
                cancel).ConfigureAwait(false);
            // Bytes are stored under team/sha256, so the same content in one team is uploaded only
            // once.
            if (existing.Count == 0)
            {
                // Copies the running total, so the callback adds the bytes sent in this file to a
                // fixed base: with 300 done of 1000 and 100 sent, it reports 0.4.
                var before = done;
                await transfer.UploadAsync(file, "media", $"{team}/{sha}", "application/octet-stream",
                    sent => progress?.Invoke((before + sent) / (double)total), cancel).ConfigureAwait(false);
                await cloud.Client.UpsertAsync("media_objects",
                    new { team_id = teamId, sha256 = sha, size, uploaded_by = me },
                    onConflict: "team_id,sha256", cancel).ConfigureAwait(false);
            }
            // Reused files count as done too, so progress still reaches 1.
            done += size;
            progress?.Invoke(done / (double)total);

            var info = await probe.ProbeAsync(file, kind, cancel).ConfigureAwait(false);
            var id = Guid.NewGuid();
            string? thumb = null;
            if (info.Thumbnail is { Length: > 0 } poster)
            {
                // Each thumbnail is keyed by the new row's id, so two rows with the same bytes
                // keep separate posters.
                var p = $"{team}/thumbs/{id.ToString().ToLowerInvariant()}.jpg";
                try
                {
                    await transfer.UploadAsync(poster, "media", p, "image/jpeg", cancel).ConfigureAwait(false);
                    thumb = p;
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    // A missing thumbnail never blocks the row itself.
                }
            }

            // Keeps only ASCII letters and digits, then at most 8 of them, with "bin" when none
            // remain.
            var ext = new string(Path.GetExtension(file).TrimStart('.').ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
            var name = Path.GetFileNameWithoutExtension(file);
            // Every added file gets a new row with a new id, even when its bytes were reused.
            await cloud.Client.UpsertAsync("team_media",
                new
                {
                    id,
                    team_id = teamId,
                    name = name.Length > 200 ? name[..200] : name,
                    kind,
                    sha256 = sha,
                    size,
                    ext = ext.Length == 0 ? "bin" : ext[..Math.Min(8, ext.Length)],
                    duration = info.Duration,
                    width = info.Width,
                    height = info.Height,
                    thumb,
                    created_by = me,
                },
                onConflict: "id", cancel).ConfigureAwait(false);
            thumb = null;
        }

        // The library and usage are reloaded once, after all files are added.
        await cloud.LoadLibraryAsync().ConfigureAwait(false);
        await cloud.LoadUsageAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The item as a local file, downloaded once into a per-workspace cache.
    /// </summary>
    public async Task<string> LocalFileAsync(LibraryItem item, Action<double>? progress = null, CancellationToken cancel = default)
    {
        var ext = new string(item.Ext.Where(char.IsAsciiLetterOrDigit).ToArray());
        // The cache is split per team and named by hash, so identical bytes are downloaded once
        // per team, whatever their name.
        var file = Path.Combine(cacheRoot, item.TeamId.ToString().ToLowerInvariant(), $"{item.Sha256}.{(ext.Length == 0 ? "bin" : ext)}");
        // A file already in the cache is returned without checking its contents.
        if (File.Exists(file)) return file;

        await transfer.DownloadAsync("media", $"{item.TeamId.ToString().ToLowerInvariant()}/{item.Sha256}", file, progress, cancel)
            .ConfigureAwait(false);
        return file;
    }

    public async Task RenameAsync(LibraryItem item, string name, CancellationToken cancel = default)
    {
        await cloud.Client.PatchAsync(new Q("team_media").Eq("id", item.Id), new { name }, cancel).ConfigureAwait(false);
        await cloud.LoadLibraryAsync().ConfigureAwait(false);
    }

    /// <summary>Removes the library row only; the stored bytes are left alone.</summary>
    public async Task RemoveAsync(LibraryItem item, CancellationToken cancel = default)
    {
        await cloud.Client.DeleteAsync(new Q("team_media").Eq("id", item.Id), cancel).ConfigureAwait(false);
        await cloud.LoadLibraryAsync().ConfigureAwait(false);
        await cloud.LoadUsageAsync().ConfigureAwait(false);
    }

    /// <summary>Whether the current person may remove an item: their own while they can edit, or any when they manage the team.</summary>
    public bool CanRemove(LibraryItem item)
    {
        // Creators may remove their own items only while they can still edit in that team;
        // managers may remove any.
        return (item.CreatedBy == cloud.UserId && cloud.CanEdit(item.TeamId))
               || (cloud.Roles.TryGetValue(item.TeamId, out var r) && TeamRoleInfo.CanManage(r));
    }

    sealed class Row
    {
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }
}
