/*
 * Sends a mouse wheel event to the nearest enclosing ScrollViewer that actually has content to
 * scroll, walking outward from the hit element. TryRoute returns true only after it has scrolled,
 * so the caller can mark the event handled; false leaves default handling. The scroll distance
 * follows the system wheel-lines setting, counted in items or in 16-pixel lines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// 把滚轮事件交给命中位置向外最近的、确实可以滚动的 ScrollViewer。
/// 按住 Ctrl 或下拉框已展开时不处理，保持既有行为。
/// </summary>
public static class WheelScrollRouter
{
    public static bool TryRoute(MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
            || e.OriginalSource is not DependencyObject current)
        {
            return false;
        }

        if (FindAncestor<ComboBox>(current)?.IsDropDownOpen == true)
        {
            return false;
        }

        ScrollViewer? viewer = FindScrollableAncestor(current);
        if (viewer == null)
        {
            return false;
        }

        // One notch is 120 delta units; for example, a Delta of -240 gives -2 notches, which
        // increases the offset and scrolls down.
        double notches = e.Delta / 120d;
        // A negative WheelScrollLines means page-at-a-time scrolling, so each notch moves one
        // viewport height.
        if (SystemParameters.WheelScrollLines < 0)
        {
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset - notches * viewer.ViewportHeight);
        }
        else
        {
            // Example: with 3 lines per notch, one notch up moves 3 items, or 48 pixels when
            // scrolling by pixels.
            double unit = UsesItemUnits(viewer) ? 1 : 16;
            viewer.ScrollToVerticalOffset(
                viewer.VerticalOffset - notches * SystemParameters.WheelScrollLines * unit);
        }
        return true;
    }

    /// <summary>
    /// 内容按项滚动（CanContentScroll 且所在 ItemsControl 的 VirtualizingPanel.ScrollUnit 不是 Pixel）时以项为单位，
    /// 否则按 16 像素一行滚动。
    /// </summary>
    internal static bool UsesItemUnits(ScrollViewer viewer)
    {
        if (!viewer.CanContentScroll)
        {
            return false;
        }

        // With no ItemsControl ancestor, CanContentScroll on its own means item units.
        ItemsControl? itemsControl = FindAncestor<ItemsControl>(viewer);
        return itemsControl == null
            || VirtualizingPanel.GetScrollUnit(itemsControl) != ScrollUnit.Pixel;
    }

    /// <summary>
    /// 从最内层命中控件向外逐级寻找真的可滚动视口,
    /// 而不是只接受命中最内层控件自带的 ScrollViewer 模板。
    /// </summary>
    private static ScrollViewer? FindScrollableAncestor(DependencyObject? current)
    {
        while (current != null)
        {
            // The 0.5 margin keeps rounding error from making a fitting extent look scrollable.
            if (current is ScrollViewer viewer
                && (viewer.ScrollableHeight > 0 || viewer.ExtentHeight > viewer.ViewportHeight + 0.5))
            {
                return viewer;
            }

            // VisualTreeHelper only accepts visuals, so content elements such as text runs climb
            // through their logical parent instead.
            current = current is Visual || current is Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T ancestor)
            {
                return ancestor;
            }

            current = current is Visual || current is Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}
