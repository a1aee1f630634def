/*
 * Named directory target; each new instance starts with a fresh 32-character hex Guid as Id and
 * default connection options.
 */
using System;
using AdProvisioningTool.Core.Models.Directory;

namespace AdProvisioningTool.Core.Models;

public sealed class DomainProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = string.Empty;
    public DirectoryConnectionOptions DirectoryConnectionOptions { get; set; } = new();
}
