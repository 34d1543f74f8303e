/*
 * Holds the data a project bundle keeps for sharing: a review video's size, length and poster
 * bytes, the cloud link stored as a JSON sidecar, the states a sync can be in, and collaborators
 * with derived initials. CloudLink.Load reads the sidecar and falls back to an empty link. Save
 * serializes with the same shared options and writes through ProjectSync.WriteAtomic, so a save
 * and a later load use the same JSON property names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

public sealed record ReviewVideo(
    string File,
    int Width,
    int Height,
    double Duration,
    byte[] Poster);

/// Project link + teammate shares, kept as `cloud.json` inside the
/// bundle. `hashes` is a cache keyed by path: size + mtime → sha256.
public sealed class CloudLink
{
    [JsonPropertyName("projectID")] public Guid? ProjectId { get; set; }
    [JsonPropertyName("teamID")] public Guid? TeamId { get; set; }
    [JsonPropertyName("version")] public int Version { get; set; }

    public static CloudLink Load(string bundle)
    {
        try
        {
            var url = System.IO.Path.Combine(bundle, "cloud.json");
            // The null-coalesce covers a file that holds the JSON literal null, which deserializes
            // to null instead of throwing.
            return JsonSerializer.Deserialize<CloudLink>(System.IO.File.ReadAllText(url), AlletraJson.Options)
                ?? new CloudLink();
        }
        // Bundle probing: an unreadable or malformed sidecar just means no share.
        catch (Exception e) when (e is System.IO.IOException or JsonException or UnauthorizedAccessException)
        {
            return new CloudLink();
        }
    }

    public void Save(string bundle)
    {
        var url = System.IO.Path.Combine(bundle, "cloud.json");
        ProjectSync.WriteAtomic(url, JsonSerializer.Serialize(this, AlletraJson.Options));
    }

    [JsonPropertyName("shares")] public List<Guid> Shares { get; set; } = new();
    [JsonPropertyName("hashes")] public Dictionary<string, FileHash> Hashes { get; set; } = new();

    public sealed class FileHash
    {
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("modified")] public double Modified { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }
}

/// <summary>
/// Each nested record is one sync state. Preparing and Failed carry a message, and Uploading
/// carries a progress value.
/// </summary>
public abstract record SyncState
{
    public sealed record Local : SyncState;
    public sealed record Preparing(string Message) : SyncState;
    public sealed record Uploading(double Progress) : SyncState;
    public sealed record Syncing : SyncState;
    public sealed record Synced : SyncState;
    public sealed record ViewOnly : SyncState;
    public sealed record Failed(string Message) : SyncState;
}

public sealed record Collaborator(
    Guid Id, string Name, string Color,
    double? Time)
{
    /// First and last name's initials. Covers longer names.
    public string Initials
    {
        get
        {
            var parts = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Example: "ada  lovelace byron" splits into three parts, because the empty entry is
            // dropped. That gives "a" plus "b", which becomes "AB". A blank name gives "?" and
            // "cher" gives "C".
            var token = parts.Length switch
            {
                0 => "?",
                1 => parts[0].Substring(0, 1),
                var n => parts[0].Substring(0, 1) + parts[n - 1].Substring(0, 1),
            };
            return token.ToUpperInvariant();
        }
    }
}
