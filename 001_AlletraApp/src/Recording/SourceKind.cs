namespace Alletra.App.Recording;

/// <summary>What a recording captures: a whole display, one window, or an area drawn on a display.</summary>
internal enum SourceKind { Display, Window, Area }
