/*
 * Shows the editor model's open editing ideas as a collapsible card, discarding and rebuilding its
 * whole child tree each time Build runs. Build reads the idea list, decides whether the card is
 * visible, then adds a header and the idea rows. It shows four rows, or every row when expanded,
 * then either a "watching" indicator or an ask link, then a show more/fewer toggle. Taps in Header
 * and Row call into the model (Use, UseAll, Skip, Seek, FindMore) or flip the private flags all
 * and collapsed, which Build reads on its next pass.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Alletra.App.Theme.UI;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace Alletra.App.UI.Director;

/// <summary>
/// Director's Ideas strip: the AI's editing suggestions for this video. Do it makes the edit;
/// Skip dismisses; Do all makes them all.
/// </summary>
internal sealed class IdeasCard : StackPanel
{
    private readonly EditorModel model;
    /// <summary>
    /// When true every open idea is listed, otherwise only the first four; flipped only by the show
    /// more/fewer link.
    /// </summary>
    private bool all;
    /// <summary>
    /// When true the list and the Do all button are omitted and only the header remains; flipped by
    /// tapping the header row.
    /// </summary>
    private bool collapsed;

    public IdeasCard(EditorModel model)
    {
        this.model = model;
        Spacing = 10;
        Padding = new Thickness(12);
        CornerRadius = new CornerRadius(14);
        // Build is private, so after this first call the card refreshes only when one of its own
        // tap handlers calls Build again.
        Build();
    }

    private void Build()
    {
        // Clearing first means each Build replaces the previous tree instead of appending a second
        // copy of it.
        Children.Clear();
        CoDirectorIdeas ideas = model.Ideas;
        IReadOnlyList<Idea> open = ideas.Open;
        // The card hides only when there are no open ideas, no whole-video pass is running and
        // none can be started; a later Build with content sets it visible again.
        if (open.Count == 0 && !ideas.Dreaming && !ideas.CanDream) { Visibility = Visibility.Collapsed; return; }

        Visibility = Visibility.Visible;
        // Fill and border share one colour and differ only in alpha (15 versus 71), so the border
        // reads as a stronger edge of the same tint.
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(15, 41, 133, 255));
        BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(71, 41, 133, 255));
        BorderThickness = new Thickness(1);

        Children.Add(Header(open.Count, ideas.Dreaming));
        // Returning here skips the list, the watching indicator and both links, leaving only the
        // header.
        if (collapsed) return;

        StackPanel list = VStack(6);
        // With seven open ideas and all false, only the first four get rows.
        IReadOnlyList<Idea> shown = all ? open : open.Take(4).ToList();
        foreach (Idea idea in shown) list.Children.Add(Row(idea));

        // Dreaming is checked first, so the ask link never shows while a pass is already running.
        if (ideas.Dreaming)
        {
            list.Children.Add(Theme.UI.Row(new DirectorMark(CoachMood.Studying, true, 22), Text("Watching the whole video for bigger ideas…", 11.5, null, Tokens.SecondaryText, false), 8));
        }
        else if (ideas.CanDream)
        {
            FrameworkElement ask = DirectorPanel.TextLink("Ask Director for bigger ideas", () =>
            {
                // Rebuilding right after FindMore lets the card pick up whatever state FindMore
                // leaves, such as switching to the watching row.
                model.Ideas.FindMore(); Build();
            }, DirectorLook.Blue);
            ToolTipService.SetToolTip(ask, "Director watches the whole video for a hook, an explainer, the aha moment. Uses AI credits.");
            list.Children.Add(Theme.UI.Row(Icon("sparkles", 11, DirectorLook.BlueBrush), ask, 6));
        }

        // With seven open ideas the link reads "Show 3 more"; after a tap, all is true and it
        // reads "Show fewer".
        if (open.Count > 4)
        {
            list.Children.Add(DirectorPanel.TextLink(all ? "Show fewer" : $"Show {open.Count - 4} more",
                () => { all = !all; Build(); }, DirectorLook.Blue));
        }
        Children.Add(list);
    }

    private UIElement Header(int count, bool dreaming)
    {
        // Four columns: mark, title block (stretching), Do all, chevron.
        Grid row = new() { ColumnSpacing = 10, Background = Tokens.Clear };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new DirectorMark(dreaming ? CoachMood.Studying : CoachMood.Watching, dreaming, 34));

        StackPanel title = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        title.Children.Add(Text("Director's ideas", 13.5, FontWeights.SemiBold));
        // The count badge is left out when there are no open ideas, for example while only
        // dreaming.
        if (count > 0)
        {
            title.Children.Add(new Border
            {
                Padding = new Thickness(6, 1, 6, 1),
                CornerRadius = new CornerRadius(9),
                Background = DirectorLook.FillBrush,
                Child = Text(count.ToString(), 10.5, FontWeights.Bold, Tokens.White, true)
            });
        }
        StackPanel copy = VStack(1, title, Text("From what you say and do in this video", 11, color: Tokens.SecondaryText));
        copy.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);

        // Do all needs at least two ideas and is hidden while the card is collapsed.
        if (count > 1 && !collapsed)
        {
            Border doAll = new()
            {
                Padding = new Thickness(10, 0, 10, 0),
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = DirectorLook.FillBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Theme.UI.Row(Icon("sparkles", 10, Tokens.White), Text("Do all", 11.5, FontWeights.SemiBold, Tokens.White, false), 5)
            };
            ToolTipService.SetToolTip(doAll, "Director makes every idea; you review each one with before/after");
            Motion.Pressable(doAll, 0.96);
            // Marking the tap handled stops it from bubbling to the row's Tapped handler below,
            // which would otherwise also toggle collapsed.
            doAll.Tapped += (_, e) => { e.Handled = true; model.Ideas.UseAll(model.Copilot); };
            Grid.SetColumn(doAll, 2);
            row.Children.Add(doAll);
        }

        VectorIcon chevron = Icon(collapsed ? "chevron.right" : "chevron.down", 10, Tokens.SecondaryText);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 3);
        row.Children.Add(chevron);
        // Any other tap in the header, whether on the mark, the text or the chevron, flips
        // collapsed and rebuilds the card.
        row.Tapped += (_, _) => { collapsed = !collapsed; Build(); };
        return row;
    }

    private UIElement Row(Idea idea)
    {
        Grid grid = new()
        {
            ColumnSpacing = 10,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(10),
            Background = Tokens.PrimaryAt(0.03)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 41, 133, 255)),
            VerticalAlignment = VerticalAlignment.Top,
            Child = Icon(idea.Symbol, 11, DirectorLook.BlueBrush)
        });

        StackPanel copy = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        TextBlock title = DirectorPanel.Wrapped(idea.Title, 12.5, null, FontWeights.SemiBold);
        title.MaxLines = 2;
        copy.Children.Add(title);
        // Only ideas of kind Ai get the small "AI" badge after the title.
        if (idea.Kind == IdeaKind.Ai)
        {
            copy.Children.Add(new Border
            {
                Padding = new Thickness(4, 1, 4, 1),
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(46, 41, 133, 255)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Text("AI", 9, FontWeights.Bold, DirectorLook.TextBrush)
            });
        }

        TextBlock why = DirectorPanel.Wrapped(idea.Why, 11, Tokens.SecondaryText);
        why.MaxLines = 2;
        why.TextTrimming = TextTrimming.CharacterEllipsis;

        StackPanel meta = new() { Orientation = Orientation.Horizontal, Spacing = 4, Background = Tokens.Clear };
        meta.Children.Add(Icon("play.fill", 8, DirectorLook.BlueBrush));
        // The timestamp is formatted from idea.At by CoDirectorCoach.Clock and doubles as a seek
        // control.
        meta.Children.Add(Text(CoDirectorCoach.Clock(idea.At), 10, FontWeights.SemiBold, DirectorLook.TextBrush, true));
        Motion.Pressable(meta, 0.96);
        meta.Tapped += (_, _) => model.Seek(idea.At);

        // Columns are timestamp, stretching spacer, Skip and Do it, so the two actions sit flush
        // right.
        Grid actions = new() { Margin = new Thickness(0, 2, 0, 0), ColumnSpacing = 6 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.Children.Add(meta);
        // Skip only informs the model; this handler does not call Build.
        FrameworkElement skip = DirectorPanel.TextLink("Skip", () => model.Ideas.Skip(idea));
        Grid.SetColumn(skip, 2);
        actions.Children.Add(skip);
        Border make = SecondaryButton("Do it", () =>
        {
            // The idea is applied first, and then the inspector switches to the Copilot tab.
            model.Ideas.Use(idea, model.Copilot);
            model.ShowTab(InspectorTab.Copilot);
        });
        Grid.SetColumn(make, 3);
        actions.Children.Add(make);

        StackPanel body = VStack(3, copy, why, actions);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        // Hover raises the tint from 0.03 to 0.06 and restores 0.03 on exit, matching the initial
        // background.
        Motion.Hover(grid, () => grid.Background = Tokens.PrimaryAt(0.06), () => grid.Background = Tokens.PrimaryAt(0.03));
        return grid;
    }
}
