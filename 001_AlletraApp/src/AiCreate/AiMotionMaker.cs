/*
 * Holds one process-wide, replaceable IAiMotionMaker, initially a new AiMotion.
 */
namespace Alletra.App.AiCreate;

internal static class AiMotionMaker
{
    public static IAiMotionMaker Current { get; set; } = new AiMotion();
}
