/*
 * Result of a license evaluation: the state, the license and trial data behind it, the trial days
 * left, a message, where the license came from, and the shared path with its status.
 */
namespace AdProvisioningTool.Core.Models.Licensing;

public sealed class RuntimeLicenseStatus
{
    public LicenseRuntimeState State { get; set; }
    public LicensePayload? License { get; set; }
    public TrialState? Trial { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public string Message { get; set; } = string.Empty;
    public string LicenseSource { get; set; } = string.Empty;
    public string LicenseSourcePath { get; set; } = string.Empty;
    public string SharedLicensePath { get; set; } = string.Empty;
    public string SharedLicensePathStatus { get; set; } = string.Empty;
    /// <summary>
    /// Derived from State alone, so setting State is enough; every other state, including the
    /// expired and invalid ones, blocks protected actions.
    /// </summary>
    public bool AllowsProtectedActions => State is LicenseRuntimeState.Licensed or LicenseRuntimeState.TrialActive;
}
