/*
 * Keeps a dashboard summary of the directory connection, the template and folder counts, and the
 * newest activity-log entries, taken from app-wide services. The constructor subscribes to the
 * directory reinitialization event and to changes in the activity log, and routes both updates
 * through RunOnUiThread so bound properties change on the dispatcher thread. Dispose removes both
 * subscriptions; until it runs, the static event and the shared log collection keep a reference to
 * this instance. RefreshAsync recomputes everything, including the template and folder counts,
 * which only it sets.
 */
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Mvvm;
using ADProvisioningTool.Services;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;

namespace ADProvisioningTool.ViewModels;

public sealed class DashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Caps how many entries RecentActivity shows, while ActivityCount still counts every log item.
    /// </summary>
    private const int RecentActivityLimit = 8;

    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance; a new lambda there
    /// would not match and would leave the subscription in place.
    /// </summary>
    private readonly NotifyCollectionChangedEventHandler _activityChangedHandler;
    private readonly ADProvisioningTool.Services.LocalTemplateService _templateService = new();
    private string _directoryStatus = "Not connected";
    private string _directoryDetails = "Directory operations unavailable.";
    private int _templateCount;
    private int _folderCount;
    private int _activityCount;

    public ObservableCollection<ActivityItem> RecentActivity { get; } = new();

    private bool _hasNoRecentActivity = true;
    public string DirectoryStatus
    {
        get => _directoryStatus;
        private set => SetProperty(ref _directoryStatus, value);
    }

    public string DirectoryDetails
    {
        get => _directoryDetails;
        private set => SetProperty(ref _directoryDetails, value);
    }

    public int TemplateCount
    {
        get => _templateCount;
        private set => SetProperty(ref _templateCount, value);
    }

    public int FolderCount
    {
        get => _folderCount;
        private set => SetProperty(ref _folderCount, value);
    }

    public int ActivityCount
    {
        get => _activityCount;
        private set => SetProperty(ref _activityCount, value);
    }

    public bool HasNoRecentActivity
    {
        get => _hasNoRecentActivity;
        private set => SetProperty(ref _hasNoRecentActivity, value);
    }

    public DashboardViewModel()
    {
        // Log changes may be raised on a worker thread, so the snapshot rebuild is forwarded to
        // the UI dispatcher.
        _activityChangedHandler = (_, _) => RunOnUiThread(UpdateActivitySnapshot);

        AppServiceFactory.DirectoryServicesReinitialized += AppServiceFactory_DirectoryServicesReinitialized;
        App.ActivityLogService.Items.CollectionChanged += _activityChangedHandler;

        UpdateDirectorySummary();
        UpdateActivitySnapshot();
    }

    public async Task RefreshAsync()
    {
        UpdateDirectorySummary();
        UpdateActivitySnapshot();

        // Directory and activity values are refreshed synchronously first, so they update even
        // while template loading is still pending.
        var templates = await _templateService.GetTemplatesAsync();

        TemplateCount = templates.Count;
        // Folder names from templates are trimmed and blanks dropped, then merged with configured
        // folders case-insensitively; e.g. template folders "HR", " hr ", "" plus settings
        // "Sales", "HR" give "HR", "hr", "Sales", "HR", which count as 2. Configured folder names
        // are not trimmed.
        FolderCount = templates
            .Select(t => t.FolderName?.Trim() ?? string.Empty)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Concat(LocalAppSettings.GetTemplateFolders())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    private void AppServiceFactory_DirectoryServicesReinitialized()
    {
        RunOnUiThread(UpdateDirectorySummary);
    }

    private void UpdateDirectorySummary()
    {
        var connection = AppServiceFactory.DirectoryConnectionManager?.Current;
        var targetDomain = AppServiceFactory.ActiveDomainProfile?.DirectoryConnectionOptions?.DomainFqdn?.Trim();

        // Comparing to true treats a null manager or null connection as not connected.
        if (connection?.IsConnected == true)
        {
            DirectoryStatus = "Connected";
            DirectoryDetails = string.IsNullOrWhiteSpace(targetDomain)
                ? "Directory available."
                : $"Target: {targetDomain}";
            return;
        }

        DirectoryStatus = "Not connected";

        // A failed connection shows its trimmed error, e.g. target "corp.local" and error
        // "timeout" give "Target: corp.local | Reason: timeout".
        if (!string.IsNullOrWhiteSpace(connection?.LastError))
        {
            DirectoryDetails = string.IsNullOrWhiteSpace(targetDomain)
                ? $"Reason: {connection.LastError.Trim()}"
                : $"Target: {targetDomain} | Reason: {connection.LastError.Trim()}";
            return;
        }

        DirectoryDetails = string.IsNullOrWhiteSpace(targetDomain)
            ? "Directory operations unavailable."
            : $"Target: {targetDomain}";
    }

    private void UpdateActivitySnapshot()
    {
        // Copies the log newest-first into a list before RecentActivity is cleared, so the count
        // and the shown items come from the same snapshot.
        var ordered = App.ActivityLogService.Items
            .OrderByDescending(i => i.Timestamp)
            .ToList();

        ActivityCount = ordered.Count;

        // Clearing and re-adding raises collection events that the bound view uses to redraw the
        // list.
        RecentActivity.Clear();

        foreach (var item in ordered.Take(RecentActivityLimit))
            RecentActivity.Add(item);

        HasNoRecentActivity = RecentActivity.Count == 0;
    }

    public void Dispose()
    {
        AppServiceFactory.DirectoryServicesReinitialized -= AppServiceFactory_DirectoryServicesReinitialized;
        App.ActivityLogService.Items.CollectionChanged -= _activityChangedHandler;
    }

    private static void RunOnUiThread(System.Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;

        // With no dispatcher, or when already on the UI thread, the action runs inline and
        // finishes before this returns.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Queued without waiting, so the update happens after the caller has returned.
        dispatcher.InvokeAsync(action);
    }
}
