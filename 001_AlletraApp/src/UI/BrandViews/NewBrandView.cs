/*
 * Builds the sheet for creating a brand and a reusable glowing orb graphic. NewBrandView takes
 * callbacks from its caller: the site box and its button lead to build, the two import links lead
 * to importPdf and importFigma, each starter card leads to starter, and "Start from scratch" leads
 * to blank. The button is enabled only while the trimmed text has at least four characters, and
 * Enter goes through the same Go check. BrandOrb draws three radial colour blobs offscreen, copies
 * the pixels into a bitmap, lays a sparkle glyph on top and spins only the bitmap.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.BrandViews;

#region New brand sheet

/// <summary>
/// Create a brand: paste a site, import a guide or a Figma file,
/// start from an industry look, or start empty.
/// </summary>
internal sealed class NewBrandView : Grid
{
    /// <summary>
    /// Stored in a field because Go runs from two paths, the button click and the Enter key, and
    /// both pass it the trimmed site text.
    /// </summary>
    private readonly Action<string> build;
    private readonly TextBox site;
    private readonly Border button;

    public NewBrandView(
        bool compact, Action<string> build, Action blank, Action importPdf, Action importFigma,
        Action<Alletra.Core.BrandStarters.Starter> starter)
    {
        this.build = build;

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Children.Add(scroll);

        var orb = BrandOrb.Make(132);

        var headline = VStack(10,
            Text(compact ? "Add a brand" : "Teach Alletra your brand", 34, Bold),
            Wrap(Text(
                "Paste your website. Alletra learns your logo, colours and fonts. Then every graphic, title and launch film it makes is yours.",
                14, null, Tokens.SecondaryText)));
        // Only the TextBlock children are centred, and the wrapped subtitle is included only if
        // Wrap returns a TextBlock.
        foreach (var tb in headline.Children.OfType<TextBlock>()) tb.TextAlignment = TextAlignment.Center;
        headline.MaxWidth = 470;

        site = LibraryPartsBox("yourcompany.com");
        // Go is the click action, so a click and Enter share one validation path.
        button = AccentButton("Build brand", Go, 36);

        var field = new Border
        {
            Width = 520, Height = 54,
            CornerRadius = new(15),
            Background = Tokens.Panel,
            BorderThickness = new(1),
            BorderBrush = Tokens.Hairline,
            Padding = new(18, 0, 7, 0),
        };
        var fieldGrid = new Grid { ColumnSpacing = 10 };
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var globe = Icon("globe", 15, Tokens.SecondaryText);
        globe.VerticalAlignment = VerticalAlignment.Center;
        fieldGrid.Children.Add(globe);
        Grid.SetColumn(site, 1);
        fieldGrid.Children.Add(site);
        Grid.SetColumn(button, 2);
        button.VerticalAlignment = VerticalAlignment.Center;
        fieldGrid.Children.Add(button);
        field.Child = fieldGrid;
        // On focus the border thickens from 1 to 2 and takes the accent colour. LostFocus restores
        // both values.
        site.GotFocus += (_, _) =>
        {
            field.BorderBrush = Tokens.AccentAt(0.7);
            field.BorderThickness = new(2);
        };
        site.LostFocus += (_, _) =>
        {
            field.BorderBrush = Tokens.Hairline;
            field.BorderThickness = new(1);
        };
        site.KeyDown += (_, e) =>
        {
            // Marking Enter handled stops it from reaching other handlers before Go runs.
            if (e.Key == VirtualKey.Enter) { e.Handled = true; Go(); }
        };
        site.TextChanged += (_, _) => Enable();
        // Called once at construction so the button starts in the right state for the initially
        // empty box.
        Enable();

        var doors = HStack(16,
            Link("doc.richtext", "Import a brand guide (PDF)", importPdf),
            Link("square.on.square.dashed", "Import from Figma", importFigma));

        var promise = HStack(22,
            Promise("photo", "Logo and colours"),
            Promise("textformat", "Your real fonts"),
            Promise("quote.bubble", "Voice and rules"),
            Promise("square.on.square", "Never the same twice"));

        var divider = new Grid { ColumnSpacing = 10 };
        divider.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        divider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        divider.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        divider.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, VerticalAlignment = VerticalAlignment.Center });
        var orLabel = Text("or start from a look", 11.5, Medium, Tokens.SecondaryText);
        Grid.SetColumn(orLabel, 1);
        divider.Children.Add(orLabel);
        var rule = new Border { Height = 1, Background = Tokens.Hairline, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rule, 2);
        divider.Children.Add(rule);

        // Lays the starter cards out in four columns with a spacing of 10. Each lambda captures
        // its own s, so every card passes its own starter to the callback.
        var starters = Columns(4, 10, Alletra.Core.BrandStarters.All.Select(s =>
            StarterCard(s, () => starter(s))));
        var fresh = Text("Start from scratch", 12, Medium, Tokens.SecondaryText);
        fresh.HorizontalAlignment = HorizontalAlignment.Center;
        fresh.Margin = new(0, 4, 0, 0);
        Motion.Pressable(fresh, 0.96);
        fresh.Tapped += (_, _) => blank();
        var starterGroup = VStack(10, divider, starters, fresh);
        starterGroup.MaxWidth = 620;
        starterGroup.Width = 620;

        var body = VStack(26, orb, headline, field, doors, promise, starterGroup);
        body.HorizontalAlignment = HorizontalAlignment.Center;
        // The field and the starter group are left out of this loop and keep their default
        // alignment. Both have fixed widths of 520 and 620.
        foreach (var child in body.Children.OfType<FrameworkElement>().Where(c =>
            c != starterGroup && c != field))
            child.HorizontalAlignment = HorizontalAlignment.Center;
        body.Padding = new(40, 56, 40, 48);

        scroll.Content = new Grid { Children = { body } };

        // Focuses the site box as soon as the view loads, so typing can start without a click.
        Loaded += (_, _) => site.Focus(FocusState.Programmatic);

        // The orb, headline and field get the fuller entrance with offsets of 0, 10 and 14, while
        // the last three only fade. Prepare runs before WhenShown hands Play over to run when the
        // window appears.
        var intro = new EntranceSet()
            .Add(orb, 0, 0, 0.7, 0.85, 0.05, 0.85)
            .Add(headline, 0, 10, 0.7, 0.85, 0.05)
            .Add(field, 0, 14, 0.7, 0.85, 0.05)
            .AddFade(doors, 0.4, 0.10)
            .AddFade(promise, 0.4, 0.10)
            .AddFade(starterGroup, 0.4, 0.10)
            .Prepare();
        WindowEntrance.WhenShown(this, intro.Play);
    }

    private FrameworkElement Link(string symbol, string text, Action run)
    {
        var stack = HStack(6, Icon(symbol, 12, Tokens.AccentBrush), Text(text, 12, Medium, Tokens.AccentText));
        var link = new Border { Background = Tokens.Clear, Child = stack };
        Motion.Pressable(link, 0.96);
        link.Tapped += (_, _) => run();
        return link;
    }

    private UIElement Promise(string symbol, string text) =>
        HStack(6, Icon(symbol, 11, Tokens.AccentBrush), Text(text, 11.5, Medium, Tokens.SecondaryText));

    private static TextBox LibraryPartsBox(string placeholder)
    {
        var box = Alletra.App.UI.Editor.LibraryParts.PlainTextBox(placeholder, 16);
        box.VerticalAlignment = VerticalAlignment.Center;
        return box;
    }

    private void Enable()
    {
        // For example, "a.io" (4 characters) enables the button and "ab.c " trims to 4 and also
        // enables it, while "ab" disables it.
        bool ok = site.Text.Trim().Length >= 4;
        SetAccentEnabled(button, ok);
    }

    private void Go()
    {
        string url = site.Text.Trim();
        // Repeats the four-character check because the Enter key reaches Go no matter what state
        // the button is in.
        if (url.Length >= 4) build(url);
    }

    /// <summary>An industry look that pours in immediately.</summary>
    private static FrameworkElement StarterCard(Alletra.Core.BrandStarters.Starter starter, Action pick)
    {
        // A hover scales only the cover image (up to 1.03), while a press scales the whole card
        // (0.96).
        var mark = new BrandCover(starter.Profile, BrandCover.Look.Card, true) { Height = 78 };
        var card = VStack(5, mark, Text(starter.Name, 11.5, Semibold));
        card.Background = Tokens.Clear;
        ToolTipService.SetToolTip(card, starter.Blurb);
        Motion.Hover(card,
            () => Motion.Scale(mark, 1.03),
            () => Motion.Scale(mark, 1.0));
        Motion.Pressable(card, 0.96);
        card.Tapped += (_, _) => pick();
        return card;
    }
}
#endregion

#region Brand orb

/// <summary>
/// A soft glowing orb with a sparkle in its middle, slowly turning.
/// </summary>
internal static class BrandOrb
{
    public static FrameworkElement Make(double size, Windows.UI.Color[]? colors = null)
    {
        // Any number of colours works because blob i takes colors[i % colors.Length]. A single
        // colour tints all three blobs alike, and an empty array makes the modulo throw inside the
        // try, leaving the image without a source.
        colors ??= new[]
        {
            Windows.UI.Color.FromArgb(255, 92, 199, 255),
            Windows.UI.Color.FromArgb(255, 41, 133, 255),
            Windows.UI.Color.FromArgb(255, 31, 74, 255),
        };

        var image = new Microsoft.UI.Xaml.Controls.Image
        { Width = size, Height = size, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
        try
        {
            var device = Alletra.App.Interop.Graphics.Shared.Canvas;
            // The render target is twice the display size, so a size of 132 draws at 264×264
            // pixels at 96 DPI, and Stretch.Fill scales it down into the image.
            float pd = (float)(size * 2);
            using var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(
                device, pd, pd, 96);
            using (var ds = target.CreateDrawingSession())
            {
                ds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                // The blob centres are fractions of the target. At pd = 264, the first blob sits
                // near (100, 111) with a radius of 0.34 × 264 ≈ 90.
                var specs = new[]
                {
                    new System.Numerics.Vector2(0.38f, 0.42f),
                    new System.Numerics.Vector2(0.62f, 0.40f),
                    new System.Numerics.Vector2(0.50f, 0.62f),
                };
                for (int i = 0; i < 3; i++)
                {
                    var c = colors[i % colors.Length];
                    // Each gradient fades from alpha 235 to fully transparent in the same hue.
                    // Filling the whole target with it layers each blob over the ones before.
                    using var stop = new Microsoft.Graphics.Canvas.Brushes.CanvasRadialGradientBrush(
                        ds,
                        Windows.UI.Color.FromArgb(235, c.R, c.G, c.B),
                        Windows.UI.Color.FromArgb(0, c.R, c.G, c.B));
                    stop.Center = specs[i] * pd;
                    stop.RadiusX = pd * 0.34f;
                    stop.RadiusY = pd * 0.34f;
                    ds.FillRectangle(0, 0, pd, pd, stop);
                }
            }

            // Upload into a WriteableBitmap.
            var pixels = target.GetPixelBytes();
            // The bitmap is sized from the target's actual pixel size, the raw bytes are copied
            // straight into its pixel buffer, and Invalidate makes the image show the new pixels.
            var wb = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(
                (int)target.SizeInPixels.Width, (int)target.SizeInPixels.Height);
            using (var stream = wb.PixelBuffer.AsStream())
                stream.Write(pixels, 0, pixels.Length);
            wb.Invalidate();
            image.Source = wb;
        }
        catch { }

        // The sparkle keeps its place in the middle; the light turns around it.
        var glyph = Icon("sparkle", size * 0.22, Tokens.WhiteAt(0.95));
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;

        // The image goes in first and the glyph second, so the glyph draws on top. Because only
        // the image's visual is animated, the sparkle stays upright while the light turns.
        var host = new Grid { Width = size, Height = size };
        host.Children.Add(image);
        host.Children.Add(glyph);

        // A very slow turn of the light.
        image.Loaded += (_, _) =>
        {
            // Sets the centre point to half the size so the image spins about its middle. The turn
            // is a linear 0–360° over 30 seconds, repeated forever and stopped on Unloaded.
            var visual = ElementCompositionPreview.GetElementVisual(image);
            visual.CenterPoint = new System.Numerics.Vector3((float)size / 2, (float)size / 2, 0);
            var c = Motion.Compositor;
            var spin = c.CreateScalarKeyFrameAnimation();
            spin.InsertKeyFrame(1f, 360f, c.CreateLinearEasingFunction());
            spin.Duration = TimeSpan.FromSeconds(30);
            spin.IterationBehavior = Microsoft.UI.Composition.AnimationIterationBehavior.Forever;
            visual.StartAnimation("RotationAngleInDegrees", spin);
            image.Unloaded += (_, _) => visual.StopAnimation("RotationAngleInDegrees");
        };
        return host;
    }
}
#endregion
