/*
 * Builds the onboarding brand step: a centred heading and lead above one slot whose content is
 * either a website form with starter cards or a live view of a running brand build. The form keeps
 * the shared OnboardingView in sync: each keystroke writes view.Site, Enter calls view.StartBuild,
 * and tapping a starter card hands that starter to the adopt delegate. Learn swaps the slot to a
 * BrandLearning view with a fade and spring. BrandLearning listens to the builder's Changed event
 * only while loaded, moves each notification onto the UI thread, and repaints the cover and step
 * list from the builder's current state.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.BrandViews;
using Alletra.App.UI.Editor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Alletra.Core;
using static Alletra.Core.BrandStarters;
using Windows.System;

namespace Alletra.App.UI.Onboarding;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The brand step. Enter a website and the page becomes that brand live, the cover
/// and palette filling in as the site is read. Without a website, a starter look
/// can be picked instead.
/// </summary>
internal sealed class BrandPage : Grid {
    /// <summary>
    /// Shared onboarding state: Builder picks the opening content, Site seeds and receives the
    /// typed text, and StartBuild runs on Enter.
    /// </summary>
    private readonly OnboardingView view;
    private readonly Action<Starter> adopt;
    /// <summary>
    /// The one container whose Child is swapped, so the form and the learning view take the same
    /// place in the stack.
    /// </summary>
    private readonly Border slot = new();
    /// <summary>
    /// Assigned only inside Form, so it stays null when the page opens with a builder already
    /// present.
    /// </summary>
    private TextBox box = null!;

    public BrandPage(OnboardingView view, Action<Starter> adopt) {
        this.view = view;
        this.adopt = adopt;
        var head = Kit.T("Make it yours", 30, UI.Bold);
        var lead = Kit.T("Paste your website. Alletra learns your logo, colours, fonts and voice while you finish setting up, so your first video is already on-brand.",
            14, null, Mono.Secondary, wrap: true);
        lead.TextAlignment = TextAlignment.Center; lead.MaxWidth = 520; lead.Margin = new Thickness(0, 8, 0, 0);
        head.HorizontalAlignment = lead.HorizontalAlignment = slot.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = UI.VStack(0, Kit.Rise(head, 0), Kit.Rise(lead, 1), slot);
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.Margin = new Thickness(36, 0, 36, 0);
        Children.Add(stack);

        // With a builder already running, the page opens straight on its progress and the form is
        // never built.
        if (view.Builder is { } builder) {
            slot.Child = new BrandLearning(builder) { Margin = new Thickness(0, 26, 0, 0) };
        } else {
            slot.Child = Form();
        }
        // Focus is deferred to Loaded because an element not yet in the tree cannot take focus;
        // the null check covers the no-form case.
        Loaded += (_, _) => box?.Focus(FocusState.Programmatic);
    }

    /// <summary>The form leaving; the brand taking over in the same place.</summary>
    public void Learn(BrandBuilder builder) {
        // The form is dropped here, and the view starts hidden and at 97% size so it can fade in
        // and spring up to full size.
        var learning = new BrandLearning(builder) { Margin = new Thickness(0, 26, 0, 0) };
        slot.Child = learning;
        learning.Opacity = 0;
        learning.Scale = new System.Numerics.Vector3(0.97f, 0.97f, 1);
        // The scale pivots about this point rather than the top-left corner; y 100 is half the
        // 200-high cover.
        learning.CenterPoint = new System.Numerics.Vector3(330, 100, 0);
        Motion.Fade(learning, 1, 0.15);
        Motion.Spring(learning, nameof(learning.Scale), System.Numerics.Vector3.One, 0.50, 0.85);
    }

    private FrameworkElement Form() {
        // Creating the box here also sets the field; the prefill from view.Site keeps earlier
        // typing if the form is built again.
        box = LibraryParts.PlainTextBox("yourcompany.com", 16);
        box.Text = view.Site;
        box.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(box, "Your website");
        var globe = UI.Icon("globe", 15, Mono.Secondary);
        globe.VerticalAlignment = VerticalAlignment.Center;
        var row = new Grid { ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // The icon column sizes to the glyph and the star column gives the text box the rest of
        // the 460 width, less 36 of padding.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(globe);
        Grid.SetColumn(box, 1);
        row.Children.Add(box);

        var field = new Border {
            Width = 460, Height = 52, CornerRadius = new CornerRadius(14),
            Background = Mono.Surface, BorderBrush = Mono.Line, BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 0, 18, 0), Child = row, Margin = new Thickness(0, 24, 0, 0),
        };
        // Focus swaps in a 2 px accent border, and LostFocus restores the exact resting brush and
        // thickness.
        box.GotFocus += (_, _) => { field.BorderBrush = Tokens.AccentAt(0.70); field.BorderThickness = new Thickness(2); };
        box.LostFocus += (_, _) => { field.BorderBrush = Mono.Line; field.BorderThickness = new Thickness(1); };
        // Every edit is written back at once, so view always holds the current text.
        box.TextChanged += (_, _) => view.Site = box.Text;
        box.KeyDown += (_, e) => {
            // Marking Enter handled before starting the build stops the key from routing on to
            // other handlers.
            if (e.Key == VirtualKey.Enter) { e.Handled = true; view.StartBuild(); }
        };

        var label = Kit.T("No website yet? Start from a look", 11.5, UI.Medium, Mono.Secondary);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // One card is built for each entry of BrandStarters.All, in that order.
        var starters = UI.Columns(4, 10, System.Linq.Enumerable.Select(BrandStarters.All, s =>
                (UIElement)StarterCard(s)));
        starters.Width = 560;
        var more = UI.VStack(10, label, starters);
        more.Margin = new Thickness(0, 26, 0, 0);
        more.HorizontalAlignment = HorizontalAlignment.Center;

        // The Rise indices 2 and 3 continue the 0 and 1 given to the heading and lead.
        return UI.VStack(0, Kit.Rise(field, 2), Kit.Rise(more, 3));
    }

    private FrameworkElement StarterCard(Starter starter) {
        var cover = new BrandCover(starter.Profile, BrandCover.Look.Card) { Height = 64, Width = 130 };
        var name = Kit.T(starter.Name, 11.5, UI.Semibold);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var stack = UI.VStack(5, cover, name);
        stack.Width = 130;
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        // A background makes the whole card hit-testable, so hover and taps also land in the gaps
        // between cover and name.
        stack.Background = Tokens.Clear;
        ToolTipService.SetToolTip(stack, starter.Blurb);
        AutomationProperties.SetName(stack, $"Start from {starter.Name}");

        // Hover grows only the cover, by 3%, and leaving restores it to scale 1.
        Motion.Hover(stack, () => Motion.Scale(cover, 1.03, 0.30, 0.7), () => Motion.Scale(cover, 1, 0.30, 0.7));
        Motion.Pressable(stack, 0.96);

        // The page itself does not change here; what happens next is up to the adopt delegate.
        stack.Tapped += (_, _) => adopt(starter);
        return stack;
    }
}

/// <summary>
/// What learning a brand shows: the steps the builder runs and the brand it has
/// read so far beside them. The cover and palette start empty and fill in as each
/// step lands; the same source feeds both, so the page is watching the brand.
/// </summary>
internal sealed class BrandLearning : Grid {
    private readonly BrandBuilder builder;
    private readonly BrandCover cover;
    private readonly StackPanel steps = new() { Spacing = 10 };
    private readonly TextBlock footer = Kit.T("", 11.5, null, Mono.Secondary, wrap: true);

    public BrandLearning(BrandBuilder builder) {
        this.builder = builder;
        HorizontalAlignment = HorizontalAlignment.Center;
        ColumnSpacing = 28;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });

        // Built once from the builder's brand; each Paint then updates it in place.
        cover = new BrandCover(builder.Brand, BrandCover.Look.Hero, footer: false) { Height = 200, Width = 320 };
        Children.Add(cover);

        var list = UI.VStack(10, steps, footer);
        list.VerticalAlignment = VerticalAlignment.Center;
        footer.Margin = new Thickness(0, 4, 0, 0);
        Grid.SetColumn(list, 1);
        Children.Add(list);

        // The builder reports on its own thread; the page moves only on the UI one.
        Action refresh = () => DispatcherQueue.TryEnqueue(Paint);
        // Painting on Loaded catches up with changes made before the subscription, and
        // unsubscribing on Unloaded stops a detached view from repainting.
        Loaded += (_, _) => { builder.Changed += refresh; Paint(); };
        Unloaded += (_, _) => builder.Changed -= refresh;
    }

    private void Paint() {
        // While the build runs, the shown colours are passed in; once Finished, null is passed
        // instead.
        cover.Update(builder.Brand, builder.Finished ? null : builder.ShownColors);
        // Every repaint rebuilds all rows from scratch, so the list always mirrors builder.Steps
        // exactly.
        steps.Children.Clear();
        foreach (var step in builder.Steps) {
            // Waiting, working, done, skipped: the last two print past work, so the
            // list reads as a record and not a to-do.
            FrameworkElement mark = step.State switch {
                BrandBuilder.StepState.Waiting => new Microsoft.UI.Xaml.Shapes.Ellipse {
                    Width = 13, Height = 13, StrokeThickness = 1.5, Stroke = Tokens.WhiteAt(0.2),
                },
                BrandBuilder.StepState.Working => new ProgressRing {
                    Width = 13, Height = 13, IsActive = true, Foreground = Mono.Secondary,
                },
                BrandBuilder.StepState.Done => UI.Icon("checkmark.circle.fill", 13, Tokens.AccentBrush),
                _ => UI.Icon("minus.circle.fill", 13, Mono.Secondary),
            };
            // One fixed glyph slot so every row aligns, ring included.
            var glyph = new Grid { Width = 16, Height = 16, Children = { mark } };
            // The 13 px marks are centred in the 16 px slot, leaving 1.5 px on each side.
            mark.HorizontalAlignment = HorizontalAlignment.Center; mark.VerticalAlignment = VerticalAlignment.Center;

            // Only the working step is semibold, and only waiting steps are greyed.
            var label = Kit.T(step.Title, 12.5,
                step.State == BrandBuilder.StepState.Working ? UI.Semibold : null,
                step.State == BrandBuilder.StepState.Waiting ? Mono.Secondary : Mono.Text);
            label.VerticalAlignment = VerticalAlignment.Center;
            steps.Children.Add(UI.HStack(9, glyph, label));
        }
        footer.Text = builder.Finished
            ? "Ready. You can change anything later in Brands."
            : "Carry on: this keeps going while you set up.";
    }
}
