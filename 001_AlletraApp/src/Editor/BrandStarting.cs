using System;
using System.Linq;
using Alletra.Core;

namespace Alletra.App.Editor;

/// Starting from a shipped starter brand. Adoption copies: a brand made from a starter is a
/// brand the user owns, saved to the library straight away, with the starter's fonts copied
/// into the brand's own fonts folder.
internal static class BrandStarting
{
    /// The shipped font files live once, next to the app.
    static string FontsFolder => System.IO.Path.Combine(
        System.AppContext.BaseDirectory, "Assets", "BrandFonts");

    /// The library brand already made from this starter, or a freshly adopted one.
    public static BrandProfile Own(Alletra.Core.BrandStarters.Starter s) =>
        Brands.All.FirstOrDefault(b => b.Starter == s.Id) ?? Adopt(s);

    /// Copy a starter into a new brand: fresh id, the starter's name unless one is given,
    /// today's date, its display and body fonts copied into the brand's fonts folder.
    /// Returns the copy the caller lands in.
    public static BrandProfile Adopt(Alletra.Core.BrandStarters.Starter s, string? name = null)
    {
        var b = s.Profile.Copy();
        // The id is fresh every time, so adopting the same starter twice gives two separate
        // brands; Own is what reuses an existing one.
        b.Id = Guid.NewGuid().ToString().ToUpperInvariant();
        // Recording the starter's id is what lets Own find this brand again instead of adopting a
        // second copy.
        b.Starter = s.Id;
        b.Name = name ?? s.Name;
        b.Created = DateTime.UtcNow;
        try
        {
            var folder = System.IO.Path.Combine(Brands.Store.Folder(b.Id), "fonts");
            System.IO.Directory.CreateDirectory(folder);
            // Both fonts may share a file, so names are deduplicated; the null-forgiving operators
            // assume a starter always lists files for both roles.
            foreach (var file in b.Display.Files!.Concat(b.Body.Files!)
                                      .Select(f => System.IO.Path.GetFileName(f.File)).Distinct())
                if (System.IO.File.Exists(System.IO.Path.Combine(FontsFolder, file)))
                    System.IO.File.Copy(System.IO.Path.Combine(FontsFolder, file),
                        System.IO.Path.Combine(folder, file), true);
        }
        catch (System.IO.IOException) { }             // no fonts on disk: the copy still opens
        catch (UnauthorizedAccessException) { }
        // The brand is saved even when the font copy failed, so the user always lands in a brand
        // that is already in the library.
        Brands.Save(b);
        return b;
    }
}
