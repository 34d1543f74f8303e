/*
 * Gives each Window one shared WindowHooks that forwards its Closed, Activated, Closing and
 * Changed events, subscribing to the window's own event only when the first handler is added. When
 * Closed fires and no handler set Handled, Release detaches every forwarder and drops all handlers
 * before Theme.Windowing.AfterClosed runs. Hooks is a shortcut to For.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using WinRT.Interop;

namespace Alletra.App;

internal sealed class WindowHooks
{
    /// <summary>
    /// Keyed weakly by window, so an entry does not keep its window alive, and the wrapper goes
    /// when the window does.
    /// </summary>
    static readonly ConditionalWeakTable<Window, WindowHooks> all = new();

    readonly Window window;
    TypedEventHandler<object, WindowEventArgs> closed;
    TypedEventHandler<object, WindowActivatedEventArgs> activated;
    TypedEventHandler<AppWindow, AppWindowClosingEventArgs> closing;
    TypedEventHandler<AppWindow, AppWindowChangedEventArgs> changed;
    /// <summary>
    /// Each flag records whether the window's own event is attached, so it is attached at most once
    /// however many handlers are added. Removing the last handler leaves it attached.
    /// </summary>
    bool closedOn, activatedOn, closingOn, changedOn;

    /// <summary>
    /// GetValue builds the wrapper on first request and returns the same one afterwards, so every
    /// caller shares one set of handlers.
    /// </summary>
    public static WindowHooks For(Window window) => all.GetValue(window, w => new(w));

    WindowHooks(Window window) => this.window = window;

    public event TypedEventHandler<object, WindowEventArgs> Closed
    {
        add { closed += value; if (!closedOn) { closedOn = true; window.Closed += OnClosed; } }
        remove => closed -= value;
    }

    public event TypedEventHandler<object, WindowActivatedEventArgs> Activated
    {
        add { activated += value; if (!activatedOn) { activatedOn = true; window.Activated += OnActivated; } }
        remove => activated -= value;
    }
    public event TypedEventHandler<AppWindow, AppWindowClosingEventArgs> Closing
    {
        add { closing += value; if (!closingOn) { closingOn = true; window.AppWindow.Closing += OnClosing; } }
        remove => closing -= value;
    }
    public event TypedEventHandler<AppWindow, AppWindowChangedEventArgs> Changed
    {
        add { changed += value; if (!changedOn) { changedOn = true; window.AppWindow.Changed += OnChanged; } }
        remove => changed -= value;
    }

    void OnActivated(object sender, WindowActivatedEventArgs e) => activated?.Invoke(sender, e);
    void OnClosing(AppWindow sender, AppWindowClosingEventArgs e) => closing?.Invoke(sender, e);
    void OnChanged(AppWindow sender, AppWindowChangedEventArgs e) => changed?.Invoke(sender, e);

    void OnClosed(object sender, WindowEventArgs args)
    {
        closed?.Invoke(sender, args);
        if (args.Handled) return;   // a handler kept the window open
        Release();
        Theme.Windowing.AfterClosed(window, args);
    }

    /// <summary>The window is leaving for good; let everything go at once.</summary>
    internal void Release()
    {
        try
        {
            window.Closed -= OnClosed;
            if (activatedOn) window.Activated -= OnActivated;
            if (closingOn) window.AppWindow.Closing -= OnClosing;
            if (changedOn) window.AppWindow.Changed -= OnChanged;
        }
        catch { }   // the window is already closed
        closed = null;
        activated = null;
        closing = null;
        changed = null;
        // Clearing the flags means a handler added after Release attaches the window's event again
        // rather than joining a delegate nothing fires.
        closedOn = activatedOn = closingOn = changedOn = false;
    }
}

internal static class WindowHooksExtensions
{
    public static WindowHooks Hooks(this Window window) => WindowHooks.For(window);
}
