using System.Collections.ObjectModel;
using AdProvisioningTool.Core.Models;

namespace AdProvisioningTool.Core.Interfaces;

public interface IActivityLogService
{
    /// <summary>
    /// ObservableCollection, so views bound to it update as entries are added. UI bindings expect
    /// it to be changed on the UI thread.
    /// </summary>
    ObservableCollection<ActivityItem> Items { get; }

    void Add(string action, string target, string status, string details);
}
