using System.Text.Json.Nodes;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// The screen-mapping and website-kit services the form/web build steps rely on,
/// supplied by injection.
public interface IFilmUiServices
{
    /// <summary>
    /// Maps the screen regions in the image at imagePath. The empty default returns no regions, so
    /// callers must cope with an empty list.
    /// </summary>
    Task<List<UiRegion>> MapRegions(string imagePath);

    /// Rebuild one shot at its frame as screen descriptions.
    Task<List<JsonObject>> RebuildUi(string imagePath, int index, FilmBrief brief, string partsOf);

    /// <summary>
    /// Style kit for a site, or null when none is available. The empty default always returns null.
    /// </summary>
    Task<JsonObject?> SiteKit(string url);

    /// Screen models for the regions of one shot, plus an optional manifest.
    /// The default yields no screens and no manifest.
    Task<(List<JsonObject> Screens, JsonObject? Manifest)> ScreenModels(
        string imagePath, IReadOnlyList<UiRegion> regions,
        string product, string catalog, string? note, bool designer)
        => Task.FromResult(((List<JsonObject> Screens, JsonObject? Manifest))(new(), null));
}

/// <summary>
/// Fallback when nothing is wired: every call completes at once with an empty list or null.
/// ScreenModels keeps the interface's empty default.
/// </summary>
sealed class NoUiServices : IFilmUiServices
{
    public Task<List<UiRegion>> MapRegions(string imagePath) => Task.FromResult(new List<UiRegion>());
    public Task<List<JsonObject>> RebuildUi(string imagePath, int index, FilmBrief brief, string partsOf)
        => Task.FromResult(new List<JsonObject>());
    public Task<JsonObject?> SiteKit(string url) => Task.FromResult<JsonObject?>(null);
}
