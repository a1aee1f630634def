/*
 * Failure categories for provisioning; Unknown is also the code that successful results carry.
 */
namespace AdProvisioningTool.Core.Models.Provisioning;

public enum ProvisioningErrorCode
{
    DirectoryNotConnected,
    DuplicateUsername,
    PasswordPolicyViolation,
    ValidationFailed,
    Unknown
}
