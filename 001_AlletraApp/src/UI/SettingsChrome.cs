using System;
using System.Linq;
using Windows.Foundation;
using Windows.UI.Text;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;
using Point = Windows.Foundation.Point;

/// <summary>
/// Chrome shared by every Settings section (and the teams/members manager):
/// the same page header, grouped rounded cards with hairline rows, quiet segmented
/// pickers, accent switches, monospace value pills, hoverable +/- buttons and
/// initials avatars. Colors are the device-accented Fluent tokens.
/// </summary>
internal static class SettingsChrome
{
    public static UIElement Page(string title, params UIElement[] cards)
        => Page(title, null, cards);

    public static UIElement Page(string title, string? subtitle, params UIElement[] cards)
    {
        var header = UI.VStack(4, UI.Text(title, 24, UI.Bold));
        if (subtitle != null)
        {
            var sub = UI.Text(subtitle, 12.5, color: Tokens.SecondaryText);
            sub.TextWrapping = TextWrapping.Wrap;
            header.Children.Add(sub);
        }
        var page = UI.VStack(20, header);
        foreach (var card in cards) page.Children.Add(card);
        page.Margin = new Thickness(32, 46, 32, 32);
        // On wide windows the content is capped at 720 px wide. Below that width it stretches.
        page.MaxWidth = 720;
        page.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The scroll bar shows only when the content is taller than the view.
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public static UIElement Card(string? title, string? footer, params UIElement[] rows)
    {
        var body = UI.VStack(0, rows);
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Tokens.Panel,
            BorderBrush = Tokens.Hairline,
            BorderThickness = new Thickness(1),
            Child = body,
        };
        var wrapper = UI.VStack(7);
        if (title != null)
        {
            var heading = UI.Text(title, 12.5, UI.Semibold);
            heading.Margin = new Thickness(2, 0, 0, 0);
            wrapper.Children.Add(heading);
        }
        wrapper.Children.Add(card);
        if (footer != null)
        {
            var note = UI.Text(footer, 11, color: Tokens.SecondaryText);
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(2, 0, 0, 0);
            wrapper.Children.Add(note);
        }
        return wrapper;
    }

    /// <summary>
    /// One settings row: title + optional detail on the left, a trailing control on
    /// the right. Rows join with a hairline divider via <paramref name="divider"/> on.
    /// </summary>
    public static UIElement Row(string title, FrameworkElement? trailing,
        string? detail = null, string? symbol = null, bool divider = true)
    {
        var label = UI.VStack(2, UI.Text(title, 12.5));
        if (detail != null)
        {
            var info = UI.Text(detail, 11, color: Tokens.SecondaryText);
            info.TextWrapping = TextWrapping.Wrap;
            label.Children.Add(info);
        }
        label.VerticalAlignment = VerticalAlignment.Center;

        var grid = new Grid { Padding = new Thickness(14, 11, 14, 11), ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (symbol != null)
        {
            var icon = UI.Icon(symbol, 13, Tokens.SecondaryText);
            icon.Width = 20;
            icon.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(icon);
        }
        // The label always goes in the middle star column, whether or not there is an icon, so
        // labels line up across rows.
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);

            // A long value (a sandbox path, a model name) truncates inside a capped
            // slot instead of shoving the label column off screen. The full value
            // is always one hover away.
            if (trailing is TextBlock value)
            {
                value.TextTrimming = TextTrimming.CharacterEllipsis;
                // An existing tooltip is left in place, and an empty value gets no tooltip.
                if (ToolTipService.GetToolTip(value) == null && value.Text.Length > 0)
                    ToolTipService.SetToolTip(value, value.Text);
            }
            // The label column keeps at least 60 px, so the capped trailing slot can never squeeze
            // it to zero.
            label.MinWidth = 60;
            // The trailing control may take at most 62% of the row, but never less than 120 px. In
            // a 500 px row it is capped at 310 px. This is recomputed on every resize.
            grid.SizeChanged += (_, e) => trailing.MaxWidth = Math.Max(120, e.NewSize.Width * 0.62);
        }

        var container = UI.VStack(0, grid);
        if (divider)
            container.Children.Add(new Border
            {
                Height = 1,
                Background = Tokens.Hairline,
                Margin = new Thickness(symbol == null ? 14 : 44, 0, 0, 0),
            });
        return container;
    }

    /// <summary>Quiet two/three-way segmented picker.</summary>
    public static FrameworkElement Segmented(string[] titles, Func<int> get, Action<int> set)
    {
        var binder = new Binder();
        // The picker works with indices 0..n-1, and each title is looked up by its index.
        var picker = UI.ChipPicker(binder, Enumerable.Range(0, titles.Length).ToList(), i => titles[i], get, set);
        picker.Width = 210;
        // Refresh runs once at build time so the picker shows the current value of get() before
        // any interaction.
        binder.Refresh();
        return picker;
    }

    /// <summary>Compact monospace value pill for a read-only value (shortcut, path).</summary>
    public static FrameworkElement Pill(string text)
    {
        // The text is built without mono, and then Tokens.Mono is set directly as the font.
        var label = UI.Text(text, 12, UI.Medium, mono: false);
        label.FontFamily = Tokens.Mono;
        return new Border
        {
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(5),
            Background = Tokens.Field,
            Child = label,
        };
    }

    /// <summary>
    /// Keyboard-style keycaps for a shortcut ("Cmd+Shift+R"): each key in its own
    /// chiseled cap, the form people read bindings in everywhere else.
    /// </summary>
    public static FrameworkElement KeyCaps(string label)
    {
        var row = UI.HStack(4);
        // Empty and padded pieces are dropped, so "Ctrl + + R" and trailing plus signs don't
        // produce blank caps.
        foreach (var key in label.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var text = UI.Text(key, 11.5, UI.Semibold);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            row.Children.Add(new Border
            {
                MinWidth = 26,
                Height = 24,
                Padding = new Thickness(8, 0, 8, 0),
                CornerRadius = new CornerRadius(6),
                Background = Tokens.PrimaryAt(0.07),
                BorderBrush = Tokens.PrimaryAt(0.12),
                BorderThickness = new Thickness(1, 1, 1, 2),
                Child = text,
            });
            text.VerticalAlignment = VerticalAlignment.Center;
        }
        row.VerticalAlignment = VerticalAlignment.Center;
        return row;
    }

    /// <summary>Crop a long path to "first … last" so a chip stays scannable.</summary>
    public static string MiddleEllipsis(string text, int max = 46)
    {
        if (text.Length <= max) return text;
        // Integer math gives a tail of two thirds of max: 46 becomes 30.
        var tail = max * 2 / 3;
        // Only a separator inside the last two thirds counts, so the tail keeps whole trailing
        // segments. With max 46 and a 100-char path, tail starts at 30 and searching begins at
        // index 70.
        var slash = text.IndexOf(System.IO.Path.DirectorySeparatorChar, text.Length - tail);
        if (slash > 0) tail = text.Length - slash;     // keep whole trailing segments
        // The head is never shorter than 6 characters, so the result can run past max when the
        // kept tail is long. The 1 reserves room for the ellipsis character.
        var head = Math.Max(6, max - tail - 1);
        return text[..head] + "…" + text[^tail..];
    }

    public static void Open(string target)
    {
        // UseShellExecute lets the shell choose the handler for a URL, file or folder.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
        catch { /* no shell association on this device */ }
    }

    public static FrameworkElement Switch(Func<bool> get, Action<bool> set)
    {
        var toggle = new MiniSwitch();
        // The initial state is set without animation so the switch doesn't visibly flip when the
        // page opens.
        toggle.SetOn(get(), animate: false);
        void Flip()
        {
            // The next state comes from get(), not from the switch, so an outside change to the
            // setting can't leave the two out of step.
            var next = !get();
            set(next);
            toggle.SetOn(next);
        }
        // Marking the tap handled keeps it from also reaching a parent's tap handler.
        toggle.Tapped += (_, e) => { e.Handled = true; Flip(); };
        toggle.Toggled += Flip;
        toggle.Margin = new Thickness(0);
        return toggle;
    }

    public static Windows.UI.Color ParseHex(string? hex, Windows.UI.Color fallback)
    {
        // A null hex is parsed as an empty string. Any parse failure returns the fallback color.
        try { return Tokens.Parse(hex ?? ""); } catch { return fallback; }
    }

    /// <summary>
    /// A member avatar. When the account carries a downloaded photo it is shown,
    /// decoded at 2x the slot for sharp rendering on any display, over the
    /// initials medallion: the medallion is always there underneath, so a profile
    /// without a photo, no network, or a failed download still shows the
    /// initials badge.
    /// </summary>
    public static FrameworkElement Avatar(Profile? profile, double size = 26)
        => Avatar(profile?.Initials ?? "?", profile?.Color ?? "#8E8E93", size, profile?.AvatarUrl);

    /// <summary>
    /// The avatar from raw initials and color, for settings screens that hold the
    /// account they sign in outside the members store. A photo URL takes the same
    /// photo-over-medallion path as <see cref="Avatar(Profile?, double)"/>.
    /// </summary>
    public static FrameworkElement Avatar(string initials, string colorHex, double size, string? photo)
    {
        var medallion = Avatar(initials, colorHex, size);
        // Bytes that fail the decode leave the face invisible, and the rounded
        // medallion beneath keeps the identity.
        if (photo == null || !Uri.TryCreate(photo, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http")) return medallion;
        var bitmap = new BitmapImage
        {
            DecodePixelWidth = (int)Math.Ceiling(size * 2),
            DecodePixelType = DecodePixelType.Logical,
        };
        // The face starts fully transparent. Until ImageOpened fires, only the medallion shows.
        var face = new Ellipse { Width = size, Height = size, Opacity = 0, Fill = new ImageBrush { ImageSource = bitmap, Stretch = Stretch.UniformToFill } };
        // Cross-fade in once decoded, so a caught-up pass that fetched a fresh
        // photo morphs into place. A cache hit is already local and decodes inside
        // the same frame, resolving to a visually instant fade.
        bitmap.ImageOpened += (_, _) => Motion.Fade(face, 1, 0.25, 0);
        bitmap.UriSource = uri;
        // The medallion comes first in Children, so it renders underneath the photo.
        return new Grid { Width = size, Height = size, Children = { medallion, face } };
    }

    /// <summary>
    /// A circular member avatar: a jewel of warm initials on its color, lit from
    /// the corner by a diagonal gradient.
    /// </summary>
    public static FrameworkElement Avatar(string initials, string colorHex, double size = 26)
    {
        // An unparsable color falls back to the accent, and then FillUnderWhite adjusts it so the
        // white initials stay readable.
        var color = Tokens.FillUnderWhite(ParseHex(colorHex, Tokens.Accent));
        var label = UI.Text(initials, size * 0.4, UI.Semibold, Tokens.White);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;

        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Child = label,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Lighten(color, 0.06), Offset = 0 },
                    new GradientStop { Color = Lighten(color, -0.12), Offset = 1 },
                },
            },
        };
    }

    private static Windows.UI.Color Lighten(Windows.UI.Color c, double by) =>
        Windows.UI.Color.FromArgb(255, Shift(c.R, by), Shift(c.G, by), Shift(c.B, by));

    /// <summary>
    /// A positive amount moves each channel toward 255 by that fraction, and a negative one scales
    /// it toward 0. For example, 200 at 0.06 becomes 203, and 200 at -0.12 becomes 176. The byte
    /// cast truncates.
    /// </summary>
    private static byte Shift(byte v, double by) => (byte)Math.Clamp(by >= 0 ? v + (255 - v) * by : v * (1 + by), 0, 255);

    /// <summary>The team's medallion: jewel initials whose ground comes from a
    /// stable per-name hash (the same team always wears the same hue); the
    /// personal set shows the silhouette-on-field disc instead.</summary>
    public static FrameworkElement TeamBadge(string name, bool personal, double size = 26)
    {
        // This is a rolling hash kept inside 0..359 at each step, then scaled to 0..1 as a hue.
        // The same name always gets the same hue. An empty name gives hue 0.
        var hash = name.Aggregate(0, (h, c) => (h * 31 + c) % 360) / 360.0;
        var radius = size * 0.28;
        if (personal)
        {
            var glyph = UI.Icon("person.fill", size * 0.45, Tokens.SecondaryText);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(radius), Background = Tokens.PrimaryAt(0.12), Child = glyph };
        }
        // Only the first character is shown, upper-cased. An empty name shows "?".
        var initial = UI.Text(name.Length > 0 ? name[..1].ToUpperInvariant() : "?", size * 0.5, UI.Bold, Tokens.White);
        initial.HorizontalAlignment = HorizontalAlignment.Center;
        initial.VerticalAlignment = VerticalAlignment.Center;
        // The top stop is lighter and less saturated than the bottom stop. This gives the diagonal
        // gradient its corner light.
        var top = FromHsb(hash, 0.55, 0.95);
        var bottom = FromHsb(hash, 0.7, 0.75);
        // This darkens both stops by 5% toward black until white text reaches a contrast of 4.6
        // against their midpoint. It stops after 30 steps, so a very light hue ends at whatever
        // shade step 30 leaves.
        for (var step = 0; step < 30 && Tokens.Contrast(Colors.White, Tokens.Over(top, bottom, 0.5)) < 4.6; step++)
        {
            top = Tokens.Over(Colors.Black, top, 0.05);
            bottom = Tokens.Over(Colors.Black, bottom, 0.05);
        }
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(radius),
            Child = initial,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = top, Offset = 0 },
                    new GradientStop { Color = bottom, Offset = 1 },
                },
            },
        };
    }

    public static Windows.UI.Color FromHsb(double h, double s, double b)
    {
        // The modulo folds h = 1.0 into sector 0, so a hue of exactly 1 wraps to red instead of
        // indexing a seventh case.
        var i = (int)Math.Floor(h * 6) % 6;
        // f is the position within the 60° sector, from 0 to 1. It drives the rising (t) or
        // falling (q) channel.
        var f = h * 6 - Math.Floor(h * 6);
        var p = b * (1 - s);
        var q = b * (1 - f * s);
        var t = b * (1 - (1 - f) * s);
        var (r, g, bl) = i switch
        {
            0 => (b, t, p),
            1 => (q, b, p),
            2 => (p, b, t),
            3 => (p, q, b),
            4 => (t, p, b),
            _ => (b, p, q),
        };
        return Windows.UI.Color.FromArgb(255, (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(bl * 255));
    }

    /// <summary>The framed text chrome shared by the members search and the inline
    /// row editors: a control-colored field with an accent ring on focus and a
    /// tint on hover.</summary>
    public static (FrameworkElement Chrome, TextBox Field) TextField(string placeholder, string initial = "", double size = 13, bool mono = false)
    {
        var field = Editor.LibraryParts.PlainTextBox(placeholder, size);
        field.Text = initial;
        if (mono) field.FontFamily = Tokens.Mono;
        var chrome = new Border
        {
            CornerRadius = new CornerRadius(8),
            MinHeight = 32,
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(1.25),
            Background = Tokens.Field,
            Child = field,
        };
        bool focused = false, hover = false;
        void Paint()
        {
            // Focus takes priority over hover, so a focused field keeps its raised look while the
            // pointer moves across it.
            chrome.Background = focused ? Tokens.Raised : hover ? Tokens.PrimaryAt(0.08) : Tokens.Field;
            chrome.BorderBrush = focused ? Tokens.AccentAt(0.9) : Tokens.Clear;
        }
        field.GotFocus += (_, _) => { focused = true; Paint(); };
        field.LostFocus += (_, _) => { focused = false; Paint(); };
        chrome.PointerEntered += (_, _) => { hover = true; Paint(); };
        chrome.PointerExited += (_, _) => { hover = false; Paint(); };
        // This paints the resting state before the first focus or pointer event.
        Paint();
        return (chrome, field);
    }

    public static TextBlock ErrorLine(string text)
    {
        var line = UI.Text(text, 11.5, color: new SolidColorBrush(Tokens.Hex(0xFF6B70)));
        line.TextWrapping = TextWrapping.Wrap;
        return line;
    }

    /// <summary>A 28-pt tint-hover icon button: the one idiom behind every add,
    /// delete, cancel and reset control across the settings screens.</summary>
    public static Border IconButton(string symbol, string tip, Action<Border> tap, double size = 28)
    {
        var glyph = UI.Icon(symbol, 15, Tokens.SecondaryText);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var button = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = Tokens.Clear,
            Child = glyph,
        };
        ToolTipService.SetToolTip(button, tip);
        Motion.Hover(
            button,
            () =>
            {
                button.Background = Tokens.PrimaryAt(0.08);
                glyph.Foreground = Tokens.Primary;
            },
            () =>
            {
                button.Background = Tokens.Clear;
                glyph.Foreground = Tokens.SecondaryText;
            });
        Motion.Pressable(button, 0.96);
        // The tap is marked handled so a tappable parent row doesn't also react. The button is
        // passed to the callback, for example so a flyout can anchor to it.
        button.Tapped += (_, e) => { e.Handled = true; tap(button); };
        return button;
    }
}
