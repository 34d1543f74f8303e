using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Onboarding;

/// A plain Grid that advertises its own mouse pointer.
internal class CursorGrid : Grid
{
    /// <summary>
    /// ProtectedCursor is protected, so only a subclass can set the pointer shape; the default
    /// shape is the hand.
    /// </summary>
    public CursorGrid(InputSystemCursorShape shape = InputSystemCursorShape.Hand)
    {
        ProtectedCursor = SharedCursors.Get(shape);
    }

    public void SetCursor(InputSystemCursorShape shape) => ProtectedCursor = SharedCursors.Get(shape);
}
