/*
 * Builds the plan picker: an optional Back row, a heading with an interval switch, a grid with one
 * PlanColumn per Plan value, a row of add-on prices and a footer. Rebuild recreates every column
 * from the current PlanKit.Yearly setting. It runs once at construction and is also handed to
 * PlanKit.Interval as its callback. After each rebuild the columns' action elements report size
 * changes to AlignButtons, which gives all of them the tallest one's height so the buttons line up
 * across the row.
 */
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alletra.App.UI.PlanViews;

using UI = Alletra.App.Theme.UI;

internal sealed class PlansGrid : StackPanel
{
    private readonly Action? back;
    private readonly Grid columns = new() { ColumnSpacing = 12 };
    /// <summary>
    /// Maps each plan to its current column. Rebuild empties and refills it, so entries read
    /// earlier point to columns that are no longer shown.
    /// </summary>
    public readonly Dictionary<Plan, PlanColumn> Columns = new();

    public PlansGrid(Action? back)
    {
        this.back = back;
        Spacing = 20;
        Width = 1080;
        Padding = new Thickness(28, 40, 28, 22);
        HorizontalAlignment = HorizontalAlignment.Center;

        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (back is not null)
        {
            var backButton = new Border
            {
                Background = Tokens.Clear,
                Child = UI.HStack(6, UI.Icon("chevron.left", 11, Tokens.SecondaryText), UI.Text("Back", 12.5, null, Tokens.SecondaryText)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(2),
            };
            Motion.Pressable(backButton);
            backButton.Tapped += (_, _) => back();
            titleRow.Children.Add(backButton);
        }

        // With no back action the title row is left out entirely rather than shown empty.
        if (back is not null) Children.Add(titleRow);
        var intro = UI.Text("Choose your plan", 26, UI.Bold);
        intro.HorizontalAlignment = HorizontalAlignment.Center;
        var interval = PlanKit.Interval(Rebuild);
        interval.HorizontalAlignment = HorizontalAlignment.Center;
        interval.Margin = new Thickness(0, 10, 0, 0);
        Children.Add(UI.VStack(6,
            intro,
            PlanKit.Centered("Unlimited videos on every plan, even Free. Paid plans add Launch Films, AI credits, cloud storage and exports with no branding.", 12.5, maxWidth: 700),
            interval));
        // Four equal-width columns, and Rebuild places the plans in enum order starting at column
        // 0.
        for (int i = 0; i < 4; i++) columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Children.Add(columns);
        Children.Add(AddOns());
        Children.Add(PlanKit.Footer());
        Rebuild();
    }

    private void Rebuild()
    {
        columns.Children.Clear();
        Columns.Clear();
        int column = 0;
        foreach (var plan in Enum.GetValues<Plan>())
        {
            var panel = new PlanColumn(plan, PlanKit.Yearly);
            Columns[plan] = panel;
            Grid.SetColumn(panel, column++);
            columns.Children.Add(panel);
        }
        foreach (var card in Columns.Values)
        {
            // Columns without an action element are skipped and take no part in the height
            // alignment.
            if (card.Action is { } action)
                action.SizeChanged += (_, _) => AlignButtons();
        }
    }

    private static UIElement AddOns()
    {
        var row = UI.HStack(18, UI.Text("Add to any paid plan:", 11.5, null, Tokens.SecondaryText));
        // Local helper that appends one label and bold price pair to the row captured above.
        void Item(string what, string price) => row.Children.Add(UI.HStack(4,
            UI.Text(what, 11.5), UI.Text(price, 11.5, UI.Semibold)));
        Item("Launch Film", "$19");
        Item("100 credits", "$13");
        Item("500 credits", "$59");
        Item("+250 GB", "$10/mo");
        // The seat price comes from PlanInfo, so a SeatMonthly of 12 would show as "$12/mo".
        Item("Team seat", $"${PlanInfo.SeatMonthly(Plan.Team)}/mo");
        row.HorizontalAlignment = HorizontalAlignment.Center;
        return row;
    }

    private void AlignButtons()
    {
        // For example, action heights of 38, 38, 52 and 38 give 52, and each action then gets a
        // MinHeight of 52.
        double height = Columns.Values.Max(card => card.Action?.DesiredSize.Height ?? 0);
        foreach (var card in Columns.Values)
            if (card.Action is { } action && Math.Abs(action.MinHeight - height) > 0.5) action.MinHeight = height;
    }
}
