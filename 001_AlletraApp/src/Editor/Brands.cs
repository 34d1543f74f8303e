using Alletra.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alletra.App.Editor;

/// <summary>The app's brand library: where it lives, the cached list, and the default brand
/// new projects start in. The format itself lives in Alletra.Core.BrandStore.
/// </summary>
internal static class Brands
{
    public static readonly Alletra.Core.BrandStore Store;

    static Brands()
    {
        // An empty ALLETRA_BRANDS counts as unset, so the store falls back to local app data.
        var env = Environment.GetEnvironmentVariable("ALLETRA_BRANDS");
        Store = new Alletra.Core.BrandStore(env is { Length: > 0 } ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "Brands"));
    }

    public static event Action? Changed;

    /// <summary>Every brand, most recently updated first. Cached - the library is read from
    /// disk once and after any change, so readers do not hit the disk every time.</summary>
    static List<Alletra.Core.BrandProfile>? all;
    public static IReadOnlyList<Alletra.Core.BrandProfile> All => all ??= Store.All();

    /// <summary>The default brand - the kit new projects start in. Null = none set, or the
    /// stored one is not in the library.</summary>
    public static string? DefaultId
    {
        // A stored id whose brand has been deleted reads as null rather than pointing at a missing
        // brand.
        get => Settings.Get<string?>("defaultBrandID", null) is { } id && All.Any(b => b.Id == id) ? id : null;
        set { Settings.Set("defaultBrandID", value); Changed?.Invoke(); }
    }

    public static Alletra.Core.BrandProfile? Get(string? id) => id == null ? null : All.FirstOrDefault(b => b.Id == id);
    public static Alletra.Core.BrandProfile? Default => Get(DefaultId);

    /// <summary>Forget the cache and rescan - for when the library changes underneath this
    /// process.</summary>
    public static void Reload()
    {
        all = Store.All();
        // Clears a stored default only when its brand vanished; DefaultId already hides it, this
        // also removes it from settings.
        if (DefaultId is { } d && all.All(b => b.Id != d)) DefaultId = null;
        Changed?.Invoke();
    }

    /// <summary>Write a brand and update the cached list. A failed write is logged and
    /// reported as false, leaving the list unchanged. The first brand becomes the default.</summary>
    public static bool Save(Alletra.Core.BrandProfile brand, bool touch = true)
    {
        try { Store.Save(brand, touch); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("saving a brand", e);
            return false;
        }
        // The cache is loaded before updating, so the first save after start still sees every
        // brand on disk.
        var l = All.ToList();
        var i = l.FindIndex(b => b.Id == brand.Id);
        if (i >= 0) l[i] = brand;
        else l.Insert(0, brand);
        // Re-sorting by Updated keeps the list newest first; with touch false, a saved brand keeps
        // its old position.
        all = l.OrderByDescending(b => b.Updated).ToList();
        // Only the very first brand in an empty library becomes default automatically; later saves
        // never change it.
        if (all.Count == 1 && DefaultId == null) DefaultId = brand.Id;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Delete a brand. If it was the default, the next brand in the list takes its place.</summary>
    public static void Delete(string id)
    {
        Store.Delete(id);
        // Checked before the cache changes, because DefaultId reads as null once the brand is gone
        // from the list.
        var wasDefault = DefaultId == id;
        all = All.Where(b => b.Id != id).ToList();
        // The next default is the most recently updated remaining brand, or none when the library
        // is now empty.
        if (wasDefault) DefaultId = all.FirstOrDefault()?.Id;
        Changed?.Invoke();
    }

    /// <summary>Duplicate a saved brand - a working copy, made immediately.</summary>
    public static Alletra.Core.BrandProfile? Duplicate(string id)
    {
        var copy = Store.Duplicate(id);
        if (copy != null) Reload();
        return copy;
    }

    /// <summary>A new project starts in the default brand's kit; a project still on the
    /// default background takes the brand's background.</summary>
    public static void StartInDefault(ProjectDocument doc)
    {
        if (Default is not { } b) return;
        doc.Brand = b.Kit();
        // Compared against a fresh StyleConfig, so a background the user deliberately chose is
        // left alone.
        if (doc.Style.Background == new StyleConfig().Background)
            doc.Style.Background = BackgroundKind.Brand;
    }
}
