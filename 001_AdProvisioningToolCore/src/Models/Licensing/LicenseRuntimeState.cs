/*
 * Possible license evaluation outcomes; only Licensed and TrialActive permit protected actions.
 */
namespace AdProvisioningTool.Core.Models.Licensing;

public enum LicenseRuntimeState
{
    Licensed,
    TrialActive,
    TrialExpired,
    LicenseExpired,
    InvalidLicense,
    ProductNotLicensed
}
