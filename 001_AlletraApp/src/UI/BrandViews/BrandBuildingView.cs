/*
 * Shows a two-column progress screen while a BrandBuilder learns a brand from a site: title,
 * subtitle, step rows and a button on the left, and a cover preview on the right. When the view
 * loads, it subscribes to the builder's Changed event, paints once, then starts BuildAsync. Each
 * change is queued onto the view's dispatcher and repaints everything from the builder's current
 * state. Unloading unsubscribes and cancels an unfinished build, and once Finished the button
 * passes the brand's Id to the caller's callback.
 */
using System;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

namespace Alletra.App.UI.BrandViews;

using UI = Alletra.App.Theme.UI;

sealed class BrandBuildingView : Grid
{
    readonly BrandBuilder builder;
    /// <summary>
    /// Emptied and refilled with one row per builder step on every paint.
    /// </summary>
    readonly StackPanel steps = new StackPanel { Spacing = 14 };
    readonly TextBlock title = UI.Text("", 28, UI.Bold);
    readonly TextBlock subtitle = UI.Text("", 13, color: Tokens.SecondaryText);
    readonly BrandCover cover;
    readonly Border seeButton;

    public BrandBuildingView(string site, Action<string> done)
    {
        builder = new BrandBuilder(site);
        cover = new BrandCover(builder.Brand, BrandCover.Look.Hero, false, true);
        seeButton = UI.AccentButton("See the brand", () => done(builder.Brand.Id), symbol: "play.fill");
        seeButton.Visibility = Visibility.Collapsed;    // until every step has landed
        seeButton.HorizontalAlignment = HorizontalAlignment.Left;

        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(418) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Padding = new Thickness(40);

        var text = UI.VStack(22,
            UI.VStack(6, title, subtitle),
            steps,
            seeButton);
        text.Width = 330;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Left;
        Children.Add(text);

        var coverHost = new Grid { MaxWidth = 520, VerticalAlignment = VerticalAlignment.Center,
                                   HorizontalAlignment = HorizontalAlignment.Stretch, Children = { cover } };
        // Holds the cover at a 16:10 ratio of the host's width, so a host at its 520 MaxWidth
        // gives a cover 325 high.
        coverHost.SizeChanged += (_, e) => cover.Height = e.NewSize.Width * 10.0 / 16.0;
        Grid.SetColumn(coverHost, 1);
        Children.Add(coverHost);

        // Changed is never painted directly; refresh queues Paint on this element's dispatcher
        // queue so control updates run there whichever thread raises the event.
        Action refresh = () => DispatcherQueue.TryEnqueue(Paint);
        // Subscribing before BuildAsync means no change raised by the build is missed, and the
        // first Paint shows the state before any step has run.
        Loaded += (_, _) => { builder.Changed += refresh; Paint(); builder.BuildAsync(); };
        Unloaded += (_, _) => { builder.Changed -= refresh; if (!builder.Finished) builder.Cancel(); };
    }

    void Paint()
    {
        var b = builder.Brand;
        title.Text    = builder.Finished ? $"Meet {b.Name}" : $"Learning {b.Name}…";
        // A non-null Failure message replaces both the finished and the in-progress subtitle.
        subtitle.Text = builder.Failure ?? (builder.Finished
            ? "Here's what Alletra found. You can change anything."
            : "This takes about a minute.");

        steps.Children.Clear();
        foreach (var step in builder.Steps) steps.Children.Add(StepRow(step));
        seeButton.Visibility = builder.Finished ? Visibility.Visible : Visibility.Collapsed;

        // ShownColors goes to the cover only while the build runs; once Finished, null is passed
        // instead.
        cover.Update(b, builder.Finished ? null : builder.ShownColors);
    }

    static UIElement StepRow(BrandBuilder.Step step)
    {
        // Any state other than Waiting, Working or Done falls to the grey minus icon.
        FrameworkElement mark = step.State switch
        {
            BrandBuilder.StepState.Waiting => new Ellipse
                { Width = 17, Height = 17, StrokeThickness = 1.5, Stroke = Tokens.PrimaryAt(0.18) },
            BrandBuilder.StepState.Working => new ProgressRing { Width = 16, Height = 16, IsActive = true },
            BrandBuilder.StepState.Done    => UI.Icon("checkmark.circle.fill", 17, Tokens.AccentBrush),
            _                              => UI.Icon("minus.circle.fill", 17, Tokens.SecondaryText),
        };
        // The fixed 18 by 18 gutter keeps the text column aligned whichever mark size is shown.
        var gutter = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Top,
                                Children = { mark } };

        var line = UI.Text(step.Title, 13.5,
            step.State == BrandBuilder.StepState.Working ? UI.Semibold : UI.Medium,
            step.State == BrandBuilder.StepState.Waiting ? Tokens.SecondaryText : Tokens.Primary);
        var texts = UI.VStack(2, line);
        // An empty Detail adds no second line under the title.
        if (step.Detail.Length > 0)
            texts.Children.Add(UI.Wrap(UI.Text(step.Detail, 11.5, color: Tokens.SecondaryText)));

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(gutter);
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);
        return row;
    }
}
