using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Alletra.Core;

/// <summary>Reads the appcast the update server publishes.
/// Every release is there, newest first. The running version is
/// compared by its build number, not its name.</summary>
public static class Appcast
{
    private static readonly XNamespace Sparkle =
        "http://www.andymatuschak.org/xml-namespaces/sparkle";

    public static IReadOnlyList<AppcastItem> Parse(string xml)
    {
        XDocument doc;
        // The server is ours, but the file is fetched over the
        // network and read by us. Parse it as untrusted input:
        // no external entities, no DTD processing. A document the
        // parser refuses is an appcast we cannot read, so it's
        // reported the same way a bad one is, as nothing to offer.
        try
        {
            doc = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (System.Xml.XmlException)
        {
            return Array.Empty<AppcastItem>();
        }
        var items = new List<AppcastItem>();
        foreach (var item in doc.Descendants("item"))
        {
            string Tag(XNamespace ns, string name) =>
                item.Element(ns + name)?.Value.Trim() ?? "";

            // Sparkle writes the version both as an element and as
            // an attribute of the enclosure; accept either form.
            var shortVersion = Tag(Sparkle, "shortVersionString");
            var build = Tag(Sparkle, "version");
            var enclosure = item.Element("enclosure");
            if (build.Length == 0)
                build = enclosure?.Attribute(Sparkle + "version")?.Value ?? "";
            if (shortVersion.Length == 0)
                shortVersion = enclosure?.Attribute(Sparkle + "shortVersionString")?.Value ?? "";
            if (!int.TryParse(build, out var buildNumber)) continue;

            long.TryParse(enclosure?.Attribute("length")?.Value, out var length);
            var hash = enclosure?.Attribute("sha256")?.Value
                  ?? enclosure?.Attribute(Sparkle + "sha256")?.Value;
            string? normalisedHash = hash?.Trim().ToLowerInvariant();

            items.Add(new AppcastItem(
                Version: shortVersion,
                Build: buildNumber,
                Notes: ReleaseNotes.Parse(Tag("", "description")),
                Url: enclosure?.Attribute("url")?.Value,
                Length: length,
                Sha256: string.IsNullOrEmpty(normalisedHash) ? null : normalisedHash));
        }
        return items.OrderByDescending(i => i.Build).ToList();
    }

    /// <summary>The newest item that's ahead of the running build, or null.</summary>
    public static AppcastItem? Newest(IEnumerable<AppcastItem> items, int build) =>
        items.Where(i => i.Build > build)
             .OrderByDescending(i => i.Build)
             .FirstOrDefault();

    /// <summary>SHA-256 of a file, lower-case hex, the same form the appcast stores.</summary>
    public static string HashFile(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Whether a downloaded file is the one the appcast offered.
    /// False on a bad record as well as a bad download: an update we can't
    /// check should not be installed.</summary>
    public static bool Verify(string path, AppcastItem item)
    {
        var expected = item.Sha256;
        if (expected is not { Length: 64 }) return false;

        // Length is a cheap test; try it first and only
        // hash the bytes of a download that could otherwise pass.
        var length = new FileInfo(path);
        if (!length.Exists || (item.Length > 0 && length.Length != item.Length)) return false;

        return string.Equals(HashFile(path), expected, StringComparison.OrdinalIgnoreCase);
    }
}
