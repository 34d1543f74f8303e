using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Alletra.Core;

/// <summary>
/// Turns the release notes people write into what ships. A markdown bullet may
/// carry a few tokens, and Alletra renders each one where the user reads it:
/// <code>[video: Alletra Library/intro.mp4]</code> becomes a preview of the
/// feature, and <code>[try: library]</code> becomes a button that takes you
/// straight there.
/// </summary>
public static class ReleaseFeed
{
    // The sections a note may have, in the order they are shown.
    private static readonly string[] Sections = { "New", "Improved", "Changed", "Fixed" };

    /// <summary>Thrown when a release note names something the app can't show.</summary>
    public sealed class NotesException : Exception
    {
        public NotesException(string message) : base(message) { }
    }

    // The places [try:] may send the user.
    public static readonly string[] Places =
    {
        "copilot", "library", "brand", "style", "cursor", "camera",
        "motion", "captions", "audio", "launch", "record", "brands",
        "teams", "settings", "integrations"
    };

    /// <summary>
    /// Render notes to HTML, and return the videos the notes named: each becomes
    /// a file that ships with the release and is linked by name.
    /// </summary>
    public static (string Html, List<(string Source, string File)> Videos) NotesToHtml(
        string markdown,
        string mediaUrl,
        Func<string, string?> resolveVideo)
    {
        var sections = new Dictionary<string, List<string>>();
        var videos = new List<(string, string)>();
        // Bullets before any heading collect under "", and are rendered first, before the named
        // sections, with no heading.
        var section = "";

        // Lines are split on '\n' only; the Trim below also drops a trailing '\r', so CRLF notes
        // parse the same.
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // Any line starting with '#' is a heading, whatever its level: "# new", "## New" and
            // "### NEW" all give "New".
            if (line.StartsWith('#'))
            {
                var title = line.TrimStart('#').Trim();
                // Only the first letter is kept upper case, so a heading matches Sections
                // regardless of how it was typed.
                title = title.Length == 0 ? title
                    : char.ToUpperInvariant(title[0]) + title[1..].ToLowerInvariant();
                if (!Sections.Contains(title))
                    throw new NotesException($"Unknown section '{line}': use ## New, ## Improved, ## Changed or ## Fixed.");
                section = title;
                continue;
            }

            var tags = new StringBuilder();
            // One bullet may carry several tokens, and each adds its own attribute to the same
            // <li>, in the order written.
            foreach (Match m in Regex.Matches(line, @"\[(video|try):\s*([^\]]+?)\s*\]"))
            {
                var kind = m.Groups[1].Value;
                var arg = m.Groups[2].Value;

                if (kind == "video")
                {
                    // The source comes from the resolver, but the shipped name comes from the last
                    // path segment of the token text, so two tokens ending in the same file name
                    // give the same file.
                    var source = resolveVideo(arg) ?? throw new NotesException($"No video at {arg}");
                    // Every character outside letters, digits, '.', '_' and '-' becomes '-', so
                    // "my clip.mp4" ships as "my-clip.mp4".
                    var file = Regex.Replace(Path.GetFileName(arg), @"[^A-Za-z0-9._-]", "-");
                    videos.Add((source, file));
                    // Trimming the trailing '/' means a media URL written with or without one
                    // joins with exactly one slash.
                    tags.Append($" data-video=\"{WebUtility.HtmlEncode(mediaUrl.TrimEnd('/') + "/" + file)}\"");
                }
                else
                {
                    // The check is case-sensitive: "Library" is refused, and only the lower-case
                    // names in Places pass.
                    if (!Places.Contains(arg))
                        throw new NotesException($"[try: {arg}]: use one of {string.Join(", ", Places.Order())}");
                    tags.Append($" data-try=\"{arg}\"");
                }
            }

            // Tokens are removed before the text is HTML-encoded, then the bullet marker is
            // stripped; the token pattern here accepts any content, so nothing of a token is left
            // in the text.
            var text = Regex.Replace(line, @"\s*\[(video|try):[^\]]*\]", "").TrimStart('-', '*', ' ').Trim();
            if (!sections.TryGetValue(section, out var items)) sections[section] = items = new();
            items.Add($"<li{tags}>{WebUtility.HtmlEncode(text)}</li>");
        }

        // A note with headings but no bullets also fails here, since only bullets create an entry.
        if (sections.Count == 0) throw new NotesException("No changes in the notes.");

        string Items(List<string> items) => $"<ul>{string.Concat(items)}</ul>";

        var html = new StringBuilder();
        if (sections.TryGetValue("", out var lead)) html.Append(Items(lead));
        foreach (var heading in Sections)
            if (sections.TryGetValue(heading, out var items)) html.Append($"<h3>{heading}</h3>{Items(items)}");

        return (html.ToString(), videos);
    }

    // ---------------------------------------------------------------- the feed
    //
    // One entry in the appcast. The entry carries its own notes, so the update
    // dialog shows what's new without a second fetch.

    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    public static XElement Item(string version, int build, string notesHtml,
        string packageUrl, string sha256, long length, DateTimeOffset published,
        string? changelogUrl = null, bool critical = false,
        string minimumSystem = "10.0.19041")
    {
        var item = new XElement("item",
            new XElement("title", $"Alletra {version}"),
            new XElement("pubDate", published.UtcDateTime.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " +0000"),
            new XElement(Sparkle + "version", build.ToString(CultureInfo.InvariantCulture)),
            new XElement(Sparkle + "shortVersionString", version),
            new XElement(Sparkle + "minimumSystemVersion", minimumSystem));

        // A link to the full notes, beside the short ones in the update dialog.
        if (changelogUrl != null) item.Add(new XElement(Sparkle + "fullReleaseNotesLink", changelogUrl));
        if (critical) item.Add(new XElement(Sparkle + "criticalUpdate"));

        item.Add(
            new XElement("description", new XCData($"<h2>What’s new in Alletra {version}</h2>{notesHtml}")),
            new XElement("enclosure",
                new XAttribute("url", packageUrl),
                new XAttribute("type", "application/zip"),
                new XAttribute("length", length.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("sha256", sha256.ToLowerInvariant())));

        return item;
    }

    /// <summary>A feed that has never shipped anything, with a marker where the
    /// releases go.</summary>
    public static string NewFeed() => """
        <?xml version="1.0" encoding="utf-8"?>
        <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
          <channel>
            <title>Alletra for Windows</title>
            <!-- releases -->
          </channel>
        </rss>
        """;

    /// <summary>Insert a release at the head of the history. Refuses a build the
    /// feed already carries, because the same number would otherwise shadow the
    /// original.</summary>
    public static string AddToFeed(string oldFeed, XElement item)
    {
        // An empty or blank feed starts from NewFeed, so the first release needs no prepared file.
        var doc = XDocument.Parse(string.IsNullOrWhiteSpace(oldFeed) ? NewFeed() : oldFeed);
        var channel = doc.Root?.Element("channel")
            ?? throw new InvalidDataException("The feed has no channel.");

        // Item is the only producer shown, and it always writes sparkle:version, so the element is
        // taken as present.
        var build = item.Element(Sparkle + "version")!.Value;
        if (channel.Elements("item").Any(i => i.Element(Sparkle + "version")?.Value == build))
            throw new InvalidOperationException($"Build {build} is already in the feed.");

        // The newest release goes first: an appcast is read top down.
        var anchor = channel.Nodes().OfType<XComment>().FirstOrDefault(c => c.Value.Trim() == "releases");
        // With the marker each new release goes right below it, above older ones; a feed without
        // it gets the release as the channel's first child, before the title.
        if (anchor != null) anchor.AddAfterSelf(item);
        else channel.AddFirst(item);

        // The declaration is written by hand because an XElement's ToString leaves it out.
        return $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n{doc.Root}\n";
    }

    /// <summary>The update policy the running app reads: the lowest build still
    /// allowed, and the latest version.</summary>
    public static string Policy(int minimumBuild, string latestVersion) =>
        JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["minimumBuild"] = minimumBuild,
            ["latestVersion"] = latestVersion,
        }, new JsonSerializerOptions { WriteIndented = true }) + "\n";
}
