/*
 * An attached Enable flag: set to true on a UIElement, it subscribes one shared static handler to
 * that element's PreviewMouseWheel, and set to false, it removes the handler. The handler finds
 * the sender if it is a ScrollViewer, or else the first ScrollViewer above it. It then moves the
 * vertical offset by the raw wheel delta in pixels, clamped to the scrollable range. The event is
 * marked handled whenever there is a range to scroll, even at an edge, and left alone when the
 * content fits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ADProvisioningTool.Behaviors;

public static class MouseWheelScrollBehavior
{
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached(
            "Enable",
            typeof(bool),
            typeof(MouseWheelScrollBehavior),
            new PropertyMetadata(false, OnEnableChanged));

    public static void SetEnable(DependencyObject element, bool value)
    {
        element.SetValue(EnableProperty, value);
    }

    public static bool GetEnable(DependencyObject element)
    {
        return (bool)element.GetValue(EnableProperty);
    }

    /// <summary>
    /// WPF raises this callback only when the value actually changes, so setting true twice does
    /// not add a second handler. Non-UIElement targets keep the value but are never wired.
    /// </summary>
    private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            element.PreviewMouseWheel += OnPreviewMouseWheel;
        }
        else
        {
            element.PreviewMouseWheel -= OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var scrollViewer = sender as ScrollViewer
            ?? FindAncestorScrollViewer(sender as DependencyObject);

        if (scrollViewer is null)
        {
            return;
        }

        if (scrollViewer.ScrollableHeight <= 0)
        {
            return;
        }

        var current = scrollViewer.VerticalOffset;
        var maxOffset = scrollViewer.ScrollableHeight;
        // A positive delta means scrolling up, so it is subtracted. With offset 100 and delta 120
        // (one notch up), the result clamps from -20 to 0.
        var next = Math.Clamp(current - e.Delta, 0, maxOffset);
        scrollViewer.ScrollToVerticalOffset(next);

        // Handling the event stops the ScrollViewer's own wheel scrolling from moving it a second
        // time.
        e.Handled = true;
    }

    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject? current)
    {
        while (current is not null)
        {
            if (current is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            current = GetParentObject(current);
        }

        return null;
    }

    private static DependencyObject? GetParentObject(DependencyObject current)
    {
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so content elements use
        // their Parent, and anything else falls back to the logical tree.
        if (current is Visual or Visual3D)
        {
            return VisualTreeHelper.GetParent(current);
        }

        if (current is FrameworkContentElement frameworkContentElement)
        {
            return frameworkContentElement.Parent;
        }

        return LogicalTreeHelper.GetParent(current);
    }
}
