/*
 * License data: identifier, licensee, license type, the covered product names, issue time, and an
 * expiry that may be null.
 */
using System;
using System.Collections.Generic;

namespace AdProvisioningTool.Core.Models.Licensing;

public sealed class LicensePayload
{
    public string LicenseId { get; set; } = string.Empty;
    public string LicensedTo { get; set; } = string.Empty;
    public string LicenseType { get; set; } = string.Empty;
    public List<string> Products { get; set; } = new();
    public DateTimeOffset IssuedUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
}
