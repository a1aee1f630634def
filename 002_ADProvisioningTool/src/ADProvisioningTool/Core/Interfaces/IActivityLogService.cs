using System.Collections.ObjectModel;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;

namespace AdProvisioningTool.Core.Interfaces;

public interface IActivityLogService
{
    /// <summary>
    /// ObservableCollection, so views bound to it update as entries are added. UI bindings expect
    /// it to be changed on the UI thread.
    /// </summary>
    ObservableCollection<ActivityItem> Items { get; }

    void Add(string action, string target, string status, string details);

    /// <summary>
    /// Also fills the entry's user-facing Summary and its create-user details.
    /// </summary>
    void Add(string action, string target, string status, string details, string summary, CreateUserActivityDetails? createUserDetails);
}
