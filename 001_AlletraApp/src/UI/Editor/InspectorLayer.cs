using Alletra.App.AiCreate;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Alletra.App.UI.Editor;

/// <summary>Properties of the selected layer. One thing at a time – never a wall of options.</summary>
internal static class InspectorLayer
{
    /// <summary>The motions offered for a layer's way in and out, in the order they are shown.</summary>
    private static readonly OverlayAnimation[] Choices =
    [
        OverlayAnimation.Fade, OverlayAnimation.SlideLeft, OverlayAnimation.Zoom, OverlayAnimation.Rise,
        OverlayAnimation.Pop, OverlayAnimation.SlideRight, OverlayAnimation.Blur, OverlayAnimation.Drop,
        OverlayAnimation.Bounce, OverlayAnimation.Wipe, OverlayAnimation.Typewriter,
    ];

    public static UIElement Build(EditorModel model, Binder b)
    {
        // The id is captured once so every later read and update targets this layer even after the
        // model replaces the clip instance; Current() falls back to the captured clip when the id
        // is no longer in Layers.
        var id = model.SelectedOverlay?.Id;
        var selected = model.SelectedOverlay;
        // Re-reads the layer on each call so bound controls show the latest edit rather than the
        // state at build time.
        OverlayClip? Current() => model.Editor.Layers.FirstOrDefault(o => o.Id == id) ?? selected;

        if (Current() is null) return InspectorParts.EmptyState("square.3.layers.3d", "No layer selected",
            "Select a layer on the timeline or the preview to edit it.");

        // Only reached after the null check above, so id is known to be set here.
        void Update(System.Action<OverlayClip> change) => model.Editor.UpdateOverlay(id!.Value, change);

        var page = Theme.UI.VStack(0);
        page.Children.Add(Summary(model, b, Current).With(m => m.Margin = new Thickness(0, 14, 0, 14)));

        // Editing with AI is offered up front for designs and for media that AI made.
        if (Current()!.Design is not null || Current()!.Media?.AiFolder is not null)
        {
            var clip = Current()!;
            page.Children.Add(Theme.UI.WideButton(
                ProjectEditor.IsScreen(clip) ? "Remix with AI" : "Edit with AI",
                () => AiCreateWindow.Show(model, new AiCreateRequest(id, AiCreateMode.Design, AiComponentKind.Auto)),
                "sparkles").With(m => m.Margin = new Thickness(0, 0, 0, 14)));
        }

        // Branded elements, then the look of each one, then where it sits and how it moves.
        // Screens and media have none of those panels, so both kinds get their own set – and a media layer
        // (a screen clip behind a frame) is handled first, with the recording's own options up front.
        if (Current()!.Design is not null) DesignSections(model, b, page, Current, Update);
        else if (Current()!.IsLaunchScene) SceneSections.Add(model, b, page, id!.Value);
        else if (Current()!.Media is not null)
        {
            // The frame section may return nothing; its elements go in before the media sections
            // so the recording's own options come first.
            if (ScreenSection.Build(model, b, Current()!) is { } frame)
                foreach (var element in frame) page.Children.Add(element);
            MediaSections(model, b, page, Current, Update);
        }

        // A design that carries an effect layer gets neither transitions nor animation.
        var design = Current()!.Design;
        // Any effect layer makes the design count as a scene here, which suppresses both the
        // transition and the animation sections below.
        var designIsScene = design is not null && design.Layers.Any(l => l.Kind == LayerKind.Effect);
        if (Current()!.IsScene && !designIsScene) page.Children.Add(TransitionSection(model, b, Current, Update));
        else if (!designIsScene) page.Children.Add(AnimationSection(model, b, Current, Update));

        // Position is offered for designs and for footage placed freely, never for scenes.
        if (!Current()!.IsScene && (Current()!.Design is not null || Current()!.Media?.Placement == MediaPlacement.Custom))
            page.Children.Add(PositionSection(b, Current, Update));
        page.Children.Add(TimingSection(model, b, Current));
        return page;
    }

    private static Grid Summary(EditorModel model, Binder b, System.Func<OverlayClip?> current)
    {
        var clip = current()!;
        var icon = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
            Background = Tokens.AccentAt(0.14),
            Child = Theme.UI.Icon(clip.Symbol, 14, Tokens.AccentBrush).With(v => v.FontWeight = Theme.UI.Medium),
        };
        var title = Theme.UI.Text(clip.Title, 13, Theme.UI.Semibold);
        var detail = Theme.UI.Text("", 11, null, Tokens.SecondaryText, true);
        b.Add(() =>
        {
            var c = current()!;
            title.Text = c.Title;
            // The track shown is one-based with an offset, e.g. internal track 0 is labelled
            // "Track 2".
            detail.Text = $"{Theme.UI.Time(c.Start, true)} – {Theme.UI.Time(c.End, true)} · Track {c.Track + 2}";
        });

        Border Button(string symbol, string tip, System.Action run)
        {
            var icon = Theme.UI.Icon(symbol, 12, Tokens.Primary).With(v => v.FontWeight = Theme.UI.Medium);
            var button = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = Tokens.Field, Child = icon };
            ToolTipService.SetToolTip(button, tip);
            Motion.Pressable(button, 0.96);
            // Marking the tap handled keeps it from reaching the row beneath the button.
            button.Tapped += (_, e) => { e.Handled = true; run(); };
            return button;
        }

        // The first icon and tip come from the clip at build time; the binding below keeps them in
        // step after each toggle.
        var eye = Button(clip.IsEnabled ? "eye" : "eye.slash", clip.IsEnabled ? "Hide" : "Show",
            () => model.Editor.ToggleOverlay(clip.Id));
        b.Add(() =>
        {
            var c = current()!;
            ((VectorIcon)eye.Child).Symbol = c.IsEnabled ? "eye" : "eye.slash";
            ToolTipService.SetToolTip(eye, c.IsEnabled ? "Hide" : "Show");
        });

        var summary = new Grid { ColumnSpacing = 10 };
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summary.Children.Add(icon);

        var text = Theme.UI.VStack(2, title, detail);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        summary.Children.Add(text);

        var actions = Theme.UI.HStack(6,
            Button("plus.square.on.square", "Duplicate  Ctrl+D", () => model.DuplicateOverlay(clip.Id)),
            eye,
            Button("trash", "Delete  ⌫", () => { model.Editor.RemoveOverlay(clip.Id); model.Select(model.Editor.Selection); }));
        Grid.SetColumn(actions, 2);
        summary.Children.Add(actions);
        return summary;
    }

    // ── branded design properties ───────────────────────────────────────────────

    // All of these settings live on the layer's design (OverlayClip.Design).
    private static void DesignSections(EditorModel model, Binder b, StackPanel page,
        System.Func<OverlayClip?> current, System.Action<System.Action<OverlayClip>> update)
    {
        var design = current()!.Design!;

        // Copy, words… all of these mean rewriting what the clip renders.
        var texts = design.Layers.Where(l => l.IsText && l.Role is not null).ToList();
        if (texts.Count > 0)
        {
            // Copy is any editable text on the clip that carries a role (see DesignLayer.Role);
            // each one is shown and labelled by its role.
            var copy = Theme.UI.VStack(12);
            foreach (var layer in texts)
            {
                var layerId = layer.Id;
                // Falls back to the build-time layer if the text layer has gone, so the field
                // never reads null.
                DesignLayer Layer() => current()!.Design!.Layers.FirstOrDefault(l => l.Id == layerId) ?? layer;
                copy.Children.Add(Theme.UI.VStack(6,
                    Theme.UI.Text(layer.Role ?? "Text", 11, Theme.UI.Medium, Tokens.SecondaryText),
                    LibraryParts.InputField(b, () => Layer().Text,
                        v => update(o => { var l = o.Design!.Layers.FirstOrDefault(l => l.Id == layerId); if (l is not null) l.Text = v; }),
                        "", true)));
            }
            page.Children.Add(Theme.UI.Section("Text", copy));

            // Every text layer on the screen, so one change restyles the whole frame, and "Reset"
            // sends all of them back to being the brand's font/heavy together.
            IEnumerable<DesignLayer> AllText() => current()!.Design?.Layers.Where(l => l.IsText) ?? [];
            void Each(System.Action<DesignLayer> change) =>
                update(o => { foreach (var l in o.Design!.Layers) if (l.IsText) change(l); });

            var useBrand = Theme.UI.Text("Use brand", 11, Theme.UI.Medium, Tokens.AccentText);
            useBrand.Tapped += (_, _) => { Each(l => l.FontFromBrand = true); b.Refresh(); };

            var fontRow = new Grid { ColumnSpacing = 8 };
            fontRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fontRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fontRow.Children.Add(LibraryParts.FontMenu(
                () => AllText().FirstOrDefault() is not { } f ? default
                    : !f.FontFromBrand ? f.Font : model.Brand.HeadingFont ?? model.Brand.Font,
                f => Each(l => { l.Font = f; l.FontFromBrand = false; }), b));
            useBrand.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(useBrand, 1);
            fontRow.Children.Add(useBrand);
            // "Use brand" appears only while at least one text layer has its own font.
            b.Add(() => useBrand.Visibility = AllText().Any(l => !l.FontFromBrand)
                ? Visibility.Visible : Visibility.Collapsed);

            UIElement Toggle(string symbol, System.Func<bool> on, System.Action<bool> set)
            {
                var icon = Theme.UI.Icon(symbol, 12, Tokens.Primary).With(v => v.FontWeight = Theme.UI.Semibold);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                var button = new Border { Width = 30, Height = 26, CornerRadius = new CornerRadius(7), Child = icon };
                Motion.Pressable(button, 0.96);
                // The new value is the inverse of the current aggregate, so one layer on makes the
                // toggle turn all of them off.
                button.Tapped += (_, _) => { set(!on()); b.Refresh(); };
                b.Add(() => button.Background = on() ? Tokens.AccentAt(0.35) : Tokens.Field);
                return button;
            }
            // Bold counts as heavy for the toggle's state, but turning it on always writes Heavy
            // and off always writes Regular.
            bool AnyHeavy() => AllText().Any(l => l.Weight is FontWeightChoice.Bold or FontWeightChoice.Heavy);
            bool AnyItalic() => AllText().Any(l => l.Italic);
            bool AnyUpper() => AllText().Any(l => l.Uppercase);

            var styleRow = Theme.UI.HStack(6,
                Toggle("bold", AnyHeavy, y => Each(l => l.Weight = y ? FontWeightChoice.Heavy : FontWeightChoice.Regular)),
                Toggle("italic", AnyItalic, y => Each(l => l.Italic = y)),
                Toggle("textformat", AnyUpper, y => Each(l => l.Uppercase = y)));

            var typeGroup = Theme.UI.VStack(12,
                Theme.UI.PropertyRow("Font", fontRow, 70),
                Theme.UI.PropertyRow("Style", styleRow, 70));

            // Alignment is offered only when the design has exactly one text layer, since one
            // choice cannot fit several.
            if (design.Layers.Count(l => l.IsText) == 1 && design.Layers.FirstOrDefault(l => l.IsText) is { } only)
            {
                var onlyId = only.Id;
                typeGroup.Children.Add(Theme.UI.PropertyRow("Align", Theme.UI.ChipPicker(b,
                    Enum.GetValues<TextAlign>(), a => a.ToString(),
                    () => current()!.Design!.Layers.FirstOrDefault(l => l.Id == onlyId)?.Align ?? TextAlign.Center,
                    a => update(o => { var l = o.Design!.Layers.FirstOrDefault(l => l.Id == onlyId); if (l is not null) l.Align = a; })), 70));
            }

            page.Children.Add(Theme.UI.Section("Type", typeGroup));
        }

        // A full-bleed design fills the whole screen – there is nothing to scale.
        if (!design.FullBleed) page.Children.Add(Theme.UI.Section("Size", Theme.UI.SliderRow(b, "Scale",
            () => current()!.Scale, v => update(o => o.Scale = v), 0.3, 2.5, 1, v => $"{Math.Round(v * 100)}%")));

        // The design's effect layer, if any: its intensity, and for reactions the emoji.
        var effects = design.Layers.FirstOrDefault(l => l.Kind == LayerKind.Effect);
        if (effects is not null)
        {
            var effectId = effects.Id;
            // A blank layer stands in if the effect layer is gone, so the slider and picker still
            // have something to read.
            DesignLayer Effect() => current()!.Design!.Layers.FirstOrDefault(l => l.Id == effectId) ?? new DesignLayer();
            var body = Theme.UI.VStack(12, Theme.UI.SliderRow(b, "Intensity",
                () => Effect().Intensity, v => update(o => { var l = o.Design!.Layers.FirstOrDefault(l => l.Id == effectId); if (l is not null) l.Intensity = v; }),
                0.1, 2, 1, v => $"{Math.Round(v * 100)}%"));
            // Decided once at build time from the effect kind; the emoji row is not rebuilt if the
            // kind changes.
            if (effects.Effect == EffectKind.EmojiRain)
            {
                var picker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                foreach (var emoji in new[] { "🎉", "🔥", "❤\uFE0F", "🚀", "💯", "✨", "😂", "👏" })
                {
                    var chip = new TextBlock { Text = emoji, FontSize = 18, FontFamily = new FontFamily("Segoe UI Emoji") };
                    var cell = new Border { Padding = new Thickness(3), CornerRadius = new CornerRadius(6), Child = chip };
                    cell.Tapped += (_, _) =>
                    {
                        update(o => { var l = o.Design!.Layers.FirstOrDefault(l => l.Id == effectId); if (l is not null) l.Symbol = emoji; });
                        b.Refresh();
                    };
                    b.Add(() => cell.Background = Effect().Symbol == emoji ? Tokens.AccentAt(0.30) : Tokens.Clear);
                    picker.Children.Add(cell);
                }
                body.Children.Add(Theme.UI.PropertyRow("Emoji", picker, 70));
            }
            page.Children.Add(Theme.UI.Section(EffectKindInfo.Title(effects.Effect), body));
        }

        // Fully transparent entries are not shown as swatches.
        var colors = design.Palette.Where(s => s != "#00000000").ToList();
        if (colors.Count > 0)
        {
            var wrap = new WrapPanel(8, 8);
            foreach (var color in colors) wrap.Children.Add(Swatch(model, b, color, current, update));
            page.Children.Add(Theme.UI.Section("Colors", wrap, "Colors in this design. Brand colors follow your brand kit."));
        }
    }

    /// <summary>
    /// A spec the brand cannot resolve paints as opaque white.
    /// </summary>
    private static Color ColorOf(EditorModel model, string spec) => (model.Brand.Resolve(spec) ?? new Rgba(1, 1, 1, 1)) switch
    {
        var c => Color.FromArgb(c.A8, c.R8, c.G8, c.B8),
    };

    /// <summary>
    /// A single color swatch path that replaces only that hex/spec across the whole design.
    /// Returns the control root (the colored well) so callers can add it anywhere.
    /// </summary>
    private static UIElement Swatch(EditorModel model, Binder b, string spec, System.Func<OverlayClip?> current,
        System.Action<System.Action<OverlayClip>> update)
    {
        var fill = new Ellipse { Width = 30, Height = 30, Stroke = Tokens.PrimaryAt(0.25), StrokeThickness = 1 };
        var cell = new Grid { Width = 30, Height = 30, Background = Tokens.Clear };
        cell.Children.Add(fill);
        if (BrandRoles.Contains(spec))
        {
            cell.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Child = Theme.UI.Icon("link", 9, Tokens.White),
            });
        }

        // Tracks the colour this swatch now stands for, so the next replacement swaps from it
        // rather than from the original spec.
        var current_ = spec;
        void Paint() => fill.Fill = new SolidColorBrush(ColorOf(model, current_));
        Paint();

        void Apply(string next)
        {
            var previous = current_;
            current_ = next;
            // Replacing the previous value across the design lets the same swatch be recoloured
            // again and again.
            model.Editor.ReplaceColor(current()!.Id, previous, next);
            Paint();
        }

        // The tooltip is fixed at build time from the original spec and is not changed by later
        // picks.
        ToolTipService.SetToolTip(cell, spec switch
        {
            "accent" => "Brand accent", "text" => "Brand text", "surface" => "Brand background", _ => spec,
        });
        Motion.Pressable(cell, 0.96);
        // The flyout is built fresh on each tap so the highlighted dot matches the current colour.
        cell.Tapped += (_, _) =>
        {
            var flyout = new Flyout();
            var column = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var role in new[] { "accent", "text", "surface", "muted" })
            {
                var dot = Dot(role, 26);
                var button = new Border { Child = dot, Background = Tokens.Clear };
                button.Tapped += (_, _) => { Apply(role); flyout.Hide(); };
                column.Children.Add(button);
            }

            var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
            const int columns = 8;
            for (var c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            // Presets fill rows of eight; e.g. index 11 lands in row 1, column 3.
            for (var i = 0; i < Presets.Length; i++)
            {
                if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
                var dot = Dot(Presets[i], 26);
                var button = new Border { Child = dot, Background = Tokens.Clear };
                var hex = Presets[i];
                button.Tapped += (_, _) => { Apply(hex); flyout.Hide(); };
                Grid.SetRow(button, i / columns);
                Grid.SetColumn(button, i % columns);
                grid.Children.Add(button);
            }

            Ellipse Dot(string value, double size)
            {
                var e = new Ellipse { Width = size, Height = size };
                e.Fill = new SolidColorBrush(ColorOf(model, value));
                // The dot matching the current colour gets a thicker, stronger ring.
                e.StrokeThickness = value == current_ ? 2 : 1;
                e.Stroke = Tokens.PrimaryAt(value == current_ ? 0.95 : 0.2);
                return e;
            }

            // Any other color – for a one-off color that isn't in the brand or the swatches.
            var mine = new ColorWell(new Binder(), () => Tokens.ToHex(ColorOf(model, current_)), hex => Apply(hex));
            flyout.Content = new StackPanel
            {
                Spacing = 12, Width = 252,
                Children =
                {
                    Theme.UI.Text("Brand", 11, Theme.UI.Semibold, Tokens.SecondaryText),
                    column,
                    Theme.UI.Text("Colors", 11, Theme.UI.Semibold, Tokens.SecondaryText),
                    grid,
                    Theme.UI.Row(Theme.UI.Text("Custom", 12), mine, 8),
                },
            };
            flyout.ShowAt(cell);
        };
        return cell;
    }

    private static readonly string[] BrandRoles = ["accent", "text", "surface", "muted", "onAccent", "onSurface"];

    private static readonly string[] Presets =
    [
        "#FFFFFF", "#111111", "#FF3B30", "#FF9500", "#FFD60A", "#34C759", "#00C7BE", "#0A84FF",
        "#5E5CE6", "#BF5AF2", "#FF375F", "#A2845E", "#8E8E93", "#F5F1E8", "#0B1220", "#22D3EE",
    ];

    // ── screen media ────────────────────────────────────────────────────────────

    /// <summary>
    /// Frame, corners, shadow and volume for a clip that holds footage. The background and the
    /// video are one clip now, so these no longer require anything to already be "on screen" –
    /// the clip is always on screen, always visible, and these are just choices about how it
    /// reads against the rest of the poster.
    /// </summary>
    private static void MediaSections(EditorModel model, Binder b, StackPanel page,
        System.Func<OverlayClip?> current, System.Action<System.Action<OverlayClip>> update)
    {
        var media = current()!.Media!;
        // Falls back to the build-time media if the clip no longer holds any.
        MediaSource Media() => current()!.Media ?? media;
        void Change(System.Action<MediaSource> change)
            => update(o => { var m = o.Media!.Copy(); change(m); o.Content = OverlayContent.Of(m); });

        // One choice of how the clip sits on screen, each option with an icon of that arrangement.
        var placement = Theme.UI.Columns(3, 6, Enum.GetValues<MediaPlacement>().Select(p => Theme.UI.OptionCard(b,
            Theme.UI.Icon(MediaPlacementInfo.Symbol(p), 15), MediaPlacementInfo.Title(p),
            () => Media().Placement == p,
            () => update(o =>
            {
                var m = o.Media!.Copy(); m.Placement = p; o.Content = OverlayContent.Of(m);
                // Going full screen for the first time gives the clip a way in and out;
                // a transition already chosen is left alone.
                if (p == MediaPlacement.Fullscreen && o.TransitionIn is null)
                {
                    o.TransitionIn = SceneTransition.Crossfade;
                    o.TransitionOut = SceneTransition.Crossfade;
                }
            }))));
        page.Children.Add(Theme.UI.Section("Layout", placement));

        var body = Theme.UI.VStack(12);
        // Decided once at build time, so a clip's video/still kind is assumed not to change while
        // the panel is open.
        if (Media().IsVideo)
            body.Children.Add(Theme.UI.SliderRow(b, "Volume", () => Media().Volume,
                v => Change(m => m.Volume = v), 0, 2, 1, null, null, true));
        else
            body.Children.Add(Theme.UI.ToggleRow(b, "Slow zoom", () => Media().KenBurns,
                v => Change(m => m.KenBurns = v), "A gentle push-in keeps stills alive."));

        // These only mean something when the footage shares the screen with other things – a
        // design behind it, or a frame with space next to it. Full screen covers all of it, so
        // the sliders would be controls for nothing. Motion and volume still apply at any size.
        var framed = Theme.UI.VStack(12,
            Theme.UI.SliderRow(b, "Corners", () => Media().Corner, v => Change(m => m.Corner = v),
                0, 0.08, 0.025, v => $"{Math.Round(v * 1000)}"),
            Theme.UI.SliderRow(b, "Shadow", () => Media().Shadow, v => Change(m => m.Shadow = v), 0, 1, 0.5));

        // The framed sliders are dropped entirely while the clip is full screen.
        body.Children.Add(InspectorParts.Region(b, () => Media().Placement != MediaPlacement.Fullscreen,
            c => Media().Placement == MediaPlacement.Fullscreen ? null : framed));

        page.Children.Add(Theme.UI.Section(media.IsVideo ? "Video" : "Image", body));
    }

    // ── motion ─────────────────────────────────────────────────────────────────

    // A picture for each motion, so people pick by feel ("it zooms") rather than by a name that only
    // makes sense to someone already fluent in this. The icon says what it does.
    private static UIElement MotionChip(Binder b, string symbol, string title, System.Func<bool> selected, System.Action onTap)
    {
        var icon = Theme.UI.Icon(symbol, 13, Tokens.Primary).With(v => v.FontWeight = Theme.UI.Medium);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var label = Theme.UI.Text(title, 9.5, Theme.UI.Medium);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var chip = new Border
        {
            Height = 50, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1.5),
            Child = Theme.UI.VStack(4,
                new Border { Height = 16, Child = icon },
                label),
        };
        ((StackPanel)chip.Child).VerticalAlignment = VerticalAlignment.Center;
        var hover = false;
        void Paint()
        {
            var on = selected();
            chip.Background = on ? Tokens.AccentAt(0.32) : Tokens.PrimaryAt(hover ? 0.08 : 0.045);
            chip.BorderBrush = on ? Tokens.AccentBrush : Tokens.Clear;
            var color = on ? Tokens.Primary : Tokens.PrimaryAt(hover ? 0.9 : 0.6);
            icon.Foreground = color;
            label.Foreground = color;
        }
        Motion.Hover(chip, () => { hover = true; Paint(); }, () => { hover = false; Paint(); });
        Motion.Pressable(chip, 0.96);
        chip.Tapped += (_, _) => { onTap(); b.Refresh(); };
        b.Add(Paint);
        return chip;
    }

    // How a layer comes in and goes out, and how fast. Picking a motion plays it.
    private static UIElement AnimationSection(EditorModel model, Binder b,
        System.Func<OverlayClip?> current, System.Action<System.Action<OverlayClip>> update)
    {
        UIElement Motion(System.Func<OverlayAnimation> @get, System.Action<OverlayClip, OverlayAnimation> @set, bool ending) =>
            Theme.UI.Columns(4, 6, Choices.Select(a => MotionChip(b,
                    OverlayAnimationInfo.Symbol(a), OverlayAnimationInfo.Title(a), () => @get() == a,
                    () => { update(o => @set(o, a)); model.PreviewOverlay(current()!.Id, ending); })));

        var body = Theme.UI.VStack(10,
            Theme.UI.Text("In", 11, Theme.UI.Medium, Tokens.SecondaryText),
            Motion(() => current()!.Enter, (o, a) => o.Enter = a, false),
            Theme.UI.Text("Out", 11, Theme.UI.Medium, Tokens.SecondaryText),
            Motion(() => current()!.Exit, (o, a) => o.Exit = a, true),
            Theme.UI.SliderRow(b, "Speed", () => 1.6 - current()!.AnimationDuration,
                v => update(o => o.AnimationDuration = 1.6 - v),
                0.2, 1.4, 1.1, v => v > 1.15 ? "Fast" : v > 0.8 ? "Normal" : "Slow"));
        return Theme.UI.Section("Animate", body, "Pick one to see it play.");
    }

    /// <summary>What a scene does as it arrives and as the next one takes over.</summary>
    private static UIElement TransitionSection(EditorModel model, Binder b,
        System.Func<OverlayClip?> current, System.Action<System.Action<OverlayClip>> update)
    {
        UIElement Motion(System.Func<SceneTransition?> @get, System.Action<OverlayClip, SceneTransition?> @set, bool ending)
        {
            UIElement Tile(SceneTransition? a) => MotionChip(b,
                a is { } t ? SceneTransitionInfo.Symbol(t) : "circle.slash",
                a is { } named ? SceneTransitionInfo.Title(named) : "Cut",
                () => @get() == a,
                () => { update(o => @set(o, a)); model.PreviewOverlay(current()!.Id, ending); });

            // A "Cut" tile for no transition comes first, then one per transition kind.
            var options = new List<UIElement> { Tile(null) };
            options.AddRange(Enum.GetValues<SceneTransition>().Select(t => Tile(t)));
            return Theme.UI.Columns(4, 6, options);
        }

        // Applied after the fact – so a reel can be cut however it was built, then given one
        // coherent set of crossfades without opening every boundary.
        var all = Theme.UI.WideButton("Apply to all scenes", () =>
        {
            // The current clip is read once so every scene gets the same values, and it is left
            // out of its own update.
            var now = current()!;
            // Listed up front because each update changes the layer collection being enumerated.
            foreach (var scene in model.Editor.Layers.Where(o => o.IsScene && o.Id != now.Id).ToList())
                model.Editor.UpdateOverlay(scene.Id, o =>
                {
                    o.TransitionIn = now.TransitionIn; o.TransitionOut = now.TransitionOut;
                    o.TransitionDuration = now.TransitionDuration;
                });
            model.ShowToast("Applied to every scene");
        }, "square.stack.3d.down.forward");

        var body = Theme.UI.VStack(10,
            Theme.UI.Text("In", 11, Theme.UI.Medium, Tokens.SecondaryText),
            Motion(() => current()!.TransitionIn, (o, t) => o.TransitionIn = t, false),
            Theme.UI.Text("Out", 11, Theme.UI.Medium, Tokens.SecondaryText),
            Motion(() => current()!.TransitionOut, (o, t) => o.TransitionOut = t, true),
            Theme.UI.SliderRow(b, "Length", () => current()!.TransitionDuration,
                v => update(o => o.TransitionDuration = v), 0.2, 1.6, 0.7, v => $"{v:0.0}s"),
            all);
        return Theme.UI.Section("Transitions", body, "How this scene takes over the screen, and hands it back.");
    }

    /// <summary>Where it sits, how it's turned and how solid it is.</summary>
    private static UIElement PositionSection(Binder b, System.Func<OverlayClip?> current,
        System.Action<System.Action<OverlayClip>> update)
    {
        var position = Theme.UI.VStack(12,
            InspectorCamera.PositionGrid(b,
                () => { var p = current()!; int col = p.Center.X < 0.36 ? 0 : (p.Center.X > 0.64 ? 2 : 1), row = p.Center.Y < 0.36 ? 0 : (p.Center.Y > 0.64 ? 2 : 1); return (CameraPosition)(row * 3 + col); },
                p => update(o => { var v = (int)p; int col = v % 3, row = v / 3;
                    // Cells map back to fixed centres; e.g. cell 8 (row 2, col 2) gives (0.80,
                    // 0.84) and cell 4 gives (0.5, 0.5).
                    o.Center = new Point(0.5 + (col - 1) * 0.30, 0.5 + (row - 1) * 0.34);
                    // The grid is about where the thing sits on the *screen*, so footage in any
                    // other layout steps into a free placement rather than silently doing nothing.
                    if (o.Media is { Placement: not MediaPlacement.Custom } m)
                    {
                        m = m.Copy(); m.Placement = MediaPlacement.Custom; o.Content = OverlayContent.Of(m);
                    }
                }), true),

            // Design clips are transparent except for what is in them, so rotating one
            // spins a logo, not a layer.
            Theme.UI.SliderRow(b, "Rotate", () => current()!.Rotation, v => update(o => o.Rotation = v),
                -45, 45, 0, v => $"{Math.Round(v)}°"),

            Theme.UI.SliderRow(b, "Opacity", () => current()!.Opacity, v => update(o => o.Opacity = v), 0.1, 1, 1));
        return Theme.UI.Section("Position", position, "Or drag it on the preview.");
    }

    private static UIElement TimingSection(EditorModel model, Binder b, System.Func<OverlayClip?> current)
    {
        // The id is fixed here so trims and moves keep targeting this layer.
        var id = current()!.Id;
        var length = Theme.UI.SliderRow(b, "Length", () => current()!.Duration,
            v => model.Editor.TrimOverlay(id, current()!.Start, current()!.Start + v), 0.5,
            Math.Max(1, Math.Min(60, model.Duration - current()!.Start)), 4, v => $"{v:0.0}s");

        var quick = new Grid { ColumnSpacing = 6 };
        quick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        quick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Moves the layer to the playhead on its current track.
        quick.Children.Add(Theme.UI.WideButton("Start here", () => model.Editor.MoveOverlay(id, model.Playhead, current()!.Track), "arrow.right.to.line"));
        var onward = Theme.UI.WideButton("Until end", () => model.Editor.TrimOverlay(id, current()!.Start, model.Duration), "arrow.forward.to.line");
        Grid.SetColumn(onward, 1);
        quick.Children.Add(onward);

        return Theme.UI.Section("Timing", Theme.UI.VStack(12, length, quick));
    }
}
