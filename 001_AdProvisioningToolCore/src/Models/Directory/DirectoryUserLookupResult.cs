namespace AdProvisioningTool.Core.Models.Directory;

/// <summary>
/// A user found in the directory; attributes that were not read are empty, never null.
/// </summary>
public sealed class DirectoryUserLookupResult
{
    public string DistinguishedName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SamAccountName { get; set; } = string.Empty;
    public string GivenName { get; set; } = string.Empty;
    public string Surname { get; set; } = string.Empty;
}
