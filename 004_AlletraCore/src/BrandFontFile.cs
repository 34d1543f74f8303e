namespace Alletra.Core;

/// <summary>One font face stored in the brand's folder.</summary>
public sealed class BrandFontFile
{
    /// <summary>Relative to the brand folder, e.g. "fonts/Inter-700".</summary>
    public string File { get; set; } = "";
    /// <summary>A CSS weight: "700", or a range such as "100 900".</summary>
    public string Weight { get; set; } = "400";
    public string Style { get; set; } = "normal";
}
