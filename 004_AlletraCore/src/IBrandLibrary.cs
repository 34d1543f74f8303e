namespace Alletra.Core;

/// <summary>The brand kits on this machine, as TeamBrands reads and writes them.</summary>
public interface IBrandLibrary
{
    string Folder(string brandId);
    BrandProfile? Get(string brandId);
    void SaveQuietly(BrandProfile brand);
}
