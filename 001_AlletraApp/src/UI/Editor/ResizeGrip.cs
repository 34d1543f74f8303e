using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Alletra.App.Theme;

namespace Alletra.App.UI.Editor;

/// <summary>
/// A transparent area that shows a horizontal resize cursor.
/// </summary>
internal sealed class ResizeGrip : Grid
{
    public ResizeGrip()
    {
        // A transparent brush rather than none keeps the empty area hit-testable, so the cursor
        // shows over it.
        Background = Tokens.Clear;
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
    }
}
