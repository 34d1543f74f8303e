/*
 * Two enumerations: the editor inspector's tabs and the preview quality levels.
 */
namespace Alletra.App.Editor;

internal enum InspectorTab
{
    Copilot,
    Library,
    Brand,
    Style,
    Cursor,
    Camera,
    Motion,
    Captions,
    Audio
}

internal enum PreviewQuality
{
    Full,
    Half,
    Performance
}
