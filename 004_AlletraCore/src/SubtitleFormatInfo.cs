namespace Alletra.Core;

/// <summary>
/// Display titles and file extensions for the subtitle formats captions can be written out as.
/// </summary>
public static class SubtitleFormatInfo
{
    /// <summary>
    /// Any format other than SRT and WebVTT is treated as plain text.
    /// </summary>
    public static string Title(this SubtitleFormat f) => f switch
    {
        SubtitleFormat.Srt => "SRT",
        SubtitleFormat.Vtt => "WebVTT",
        _ => "Plain text"
    };

    /// <summary>
    /// Extensions have no leading dot, and unknown formats get "txt".
    /// </summary>
    public static string Extension(this SubtitleFormat f) => f switch
    {
        SubtitleFormat.Srt => "srt",
        SubtitleFormat.Vtt => "vtt",
        _ => "txt"
    };
}
