namespace Alletra.Core;

// Kinds of captions, subtitles, placed media and sounds. Values are stored by name, and an
// unknown name reads as the first value.

public enum CaptionStyle
{
    Classic, Karaoke, BoldPop, HighlightBox, Underline, Minimal, Neon, Typewriter, Subtitle, Glass,
}

public enum CaptionPosition { Bottom, Center, Top }

/// <summary>How captions are written out; Txt is plain text (Transcript.Subtitles).</summary>
public enum SubtitleFormat { Srt, Vtt, Txt }

/// <summary>Where placed media sits; Custom is free placement by the overlay's own box.</summary>
public enum MediaPlacement { Custom, Fullscreen, Screen, Pip, Left, Right }

public enum AudioKind { Music, Voice, Effect }
