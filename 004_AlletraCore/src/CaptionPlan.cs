namespace Alletra.Core;

/// <summary>
/// Display titles, line-length targets and raw text values for caption styles and positions.
/// </summary>
public static class CaptionStyleInfo
{
    /// <summary>
    /// Any style not listed, including ones added later, is titled "Glass".
    /// </summary>
    public static string Title(this CaptionStyle s) => s switch
    {
        CaptionStyle.Classic => "Classic",
        CaptionStyle.Karaoke => "Karaoke",
        CaptionStyle.BoldOutline => "Bold Pop",
        CaptionStyle.HighlightBox => "Highlight",
        CaptionStyle.Underline => "Underline",
        CaptionStyle.Keynote => "Minimal",
        CaptionStyle.Neon => "Neon",
        CaptionStyle.Retro => "Typewriter",
        CaptionStyle.Pill => "Subtitle",
        _ => "Glass"
    };

    /// <summary>A sensible characters-per-line target, so captions break where they present well.</summary>
    public static int MaxCharacters(this CaptionStyle s) => s switch
    {
        CaptionStyle.BoldOutline => 16,
        CaptionStyle.HighlightBox or CaptionStyle.Neon => 28,
        CaptionStyle.Pill => 64,
        _ => 42
    };

    /// <summary>
    /// Lowercases only the first letter of the enum name, so BoldOutline becomes "boldOutline" and
    /// HighlightBox becomes "highlightBox". Renaming an enum member changes its stored text.
    /// </summary>
    public static string RawValue(this CaptionStyle s) => $"{char.ToLowerInvariant(s.ToString()[0])}{s.ToString()[1..]}";

    /// <summary>
    /// Matching ignores case. Unknown text yields default(CaptionStyle), the member with value
    /// zero, not an error.
    /// </summary>
    public static CaptionStyle Parse(string raw) =>
        Enum.GetValues<CaptionStyle>().FirstOrDefault(s => string.Equals(s.RawValue(), raw, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Position titles are the enum names unchanged.
    /// </summary>
    public static string Title(this CaptionPosition p) => p.ToString();
    public static string RawValue(this CaptionPosition p) => p.ToString().ToLowerInvariant();

    /// <summary>
    /// Unknown or empty text falls back to default(CaptionPosition) rather than failing.
    /// </summary>
    public static CaptionPosition ParsePosition(string raw) =>
        Enum.GetValues<CaptionPosition>().FirstOrDefault(p => string.Equals(p.RawValue(), raw, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// A caption plan: the words, the active word and line, and how they should present.
/// </summary>
public sealed record CaptionPlan(
    IReadOnlyList<string> Words,
    int Active,
    int LineIndex,
    CaptionStyle Style,
    CaptionPosition Position,
    double Size,
    string Highlight,
    bool FollowsBrand = false);
