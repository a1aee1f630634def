/*
 * Connection settings for one directory, defaulting to LDAPS on port 636 with a 10-second connect
 * timeout. Port is independent of UseLdaps, so switching LDAPS off does not change it.
 */
namespace AdProvisioningTool.Core.Models.Directory;

public sealed class DirectoryConnectionOptions
{
    public string DomainFqdn { get; set; } = string.Empty;
    public string BaseDn { get; set; } = string.Empty;
    public bool UseLdaps { get; set; } = true;
    public int Port { get; set; } = 636;
    public int ConnectTimeoutSeconds { get; set; } = 10;
}
