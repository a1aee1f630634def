/*
 * Holds the persisted settings: the list of domain profiles, the Id of the active one, an
 * implementation switch and a shared license path.
 */
using System.Collections.Generic;

namespace AdProvisioningTool.Core.Models;

public sealed class AppConfiguration
{
    public string ActiveDomainProfileId { get; set; } = null!;
    public List<DomainProfile> DomainProfiles { get; set; } = new();
    public bool UseLdapImplementation { get; set; }
    public string SharedLicensePath { get; set; } = null!;
}
