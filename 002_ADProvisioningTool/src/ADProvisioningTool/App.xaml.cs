using System.Windows;
using AdProvisioningTool.Core.Interfaces;
using ADProvisioningTool.Services;
using ADProvisioningTool.Views;

namespace ADProvisioningTool;

public partial class App : Application
{
    /// <summary>
    /// The one activity log; every service that logs is handed this instance.
    /// </summary>
    public static IActivityLogService ActivityLogService { get; } = new ActivityLogService();

    /// <summary>
    /// Splash, licence check, directory services, then the one-time notices and the main window.
    /// The app stays up through the dialogs before the main window and ends when it closes.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
            SupportDiagnostics.Current.LogException("Application", "Unhandled exception on the UI thread.", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            SupportDiagnostics.Current.LogException("Application", "Unhandled exception.", (Exception)args.ExceptionObject);

        var splash = new LoadingWindow();
        splash.Show();
        SupportDiagnostics.Current.Info("Startup", "Checking the license.");
        splash.SetStatus("Checking license...");
        var licensingService = new LicensingService(new LocalAppConfigurationService());
        var license = await licensingService.RefreshAsync();
        SupportDiagnostics.Current.Info("Startup", $"License state: {license.State}.");

        splash.SetStatus("Connecting to the directory...");
        await AppServiceFactory.InitializeAsync(ActivityLogService, licensingService);
        SupportDiagnostics.Current.Info("Startup", $"Directory services ready; online={AppServiceFactory.IsDirectoryOnline}.");
        splash.Close();

        if (ConfigurationRecoveryNotice.TakePendingNotice() is { } notice)
        {
            new AppMessageWindow("Configuration Reset", "The configuration was reset", notice, "OK").ShowDialog();
        }

        if (!LocalAppSettings.GetHasCompletedFirstLaunch())
        {
            new FirstLaunchWizardWindow().ShowDialog();
        }

        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
        SupportDiagnostics.Current.Info("Startup", "Main window shown.");
    }
}
