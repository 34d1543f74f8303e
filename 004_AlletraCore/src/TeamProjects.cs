namespace Alletra.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Team-owned projects and their local copies in the library.
/// </summary>
public sealed class TeamProjects
{
    Cloud cloud;
    MediaTransfer transfer;
    ShareService shares;
    Func<string> libraryFolder;

    public TeamProjects(Cloud cloud, MediaTransfer transfer, ShareService shares, Func<string> libraryFolder)
    {
        this.cloud = cloud;
        this.transfer = transfer;
        this.shares = shares;
        this.libraryFolder = libraryFolder;
        downloading = new Dictionary<Guid, double>();
        gate = new object();
    }

    readonly Dictionary<Guid, double> downloading;
    readonly object gate;

    /// <summary>Downloads in progress, project id → 0…1.</summary>
    public IReadOnlyDictionary<Guid, double> Downloading
    {
        get { lock (gate) return new Dictionary<Guid, double>(downloading); }
    }

    public event Action? Changed;

    /// <summary>The local copy of a project in the library, when there is one.</summary>
    public string? LocalCopy(Guid project)
    {
        var root = libraryFolder();
        if (!Directory.Exists(root)) return null;
        try
        {
            foreach (var folder in Directory.EnumerateDirectories(root, "*.alletra"))
            {
                var link = Path.Combine(folder, "cloud.json");
                if (File.Exists(link) && CloudLink.Load(folder).ProjectId == project) return folder;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }

    public bool IsDownloading(Guid project)
    {
        lock (gate) return downloading.ContainsKey(project);
    }

    void Set(Guid project, double? progress)
    {
        lock (gate)
        {
            if (progress is double p) downloading[project] = p;
            else downloading.Remove(project);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Fetches the project's latest version and writes a local copy into the
    /// library. The bundle is staged first and moved in whole, and its cloud
    /// link records the project, the team and the version.
    /// </summary>
    public async Task<string> DownloadAsync(
        CloudProject project,
        byte[]? thumbnail = null,
        CancellationToken cancel = default)
    {
        // A second download of the same project while one runs is refused; the entry in the
        // progress map is what marks it as running.
        if (IsDownloading(project.Id))
            throw new CloudException("This project is already downloading.");
        // Registers the download before any awaits, so the project shows as downloading from the
        // start.
        Set(project.Id, 0);
        try
        {
            // Only the newest version is fetched: ordered by version descending and limited to one
            // row.
            var q = new Q("project_versions").Select("version, doc, manifest")
                .Eq("project_id", project.Id)
                .Order("version", false)
                .Limit(1);
            var found = await cloud.Client.GetAsync<VersionData>(q, cancel).ConfigureAwait(false);
            if (found.Count == 0) throw new CloudException("This project has no saved version yet.");
            var version = found[0];

            // Staged in a hidden folder, then moved in whole, so a half copy
            // never shows up as a project somebody might open.
            var library = libraryFolder();
            // The staging folder sits inside the library, so the final move stays on one volume;
            // the upper-cased id keeps each project's staging folder separate.
            var staging = Path.Combine(library, ".downloading", project.Id.ToString().ToUpperInvariant());
            Directory.CreateDirectory(staging);
            try
            {
                // The cloud link is written first, so the staged bundle records its project, team
                // and version before any media arrives.
                new CloudLink
                {
                    ProjectId = project.Id,
                    TeamId = project.TeamId,
                    Version = version.Version,
                }.Save(staging);

                // The sync engine fetches what the manifest lists.
                var sync = new ProjectSync(staging, cloud, transfer, shares);
                // Progress from the sync engine feeds the same map that Downloading and
                // IsDownloading read.
                await sync.DownloadAsync(version.Manifest, p => Set(project.Id, p), cancel).ConfigureAwait(false);

                // The document, and the base copy it was downloaded from.
                var node = JsonNode.Parse(version.Doc.GetRawText())!;
                // The document is decoded and encoded again before it is written, while
                // cloud-base.json keeps the fetched JSON as it was.
                ProjectSync.WriteAtomic(
                    Path.Combine(staging, "project.json"),
                    ProjectBundle.EncodeDocument(ProjectBundle.DecodeDocument(node.ToJsonString())));
                ProjectSync.WriteAtomic(
                    Path.Combine(staging, "cloud-base.json"),
                    node.ToJsonString());

                if (thumbnail is { Length: > 0 })
                    File.WriteAllBytes(Path.Combine(staging, "thumbnail.jpg"), thumbnail);

                // The name is picked just before the move, so an existing folder with the same
                // name gets a numbered sibling rather than being overwritten.
                var named = UniqueFolder(library, project.Name);
                Directory.Move(staging, named);
                // Removes the shared .downloading folder only when it is empty; an IOException
                // means another staging folder is still inside it.
                try { Directory.Delete(Path.GetDirectoryName(staging)!); } catch (IOException) { }
                return named;
            }
            catch (Exception e)
            {
                // After a connection problem or a cancellation the staged files are kept; any
                // other failure deletes them.
                if (!MediaTransfer.IsConnectionProblem(e) && e is not OperationCanceledException)
                {
                    try { Directory.Delete(staging, recursive: true); } catch (IOException) { }
                }
                throw;
            }
        }
        finally
        {
            // Runs on every outcome, so a failed or cancelled download never stays listed as
            // downloading.
            Set(project.Id, null);
        }
    }

    /// <summary>A folder name that is free on disk and filesystem-safe.</summary>
    public static string UniqueFolder(string library, string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names become '-', and leading and trailing dots and
        // spaces are trimmed, so " .Intro. " becomes "Intro".
        var safe = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim().Trim('.');
        if (safe.Length == 0) safe = "Team Project";
        // Long names are cut to 80 characters and their trailing spaces trimmed again.
        if (safe.Length > 80) safe = safe[..80].TrimEnd();

        var candidate = Path.Combine(library, safe + ".alletra");
        var n = 2;
        // Counts up from 2: "Intro.alletra" taken gives "Intro 2.alletra", then "Intro
        // 3.alletra".
        while (Directory.Exists(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(library, $"{safe} {n}.alletra");
            n++;
        }
        return candidate;
    }
}
