/*
 * A custom window title bar with a Title property, a drag region and minimize, maximize/restore
 * and close handlers. Each handler acts on the window returned by Window.GetWindow. On Loaded it
 * remembers the host window and listens to its StateChanged event, which keeps the maximize
 * button's glyph and enabled state in sync. On Unloaded it detaches from that same window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ADProvisioningTool.Controls;

public partial class AppTitleBar : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(AppTitleBar), new PropertyMetadata(string.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Set on Loaded and cleared on Unloaded, so the handler is removed from the exact window it
    /// was added to.
    /// </summary>
    private Window? _hostWindow;

    public AppTitleBar()
    {
        InitializeComponent();
        Loaded += AppTitleBar_Loaded;
        Unloaded += AppTitleBar_Unloaded;
    }

    private void AppTitleBar_Loaded(object sender, RoutedEventArgs e)
    {
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged += HostWindow_StateChanged;
        }

        // StateChanged only reports later changes, so the glyph is set once here for the window's
        // current state.
        UpdateMaximizeGlyph();
    }

    /// <summary>
    /// The window subscribed to at load is used here, since the control may already be detached
    /// from it.
    /// </summary>
    private void AppTitleBar_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged -= HostWindow_StateChanged;
            _hostWindow = null;
        }
    }

    private void HostWindow_StateChanged(object? sender, System.EventArgs e)
    {
        UpdateMaximizeGlyph();
    }

    private void DragRegion_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on any part of a button, including its inner content, are left for
        // the button so clicks are not turned into drags.
        if (FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        // A double click is checked first, so it toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximizeRestore();
            return;
        }

        // Window.DragMove throws unless the left button is down, hence the guard.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            var window = Window.GetWindow(this);
            window?.DragMove();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is not null)
        {
            SystemCommands.MinimizeWindow(window);
        }
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximizeRestore();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }

    private void ToggleMaximizeRestore()
    {
        var window = Window.GetWindow(this);
        // Windows that cannot resize ignore the toggle, matching the disabled maximize button set
        // in UpdateMaximizeGlyph.
        if (window is null || window.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
        {
            return;
        }

        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void UpdateMaximizeGlyph()
    {
        var window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        MaximizeButton.Content = window.WindowState == WindowState.Maximized ? "❐" : "□";
        MaximizeButton.IsEnabled = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
    }

    /// <summary>
    /// Returns the start element itself if it is a T, and null once the walk passes the visual
    /// root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T typed)
            {
                return typed;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return default;
    }
}
