/*
 * A rounded accent button whose look comes only from four flags: hover, enabled, busy and done.
 * Every setter, and every hover change, calls Paint, which rebuilds the spinner, check, fill and
 * label colour from the flags alone, so the order in which callers set them never matters. A tap
 * is always marked handled, but it raises Invoked only while the button is enabled and neither
 * busy nor done.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Alletra.App.UI.Onboarding;

namespace Alletra.App.Accounts;

/// <summary>The sign-in screen's accent button: a spinner while Busy, a check once Done; Invoked fires only when it can act.</summary>
internal sealed class ActionButton : HandBorder
{
    private readonly TextBlock label = Theme.UI.Text("", 13.5, Theme.UI.Semibold, Tokens.White);
    private readonly ProgressRing ring = new() { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
    private readonly FrameworkElement check = Theme.UI.Icon("checkmark", 15, Tokens.White);
    private readonly SolidColorBrush fill = new(Tokens.Accent);
    /// <summary>
    /// Only the pointer hooks in the constructor set hover. enabled starts true, so a new button
    /// can be clicked before any setter runs.
    /// </summary>
    private bool hover, enabled = true, busy, done;

    public event Action? Invoked;

    public ActionButton(string title)
    {
        Height = 42;
        CornerRadius = new(11);
        Background = fill;
        label.Text = title;
        check.Visibility = Visibility.Collapsed;
        var content = Theme.UI.HStack(8, ring, check, label);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        Child = content;
        // Hover just sets the flag and repaints. Paint decides whether the hover shade applies, so
        // hovering a disabled or busy button changes nothing on screen.
        Theme.Motion.Hover(this, () => { hover = true; Paint(); }, () => { hover = false; Paint(); });
        Theme.Motion.Pressable(this, 0.98);
        Tapped += (_, e) =>
        {
            // The tap is handled even when Invoked is skipped, so a tap on a blocked button still
            // never reaches the parent.
            e.Handled = true;
            if (enabled && !busy && !done) Invoked?.Invoke();
        };
        // Paint runs once here so the ring, check and fill match the starting flags before any
        // setter is called.
        Paint();
    }

    public string Title
    {
        get => label.Text;
        set => label.Text = value;
    }

    public bool Enabled
    {
        get => enabled;
        set { enabled = value; Paint(); }
    }

    public bool Busy
    {
        get => busy;
        set { busy = value; Paint(); }
    }

    public bool Done
    {
        get => done;
        set { done = value; Paint(); }
    }

    private void Paint()
    {
        ring.IsActive = busy;
        ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Busy wins over Done: with both flags true, only the spinner shows.
        check.Visibility = done && !busy ? Visibility.Visible : Visibility.Collapsed;
        // Busy or Done keep the full accent even while disabled, so a button that is waiting does
        // not dim. The hover shade applies only when a tap would act. For example, Enabled=false
        // and Busy=true gives Tokens.Accent; Enabled=false alone gives accent at 0.35 alpha.
        fill.Color = enabled || busy || done
            ? (hover && enabled && !busy && !done ? Tokens.Hex(0x4a98ff) : Tokens.Accent)
            : Tokens.WithAlpha(Tokens.Accent, 0.35);
        // The label follows the same rule as the fill: full white unless the button is disabled
        // and neither busy nor done.
        label.Foreground = enabled || busy || done ? Tokens.White : Tokens.WhiteAt(0.55);
    }
}
