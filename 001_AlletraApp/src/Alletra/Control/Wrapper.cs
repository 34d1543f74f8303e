namespace Alletra.Control;

using Microsoft.UI.Xaml;

/// <summary>
/// Holds a reference to the main window.
/// </summary>
internal sealed class Wrapper(Window window)
{
    /// <summary>
    /// Keeping this reference keeps the window reachable for as long as this wrapper lives.
    /// </summary>
    private readonly Window mainWindow = window;

    /// <summary>Reads the window's title and discards it.</summary>
    public void Touch()
    {
        // Reads the title only for the access itself, since the value is discarded.
        _ = mainWindow.Title;
    }
}
