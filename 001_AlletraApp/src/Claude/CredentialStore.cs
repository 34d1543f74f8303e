using System.Text;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using LayoutKind = System.Runtime.InteropServices.LayoutKind;
using Alletra.Core;

namespace Alletra.App.Claude;

/// <summary>
/// Stores the sign-in blob in the Windows Credential Manager as "Generic"
/// credentials, through the CredRead/CredWrite/CredDelete API via P/Invoke —
/// no extra NuGet package, no registry writes.
///
/// Credential Manager caps a secret at 2,560 BYTES (CRED_MAX_CREDENTIAL_BLOB_SIZE).
/// Sign-in blobs can exceed that, so a value is split into pieces of at most
/// 2,000 bytes, up to 16 in all: the base item plus numbered items
/// (`name#1` … `name#15`). A value that fits one piece is stored plain in the
/// base item. When split, the base item's blob starts with a header marker and
/// the total piece count, so a read knows how many numbered items to join; a
/// missing piece or a bad count reads as no value.
///
/// ALLETRA_SECRETS environment variable: when set to a file path, reads and writes a
/// JSON object in that file instead of Credential Manager — a test/dev override only.
/// </summary>
internal sealed class CredentialStore : ISecretStore
{
    private const string Prefix = "Alletra/";                    // "Alletra/{name}" target prefix
    private const uint TypeGeneric = 1;                        // CRED_TYPE_GENERIC
    private const uint PersistLocalMachine = 2;                 // CRED_PERSIST_LOCAL_MACHINE
    private const int MaxBlob = 2_560;                          // CRED_MAX_CREDENTIAL_BLOB_SIZE
    private const int Piece = 2_000;                            // split into pieces under the cap
    // Marker at the start of the base item's blob when the value is split; it is
    // followed by the total piece count, '\x02', then the first piece.
    private const string Header = "\x01mzc:";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags, Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    public static ISecretStore Create()
    {
        var test = Environment.GetEnvironmentVariable("ALLETRA_SECRETS");
        // An empty variable counts as unset and selects Credential Manager.
        return !string.IsNullOrEmpty(test) ? (ISecretStore)new FileSecrets(test!) : new CredentialStore();
    }

    // plain JSON file (test/dev override — not production; no splitting)
    private sealed class FileSecrets : ISecretStore
    {
        private readonly string path;
        private readonly object gate = new();
        public FileSecrets(string path) => this.path = path;

        private JsonObject Load()
        {
            try
            {
                return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            }
            catch (Exception)
            {
                // missing/corrupt file = empty store.
                return new JsonObject();
            }
        }
        public string? Read(string name)
        {
            // A missing key gives null; a non-string value throws from GetValue.
            lock (gate) { return Load()[name]?.GetValue<string>(); }
        }
        public void Write(string name, string value)
        {
            lock (gate)
            {
                var o = Load();
                o[name] = value;
                // Creates the parent folder so a path into a folder not yet made still works.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(path, o.ToJsonString());
            }
        }
        public void Delete(string name)
        {
            lock (gate)
            {
                var o = Load();
                // The file is only rewritten when the key existed.
                if (o.Remove(name)) File.WriteAllText(path, o.ToJsonString());
            }
        }
    }

    public string? Read(string name)
    {
        string? head = ReadOne(name);
        if (head == null || !head.StartsWith(Header, StringComparison.Ordinal)) return head;
        // split value: the base blob is "{Header}{N}\x02..." N = total pieces.
        int sep = head.IndexOf('\x02');
        // A header with no '\x02' or a count outside 2..16 reads as no value, so a corrupt base
        // item never loops over a bogus number of pieces.
        if (sep < 0 || !int.TryParse(head.AsSpan(Header.Length, sep - Header.Length), out int total) || total < 2 || total > 16) return null;
        // The first piece shares the base item with the header; pieces 1..N-1 come from "name#1"
        // onward, so the loop starts at 1.
        var sb = new System.Text.StringBuilder(head[(sep + 1)..]);
        for (int i = 1; i < total; i++)
        {
            string? p = ReadOne($"{name}#{i}");
            if (p == null) return null;                    // missing piece = no sign-in blob
            sb.Append(p);
        }
        return sb.ToString();
    }

    // split on char boundaries (surrogate pair = one unit, so no pair is cut in two)
    private static List<string> Split(string value)
    {
        var pieces = new List<string>();
        var cur = new StringBuilder();
        int bytes = 0;
        for (int i = 0; i < value.Length; i++)
        {
            // A high surrogate at the very end has no partner, so it is taken alone rather than
            // reading past the string.
            int len = char.IsHighSurrogate(value[i]) && i + 1 < value.Length ? 2 : 1;
            var seg = value.Substring(i, len);
            int b = Encoding.UTF8.GetByteCount(seg);
            // A piece is closed before the next character would push it past 2,000 UTF-8 bytes;
            // e.g. 4,500 ASCII bytes give pieces of 2,000, 2,000 and 500. An empty value still
            // yields one empty piece.
            if (bytes + b > Piece) { pieces.Add(cur.ToString()); cur.Clear(); bytes = 0; }
            cur.Append(seg); bytes += b;
            i += len - 1;
        }
        pieces.Add(cur.ToString());
        return pieces;
    }

    public void Write(string name, string value)
    {
        var pieces = Split(value);
        // Checked before anything is written, so a too-long value leaves the old entries
        // untouched.
        if (pieces.Count > 16) throw new ClaudeFailure("That credential is too long to save.", ClaudeErrorKind.Internal);
        // The old piece count is read before writing, since the new base item overwrites the
        // header that holds it.
        int oldTotal = CountOf(name);
        if (pieces.Count == 1) WriteOne(name, pieces[0]);
        else
        {
            // The header adds only a few bytes to a piece of at most 2,000, keeping the base blob
            // under the 2,560-byte cap.
            WriteOne(name, Header + pieces.Count + "\x02" + pieces[0]);
            for (int i = 1; i < pieces.Count; i++) WriteOne($"{name}#{i}", pieces[i]);
        }
        // Numbered items beyond the new count are left over from a longer earlier value; deleting
        // them keeps stale pieces from lingering. Delete failures are not checked.
        for (int i = pieces.Count; i < oldTotal; i++) CredDeleteW(Prefix + name + "#" + i, TypeGeneric, 0);
    }

    /// <summary>Total pieces of a logical blob (1 = plain). 0 = missing.</summary>
    private int CountOf(string name)
    {
        string? head = ReadOne(name);
        if (head == null) return 0;
        if (!head.StartsWith(Header, StringComparison.Ordinal)) return 1;
        int sep = head.IndexOf('\x02');
        // A header without a readable count is counted as one piece, so only the base item is
        // treated as present.
        return sep > 0 && int.TryParse(head.AsSpan(Header.Length, sep - Header.Length), out int t) ? t : 1;
    }

    public void Delete(string name)
    {
        // The count must be read before the base item is deleted, because the header is the only
        // record of how many numbered items exist.
        int total = CountOf(name);
        CredDeleteW(Prefix + name, TypeGeneric, 0);
        for (int i = 1; i < total; i++) CredDeleteW($"{Prefix}{name}#{i}", TypeGeneric, 0);
    }

    private string? ReadOne(string name)
    {
        if (!CredReadW(Prefix + name, TypeGeneric, 0, out IntPtr ptr))
            return null;
        try
        {
            var cred = Marshal.PtrToStructure<Credential>(ptr);
            // An empty blob reads as no value, so an empty string written to Credential Manager
            // reads back as null.
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0) return null;
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // CredReadW allocates the returned buffer; CredFree releases it even when copying the
            // blob throws.
            CredFree(ptr);
        }
    }

    private void WriteOne(string name, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > MaxBlob) // unreachable for our split pieces
            throw new ClaudeFailure("That credential is too long to save.", ClaudeErrorKind.Internal);

        // At least one byte is allocated so an empty value still has a valid buffer.
        IntPtr blob = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new Credential
            {
                Type = TypeGeneric,
                TargetName = Prefix + name,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
                UserName = Environment.UserName,
            };
            if (!CredWriteW(ref cred, 0))
            {
                // Taken right after the failed call so no other call replaces the last Win32
                // error.
                int err = Marshal.GetLastWin32Error();
                throw new ClaudeFailure(
                    $"Couldn't save this in the Windows Credential Manager (error {err}).",
                    ClaudeErrorKind.Internal);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }
}
