/*
 * Trial record linking a machine identifier to its first run time, with Version defaulting to "1".
 */
using System;

namespace AdProvisioningTool.Core.Models.Licensing;

public sealed class TrialState
{
    public string MachineId { get; set; } = string.Empty;
    public DateTimeOffset FirstRunUtc { get; set; }
    public string Version { get; set; } = "1";
}
