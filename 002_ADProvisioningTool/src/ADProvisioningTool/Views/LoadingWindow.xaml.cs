/*
 * Startup splash window that shows a status line and a logo matching the saved theme. It binds to
 * itself, and SetStatus lets any thread change the text by handing the update to the UI
 * dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ADProvisioningTool.Services;
using Wpf.Ui.Appearance;

namespace ADProvisioningTool.Views;

public partial class LoadingWindow : Window
{
    /// <summary>
    /// This is a dependency property so bound text refreshes on every change. It reads
    /// "Initializing..." until first set.
    /// </summary>
    public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
        nameof(StatusText),
        typeof(string),
        typeof(LoadingWindow),
        new PropertyMetadata("Initializing..."));

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public ImageSource? BrandingLogoSource { get; }

    public bool IsLightTheme { get; }

    public LoadingWindow()
    {
        InitializeComponent();
        // The theme flag and logo are computed before DataContext is assigned. These get-only
        // properties raise no change notification, so bindings read them only once.
        IsLightTheme = LocalAppSettings.GetTheme() == ApplicationTheme.Light;
        BrandingLogoSource = ResolveBrandingLogo();
        DataContext = this;
    }

    public void SetStatus(string text)
    {
        if (Dispatcher.CheckAccess())
        {
            StatusText = text;
        }
        else
        {
            // A call from another thread queues the update without waiting. The text changes once
            // the UI thread runs it.
            Dispatcher.InvokeAsync(() => StatusText = text);
        }
    }

    private static ImageSource? ResolveBrandingLogo()
    {
        try
        {
            var resourceName = LocalAppSettings.GetTheme() == ApplicationTheme.Light
                ? "LogoLight.png"
                : "LogoDark.png";
            // This pack URI points into the application's resources. For example, the light theme
            // gives /Assets/Branding/LogoLight.png.
            return new BitmapImage(new Uri($"pack://application:,,,/Assets/Branding/{resourceName}", UriKind.Absolute));
        }
        catch
        {
            // Any failure building the image returns null, so the window still opens and shows no
            // logo.
            return null;
        }
    }
}
