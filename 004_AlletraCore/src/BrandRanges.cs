/*
 * Holds the options a brand allows on each of the five variety axes as separate lists. An indexer
 * lets callers read or replace one list by axis, so code can loop over axes instead of naming each
 * property.
 */
namespace Alletra.Core;

/// <summary>The options a brand allows per variety axis; null or empty allows them all.</summary>
public sealed class BrandRanges
{
    public List<string>? Surface { get; set; }
    public List<string>? Composition { get; set; }
    public List<string>? Entrance { get; set; }
    public List<string>? Energy { get; set; }
    public List<string>? Stage { get; set; }

    /// <summary>
    /// Getter and setter map axes the same way: any axis outside the first four, including an
    /// undefined value, reads and writes Stage.
    /// </summary>
    public List<string>? this[BrandVariety.Axis axis]
    {
        get => axis switch
        {
            BrandVariety.Axis.Surface => Surface,
            BrandVariety.Axis.Composition => Composition,
            BrandVariety.Axis.Entrance => Entrance,
            BrandVariety.Axis.Energy => Energy,
            _ => Stage,
        };
        set
        {
            switch (axis)
            {
                case BrandVariety.Axis.Surface: Surface = value; break;
                case BrandVariety.Axis.Composition: Composition = value; break;
                case BrandVariety.Axis.Entrance: Entrance = value; break;
                case BrandVariety.Axis.Energy: Energy = value; break;
                default: Stage = value; break;
            }
        }
    }
}
