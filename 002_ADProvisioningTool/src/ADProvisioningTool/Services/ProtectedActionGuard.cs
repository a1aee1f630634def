/*
 * Checks whether a license-gated action may run. A status that allows protected actions passes
 * with an empty message. Any other status fails with a message that names the action and the
 * reason for its runtime state, and states without their own reason get generic wording.
 */
using AdProvisioningTool.Core.Models.Licensing;

namespace ADProvisioningTool.Services;

internal static class ProtectedActionGuard
{
    public static bool IsAllowed(RuntimeLicenseStatus status, string actionName, out string message)
    {
        if (status.AllowsProtectedActions)
        {
            message = string.Empty;
            return true;
        }

        // Only these four states get their own reason, and every other state falls to the last
        // arm.
        message = status.State switch
        {
            LicenseRuntimeState.TrialExpired =>
                $"'{actionName}' is unavailable because the 30-day trial has expired.",
            LicenseRuntimeState.LicenseExpired =>
                $"'{actionName}' is unavailable because the installed license has expired.",
            LicenseRuntimeState.InvalidLicense =>
                $"'{actionName}' is unavailable because the installed license is invalid.",
            LicenseRuntimeState.ProductNotLicensed =>
                $"'{actionName}' is unavailable because the installed license does not include this product.",
            _ =>
                $"'{actionName}' is unavailable because the license state does not permit protected actions."
        };

        return false;
    }
}
