/*
 * A record holding a clip's folder, name, duration, prompt and optional title rectangle.
 */
using Alletra.Core;

namespace Alletra.App.Render.Motion;

internal sealed record MotionClip(string Folder, string Name, double Duration, string Prompt)
{
    public Rect? TitleRect { get; init; }
}
