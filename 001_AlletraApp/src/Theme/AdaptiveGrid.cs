using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Alletra.App.Theme;

/// <summary>Cards in as many equal columns (min to max width) as fit; each row as tall as its tallest card.</summary>
internal sealed class AdaptiveGrid(double minItemWidth, double maxItemWidth, double columnSpacing, double rowSpacing) : Panel
{
    private int columns = 1;
    private double itemWidth;

    protected override Size MeasureOverride(Size available)
    {
        double width = double.IsInfinity(available.Width) ? maxItemWidth : available.Width;
        columns = Math.Max(1, (int)((width + columnSpacing) / (minItemWidth + columnSpacing)));
        itemWidth = Math.Min(maxItemWidth, (width - (columns - 1) * columnSpacing) / columns);
        double height = 0, row = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(itemWidth, double.PositiveInfinity));
            row = Math.Max(row, Children[i].DesiredSize.Height);
            if (i % columns == columns - 1 || i == Children.Count - 1)
            {
                height += row + (i >= columns ? rowSpacing : 0);
                row = 0;
            }
        }
        int used = Math.Min(columns, Children.Count);
        return new Size(double.IsInfinity(available.Width) ? used * itemWidth + Math.Max(0, used - 1) * columnSpacing : width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        for (int start = 0; start < Children.Count; start += columns)
        {
            int end = Math.Min(Children.Count, start + columns);
            double row = 0;
            for (int i = start; i < end; i++) row = Math.Max(row, Children[i].DesiredSize.Height);
            for (int i = start; i < end; i++)
                Children[i].Arrange(new Rect((i - start) * (itemWidth + columnSpacing), y, itemWidth, row));
            y += row + rowSpacing;
        }
        return final;
    }
}
