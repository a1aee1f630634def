using System.ComponentModel;
using System.Windows;
using ADProvisioningTool.Services;
using ADProvisioningTool.ViewModels;

namespace ADProvisioningTool.Views;

/// <summary>
/// The dashboard, the settings page below it and the way into bulk creation.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DashboardViewModel _dashboard = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _dashboard;
        SettingsFrame.Navigate(new SettingsPage());
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        Loaded += async (_, _) => await _dashboard.RefreshAsync();
        Closing += MainWindow_Closing;
        Closed += (_, _) => _dashboard.Dispose();
    }

    /// <summary>
    /// Closing the window leaves the settings page, so the page may keep it open for unsaved
    /// changes.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (SettingsFrame.Content is SettingsPage settingsPage && !settingsPage.ConfirmNavigateAway(this))
        {
            e.Cancel = true;
        }
    }

    private async void BulkCreateButton_Click(object sender, RoutedEventArgs e)
    {
        new BulkCreateFromCsvWindow { Owner = this }.ShowDialog();
        await _dashboard.RefreshAsync();
    }
}
