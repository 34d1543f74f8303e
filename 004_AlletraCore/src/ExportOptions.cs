/*
 * Holds the export screen's choices as an immutable record, with static tables and labels for
 * presenting them. Derived properties give the height and frame rate actually used for each
 * format, and a bitrate and file size forecast is built from those.
 */
namespace Alletra.Core;

/// <summary>What the user chose on the export screen.</summary>
public sealed record ExportOptions
{
    public enum FormatKind { Mp4, Gif }
    public enum CodecKind { H264, Hevc }
    public enum QualityKind { Studio, Social, Web, WebLow }

    public static readonly int[] Heights = { 720, 1080, 1440, 2160 };
    public static readonly int[] Mp4Rates = { 24, 30, 60 };
    public static readonly int[] GifRates = { 10, 15, 24, 30 };
    public const int GifMaxShortSide = 720;

    public static string Title(QualityKind q) => q switch
    {
        QualityKind.Studio => "Studio",
        QualityKind.Social => "Social Media",
        QualityKind.Web => "Web",
        _ => "Web (Low)",
    };

    public static string Detail(QualityKind q) => q switch
    {
        QualityKind.Studio => "Highest quality, best for further editing. Compression is almost impossible to notice.",
        QualityKind.Social => "Great quality at a sensible size for posting.",
        QualityKind.Web => "Smaller files for embedding on websites.",
        _ => "Smallest files; some detail is lost.",
    };

    public static string SizeTitle(int height) => height switch
    {
        1440 => "2K",
        2160 => "4K",
        _ => $"{height}p",
    };

    /// <summary>Resolution, with the tier it costs when that is above the plan.</summary>
    public static string SizeLabel(int height, int? planMax) =>
        planMax is { } max && height > max ? SizeTitle(height) + " · " + PlanInfo.Title(PlanInfo.Exporting(height)) : SizeTitle(height);

    public static double BitsPerPixel(QualityKind q) => q switch
    {
        QualityKind.Studio => 0.30,
        QualityKind.Social => 0.12,
        QualityKind.Web => 0.06,
        _ => 0.03,
    };

    public FormatKind Format { get; init; }
    /// <summary>
    /// GIFs are capped at 720 even when Height is larger, while MP4 uses Height as set.
    /// </summary>
    public int OutputHeight => Format == FormatKind.Gif ? Math.Min(Height, GifMaxShortSide) : Height;
    public int[] OfferedHeights => Format == FormatKind.Gif ? new[] { GifMaxShortSide } : Heights;
    public CodecKind Codec { get; init; }
    public QualityKind Quality { get; init; } = QualityKind.Social;
    public int Height { get; init; } = 1080;
    public int Fps { get; init; } = 60;
    /// <summary>
    /// GIF exports use GifFps and ignore Fps.
    /// </summary>
    public int FrameRate => Format == FormatKind.Gif ? GifFps : Fps;

    /// <summary>Switching to a GIF caps the height at <see cref="GifMaxShortSide"/>.</summary>
    public ExportOptions WithFormat(FormatKind format) => this with
    {
        Format = format,
        Height = format == FormatKind.Gif ? Math.Min(Height, GifMaxShortSide) : Height,
    };
    public int GifFps { get; init; } = 15;
    /// <summary>Null means no captions.</summary>
    public SubtitleFormat? Subtitles { get; init; }
    public FreeBranding Branding { get; init; }

    /// <summary>
    /// Example: 1920 × 1080 at 60 fps with Social quality gives 1920 × 1080 × 60 × 0.12 =
    /// 14,929,920 bits per second, and HEVC scales that by 0.65. Fps is used whatever the format.
    /// </summary>
    public long VideoBitrate(int width, int height) =>
        (long)((double)width * height * Fps * BitsPerPixel(Quality) * (Codec == CodecKind.Hevc ? 0.65 : 1.0));

    /// <summary>A rough forecast of the exported file's size, in bytes.</summary>
    public double EstimatedBytes(int width, int height, double duration)
    {
        if (Format == FormatKind.Gif)
        {
            // Scales so the shorter side is at most 720: 1920 × 1080 gives 0.667, which is 1280 ×
            // 720. Math.Max keeps a zero side from dividing by zero.
            double resize = Math.Min(1.0, GifMaxShortSide / (double)Math.Max(1, Math.Min(width, height)));
            return width * resize * (height * resize) * GifFps * duration * 0.12;
        }
        // Adds 192,000 bits per second to the video bitrate, then converts bits to bytes: the
        // 14,929,920 example over 10 s comes to 18,902,400 bytes.
        return (VideoBitrate(width, height) + 192_000) * duration / 8.0;
    }
}
