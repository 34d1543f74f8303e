namespace Alletra.Core;

/// <summary>A screenshot of the brand's real product, kept in its folder.</summary>
public sealed class BrandScreen
{
    public string File { get; set; } = "";
    public string Title { get; set; } = "";
}
