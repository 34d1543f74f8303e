using System.Numerics;
using System.Runtime.CompilerServices;
using Alletra.App.Interop;
using Alletra.App.UI.Recorder;
using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace Alletra.App.Theme;

/// <summary>Elements that rise or fade into place together when their window or view appears.</summary>
internal sealed class EntranceSet
{
    private readonly List<(UIElement Element, Action Play)> items = new();

    /// <summary>Rises from (<paramref name="dx"/>, <paramref name="dy"/>) and <paramref name="fromScale"/> as it fades in.</summary>
    public EntranceSet Add(UIElement e, double dx, double dy, double response, double damping, double delay, double fromScale = 1)
    {
        items.Add((e, () => Motion.Enter(e, new Vector3((float)dx, (float)dy, 0), response, damping, delay, fromScale)));
        return this;
    }

    public EntranceSet AddFade(UIElement e, double duration, double delay)
    {
        items.Add((e, () => { e.Opacity = 0; Motion.Fade(e, 1, duration, delay); }));
        return this;
    }

    /// <summary>Hides the elements until <see cref="Play"/>, when there is an entrance to play.</summary>
    public EntranceSet Prepare()
    {
        if (WindowEntrance.Enabled && !WindowEntrance.Reduced)
            foreach (var (e, _) in items) e.Opacity = 0;
        return this;
    }

    public void Play()
    {
        foreach (var (e, play) in items)
            if (WindowEntrance.Reduced) e.Opacity = 1;
            else play();
    }

    /// <summary>Plays each time the window is revealed.</summary>
    public EntranceSet With(Window w)
    {
        Prepare();
        WindowEntrance.OnReveal(w, Play);
        return this;
    }
}

/// <summary>Windows from <see cref="Windowing.Create"/> start cloaked and fade in, with their entrances, once shown.</summary>
internal static class WindowEntrance
{
    public static bool Enabled { get; set; } = true;

    /// <summary>True when the system or ALLETRA_REDUCE_MOTION asks for less motion.</summary>
    public static bool Reduced => Alletra.App.UI.Onboarding.Kit.ReduceMotion;

    private sealed class State
    {
        public double Fade = 0.2;
        public bool Armed, Revealed;
        public int Holds;
        public Action? Reveal;
        public readonly List<Action> AfterReveal = new();
    }

    private static readonly ConditionalWeakTable<Window, State> states = new();

    private static State Of(Window w) => states.GetValue(w, _ => new());

    internal static void Attach(Window w)
    {
        if (!Enabled) return;
        Arm(w, Of(w));
        w.Hooks().Activated += (_, _) => Reveal(w);
        w.Hooks().Changed += (a, e) => { if (e.DidVisibilityChange && a.IsVisible) Reveal(w); };
    }

    private static void Arm(Window w, State s)
    {
        s.Armed = true;
        s.Revealed = false;
        Native.Cloak(Windowing.Handle(w), true);
    }

    private static void Reveal(Window w)
    {
        var s = Of(w);
        if (!s.Armed || s.Holds > 0) return;
        s.Armed = false;
        var fade = Reduced ? 0 : s.Fade;
        HudChrome.Reveal(w, () =>
        {
            s.Reveal?.Invoke();
            // The reveal counts as over once the fade and the entrances it started have run.
            Alletra.App.UI.Onboarding.Kit.After(w.DispatcherQueue, 1000 * Math.Max(fade, Motion.EnterDuration + Motion.EnterDelayMax), () => Finish(s));
        }, fade);
    }

    private static void Finish(State s)
    {
        s.Revealed = true;
        var waiting = s.AfterReveal.ToList();
        s.AfterReveal.Clear();
        foreach (var a in waiting) a();
    }

    /// <summary>How long the window fades in when it is next revealed.</summary>
    public static void SetFade(Window w, double seconds) => Of(w).Fade = seconds;

    /// <summary>Runs <paramref name="action"/> as the window is revealed, every time it is.</summary>
    public static void OnReveal(Window w, Action action) => Of(w).Reveal += action;

    /// <summary>Runs <paramref name="done"/> once the reveal is over, or now when there is none to wait for.</summary>
    public static void WhenRevealed(Window w, Action done)
    {
        var s = Of(w);
        if (!Enabled || s.Revealed || !s.Armed && s.Holds == 0 && s.Reveal is null) { done(); return; }
        s.AfterReveal.Add(done);
    }

    /// <summary>Keeps the window hidden until the returned action runs, or at most <paramref name="maxSeconds"/>.</summary>
    public static Action Hold(Window w, double maxSeconds)
    {
        var s = Of(w);
        s.Holds++;
        var released = false;
        void Release()
        {
            if (released) return;
            released = true;
            s.Holds--;
            Reveal(w);
        }
        Alletra.App.UI.Onboarding.Kit.After(w.DispatcherQueue, 1000 * maxSeconds, Release);
        return Release;
    }

    /// <summary>Hides the window again so its next show plays the entrance, fading over <paramref name="fade"/>.</summary>
    public static void Rearm(Window w, double fade)
    {
        if (!Enabled) return;
        var s = Of(w);
        s.Fade = fade;
        Arm(w, s);
    }

    /// <summary>A pooled window starting a new life: the old entrances go and the next show reveals it.</summary>
    public static void Reset(Window w)
    {
        var s = Of(w);
        s.Reveal = null;
        s.AfterReveal.Clear();
        s.Holds = 0;
        if (Enabled) Arm(w, s);
    }

    /// <summary>Runs <paramref name="play"/> once, when the element is loaded in a window that is showing.</summary>
    public static void WhenShown(FrameworkElement e, Action play)
    {
        var played = false;
        TypedEventHandler<XamlRoot, XamlRootChangedEventArgs>? changed = null;
        void Try()
        {
            if (played || e.XamlRoot is not { } root) return;
            if (!root.IsHostVisible)
            {
                if (changed is null)
                {
                    changed = (r, _) => { if (r.IsHostVisible) { r.Changed -= changed; Try(); } };
                    root.Changed += changed;
                }
                return;
            }
            played = true;
            play();
        }
        e.Loaded += (_, _) => Try();
        if (e.IsLoaded) Try();
    }
}
