namespace Alletra.Core;

/// <summary>The plans, cheapest first: comparisons rank them by this order.</summary>
public enum Plan { Free, Creator, Pro, Team }

/// <summary>What a plan opens, as FeatureInfo names and words it.</summary>
public enum Feature
{
    LaunchFilm, MotionGraphic, FilmRevision, Voice, Images, DesignLayers, Master4K, Export2K, Export4K,
    OwnKeys, Recording, Branding, Brands, Seats, StorageSpace,
    Downloads,
}
