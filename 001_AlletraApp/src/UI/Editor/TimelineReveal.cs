using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Editor;

/// <summary>Прокручивает родительский <see cref="ScrollViewer"/> так, чтобы блок таймлайна попал в поле зрения.</summary>
internal static class TimelineReveal
{
    /// <summary>
    /// Если блок уже виден — ничего не делает; прыгает минимально необходимо,
    /// а не выравнивает блок по верхнему краю области.
    /// </summary>
    public static void Show(FrameworkElement block)
    {
        // Walk starts at the block itself; the nearest enclosing ScrollViewer is used.
        DependencyObject? ancestor = block;
        while (ancestor is not null && ancestor is not ScrollViewer)
            ancestor = VisualTreeHelper.GetParent(ancestor);

        if (ancestor is not ScrollViewer scroller || scroller.ScrollableHeight <= 0)
            return; // не вложен в скроллер или не переполнен — нечего прокручивать

        // Координаты блока в системе координат скроллера, вью которого меняем.
        Windows.Foundation.Point ok = block.TransformToVisual(scroller).TransformPoint(new Windows.Foundation.Point(0, 0));
        double top = ok.Y;
        double bottom = ok.Y + block.ActualHeight;

        // Example: at offset 200, a block at top -30 targets 160, and one whose bottom is 520 in a
        // 500 viewport targets 230; both include a 10 px margin. If the top is above view, it wins
        // even for blocks taller than the viewport.
        double? target = top < 0
            ? scroller.VerticalOffset + top - 10              // блок выше видимой области — прокручиваем вверх
            : bottom > scroller.ViewportHeight
                ? scroller.VerticalOffset + bottom - scroller.ViewportHeight + 10 // ниже — вниз
                : null;                                       // уже виден — не трогаем

        // The margin can push the target past either end, so clamp to 0..ScrollableHeight; null
        // arguments keep horizontal offset and zoom.
        if (target is double offset)
            scroller.ChangeView(null, Math.Clamp(offset, 0, scroller.ScrollableHeight), null);
    }
}
