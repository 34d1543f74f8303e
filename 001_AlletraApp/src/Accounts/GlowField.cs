/*
 * A 42-high Grid stacks a glow border, a filled frame, an icon and one input control, drawn in
 * that order. The input is a PasswordBox when secret is true and a TextBox otherwise. Exactly one
 * of the two fields is set, which is why the other members use `!` on the fallback. Two flags
 * drive Paint: focused, which comes from the input's focus events, and invalid, which callers set.
 * Any edit clears invalid, repaints and then raises Changed. Enter raises Submitted instead of
 * reaching the input.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Alletra.App.UI.Onboarding;

namespace Alletra.App.Accounts;

using Control = Microsoft.UI.Xaml.Controls.Control;

/// <summary>A sign-in text or password field that glows while focused (red while Invalid); Enter raises Submitted.</summary>
internal sealed class GlowField : Grid
{
    /// <summary>
    /// The constructor sets exactly one of these two fields, chosen by secret; the other stays null
    /// for the field's lifetime.
    /// </summary>
    private readonly TextBox? box;
    private readonly PasswordBox? secretBox;
    private readonly Border frame, glow;
    private bool focused, invalid;

    public event Action? Changed;
    public event Action? Submitted;

    public GlowField(string symbol, string placeholder, bool secret)
    {
        Height = 42;
        // The -3 margin pushes the glow 3 px past the frame on every side, and radius 14 = 11 + 3
        // keeps its corners parallel to the frame's. It is not hit-testable, so pointer input
        // still reaches the input control.
        glow = new Border { CornerRadius = new(14), Margin = new(-3), Opacity = 0, IsHitTestVisible = false };
        frame = new Border { CornerRadius = new(11), Background = Tokens.Field, BorderThickness = new(1) };
        var icon = Theme.UI.Icon(symbol, 14, Tokens.TertiaryText);
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new(14, 0, 0, 0);
        Control input;
        if (secret)
        {
            secretBox = new PasswordBox { PlaceholderText = placeholder };
            secretBox.PasswordChanged += (_, _) => Edited();
            input = secretBox;
        }
        else
        {
            box = new TextBox { PlaceholderText = placeholder };
            box.TextChanged += (_, _) => Edited();
            input = box;
        }
        // The input is transparent and borderless so the frame draws the only outline. Its left
        // margin of 34 clears the icon, which sits 14 in from the left at size 14.
        input.Background = Tokens.Clear;
        input.BorderThickness = new(0);
        input.FontFamily = Tokens.Font;
        input.FontSize = 13.5;
        input.VerticalAlignment = VerticalAlignment.Center;
        input.Margin = new(34, 0, 6, 0);
        input.GotFocus += (_, _) => { focused = true; Paint(); };
        input.LostFocus += (_, _) => { focused = false; Paint(); };
        input.KeyDown += (_, e) =>
        {
            // Enter is marked handled, so the input control does not also act on it; every other
            // key passes through untouched.
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            Submitted?.Invoke();
        };
        // Later children draw on top. The glow sits under the frame, and the input comes last so
        // it is the topmost layer and takes clicks.
        Children.Add(glow);
        Children.Add(frame);
        Children.Add(icon);
        Children.Add(input);
        Paint();
    }

    public string Text
    {
        get => box?.Text ?? secretBox!.Password;
        set { if (box is not null) box.Text = value; else secretBox!.Password = value; }
    }

    /// <summary>Paints the field red; any edit clears it.</summary>
    public bool Invalid
    {
        get => invalid;
        set { invalid = value; Paint(); }
    }

    public void SetPlaceholder(string text)
    {
        if (box is not null) box.PlaceholderText = text;
        else secretBox!.PlaceholderText = text;
    }

    /// <summary>
    /// Moves keyboard focus to whichever inner input exists, as a programmatic focus; that raises
    /// GotFocus and so lights the glow.
    /// </summary>
    public void Focus() => ((Control?)box ?? secretBox!).Focus(FocusState.Programmatic);

    private void Edited()
    {
        // invalid is cleared before Changed fires, so a Changed handler that sets Invalid again
        // keeps the red state.
        invalid = false;
        Paint();
        Changed?.Invoke();
    }

    private void Paint()
    {
        var red = Kit.C(1, 0.42, 0.44, 1);
        // The red border wins over the focus accent. A field that is neither invalid nor focused
        // falls back to the hairline brush.
        frame.BorderBrush = invalid ? new SolidColorBrush(red) : focused ? Tokens.AccentBrush : Tokens.Hairline;
        // The glow's colour is set even while it is hidden, so a later fade-in already shows the
        // right tint.
        glow.Background = invalid ? new SolidColorBrush(Kit.A(red, 0.18)) : Tokens.AccentAt(0.18);
        // The glow fades to fully visible whenever the field is focused or invalid, and to 0
        // otherwise.
        Theme.Motion.Fade(glow, focused || invalid ? 1 : 0, 0.15);
    }
}
