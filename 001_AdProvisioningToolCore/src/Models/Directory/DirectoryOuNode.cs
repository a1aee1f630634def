namespace AdProvisioningTool.Core.Models.Directory;

/// <summary>
/// One organizational unit in the OU tree; HasChildren says whether it can be expanded.
/// </summary>
public sealed class DirectoryOuNode
{
    public string DistinguishedName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool HasChildren { get; set; }
}
