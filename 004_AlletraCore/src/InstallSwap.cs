using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Alletra.Core;

/// <summary>Putting an updated build in place.
///
/// The update is the folder itself: the package is unpacked into a staging folder, the
/// current install is set aside as a backup, and the staged folder is moved into its
/// place.</summary>
public static class InstallSwap
{
    /// <summary>Sets the install folder aside as the backup and moves the staged folder in its
    /// place. A staged folder that doesn't pass the caller's check is never applied, and a
    /// failed move puts the backup back.</summary>
    /// <param name="install">The folder to replace.</param>
    /// <param name="patience">How long to keep retrying a move the OS refused. <see langword="null"/> keeps the 20-second default.</param>
    public static void Apply(
        string install, string staging, string backup,
        Func<string, bool>? check = null,
        TimeSpan? patience = null)
    {
        var allow = patience ?? TimeSpan.FromSeconds(20);
        // The check runs before the old backup is deleted or anything is moved, so a rejected
        // staging leaves both folders as they were.
        if (check is not null && !check(staging))
            throw new InvalidDataException("The new version didn't pass its checks.");
        // If backup already exists from an earlier attempt, remove it before the final rename.
        // Otherwise the move onto it fails.
        if (Directory.Exists(backup)) Directory.Delete(backup, recursive: true);
        // Set the folder aside and put the new one in its place. A file another process holds
        // open stops the move; retrying for a while covers a process that is still closing.
        MoveWithRetry(install, backup, allow);
        // By this point the install folder has become the backup. If the new folder can't be moved
        // in, Restore moves the backup back and the original error is rethrown.
        try { MoveWithRetry(staging, install, allow); }
        catch { Restore(install, backup, allow); throw; }
    }

    /// <summary>Moves the previous folder back, for when the restart doesn't follow; the
    /// next start is then the old, working version. No backup means the swap never
    /// completed (the install is still pristine), so there's nothing to restore.</summary>
    public static void Restore(string install, string backup, TimeSpan? patience = null)
    {
        var allow = patience ?? TimeSpan.FromSeconds(20);
        if (!Directory.Exists(backup)) return;
        // Directory.Move fails when the destination exists, so whatever is at the install path is
        // deleted before the backup goes back.
        if (Directory.Exists(install)) Directory.Delete(install, recursive: true);
        MoveWithRetry(backup, install, allow);
    }

    /// <summary>
    /// Retries every 250 ms until the deadline, so 20 seconds gives about 80 attempts. After the
    /// deadline the last exception propagates. DirectoryNotFoundException is an IOException, so a
    /// missing source is also retried until the deadline. A zero patience allows a single attempt.
    /// </summary>
    private static void MoveWithRetry(string from, string to, TimeSpan patience)
    {
        var deadline = DateTime.UtcNow + patience;
        while (true)
        {
            try { Directory.Move(from, to); return; }
            catch (Exception e) when (
                (e is IOException or UnauthorizedAccessException) && DateTime.UtcNow < deadline)
            { Thread.Sleep(250); }
        }
    }

    /// <summary>Unpacks the zip into an empty staging folder before anything is moved.
    /// A package that writes outside its folder is rejected as a whole, which is the path
    /// normalisation the updater has to do itself: it's the thing that writes files.</summary>
    public static void Extract(string zip, string staging)
    {
        // A reused staging must not contain an older build's leftover files, and a swap that
        // was interrupted may have left one.
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        // The trailing separator stops a sibling such as "stage2" from passing as inside "stage".
        // With C:\x\stage, the entry "../stage2/a" resolves to C:\x\stage2\a and is rejected.
        var root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            // Path.Combine returns a rooted entry name unchanged, and GetFullPath resolves "..",
            // so the prefix test below runs on the path that would actually be written.
            var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
            // Throwing partway through leaves the entries already extracted in staging. They are
            // cleared by the next Extract.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The package has a file outside its folder: " + entry.FullName);
            // Zip entries that end in a separator are directories and carry no data.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            // Zips need not list directory entries, so each file's parent is created here.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // When two entries share a name, the later one wins.
            entry.ExtractToFile(target, overwrite: true);
        }
        // A package that wraps its files in one folder has that folder's contents
        // hoisted up so what comes out is the folder that goes in.
        var inside = Directory.GetFileSystemEntries(staging);
        // Only a lone directory is hoisted. A lone file at the top stays where it is.
        if (inside.Length == 1 && Directory.Exists(inside[0]))
        {
            var wrapper = inside[0];
            foreach (var entry in Directory.GetFileSystemEntries(wrapper))
            {
                var name = Path.GetFileName(entry);
                if (Directory.Exists(entry)) Directory.Move(entry, Path.Combine(staging, name));
                else File.Move(entry, Path.Combine(staging, name));
            }
            // The delete is non-recursive; the wrapper is empty once its entries have been moved
            // up.
            Directory.Delete(wrapper);
        }
    }
}
