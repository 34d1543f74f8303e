using System.Text;
using System.Security.Cryptography;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Alletra.Core;
namespace Alletra.App.Accounts;
/// <summary>The signed-in session on this machine, encrypted to the person who owns it: <c>ProtectedData</c> ties
/// the key to the current Windows account, so the same blob is useless anywhere else.
///
/// One instance serves one project's session - each key gets its own file - so switching projects in a debug
/// build neither wipes nor confuses another project's login.</summary>
sealed class DpapiSessionStore(string key) : ISessionStore
{
    /// <summary>Mixed into ProtectedData so another application's blob - even another app of this publisher -
    /// can't be passed off as ours. It isn't a second password.</summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Alletra.Cloud.Session.v1");

    /// <summary>Overridable for tests, otherwise the app's own data folder.</summary>
    static string Folder
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("ALLETRA_CLOUD_DIR");
            return !string.IsNullOrEmpty(overridden)
                ? overridden
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "cloud");
        }
    }

    /// <summary>The per-project file: every character of the key other than letters, digits, `-` and `_` is
    /// replaced with `_` rather than trusting every caller.</summary>
    string PathOf(string kind)
    {
        // Example: key "a/b:c" becomes "a_b_c". Keys differing only in replaced characters share a
        // file.
        var safe = string.Concat(key.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        return Path.Combine(Folder, $"{safe}.{kind}");
    }

    string? Read(string kind)
    {
        try
        {
            var path = PathOf(kind);
            if (!File.Exists(path)) return null;
            // CurrentUser scope plus Entropy: a blob copied to another account, or written without
            // this entropy, fails to decrypt here.
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch (Exception error) when (error is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // A missing, unreadable or undecryptable file is treated as no saved session rather
            // than an error.
            return null;
        }
    }

    void Write(string kind, string value)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var path = PathOf(kind);
            // Writing to a temp file and then moving it over means a crash mid-write never leaves
            // a half-written session file.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // Not being able to keep the session only means signing in again next launch.
        }
    }

    void Delete(string kind)
    {
        try { File.Delete(PathOf(kind)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public string? Load() => Read("session");
    public void Save(string json) => Write("session", json);
    public void Clear() => Delete("session");
    public string? LoadVerifier() => Read("verifier");
    public void SaveVerifier(string? verifier)
    {
        // A null verifier removes the file, so a stale verifier is never read back.
        if (verifier is null) Delete("verifier"); else Write("verifier", verifier);
    }
}
