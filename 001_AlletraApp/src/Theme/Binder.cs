using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.Theme;

/// <summary>Keeps a surface's refresh callbacks and runs them when a choice changes.
/// Registration returns a token; disposing it removes the binding, so a closed surface
/// doesn't keep a preview warm.
/// <para>
/// Callbacks run on the caller's thread.
/// </para></summary>
internal sealed class Binder
{
    /// <summary>Wires <paramref name="refresh"/> to every choice change until the token is
    /// disposed, and runs it once immediately so the surface starts out current.</summary>
    public IDisposable Add(Action refresh)
    {
        // The callback runs here on the caller's thread, before the token exists, so it must not
        // expect to dispose its own registration during this first call.
        strong.Add(refresh);
        refresh();
        return new Registration(this, refresh);
    }

    /// <summary>Fires every binding.</summary>
    public void Refresh()
    {
        // Iterating a snapshot lets a callback dispose its own or another registration, or add
        // one, without breaking the loop.
        foreach (var refresh in strong.ToArray()) refresh();
    }

    /// <summary>Drops every binding — the owning surface's close.</summary>
    public void Clear() => strong.Clear();

    readonly List<Action> strong = new();

    /// <summary>Removes the one binding it was created for.</summary>
    sealed class Registration(Binder binder, Action action) : IDisposable
    {
        /// <summary>
        /// List.Remove drops only the first equal delegate, so the same Action added twice needs
        /// two tokens disposed.
        /// </summary>
        public void Dispose() => binder.strong.Remove(action);
    }
}
