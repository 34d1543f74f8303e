using System.Runtime.InteropServices;
using Alletra.App.Theme;
using Alletra.App.UI;
using Alletra.Core;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI.Text;

namespace Alletra.App.UI.PlanViews;

using UI = Alletra.App.Theme.UI;
using Point = Windows.Foundation.Point;

/// <summary>
/// The shared language of every billing surface: one blue family, the same type scale,
/// and the parts that reappear in every card — one toggle, one secure-checkout strip,
/// one range stepper, and one selectable tile. Colours come from Tokens.
/// </summary>
internal static class PlanKit
{
    public static XamlRoot? AskRoot { get; set; }

    /// <summary>The prompt the sheet asks for the next confirmation.</summary>
    public static Billing.ChangeQuestion? LastQuestion { get; private set; }

    /// <summary>
    /// The confirmation a plan change needs first, shown only when there is something to
    /// confirm.
    /// </summary>
    public static async Task<bool> ConfirmChangeAsync(Billing.ChangeQuestion question)
    {
        // Recorded before the test short-circuit and before any early return, so the last question
        // is kept even when no dialog is shown.
        LastQuestion = question; // UI tests assert the wording without driving the dialog
        // Under UI tests the change is always treated as confirmed so flows continue without a
        // modal.
        if (UiTest.Active) return true;
        var root = AskRoot;
        // Without a root to host the dialog the change is declined rather than applied
        // unconfirmed.
        if (root is null) return false;
        var body = UI.Text(question.Message, 13, color: Theme.Tokens.SecondaryText);
        body.TextWrapping = TextWrapping.Wrap;
        body.MaxWidth = 380;
        var dialog = new ContentDialog
        {
            Title = question.Title,
            Content = body,
            PrimaryButtonText = question.Confirm,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
            RequestedTheme = Theme.Tokens.ElementTheme
        };
        // ShowAsync can throw when the root is gone or another dialog is already open; those cases
        // are treated as a refusal.
        try
        {
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        catch (System.Exception ex) when (ex is InvalidOperationException or COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// One stored "yearly" choice shared by every pane, so flipping it in one place flips
    /// it everywhere.
    /// </summary>
    public static bool Yearly
    {
        // Defaults to yearly when nothing has been stored yet.
        get => Settings.Get("billingYearly", true);
        set => Settings.Set("billingYearly", value);
    }

    public static readonly Windows.UI.Color Cyan = Tokens.Hex(0x5CC7FF);
    public static readonly Windows.UI.Color Blue = Tokens.Hex(0x2985FF);
    public static readonly Windows.UI.Color Deep = Tokens.Hex(0x1F4AFF);
    public static readonly Windows.UI.Color Orange = Tokens.Hex(0xFF9500);
    public static readonly Windows.UI.Color Yellow = Tokens.Hex(0xFFD60A);
    public static readonly Windows.UI.Color Green = Tokens.Hex(0x34C759);

    // Cached so every row shares one brush per colour.
    public static readonly SolidColorBrush CyanBrush = new(Cyan);
    public static readonly SolidColorBrush OrangeBrush = new(Orange);
    public static readonly SolidColorBrush GreenBrush = new(Green);

    /// <summary>
    /// A new brush per call, since a brush instance is handed to one element's Background and the
    /// stops run cyan to deep blue along the diagonal.
    /// </summary>
    public static LinearGradientBrush BlueGradient()
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        brush.GradientStops.Add(new GradientStop { Color = Cyan, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = Blue, Offset = 0.5 });
        brush.GradientStops.Add(new GradientStop { Color = Deep, Offset = 1 });
        return brush;
    }

    public static LinearGradientBrush TagGradient()
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        brush.GradientStops.Add(new GradientStop { Color = Tokens.Hex(0x3A6BF5), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = Tokens.Hex(0x9440F0), Offset = 1 });
        return brush;
    }

    /// <summary>
    /// The ambient wash behind every detail pane: a plain floor, a blue glow rising from
    /// below and a faint cyan glow from the top edge.
    /// </summary>
    public static UIElement Backdrop()
    {
        // Hit-testing is off so the decorative canvas never swallows taps meant for content above
        // it.
        var canvas = new CanvasControl { IsHitTestVisible = false };
        canvas.Draw += (_, e) =>
        {
            var s = e.DrawingSession;
            var w = (float)canvas.ActualWidth;
            var h = (float)canvas.ActualHeight;
            // The floor is cleared to a theme-dependent colour on each draw, so the backdrop
            // follows a theme switch on redraw.
            s.Clear(Theme.Tokens.Hex(Theme.Tokens.IsDark ? 0x161616u : 0xF4F4F6u));
            using (var glow = new CanvasRadialGradientBrush(s,
                       Windows.UI.Color.FromArgb(140, Blue.R, Blue.G, Blue.B),
                       Windows.UI.Color.FromArgb(0, Blue.R, Blue.G, Blue.B))
            {
                Center = new System.Numerics.Vector2(w * 0.5f, h * 1.15f),
                RadiusX = 520f,
                RadiusY = 520f
            })
                s.FillRectangle(0f, 0f, w, h, glow);
            using (var glow = new CanvasRadialGradientBrush(s,
                       Windows.UI.Color.FromArgb(28, Cyan.R, Cyan.G, Cyan.B),
                       Windows.UI.Color.FromArgb(0, Cyan.R, Cyan.G, Cyan.B))
            {
                Center = new System.Numerics.Vector2(w * 0.5f, 0f),
                RadiusX = 320f,
                RadiusY = 320f
            })
                s.FillRectangle(0f, 0f, w, h, glow);
        };
        return canvas;
    }

    /// <summary>A round blue glow of the given size, fading from the centre outwards.</summary>
    public static UIElement Glow(double size, double strength)
    {
        var canvas = new CanvasControl { Width = size, Height = size, IsHitTestVisible = false };
        canvas.Draw += (_, e) =>
        {
            var s = e.DrawingSession;
            var center = new System.Numerics.Vector2((float)size / 2f, (float)size / 2f);
            using (var glow = new CanvasRadialGradientBrush(s,
                       Windows.UI.Color.FromArgb((byte)(255 * Math.Clamp(strength, 0, 1)), Blue.R, Blue.G, Blue.B),
                       Windows.UI.Color.FromArgb(0, Deep.R, Deep.G, Deep.B))
            {
                Center = center,
                RadiusX = (float)size / 2f,
                RadiusY = (float)size / 2f
            })
                s.FillRectangle(0f, 0f, (float)size, (float)size, glow);
        };
        return canvas;
    }

    /// <summary>
    /// The hero tile at the top of a card: a blue-gradient glyph tile over a soft glow,
    /// which fades, scales and rotates into place once loaded.
    /// </summary>
    public static FrameworkElement Hero(string symbol)
    {
        var glyph = UI.Icon(symbol, 28, Tokens.White);
        glyph.FontWeight = UI.Semibold;
        (glyph.HorizontalAlignment, glyph.VerticalAlignment) = (HorizontalAlignment.Center, VerticalAlignment.Center);
        var tile = new Border { Width = 68, Height = 68, CornerRadius = new(20), Background = BlueGradient(),
            BorderBrush = Tokens.WhiteAt(0.25), BorderThickness = new(1), Child = glyph,
            CenterPoint = new System.Numerics.Vector3(34, 34, 0), Opacity = 0,
            Scale = new(0.6f, 0.6f, 1), Rotation = -14 };
        var host = new Grid
        {
            Height = 180,
            Margin = new Thickness(0, -52, 0, -52),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Added before the tile so the halo draws underneath it.
        var halo = Glow(180, 0.45);
        host.Children.Add(halo);
        host.Children.Add(tile);
        host.Loaded += (_, _) =>
        {
            Motion.Fade(tile, 1, 0.25);
            Motion.Spring(tile, "Scale", System.Numerics.Vector3.One);
            Motion.Spring(tile, "Rotation", 0f);
        };
        return host;
    }

    /// <summary>The shared reassurance strip that closes every payment surface.</summary>
    public static FrameworkElement Footer(Action? compare = null)
    {
        var items = new UIElement[]
        {
            UI.Icon("lock.fill", 10, Theme.Tokens.SecondaryText),
            UI.Text("Secure checkout with Stripe", 11, color: Theme.Tokens.SecondaryText),
            UI.Text("·", 11, color: Theme.Tokens.SecondaryText),
            UI.Text("Cancel anytime", 11, color: Theme.Tokens.SecondaryText)
        };
        var row = UI.HStack(8, items);
        if (compare is not null)
        {
            row.Children.Add(UI.Text("·", 11, color: Theme.Tokens.SecondaryText));
            row.Children.Add(Link("Compare plans", compare, 11));
        }
        row.HorizontalAlignment = HorizontalAlignment.Center;
        return row;
    }

    /// <summary>An interactive text link with the accent colour and a pointer cursor.</summary>
    public static FrameworkElement Link(string title, Action tap, double size = 12)
    {
        var text = UI.Text(title, size, UI.Medium, Theme.Tokens.AccentText);
        var surface = new Border
        {
            Background = Theme.Tokens.Clear, // hittable, invisible
            Padding = new Thickness(2, 1, 2, 1),
            Child = text,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Motion.Hover(surface, () => text.Foreground = new SolidColorBrush(Theme.Tokens.Hex(0x66A8FF)), () => text.Foreground = Theme.Tokens.AccentText);
        Motion.Pressable(surface);
        surface.Tapped += (_, _) => tap();
        return surface;
    }

    /// <summary>
    /// Every muted paragraph on every billing page. One place for the wrap, the alignment and
    /// the centering, so the wording is wrapped and centred to a readable measure on every page.
    /// </summary>
    public static FrameworkElement Centered(string text, double size = 12.5, Brush? brush = null,
        double maxWidth = 400)
    {
        var block = UI.Text(text, size, color: brush ?? Theme.Tokens.SecondaryText);
        block.TextWrapping = TextWrapping.Wrap;
        block.TextAlignment = TextAlignment.Center;
        block.MaxWidth = maxWidth;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        return block;
    }

    /// <summary>A feature list, one wrapped line per entry, each with its own check.</summary>
    public static FrameworkElement Checkmarks(IEnumerable<string> lines, double size = 12.5)
    {
        var stack = UI.VStack(7);
        foreach (var line in lines)
        {
            var text = UI.Text(line, size);
            text.TextWrapping = TextWrapping.Wrap;
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var check = UI.Icon("checkmark.circle.fill", 13, PlanKit.CyanBrush);
            check.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(check);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// The Monthly / Yearly flip, right-aligned and stored once, so flipping in one place
    /// flips everywhere.
    /// </summary>
    public static FrameworkElement Interval(Action changed)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(2) };
        var wrap = new Border { CornerRadius = new CornerRadius(14), Background = Theme.Tokens.PrimaryAt(0.07), Child = panel,
            HorizontalAlignment = HorizontalAlignment.Right };
        var options = new List<(Border surface, TextBlock text, bool year)>();
        void refresh()
        {
            foreach (var (surface, text, year) in options)
            {
                // Selection is read from the stored setting on each refresh, so both options
                // reflect the shared value after a tap.
                var selected = Yearly == year;
                surface.Background = selected ? Theme.Tokens.AccentBrush : Theme.Tokens.Clear;
                text.Foreground = selected ? Theme.Tokens.White : Theme.Tokens.SecondaryText;
            }
        }
        foreach (var (title, year) in new[] { ("Monthly", false), ("Yearly · save 17%", true) })
        {
            var text = UI.Text(title, 11, UI.Semibold);
            var surface = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 4, 9, 4), Child = text };
            Motion.Pressable(surface);
            // The setting is stored first, then the visuals refresh, then the caller is told, so
            // the caller already sees the new value.
            surface.Tapped += (_, _) => { Yearly = year; refresh(); changed(); };
            options.Add((surface, text, year));
            panel.Children.Add(surface);
        }
        // Initial paint from the stored choice, before any tap.
        refresh();
        return wrap;
    }

    /// <summary>
    /// The wide accent action of a billing card: it stretches across the card but is capped
    /// at maxWidth.
    /// </summary>
    public static Border WideAccent(string title, Action tap, double maxWidth = 320)
    {
        var label = UI.Text(title, 13.5, UI.Semibold, Theme.Tokens.White);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var button = UI.Button(label, tap, Theme.Tokens.AccentBrush,
            new SolidColorBrush(Theme.Tokens.Hex(0x4B96FF)), height: 38, padding: new Thickness(18, 0, 18, 0));
        button.MaxWidth = maxWidth;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>
    /// The plan seal: the plan's title in heavy capitals on the tag gradient, with a tooltip
    /// naming the plan that includes it.
    /// </summary>
    public static FrameworkElement ProTag(Plan plan = Plan.Pro)
    {
        var text = UI.Text(PlanInfo.Title(plan).ToUpperInvariant(), 8.5,
            new FontWeight { Weight = 800 }, Theme.Tokens.White);
        // Heavy, wide-spaced capitals on a solid gradient fill with white text.
        text.CharacterSpacing = 50;
        var surface = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(5, 2, 5, 2),
            Background = TagGradient(),
            Child = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(surface, $"Included in Alletra {PlanInfo.Title(plan)}");
        return surface;
    }

    /// <summary>
    /// The right marker for a tool on a plan: nothing once the plan already unlocks it, an
    /// "N free" badge while free tries are left, and otherwise the seal of the plan that
    /// unlocks it.
    /// </summary>
    public static FrameworkElement PlanTag(Feature feature)
    {
        var billing = Billing.Shared;
        if (billing.Plan >= FeatureInfo.Unlocks(feature))
        {
            // An empty zero-size border rather than null, so callers can always add the result to
            // a panel without a check.
            return new Border { Width = 0, Height = 0 };
        }
        // The free-try count is looked up only for features that have free tries at all; a null
        // Personal or a null count falls through to the plan seal, as does zero.
        var left = FeatureInfo.FreeTries(feature) is not null ? billing.Personal?.TriesLeft(feature) : null;
        if (left is not null and > 0)
        {
            var text = UI.Text($"{left} free", 9.5, UI.Bold, CyanBrush);
            var pill = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2, 6, 2),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, Cyan.R, Cyan.G, Cyan.B)),
                BorderThickness = new Thickness(1),
                Child = text
            };
            ToolTipService.SetToolTip(pill,
                $"{left} free {(left == 1 ? "try" : "tries")} left on the Free plan");
            return pill;
        }
        return ProTag(FeatureInfo.Unlocks(feature));
    }

    /// <summary>
    /// What a tap costs in credits, highlighted once the cost is above the live balance.
    /// </summary>
    public static FrameworkElement CreditCost(int credits)
    {
        var balance = Billing.Shared.Balance;
        // A null balance never counts as short; only a known balance below the cost turns the chip
        // orange.
        var short_ = balance is { } b && b < credits;
        var chip = UI.HStack(5,
            UI.Icon("bolt.fill", 10, short_ ? OrangeBrush : Theme.Tokens.SecondaryText),
            UI.Text($"About {credits} credits", 11, UI.Medium, short_ ? OrangeBrush : Theme.Tokens.SecondaryText));
        // The balance is read a second time for the tooltip, so it may be a later value than the
        // one that chose the colour.
        var left = Billing.Shared.Balance;
        ToolTipService.SetToolTip(chip, left is { } n
            ? $"You have {n} credits"
            : "Credits pay for Alletra's AI");
        return chip;
    }

    /// <summary>
    /// Launch Films remaining this month, as a row of ticks plus the words. Not credits: they come
    /// with the plan, they are not bought, and an unused one does not roll over.
    ///
    /// A plan change does not reset them, so the bar is measured against what this month's
    /// allowance and top-ups could have been worth instead of a fixed maximum.
    /// </summary>
    public static FrameworkElement FilmsLeft(bool ownKeys = false)
    {
        // On a Claude key the film is the user's, so the cap does not apply to it
        // and a greyed-out count would be a lie about what the button does next.
        var billing = Billing.Shared;
        // Both conditions must hold: the caller asks for own-key wording and the current plan
        // allows own keys; otherwise the normal counted strip follows.
        if (ownKeys && PlanInfo.OwnKeys(billing.Plan))
        {
            return UI.HStack(5,
                UI.Icon("key.horizontal", 10, Theme.Tokens.SecondaryText),
                UI.Text("On your own Claude: not counted", 11, UI.Medium, Theme.Tokens.SecondaryText));
        }
        if (billing.FilmsLeft is { } left)
        {
            // The progress bar must not move when the plan does. This month's allowance and
            // what was bought count once, whatever the plan, so the bar is judged against
            // what the month could have been worth.
            var status = billing.Pool;
            // A missing pool status counts as Free, which picks the free-try wording and
            // allowance.
            var paid = (status?.Plan ?? Plan.Free) != Plan.Free;
            // On a paid plan the bar's length is this month's allowance plus bought films, but
            // never less than what is left, so the lit ticks cannot exceed the bar. Example:
            // allowance 3, bought 2, left 4 gives 5 ticks with 4 lit. On Free it is the feature's
            // free tries, or 1 when none is set.
            var allowance = paid
                ? Math.Max(left, (status?.Films?.Allowance ?? 0) + (status?.Films?.Bought ?? 0))
                : (FeatureInfo.FreeTries(Feature.LaunchFilm) ?? 1);
            // Tick count is held between 1 and 8, so a zero allowance still draws one tick and a
            // large allowance does not run the row off the strip. With 12 films the bar shows 8
            // ticks, all lit while 8 or more remain.
            var fraction = Math.Min(Math.Max(allowance, 1), 8);
            var ticks = UI.HStack(3);
            for (var i = 0; i < fraction; i++)
                ticks.Children.Add(new Border
                {
                    Width = 9, Height = 4, CornerRadius = new CornerRadius(2),
                    Background = i < left ? CyanBrush : Theme.Tokens.PrimaryAt(0.15)
                });
            ticks.VerticalAlignment = VerticalAlignment.Center;
            // Words rather than a bare count, because the strip is read at a glance and a
            // number with no noun is ambiguous.
            var headline = left == 0
                ? (paid ? "No films left this month" : "Free film used")
                : (paid
                    ? $"{left} Launch Film{(left == 1 ? "" : "s")} left"
                    : "Your free Launch Film");
            var row = UI.HStack(6,
                ticks,
                UI.Text(headline, 11, UI.Medium, left == 0 ? OrangeBrush : Theme.Tokens.SecondaryText));
            ToolTipService.SetToolTip(row,
                paid ? "Launch Films are counted, not paid with credits. More arrive each month; extra ones are $19."
                : "Free includes one Launch Film to try.");
            return row;
        }
        // No count and not signed in: invite sign-in. Signed in with no count shows nothing, as an
        // empty zero-size border.
        if (!Cloud.Shared.IsSignedIn)
        {
            return UI.HStack(5,
                UI.Icon("person.crop.circle", 10, Theme.Tokens.SecondaryText),
                UI.Text("Sign in for a free Launch Film", 11, UI.Medium, Theme.Tokens.SecondaryText));
        }
        return new Border { Width = 0, Height = 0 };
    }

    /// <summary>The shared dropdown: one rounded plate with a chevron and a menu of options.</summary>
    public static FrameworkElement Dropdown(Func<string> current, IReadOnlyList<(string title, Action pick)> items,
        double width = double.NaN)
    {
        // The label starts empty and is filled from current() straight away, and again after every
        // pick.
        var label = UI.Text("", 11.5, UI.Medium);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(label);
        var chevron = UI.Icon("chevron.down", 8, Theme.Tokens.SecondaryText);
        Grid.SetColumn(chevron, 1);
        row.Children.Add(chevron);
        var button = new Border
        {
            Padding = new Thickness(9, 6, 9, 6), CornerRadius = new CornerRadius(7),
            Background = Theme.Tokens.PrimaryAt(0.07), Child = row, Width = width
        };
        Motion.Hover(button, () => button.Background = Theme.Tokens.PrimaryAt(0.11), () => button.Background = Theme.Tokens.PrimaryAt(0.07));
        Motion.Pressable(button);
        void refreshLabel() => label.Text = current();
        refreshLabel();
        button.Tapped += (_, _) =>
        {
            // The flyout is built fresh on each tap from the item list.
            var flyout = new MenuFlyout();
            foreach (var (title, pick) in items)
            {
                var entry = new MenuFlyoutItem { Text = title };
                // The pick runs before the label refreshes, so current() returns the newly picked
                // value.
                entry.Click += (_, _) => { pick(); refreshLabel(); };
                flyout.Items.Add(entry);
            }
            flyout.ShowAt(button);
        };
        return button;
    }

    /// <summary>A compact number stepper: a bold readout flanked by small minus/plus buttons.</summary>
    public static FrameworkElement Stepper(Func<int> get, Action<int> set, int min, int max,
        Func<int, string> format, Action? changed = null)
    {
        var text = UI.Text("", 15, UI.Semibold, mono: true);
        text.VerticalAlignment = VerticalAlignment.Center;
        void refreshStep() => text.Text = format(get());
        refreshStep();

        Border Step(string symbol, int delta)
        {
            var glyph = UI.Icon(symbol, 10, Theme.Tokens.Primary);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            var b = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(7),
                Background = Theme.Tokens.PrimaryAt(0.09), Child = glyph
            };
            Motion.Hover(b, () => b.Background = Theme.Tokens.PrimaryAt(0.15), () => b.Background = Theme.Tokens.PrimaryAt(0.09));
            Motion.Pressable(b);
            // The new value is clamped to min..max, so pressing minus at min or plus at max leaves
            // it unchanged; the readout always reformats from get().
            b.Tapped += (_, _) => { set(Math.Clamp(get() + delta, min, max)); refreshStep(); changed?.Invoke(); };
            return b;
        }

        return UI.HStack(10, text, UI.HStack(4, Step("minus", -1), Step("plus", 1)));
    }

    /// <summary>A selectable plan tile: title, price and a short note, with an accent ring when selected.</summary>
    public static Border Tile(string title, string price, string note, bool on, Action pick)
    {
        var content = UI.VStack(4,
            UI.Text(title, 14, UI.Semibold),
            UI.Text(price, 22, UI.Bold, mono: true),
            UI.Text(note, 11, color: Theme.Tokens.SecondaryText));
        var card = new Border
        {
            Padding = new Thickness(14), CornerRadius = new CornerRadius(14), Child = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Theme.Tokens.PrimaryAt(on ? 0.10 : 0.05),
            BorderThickness = new Thickness(on ? 2 : 1),
            BorderBrush = on ? Theme.Tokens.AccentBrush : Theme.Tokens.PrimaryAt(0.10)
        };
        Motion.Pressable(card);
        card.Tapped += (_, _) => pick();
        return card;
    }
}
