/*
 * Draws the status card for story drafting and picks one of three bodies from the model's draft
 * phase. Done shows a ready row with a link to write it again. Failed shows the error text with
 * Try Again and Write It Myself buttons. Every other phase shows a working row and a three-step
 * checklist. The chosen body is passed to Kit.Outline with the model's accent. The retry and
 * writeMyself callbacks are only attached to tappable text or buttons, and the card keeps no state
 * of its own.
 */
namespace Alletra.App.UI.Launch;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;


static class DraftCard
{
    public static UIElement Build(LaunchCreatorModel m,Action retry,Action writeMyself)
    {
        var phase=m.Phase;
        // Only Done and Failed have their own bodies, so Writing, Filling and any other phase all
        // fall to the working layout.
        UIElement inner=phase switch
        {
            LaunchCreatorModel.DraftPhase.Done=>Ready(m,retry),
            LaunchCreatorModel.DraftPhase.Failed=>Failed(m,retry,writeMyself),
            _=>Working(m,m.SiteName,writeMyself),
        };
        // The only value that changes with phase is the fourth argument: .08 for Done and .06 for
        // every other phase.
        return Kit.Outline(inner,m.Accent,14,phase==LaunchCreatorModel.DraftPhase.Done?.08:.06,.25);
    }

    static UIElement Working(LaunchCreatorModel m,string site,Action writeMyself)
    {
        var spark=UI.Icon("sparkles",15,Kit.Brush(m.Accent));
        var mine=UI.Text("Write it myself",11.5,UI.Medium,Tokens.SecondaryText);
        Kit.Tappable(mine,writeMyself);
        mine.VerticalAlignment=VerticalAlignment.Center;
        var words=UI.VStack(1,UI.Text("Writing your story from "+site,13.5,UI.Semibold),
            Kit.Wrap(UI.Text("Every line comes from your site's own words. You can change anything after.",11.5,
                null,Tokens.SecondaryText))).Col(1);
        // Three columns: the icon column and the link column size to their content, and the text
        // takes the remaining width. The icon stays in column 0 because it sets no column, and the
        // others are placed with Col(1) and Col(2).
        var row=new Grid{ColumnSpacing=10,ColumnDefinitions=
            {new(){Width=GridLength.Auto},new(){Width=new(1,GridUnitType.Star)},new(){Width=GridLength.Auto}}};
        row.Children.Add(spark); row.Children.Add(words); row.Children.Add(mine.Col(2));

        // Three-step checklist
        string[] steps={"Reading "+site,"Writing your story","Filling it in"};
        // This maps the phase to the current step: Writing gives 1, Filling gives 2, and anything
        // else gives 0 (the reading step). Active never reaches 3, so exactly one step always
        // shows a spinner.
        int active=m.Phase switch{LaunchCreatorModel.DraftPhase.Writing=>1,LaunchCreatorModel.DraftPhase.Filling=>2,_=>0};
        var checks=UI.HStack(18);
        for(int i=0;i<steps.Length;i++)
        {
            // Steps before active get a filled check, the active step gets a spinning
            // ProgressRing, and later steps get an empty circle. For example, Filling (active=2)
            // checks steps 0 and 1 and spins on step 2.
            UIElement icon=i<active?UI.Icon("checkmark.circle.fill",13,Kit.Brush(m.Accent))
                :i==active?new ProgressRing{Width=12,Height=12,IsActive=true}
                :(UIElement)UI.Icon("circle",13,Tokens.TertiaryText);
            // Only steps not yet reached use the secondary colour. Finished steps and the current
            // step use the primary colour.
            checks.Children.Add(UI.HStack(6,icon,UI.Text(steps[i],11.5,UI.Medium,
                i>active?Tokens.SecondaryText:Tokens.Primary)));
        }
        return UI.VStack(12,row,checks);
    }

    static UIElement Ready(LaunchCreatorModel m,Action retry)
    {
        var again=UI.Text("Write it again",11.5,UI.Medium,Kit.Brush(m.Accent));
        Kit.Tappable(again,retry);
        // This uses the same auto/star/auto layout as the working row, so the seal icon, the text
        // and the link line up the same way.
        var row=new Grid{ColumnSpacing=10,ColumnDefinitions=
            {new(){Width=GridLength.Auto},new(){Width=new(1,GridUnitType.Star)},new(){Width=GridLength.Auto}}};
        row.Children.Add(UI.Icon("checkmark.seal.fill",18,Kit.Brush(m.Accent)));
        row.Children.Add(UI.VStack(1,UI.Text("Your story is ready",13.5,UI.Semibold),
            Kit.Wrap(UI.Text("Read it through and change anything. Every line is yours.",11.5,
                null,Tokens.SecondaryText))).Col(1));
        again.VerticalAlignment=VerticalAlignment.Center;
        row.Children.Add(again.Col(2));
        return row;
    }

    static UIElement Failed(LaunchCreatorModel m,Action retry,Action writeMyself)
    {
        var warn=UI.Icon("exclamationmark.triangle.fill",15,new SolidColorBrush(Windows.UI.Color.FromArgb(255,255,159,10)));
        // Pinned to the top so the icon stays beside the title when the error text wraps to
        // several lines.
        warn.VerticalAlignment=VerticalAlignment.Top;
        var body=UI.VStack(8,
            UI.VStack(1,UI.Text("Couldn't write your story",13.5,UI.Semibold),
                Kit.Wrap(UI.Text(m.DraftError??"",11.5,null,Tokens.SecondaryText))),
            UI.HStack(8,UI.AccentButton("Try Again",retry,26),UI.SecondaryButton("Write It Myself",writeMyself)));
        return UI.HStack(10,warn,body);
    }
}
