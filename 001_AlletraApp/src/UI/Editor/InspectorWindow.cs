using Microsoft.UI;
using Microsoft.UI.Xaml;

namespace Alletra.App.UI.Editor;

/// <summary>The HWND behind a XamlRoot, for owning system pickers.</summary>
internal static class InspectorWindow
{
    /// <summary>
    /// Maps the content's AppWindowId to a Win32 HWND, which desktop pickers need as their owner.
    /// </summary>
    public static nint Handle(XamlRoot root) =>
        Win32Interop.GetWindowFromWindowId(root.ContentIslandEnvironment.AppWindowId);
}
