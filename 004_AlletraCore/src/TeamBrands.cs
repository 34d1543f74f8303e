using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>
/// Team-curated brands: a <c>brand_packs</c> row whose data is the BRAND.md document plus a manifest of its files — logo lockups, font files and screen
/// frames — each of which is stored as a shared media object addressed by its SHA-256.
///
/// <para>An installed team brand replaces the member's own copy when the team's version is newer, and is marked with the team it belongs to.</para>
/// </summary>
public sealed class TeamBrands(Cloud cloud, MediaTransfer transfer, IBrandLibrary library)
{
	/// <summary>
	/// Only lowercase hex fits, so an uppercase hash is rejected before it becomes part of a
	/// storage key.
	/// </summary>
	private static readonly Regex Sha = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

	/// <summary>Every file a shared brand carries — the defaults plus anything a family picked its own files for.</summary>
	public static List<string> FilesOf(BrandProfile b) =>
		[.. new[] { b.Logo, b.LogoInverse, b.Mark }
			.Concat(b.Display.Files.Select(f => f.File))
			.Concat(b.Body.Files.Select(f => f.File))
			.Concat(b.Screens.Select(s => s.File))
			.Where(f => !string.IsNullOrEmpty(f))
			.Distinct()
			.OrderBy(f => f, StringComparer.Ordinal)];

	/// <summary>A file path the installer will place on this machine, or <c>null</c> for anything that must not be written — one beginning with a separator, a
	/// drive, or a <c>..</c> segment. A brand pack comes from another machine, so every path in it is untrusted.</summary>
	public static string? SafePath(string path) => ProjectSync.SafePath(path);

	public TeamAsset? PackFor(string brandId) => cloud.BrandPacks.FirstOrDefault(a => a.Name == brandId);

	/// <summary>Whether sharing brands with the team is switched on. See <see cref="Film.DirectorFlags"/>.</summary>
	public static bool Enabled => Film.DirectorFlags.BrandTeamSharing;

	/// <summary>Publishes <paramref name="brand"/> to the signed-in team: uploads whatever the team does not already have, replaces its manifest, and marks the
	/// brand as shared so the upload pass and the installer on other machines agree on where it came from.</summary>
	public async Task ShareAsync(BrandProfile brand, Action<double>? progress = null, CancellationToken cancel = default)
	{
		var teamId = cloud.TeamId ?? throw new CloudException("Choose a workspace first.");
		var me = cloud.UserId ?? throw new CloudException("Choose a workspace first.");
		if (!cloud.CanEdit(teamId)) throw new CloudException("Viewers can't share brands.");

		// The lowercased team id is the storage prefix "team/sha". InstallAsync must build it the
		// same way to find the objects.
		var team = teamId.ToString().ToLowerInvariant();
		var folder = library.Folder(brand.Id);

		var manifest = new JsonObject();
		var paths = FilesOf(brand);
		for (var i = 0; i < paths.Count; i++)
		{
			cancel.ThrowIfCancellationRequested();
			var path = paths[i];
			// Unsafe or missing files are left out of the manifest entirely. Progress is not
			// reported for them.
			if (SafePath(path) == null) continue;
			var file = Path.Combine(folder, path);
			if (!File.Exists(file)) continue;

			var sha = await Task.Run(() => MediaTransfer.Sha256Of(file, cancel), cancel).ConfigureAwait(false);
			var size = new FileInfo(file).Length;

			// The media object is keyed by content, so bytes the team already holds are not
			// uploaded again.
			var existing = await cloud.Client.GetAsync<ShaRow>(
				new Q("media_objects").Select("sha256").Eq("team_id", teamId).Eq("sha256", sha), cancel).ConfigureAwait(false);
			if (existing.Count == 0)
			{
				await transfer.UploadAsync(file, "media", team + "/" + sha, "application/octet-stream", null, cancel).ConfigureAwait(false);
				// Ignoring duplicates on (team_id, sha256) lets two members upload the same file
				// at once without failing.
				await cloud.Client.InsertIgnoringDuplicatesAsync("media_objects",
					new { team_id = teamId, sha256 = sha, size, uploaded_by = me }, "team_id,sha256", cancel).ConfigureAwait(false);
			}

			manifest[path] = new JsonObject { ["sha256"] = sha, ["size"] = size };
			// Counts positions in the full list, e.g. the 3rd of 4 paths reports 0.75.
			progress?.Invoke((i + 1.0) / Math.Max(1, paths.Count));
		}

		// the published copy carries `team` so anyone installing it knows where it came from
		var shared = brand.Copy();
		shared.TeamId = team;
		shared.SharedAt = DateTime.UtcNow;

		var data = new JsonObject
		{
			["v"] = 1,
			["brand"] = JsonNode.Parse(BrandStore.Encode(shared)),
			["files"] = manifest,
			["sharedBy"] = cloud.Profile?.Name
		};
		// "v" marks the pack layout. The asset is keyed by the brand id, so sharing again replaces
		// the earlier pack.
		await cloud.SaveAssetAsync("brandpack", brand.Id, JsonDocument.Parse(data.ToJsonString()).RootElement).ConfigureAwait(false);

		// …and keeps the library's own copy marked too, so a team-curated brand reads as such before anyone has pulled it down
		library.SaveQuietly(shared);
	}

	/// <summary>Stops sharing without losing the brand: the member keeps their copy, unmarked, so nothing that depended on it disappears.</summary>
	public async Task UnshareAsync(BrandProfile brand)
	{
		var pack = PackFor(brand.Id);
		if (pack != null) await cloud.DeleteAssetAsync(pack).ConfigureAwait(false);

		// A copy leaves the caller's instance unchanged.
		var own = brand.Copy();
		own.TeamId = null;
		own.SharedAt = null;
		library.SaveQuietly(own);
	}

	/// <summary>What a team brand pack carries once read out of its JSON.</summary>
	private sealed record Pack(BrandProfile Brand, Dictionary<string, PackFile> Files);
	public sealed record PackFile(string Sha256, long Size);

	/// <summary>Brings every brand pack the team has parked into the library: the document, plus whichever files are missing or stale. A brand whose local
	/// copy is as new as the team's or newer is left alone. Returns how many brands were installed.</summary>
	public async Task<int> InstallAsync(CancellationToken cancel = default)
	{
		if (!Enabled) return 0;
		var installed = 0;

		// A snapshot, so the loop walks a fixed list across its awaits.
		foreach (var asset in cloud.BrandPacks.ToList())
		{
			cancel.ThrowIfCancellationRequested();
			var pack = Read(asset);
			if (pack == null) continue;

			var team = asset.TeamId.ToString().ToLowerInvariant();
			var local = library.Get(pack.Brand.Id);
			// Equal timestamps count as already current.
			if (local != null && local.Updated >= pack.Brand.Updated) continue;

			var folder = library.Folder(pack.Brand.Id);
			var complete = true;

			foreach (var (path, file) in pack.Files)
			{
				var safe = SafePath(path);
				// A bad path or hash marks the brand incomplete, so it is not installed, but the
				// other files are still fetched.
				if (safe == null || !Sha.IsMatch(file.Sha256)) { complete = false; continue; }

				var dest = Path.Combine(folder, safe);
				try
				{
					// A file whose hash already matches is not downloaded again. A mismatched one
					// is overwritten.
					if (File.Exists(dest) && MediaTransfer.Sha256Of(dest, cancel) == file.Sha256) continue;
					await transfer.DownloadAsync("media", team + "/" + file.Sha256, dest, null, cancel).ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is not OperationCanceledException) { complete = false; }
			}

			// only once every file is there does the team's version take the library entry — a brand whose file list half-arrived would otherwise replace a
			// working copy with one that resolves its screens to nothing
			if (!complete) continue;

			var brand = pack.Brand;
			// The team comes from the asset row, not from whatever the pack document says.
			brand.TeamId = team;
			library.SaveQuietly(brand);
			installed++;
		}

		return installed;
	}

	private static Pack? Read(TeamAsset asset)
	{
		try
		{
			if (asset.Data is not { ValueKind: JsonValueKind.Object } data || !data.TryGetProperty("brand", out var document)) return null;
			var brand = BrandStore.Decode(document.GetRawText());
			if (brand == null) return null;

			var files = new Dictionary<string, PackFile>();
			if (data.TryGetProperty("files", out var manifest) && manifest.ValueKind == JsonValueKind.Object)
				foreach (var entry in manifest.EnumerateObject())
				{
					// Entries without a sha256 or an integer size are skipped and never checked.
					if (!entry.Value.TryGetProperty("sha256", out var sha)) continue;
					if (!entry.Value.TryGetProperty("size", out var size) || !size.TryGetInt64(out var bytes)) continue;
					// A non-string sha256 throws and voids the whole pack. A JSON null becomes ""
					// and later fails the hash check.
					files[entry.Name] = new PackFile(sha.GetString() ?? "", bytes);
				}

			return new Pack(brand, files);
		}
		catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
	}

	/// <summary>
	/// Only the column the existence check needs.
	/// </summary>
	private sealed class ShaRow
	{
		[JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
	}
}
