using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>ReleaseNotes turns an item's description into what the updater
/// panel shows.
///
/// The server writes the description as HTML. This reads that markup into data;
/// the panel decides how it looks.</summary>
public static class ReleaseNotes
{
    /// <summary>All h3s and li tags in document order. Nested markup or tag-balancing isn't needed
    /// on input this controlled — the lists are flat on purpose.</summary>
    private static readonly Regex Token = new(
        @"<h3>(?<h>.*?)</h3>|<li(?<attrs>[^>]*)>(?<text>.*?)</li>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Only double-quoted name="value" pairs are read. Single-quoted or bare attributes are
    /// ignored.
    /// </summary>
    private static readonly Regex Attribute = new(@"(?<name>[\w-]+)=""(?<value>[^""]*)""", RegexOptions.Compiled);

    public static IReadOnlyList<ReleaseNote> Parse(string description)
    {
        // Appcast descriptions are HTML payloads in the item's description, and parsers unwrap the
        // outer CDATA. If one survives into our own file as a literal string, the tokeniser would
        // otherwise treat it as text and drop the category headings.
        var html = description.Replace("<![CDATA[", "").Replace("]]>", "");
        // Items before any h3 are Plain. An h3 that names no kind resets later items to Plain
        // rather than keeping the previous kind.
        ReleaseNoteKind kind = ReleaseNoteKind.Plain;
        var notes = new List<ReleaseNote>();
        foreach (Match match in Token.Matches(html))
        {
            if (match.Groups["h"].Success)
            {
                // Enum.TryParse also accepts a numeric heading such as "1", even one that names no
                // defined kind.
                kind = Enum.TryParse(
                    match.Groups["h"].Value.Trim(),
                    ignoreCase: true,
                    out ReleaseNoteKind parsed)
                        ? parsed
                        : ReleaseNoteKind.Plain;
                continue;
            }
            // A list item may open with an id and a colon, where the id stands
            // alone and the colon ends it: <li>FXL-301-Title: The note.</li>.
            // The colon is a convention, not a required format, so its absence keeps the
            // whole line as the row text. With the colon, the id is shown apart from it.
            var attrs = Attribute.Matches(match.Groups["attrs"].Value)
                .GroupBy(a => a.Groups["name"].Value)
                .ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups["value"].Value));
            // Inner tags are stripped before entities are decoded, so an encoded "&lt;b&gt;" is
            // kept as literal text.
            var text = WebUtility.HtmlDecode(Regex.Replace(match.Groups["text"].Value, @"<[^>]+>", "")).Trim();
            string? label = null;
            var body = text;
            var cut = text.IndexOf(": ", StringComparison.Ordinal);
            // The label can be at most 48 characters. "Fix: crash" gives the label "Fix". A text
            // that starts with ": " gives an empty label, not null.
            if (cut is >= 0 and <= 48)
            {
                label = text[..cut];
                body = text[(cut + 2)..];
            }
            // Trim has already removed any space after a final colon, so only an item whose text
            // is empty gets here.
            if (body.Length == 0) continue;
            // Only the body's first character is upper-cased. The label is left as written.
            body = char.ToUpperInvariant(body[0]) + body[1..];
            notes.Add(new ReleaseNote(kind, label, body,
                attrs.GetValueOrDefault("data-video"),
                attrs.GetValueOrDefault("data-try")));
        }
        return notes;
    }
}
