namespace AdProvisioningTool.Core.Models.Directory;

/// <summary>
/// A directory group as found by sAMAccountName; DistinguishedName is null when it was not read.
/// </summary>
public sealed class DirectoryGroup
{
    public string SamAccountName { get; set; } = string.Empty;
    public string? DistinguishedName { get; set; }
}
