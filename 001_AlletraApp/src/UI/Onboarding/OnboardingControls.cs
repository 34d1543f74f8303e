/*
 * Provides small control bases for onboarding: a grid limited to one child, a variant that shows
 * the hand cursor, and a per-shape cursor cache that it draws from.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Onboarding;

/// <summary>A grid that hosts at most one child.</summary>
internal class ChildGrid : Grid
{
    public UIElement Child
    {
        get => Children.Count > 0 ? Children[0] : null;
        set
        {
            // Assigning always clears the existing children first, so the getter returns the one
            // child or null.
            Children.Clear();
            if (value != null)
            {
                Children.Add(value);
            }
        }
    }
}

/// <summary>A single‑child grid that shows the hand cursor.</summary>
internal class HandBorder : ChildGrid
{
    public HandBorder()
    {
        ProtectedCursor = SharedCursors.Hand;
    }
}

/// <summary>Cached system cursors.</summary>
internal static class SharedCursors
{
    private static readonly Dictionary<InputSystemCursorShape, InputSystemCursor> cache = new();

    public static InputSystemCursor Get(InputSystemCursorShape shape)
    {
        // Each shape's cursor is created on first request and the same instance is reused
        // afterwards.
        if (!cache.TryGetValue(shape, out var cursor))
        {
            cache[shape] = cursor = InputSystemCursor.Create(shape);
        }

        return cursor;
    }

    public static InputSystemCursor Hand => Get(InputSystemCursorShape.Hand);
}
