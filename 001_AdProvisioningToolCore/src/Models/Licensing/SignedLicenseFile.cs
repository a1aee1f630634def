/*
 * Pairs a license payload with its signature string; both start non-null.
 */
namespace AdProvisioningTool.Core.Models.Licensing;

public sealed class SignedLicenseFile
{
    public LicensePayload Payload { get; set; } = new();
    public string Signature { get; set; } = string.Empty;
}
