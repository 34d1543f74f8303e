/*
 * Immutable records for one appcast release and its parsed release notes, as Appcast.Parse builds
 * them.
 */
using System.Collections.Generic;

namespace Alletra.Core;

public sealed record ReleaseNote(ReleaseNoteKind Kind, string? Label, string? Text, string? Video, string? Target);

public sealed record AppcastItem(string Version, int Build, IReadOnlyList<ReleaseNote> Notes, string Url, long Length, string? Sha256);
