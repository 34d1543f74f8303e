/*
 * Builds the editor's library-panel controls: borderless text inputs inside painted chrome, a
 * search row, filter chips, an empty-state hint, an overlay-font picker, and template preview
 * tiles. Most builders keep local hover or focus flags and an Apply closure that repaints from
 * them. Those taking a Binder register a closure that re-reads model state whenever the binder
 * refreshes, and their taps call Refresh after changing state. Font names resolve through
 * OverlayFonts, which caches the installed system families on first use. TemplateTile queues a
 * still preview when loaded and on brand changes, and while hovered swaps in animated frames drawn
 * on a timer into a reused bitmap.
 */
using System;
using System.Numerics;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// Views ported from EditorComponents.swift.

/// A styleless text box that keeps a chrome border's color in sync with its
/// state. The caller owns the chrome and the `apply` that paints it.
internal static class LibraryParts
{
    /// <summary>
    /// Returns a transparent, borderless, single-line TextBox whose template state brushes are
    /// overridden on this instance, so hover, focus and disabled states paint nothing; any visible
    /// chrome must come from the caller.
    /// </summary>
    public static TextBox PlainTextBox(string placeholder, double size = 12.5)
    {
        var box = new TextBox
        {
            PlaceholderText = placeholder,
            FontSize = size, FontFamily = Tokens.Font,
            BorderThickness = new Thickness(0), Background = Tokens.Clear,
            Padding = new Thickness(0), MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            AcceptsReturn = false,
        };
        // Strip the template's hard-coded state colors.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver",
                                    "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
                                    "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
                                    "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" })
        {
            // Writing into box.Resources overrides the theme keys for this control only.
            box.Resources[key] = Tokens.Clear;
        }
        // TextControlBorderThickness ⅜ 0 ⅜ 1.25 is a literal resource, so its
        // focus animation always runs and draws underlined text fields.
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        // Placeholder text keeps the tertiary color in normal, hover and focused states instead of
        // shifting as the pointer or focus moves.
        foreach (var key in new[] { "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver", "TextControlPlaceholderForegroundFocused" })
        {
            box.Resources[key] = Tokens.TertiaryText;
        }
        return box;
    }

    /// A multi-line text editor with an accent-ringed neutral field chrome.
    public static FrameworkElement InputField(
        Binder binder, Func<string> get, Action<string> set,
        string placeholder = "", bool multiline = true)
    {
        // The box and the model stay in step two ways: typing pushes text through set, and binder
        // refreshes pull text through get.
        var box = PlainTextBox(placeholder, 13);
        box.AcceptsReturn = multiline;
        box.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Caps the box at 80 pixels, so long multi-line text stops growing the field past that
        // height.
        box.MaxHeight = 80;
        var chrome = new Border
        {
            CornerRadius = new CornerRadius(8),
            MinHeight = 32,
            Padding = new Thickness(10, 7.5, 10, 7.5),
            BorderThickness = new Thickness(1.25),
            Child = box,
        };
        var focused = false;
        var hover = false;
        // True only while a binder refresh writes model text into the box, so the TextChanged it
        // raises is not sent back through set.
        var updating = false;
        void Apply()
        {
            // Focus wins over hover, and hover over idle; the accent border appears only while
            // focused.
            chrome.Background = focused ? Tokens.Raised
                : hover ? Tokens.PrimaryAt(0.08) : Tokens.Field;
            chrome.BorderBrush = focused ? Tokens.AccentAt(0.9) : Tokens.Clear;
        }
        box.GotFocus += (_, _) => { focused = true; Apply(); };
        box.LostFocus += (_, _) => { focused = false; Apply(); };
        chrome.PointerEntered += (_, _) => { hover = true; Apply(); };
        chrome.PointerExited += (_, _) => { hover = false; Apply(); };
        // set runs only for user edits that actually differ from the model, which skips redundant
        // writes.
        box.TextChanged += (_, _) => { if (!updating && box.Text != get()) set(box.Text); };
        binder.Add(() =>
        {
            // Skipped while focused so a refresh never overwrites what the user is typing, and
            // skipped when the text already matches.
            if (focused || box.Text == get()) return;
            updating = true;
            box.Text = get();
            updating = false;
        });
        // This assignment raises TextChanged with updating false, but because the text now equals
        // get(), set is not called.
        box.Text = get();
        Apply();
        return chrome;
    }

    /// <summary>
    /// Reports every text change through changed, including the empty string when the clear button
    /// is tapped; unlike InputField it has no binder and never re-reads outside state.
    /// </summary>
    public static FrameworkElement SearchField(string prompt, Action<string> changed, string initial = "")
    {
        var box = PlainTextBox(prompt);
        box.Text = initial;
        var clearIcon = UI.Icon("xmark.circle.fill", 12, Tokens.TertiaryText);
        var clearHost = new Border
        {
            Child = clearIcon,
            Background = Tokens.Clear,
            Visibility = initial.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            Padding = new Thickness(2),
        };
        var row = new Grid
        {
            ColumnSpacing = 8,
            Height = 34,
            Padding = new Thickness(11, 0, 11, 0),
            CornerRadius = new CornerRadius(9),
            Background = Tokens.Field,
            BorderThickness = new Thickness(1.5),
        };
        // Three columns: magnifier sized to content, the text box taking the remaining width, and
        // the clear button sized to content.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var magnifier = UI.Icon("magnifyingglass", 12, Tokens.SecondaryText);
        magnifier.FontWeight = UI.Medium;
        magnifier.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(magnifier);
        Grid.SetColumn(box, 1);
        row.Children.Add(box);
        Grid.SetColumn(clearHost, 2);
        row.Children.Add(clearHost);

        box.TextChanged += (_, _) =>
        {
            // The clear button shows only while there is text.
            clearHost.Visibility = box.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            changed(box.Text);
        };
        // Emptying Text raises TextChanged, which hides the button and calls changed("").
        clearHost.Tapped += (_, _) => box.Text = "";
        // The accent ring is shown only while the box has focus.
        box.GotFocus += (_, _) => row.BorderBrush = Tokens.AccentAt(0.8);
        box.LostFocus += (_, _) => row.BorderBrush = Tokens.Clear;
        return row;
    }

    /// A tappable filter-chip button.
    public static Border CategoryChip(string title, Func<bool> selected, Action onTap, Binder binder)
    {
        // Selection is read through selected() on every Apply, so the chip follows model state
        // instead of holding its own.
        var text = UI.Text(title, 11.5, UI.Medium);
        var chip = new Border { Height = 26, Padding = new Thickness(11, 0, 11, 0), CornerRadius = new CornerRadius(13), Child = text };
        text.VerticalAlignment = VerticalAlignment.Center;
        var hover = false;
        void Apply()
        {
            var on = selected();
            // Unselected chips use primary at 0.06, or 0.10 under the pointer; a selected chip is
            // solid primary with panel-colored text whatever the hover state.
            chip.Background = on ? Tokens.Primary : Tokens.PrimaryAt(hover ? 0.10 : 0.06);
            text.Foreground = on ? Tokens.Panel : Tokens.PrimaryAt(0.85);
        }
        Motion.Hover(chip, () => { hover = true; Apply(); }, () => { hover = false; Apply(); });
        Motion.Pressable(chip);
        // Refreshing the binder after onTap repaints every bound control, so other chips in the
        // same group update their selected look too.
        chip.Tapped += (_, _) => { onTap(); binder.Refresh(); };
        binder.Add(Apply);
        return chip;
    }

    public static FrameworkElement EmptyHint(string symbol, string text)
    {
        var label = UI.Wrap(UI.Text(text, 11, color: Tokens.SecondaryText));
        var grid = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(9),
            Background = Tokens.PrimaryAt(0.04),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = UI.Icon(symbol, 12, Tokens.SecondaryText);
        // Top-aligned with a one-pixel nudge so the icon sits level with the first line of wrapped
        // text rather than centered on the whole block.
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 0, 0);
        grid.Children.Add(icon);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    /// The overlay-font picker: a neutral pill revealing a flyout list, one row
    /// per typeface, each rendered in its own face.
    public static FrameworkElement FontMenu(
        Func<FontChoice> get, Action<FontChoice> set, Binder binder)
    {
        // Starts empty; its text and typeface are set by the closure registered with the binder
        // below.
        var label = UI.Text("", 12.5, UI.Semibold);
        var chevron = UI.Icon("chevron.down", 8, Tokens.SecondaryText);
        var button = new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(7),
            Background = Tokens.PrimaryAt(0.06),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = UI.HStack(6, label, chevron),
        };
        Motion.Hover(button,
            () => button.Background = Tokens.PrimaryAt(0.10),
            () => button.Background = Tokens.PrimaryAt(0.06));
        Motion.Pressable(button);

        button.Tapped += (_, _) =>
        {
            // The flyout is rebuilt on every tap with one item per FontChoice value, each drawn in
            // its own resolved family so the list previews itself.
            var flyout = new MenuFlyout();
            foreach (var choice in Enum.GetValues<FontChoice>())
            {
                var item = new MenuFlyoutItem
                {
                    Text = FontChoiceInfo.Title(choice),
                    FontFamily = new FontFamily(OverlayFonts.Family(choice)),
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                };
                // Each handler captures its own loop value, so a click sets the choice that item
                // shows and then refreshes all bound controls.
                item.Click += (_, _) => { set(choice); binder.Refresh(); };
                flyout.Items.Add(item);
            }
            flyout.ShowAt(button);
        };
        binder.Add(() =>
        {
            var current = get();
            label.Text = FontChoiceInfo.Title(current);
            label.FontFamily = new FontFamily(OverlayFonts.Family(current));
        });
        return button;
    }
}

/// Overlay-font → installed-FontFamily resolution, shared by the menu and the
/// live preview.
internal static class OverlayFonts
{
    /// <summary>
    /// Null until the first Family call, then filled once with the system's font family names and
    /// compared case-insensitively.
    /// </summary>
    private static System.Collections.Generic.HashSet<string>? installed;

    public static string Family(FontChoice choice)
    {
        installed ??= new System.Collections.Generic.HashSet<string>(
            Microsoft.Graphics.Canvas.Text.CanvasTextFormat.GetSystemFontFamilies(),
            StringComparer.OrdinalIgnoreCase);
        // Candidate faces are tried in the order Families returns them, and the first one
        // installed wins; when none is installed the result is "Segoe UI".
        foreach (var face in FontChoiceInfo.Families(choice))
        {
            if (installed.Contains(face)) return face;
        }
        return "Segoe UI";
    }
}

/// A template in the library — a 16:9 preview tile with a name caption. Click
/// (or drag) adds it as a fresh clip on the overlay track.
internal sealed class TemplateTile : StackPanel
{
    private readonly EditorModel model;
    private readonly OverlayTemplate template;
    private readonly double aspect;
    private readonly bool plain;
    private readonly bool glyph;
    private readonly Grid framed;
    private readonly Border plus;
    private readonly Border outline;
    /// <summary>
    /// Live-preview target, created on the first non-glyph hover and reused by every later one.
    /// </summary>
    private WriteableBitmap? live;
    private UiTimer? timer;
    private DateTime hoverStart;
    /// <summary>
    /// Set while the tile is in the visual tree; queued preview work checks it before touching the
    /// image.
    /// </summary>
    private bool loaded;

    private readonly Image image = new()
    {
        Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
    };

    public TemplateTile(EditorModel model, OverlayTemplate template, double aspect = 16.0 / 9.0,
                        bool showsName = true, bool plainBackground = false, bool glyph = false)
    {
        this.model = model;
        this.template = template;
        this.aspect = aspect;
        this.glyph = glyph;
        // Uses a plain background when the caller asks for one or the template's design is
        // full-bleed.
        plain = plainBackground || template.Design.FullBleed;
        Spacing = 6;
        Background = Tokens.Clear;

        framed = new Grid
        {
            CornerRadius = new CornerRadius(9),
            Background = new SolidColorBrush(Tokens.Hex(glyph ? 0x2B2B2Bu : 0x242424u)),
        };
        // Keeps height tied to width; at the default 16:9, a 160-pixel-wide frame becomes 90
        // pixels tall.
        framed.SizeChanged += (_, e) => framed.Height = e.NewSize.Width / aspect;
        if (glyph)
        {
            image.Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform;
            image.Margin = new Thickness(14);
        }
        framed.Children.Add(image);

        outline = new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            BorderBrush = Tokens.PrimaryAt(0.08),
            IsHitTestVisible = false,
        };
        framed.Children.Add(outline);

        // The add badge starts invisible at half scale; its center point (11, 11) is the middle of
        // the 22-pixel circle, so hover grows it from its center.
        plus = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Tokens.AccentBrush, Opacity = 0,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 6, 6),
            Child = UI.Icon("plus", 10, Tokens.White),
            CenterPoint = new Vector3(11, 11, 0),
            Scale = new Vector3(0.5f, 0.5f, 1),
        };
        ((VectorIcon)plus.Child).FontWeight = UI.Bold;
        framed.Children.Add(plus);

        Children.Add(framed);
        if (showsName)
        {
            Children.Add(UI.Text(template.Name, 11, UI.Medium, Tokens.SecondaryText));
        }
        ToolTipService.SetToolTip(this, template.Name + " — click to add at the playhead, or drag onto the timeline");

        Motion.Hover(this, OnEnter, OnLeave);
        Tapped += (_, _) => model.AddOverlay(template.Clip(), name: template.Name);

        CanDrag = true;
        DragStarting += (_, e) =>
        {
            // The drag payload is plain text: the "alletra-template:" prefix followed by the
            // template's Id, offered as a copy.
            e.Data.SetText("alletra-template:" + template.Id);
            e.Data.RequestedOperation = DataPackageOperation.Copy;
        };

        Loaded += (_, _) =>
        {
            loaded = true;
            LoadStill();
            // Subscribed on load and removed on unload, so a tile out of the tree gets no brand
            // events and its timer is stopped.
            model.BrandChanged += LoadStill;
        };
        Unloaded += (_, _) =>
        {
            loaded = false;
            model.BrandChanged -= LoadStill;
            Stop();
        };
    }

    private void LoadStill()
    {
        var previews = model.Previews;
        previews.Enqueue(() =>
        {
            // Work may run after the tile has been unloaded, so it returns without touching the
            // image.
            if (!loaded) return;
            var frame = glyph
                ? previews.Glyph(template, model.Brand)
                : previews.Still(template, model.Brand, plain);
            // A null frame leaves whatever image is already shown.
            if (frame == null) return;
            image.Source = frame;
            // The new still fades in from fully transparent over 0.2 seconds.
            image.Opacity = 0;
            Motion.Fade(image, 1, 0.2);
        });
    }

    private void OnEnter()
    {
        outline.BorderBrush = Tokens.AccentBrush;
        outline.BorderThickness = new Thickness(2);
        Motion.Fade(plus, 1, 0.15);
        Motion.Spring(plus, "Scale", Vector3.One, 0.3, 0.7);
        Motion.Scale(framed, 1.025, 0.2, 0.85);

        // Glyph tiles get the highlight only, with no animated preview.
        if (glyph) return;
        hoverStart = DateTime.UtcNow;
        live ??= new WriteableBitmap(256, 144);
        timer ??= UiTimers.CreateWeakTimer(DispatcherQueue);
        // 33 ms gives about 30 frames a second.
        timer.Interval = TimeSpan.FromMilliseconds(33);
        timer.IsRepeating = true;
        // Removing before adding keeps a single handler attached across repeated hovers.
        timer.Tick -= OnTick;
        timer.Tick += OnTick;
        timer.Start();
    }

    private void OnTick(UiTimer t, object? _args)
    {
        // The loop lasts the template duration, capped at 4 seconds for titles or 3 for others,
        // plus 0.4 seconds; a 10-second title loops every 4.4 seconds, so 5 seconds into a hover
        // the time is 0.6.
        var span = Math.Min(template.Duration, template.Category == TemplateCategory.Title ? 4.0 : 3.0) + 0.4;
        var time = (DateTime.UtcNow - hoverStart).TotalSeconds % span;
        // A failing frame is logged once and the timer stops, instead of failing again every tick.
        try
        {
            model.Previews.FrameInto(live!, template, model.Brand, time, plain);
            // Source is pointed at the live bitmap on the first successful tick only.
            if (!ReferenceEquals(image.Source, live)) image.Source = live;
        }
        catch (Exception e)
        {
            CrashLog.Write("template hover", e);
            Stop();
        }
    }

    private void Stop() { timer?.Stop(); }

    private void OnLeave()
    {
        outline.BorderBrush = Tokens.PrimaryAt(0.08);
        outline.BorderThickness = new Thickness(1);
        Motion.Fade(plus, 0, 0.15);
        Motion.Spring(plus, "Scale", new Vector3(0.5f, 0.5f, 1), 0.3, 0.9);
        Motion.Scale(framed, 1, 0.2, 0.85);
        Stop();
        // After a live preview the image still shows the live bitmap, so the still is reloaded;
        // glyph tiles never create live and skip this.
        if (live != null) LoadStill();
    }
}
