using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Editor;

/// The window-spanning layer that sheets are presented into.
internal sealed class OverlayHost : Grid
{
    /// <summary>
    /// Keeps presentation order; the last entry is the topmost sheet.
    /// </summary>
    private readonly List<Sheet> open = new();

    public OverlayHost()
    {
        IsHitTestVisible = true;
        Background = null;
    }

    public bool HasSheet => open.Count > 0;

    /// Adds a sheet on top of the open ones and shows it.
    public Sheet Present(FrameworkElement content, double width, double? top = null,
                         bool modal = false, double scrim = 0.3, Action? onClose = null)
    {
        var sheet = new Sheet(this, content, width, top, modal, scrim, onClose);
        open.Add(sheet);
        Children.Add(sheet);
        sheet.Show();
        return sheet;
    }

    /// <summary>
    /// Drops the sheet from both the stack and the visual children so the two stay in step.
    /// </summary>
    internal void Remove(Sheet s) { open.Remove(s); Children.Remove(s); }

    /// Esc closes the topmost sheet. A MODAL still open owns the keystroke, so
    /// Esc reaches it instead of falling through to the grid beneath.
    public bool CloseTop()
    {
        if (open.Count == 0) return false;
        var top = open[^1];
        // Returns true without closing, so Esc is treated as handled and does not reach content
        // below the modal.
        if (top.Modal) return true;   // the modal owns Esc
        top.Close();
        return true;
    }
}
