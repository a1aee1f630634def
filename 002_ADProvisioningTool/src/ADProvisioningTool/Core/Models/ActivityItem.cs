using System;
using AdProvisioningTool.Core.Models.Provisioning;

namespace AdProvisioningTool.Core.Models;

/// <summary>
/// One activity-log entry. Details keep the raw text the service wrote; Summary and
/// UserFacingDetails are the wording shown to users, empty until a writer or the mapper fills them.
/// </summary>
public sealed class ActivityItem
{
    public DateTime Timestamp { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string UserFacingDetails { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public CreateUserActivityDetails? CreateUserDetails { get; set; }
}
