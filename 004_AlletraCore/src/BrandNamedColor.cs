namespace Alletra.Core;

/// <summary>A brand colour beyond the named roles.</summary>
public sealed class BrandNamedColor
{
    public string Name { get; set; } = "";
    public string Hex { get; set; } = "";
}
