namespace Alletra.Core;

// Kinds of captions, subtitles, placed media and sounds. Values are stored by name, and an
// unknown name reads as the first value.

public enum CaptionStyle
{
    Classic, Karaoke, BoldOutline, HighlightBox, Underline, Keynote, Neon, Retro, Pill, Floating,
}

public enum CaptionPosition { Bottom, Center, Top }

/// <summary>How captions are written out; Txt is plain text (Transcript.Subtitles).</summary>
public enum SubtitleFormat { Srt, Vtt, Txt }

/// <summary>Where placed media sits; Custom is free placement by the overlay's own box; Margin is the
/// editor's own box for AI motion and stills; Bleed takes the screen frame's corner radius.</summary>
public enum MediaPlacement { Custom, Fullscreen, Screen, Pip, Left, Right, Margin, Bleed }

public enum AudioKind { Music, Voice, Effect }
