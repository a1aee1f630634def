/*
 * Snapshot of a directory connection: whether it is enabled and connected, the security mode
 * reached (Disconnected by default), the last error, and when the last attempt happened.
 */
using System;

namespace AdProvisioningTool.Core.Models;

public sealed class DirectoryConnectionState
{
    public bool IsEnabled { get; set; }
    public bool IsConnected { get; set; }
    public DirectorySecurityMode SecurityMode { get; set; } = DirectorySecurityMode.Disconnected;
    public string? LastError { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
}
