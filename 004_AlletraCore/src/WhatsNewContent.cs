using System.Collections.Generic;
using System.Linq;

namespace Alletra.Core;

/// <summary>WhatsNewContent is a release or a span of them, and the part of one the
/// window shows.
///
/// The server tags its notes ahead of time (data-video, data-try, the feature category),
/// so a note says what it is to show without another request.</summary>
/// <param name="Versions">Newest to oldest, the order the strip is read left to right.</param>
/// <param name="Notes">Every note the span shipped, in the order the server lists them.</param>
public sealed record WhatsNewContent(
    IReadOnlyList<string> Versions,
    IReadOnlyList<ReleaseNote> Notes)
{
    /// <summary>The newest version in the span, or empty.</summary>
    public string Latest => Versions.FirstOrDefault() ?? "";

    /// <summary>The notes that introduce new features.</summary>
    public IReadOnlyList<ReleaseNote> Features => Notes
        .Where(n => n.Kind == ReleaseNoteKind.New).ToList();

    /// <summary>
    /// The kinds are counted over all notes in the span, not only Features.
    /// </summary>
    public int Count(ReleaseNoteKind kind) => Notes.Count(n => n.Kind == kind);

    /// <summary>Everything after <paramref name="seen"/> up to and including
    /// <paramref name="current"/>, or null when there's nothing in between.</summary>
    public static WhatsNewContent? Between(
        IEnumerable<AppcastItem> items, int seen, int current)
    {
        // The range is (seen, current]. With seen 100 and current 103, builds 101 to 103 are kept.
        // With seen equal to current, nothing is kept. Items that share a build keep their input
        // order.
        var releases = items
            .Where(i => i.Build > seen && i.Build <= current)
            .OrderByDescending(i => i.Build)
            .ToList();
        // Notes are joined newest release first, each release's notes in server order.
        return releases.Count == 0
            ? null
            : new(releases.Select(i => i.Version).ToList(),
                  releases.SelectMany(i => i.Notes).ToList());
    }
}
