/*
 * Shows the coach's review of the edit as a header row, made of a director mark, a verdict line
 * and a coloured score, followed by up to three tip rows. Build clears the panel and lays
 * everything out again from a fresh Review call. It runs once from the constructor and again each
 * time a tip's fix is accepted, so the score and the list reflect that change. Show only asks the
 * coach to preview a tip and leaves the panel as it is.
 */
using System;
using System.Linq;
using Color = Windows.UI.Color;
using Alletra.App.Theme;
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Director;
using UI = Alletra.App.Theme.UI;

/// <summary>
/// The director's read of the whole edit: a score and the top few fixes,
/// rebuilt whenever one of them is applied.
/// </summary>
internal sealed class DirectorReview : StackPanel
{
    private readonly EditorModel model;

    public DirectorReview(EditorModel model)
    {
        this.model = model;
        Spacing = 10;
        Padding = new Thickness(12);
        CornerRadius = new CornerRadius(12);
        Background = new SolidColorBrush(Color.FromArgb(18, 41, 133, 255));
        BorderBrush = new SolidColorBrush(Color.FromArgb(64, 41, 133, 255));
        BorderThickness = new Thickness(1);
        Build();
    }

    private void Build()
    {
        Children.Clear();
        // The review is read again on every Build, so an accepted fix changes the score and the
        // tips shown.
        var (total, tips) = model.Coach.Review();

        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The count is capped to match the three rows shown: one tip reads "one thing", five tips
        // read "3 things".
        var verdict = tips.Count == 0
            ? "Looks great — nothing I'd change. Ship it!"
            : $"Before you export, {(tips.Count == 1 ? "one thing" : $"{Math.Min(tips.Count, 3)} things")} I'd fix:";
        var text = UI.Wrap(UI.Text(verdict, 13, UI.Medium));
        text.VerticalAlignment = VerticalAlignment.Center;
        var left = UI.HStack(12, [
            new DirectorMark(tips.Count == 0 ? CoachMood.Thumb : CoachMood.Point, size: 30) { VerticalAlignment = VerticalAlignment.Center },
            text,
        ]);
        left.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(left);

        // 90 or more is green, 75 to 89 is blue, and anything lower is orange; a score of 82 is
        // shown in blue.
        var tone = total >= 90 ? Tokens.Hex(0x30D158) : total >= 75 ? DirectorLook.Blue : Tokens.Hex(0xFF9F0A);
        var score = UI.VStack(0, [
            UI.Text("SCORE".ToUpperInvariant(), 9, UI.Semibold, Tokens.TertiaryText).At(h: HorizontalAlignment.Right),
            UI.Text($"{total}", 20, UI.Bold, new SolidColorBrush(tone), true).At(h: HorizontalAlignment.Right),
        ]);
        score.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(score, 1);
        head.Children.Add(score);
        Children.Add(head);

        // The top few directions, each shown before it is changed — the same
        // “Show me” the assistant uses, so a cut is never a surprise.
        foreach (var tip in tips.Take(3))
        {
            // The 42 left margin equals the 30-DIP mark plus the 12 stack spacing, so the rows
            // line up under the verdict text.
            var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(42, 0, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Cut fixes get a scissors icon; every other fix gets the magnifier.
            row.Children.Add(UI.Icon(tip.Fix is CoachFix.Cut ? "scissors" : "plus.magnifyingglass", 11, DirectorLook.BlueBrush));

            var what = UI.Text(tip.Short, 12);
            Grid.SetColumn(what, 1);
            row.Children.Add(what);

            // Show only previews the tip through the coach; the panel is not rebuilt.
            var show = DirectorPanel.TextLink("Show", () => model.Coach.ShowMe(tip));
            Grid.SetColumn(show, 2);
            row.Children.Add(show);

            // Accepting rebuilds the whole panel, so this row is replaced and the next tip, if
            // there is one, moves up into the top three.
            var apply = UI.SecondaryButton(tip.FixTitle, () => { model.Coach.Accept(tip); Build(); });
            Grid.SetColumn(apply, 3);
            row.Children.Add(apply);

            Children.Add(row);
        }
    }
}
