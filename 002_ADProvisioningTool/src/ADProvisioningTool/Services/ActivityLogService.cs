using System.Collections.ObjectModel;
using System.Text.Json;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;

namespace ADProvisioningTool.Services;

/// <summary>
/// Keeps the activity log in activity-log.json: read once when the service is made, written again
/// after every entry. A missing or unreadable file starts an empty log rather than stopping the
/// program.
/// </summary>
public sealed class ActivityLogService : IActivityLogService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _sync = new();
    private readonly string _path = RuntimeDataPaths.File("activity-log.json");

    public ObservableCollection<ActivityItem> Items { get; }

    public ActivityLogService()
    {
        Items = new ObservableCollection<ActivityItem>(Load(_path));
    }

    public void Add(string action, string target, string status, string details)
        => Add(action, target, status, details, string.Empty, null);

    public void Add(string action, string target, string status, string details, string summary, CreateUserActivityDetails? createUserDetails)
    {
        var item = new ActivityItem
        {
            Timestamp = DateTime.Now,
            Action = action ?? string.Empty,
            Target = target ?? string.Empty,
            Status = status ?? string.Empty,
            Details = details ?? string.Empty,
            Summary = summary ?? string.Empty,
            CreateUserDetails = createUserDetails
        };

        // The add and the write share one lock, so entries from several threads reach the file in
        // the order they reach the list.
        lock (_sync)
        {
            Items.Add(item);
            Save();
        }
    }

    private static List<ActivityItem> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<ActivityItem>>(File.ReadAllText(path), JsonOptions) ?? new List<ActivityItem>()
                : new List<ActivityItem>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            StartupTrace.Write($"Activity log not loaded path='{path}' type={ex.GetType().Name} message='{ex.Message}'");
            return new List<ActivityItem>();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Items, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StartupTrace.Write($"Activity log not saved path='{_path}' type={ex.GetType().Name} message='{ex.Message}'");
        }
    }
}
