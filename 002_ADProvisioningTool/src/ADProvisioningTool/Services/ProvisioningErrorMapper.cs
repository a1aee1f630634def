/*
 * Turns a directory operation result into the create-user result shown to the user. A few error
 * codes get fixed wording first, then success passes through, then known codes or message phrases
 * are translated into plain wording. Anything left is mapped to a provisioning category and paired
 * with the directory's own message or generic wording. MapErrorCode sets the category on both
 * later paths, so a translated message still carries the mapped code. Code checks trim and ignore
 * case, message checks are case-insensitive substring matches, and attribute name, value and
 * reason are forwarded only on the two later failure paths.
 */
using AdProvisioningTool.Core.Models.Directory;
using AdProvisioningTool.Core.Models.Provisioning;

namespace ADProvisioningTool.Services;

public static class ProvisioningErrorMapper
{
    /// <summary>
    /// Trims and lowercases with the invariant culture before matching, so " DuplicateDn " becomes
    /// "duplicatedn" and maps to DuplicateUsername. Null, empty and unlisted codes map to Unknown,
    /// and so do many listed ones.
    /// </summary>
    public static ProvisioningErrorCode MapErrorCode(string? directoryErrorCode)
    {
        return (directoryErrorCode?.Trim() ?? string.Empty).ToLowerInvariant() switch
        {
            "invalidcredentials" => ProvisioningErrorCode.Unknown,
            "duplicateusername" => ProvisioningErrorCode.DuplicateUsername,
            "duplicatedn" => ProvisioningErrorCode.DuplicateUsername,
            "passwordpolicyviolation" => ProvisioningErrorCode.PasswordPolicyViolation,
            "passwordsetrejected" => ProvisioningErrorCode.Unknown,
            "validationfailed" => ProvisioningErrorCode.ValidationFailed,
            "invalidrequest" => ProvisioningErrorCode.ValidationFailed,
            "invaliddn" => ProvisioningErrorCode.ValidationFailed,
            "invalidou" => ProvisioningErrorCode.ValidationFailed,
            "nosuchobject" => ProvisioningErrorCode.ValidationFailed,
            "attributeconstraintviolation" => ProvisioningErrorCode.ValidationFailed,
            "accessdenied" => ProvisioningErrorCode.Unknown,
            "ldapsrequired" => ProvisioningErrorCode.Unknown,
            "serverunavailable" => ProvisioningErrorCode.Unknown,
            "cannotchangepasswordfailed" => ProvisioningErrorCode.Unknown,
            "createdusernotreadable" => ProvisioningErrorCode.Unknown,
            "directoryqueryfailed" => ProvisioningErrorCode.Unknown,
            _ => ProvisioningErrorCode.Unknown
        };
    }

    /// <summary>
    /// For ValidationFailed and Unknown the directory's own message wins when it has text; the fixed
    /// wording is only a fallback.
    /// </summary>
    public static string ToUserMessage(ProvisioningErrorCode errorCode, string? directoryMessage = null)
    {
        // The duplicate-username and password-policy categories always use fixed wording and
        // ignore any directory message.
        return errorCode switch
        {
            ProvisioningErrorCode.DuplicateUsername => "That username is already in use. Please choose another.",
            ProvisioningErrorCode.PasswordPolicyViolation => "The password does not meet policy requirements.",
            ProvisioningErrorCode.ValidationFailed => string.IsNullOrWhiteSpace(directoryMessage)
                ? "Some required user details are missing or invalid."
                : directoryMessage,
            _ => string.IsNullOrWhiteSpace(directoryMessage)
                ? "We couldn't complete provisioning due to an unexpected directory error."
                : directoryMessage
        };
    }

    /// <summary>
    /// Order matters: the fixed-wording codes are checked before success, translation and the
    /// generic fallback.
    /// </summary>
    public static CreateUserResult ToCreateUserResult(DirectoryOperationResult? directoryResult)
    {
        // A missing result is treated as an unexpected failure with the generic Unknown wording.
        if (directoryResult is null)
        {
            return CreateUserResult.Failure(ProvisioningErrorCode.Unknown, ToUserMessage(ProvisioningErrorCode.Unknown));
        }

        // Each of these early checks also requires a failed result, so a successful result
        // carrying one of these codes still reaches the success branch.
        if (!directoryResult.IsSuccess
            && string.Equals(directoryResult.ErrorCode?.Trim(), "CreateNotImplemented", StringComparison.OrdinalIgnoreCase))
        {
            return CreateUserResult.Failure(
                ProvisioningErrorCode.Unknown,
                "User creation is not enabled yet. Directory connection is read-only in this build.");
        }

        // This code is caught here before translation, so the LDAPS arm of the translator only
        // sees it through message text under other codes.
        if (!directoryResult.IsSuccess
            && string.Equals(directoryResult.ErrorCode?.Trim(), "LdapsRequired", StringComparison.OrdinalIgnoreCase))
        {
            return CreateUserResult.Failure(
                ProvisioningErrorCode.Unknown,
                "Setting passwords requires Secure LDAP (LDAPS). Enable LDAPS in Settings.");
        }

        // Reported as ValidationFailed even though MapErrorCode has no arm for this code and would
        // return Unknown.
        if (!directoryResult.IsSuccess
            && string.Equals(directoryResult.ErrorCode?.Trim(), "PasswordRequired", StringComparison.OrdinalIgnoreCase))
        {
            return CreateUserResult.Failure(
                ProvisioningErrorCode.ValidationFailed,
                "A password is required to create this user.");
        }

        // AccessDenied is matched by code here; the translator's access-denied arm still catches
        // failures whose message mentions access under a different code.
        if (!directoryResult.IsSuccess
            && string.Equals(directoryResult.ErrorCode?.Trim(), "AccessDenied", StringComparison.OrdinalIgnoreCase))
        {
            return CreateUserResult.Failure(
                ProvisioningErrorCode.Unknown,
                "Directory access was denied. Ensure your account has permission to create users in the selected OU.");
        }

        // Partial creation with failed rollback keeps the Unknown category but tells the user
        // cleanup may be needed.
        if (!directoryResult.IsSuccess
            && string.Equals(directoryResult.ErrorCode?.Trim(), "RollbackFailed", StringComparison.OrdinalIgnoreCase))
        {
            return CreateUserResult.Failure(
                ProvisioningErrorCode.Unknown,
                "User creation partially completed, but automatic rollback failed. Manual cleanup may be required in Active Directory.");
        }

        // A successful result is passed on with the directory's message, whatever its error code.
        if (directoryResult.IsSuccess)
        {
            return CreateUserResult.Success(directoryResult.Message);
        }

        // Example: code "InvalidOu" with message "no such object" returns the OU-not-found
        // wording, and MapErrorCode gives ValidationFailed.
        string? translatedOperationalFailure = TranslateCommonDirectoryFailure(directoryResult.ErrorCode, directoryResult.Message);
        // The translator returns null when nothing matched; its non-null results always have text.
        if (!string.IsNullOrWhiteSpace(translatedOperationalFailure))
        {
            return CreateUserResult.Failure(
                MapErrorCode(directoryResult.ErrorCode),
                translatedOperationalFailure,
                directoryResult.FailedAttributeName,
                directoryResult.FailedAttributeValue,
                directoryResult.FailedAttributeReason);
        }

        // Example: code "ValidationFailed" with message "sn is required" keeps that message, while
        // an unknown code with an empty message gets the generic Unknown wording.
        ProvisioningErrorCode mappedCode = MapErrorCode(directoryResult.ErrorCode);
        string mappedMessage = ToUserMessage(mappedCode, directoryResult.Message);

        return CreateUserResult.Failure(
            mappedCode,
            mappedMessage,
            directoryResult.FailedAttributeName,
            directoryResult.FailedAttributeValue,
            directoryResult.FailedAttributeReason);
    }

    /// <summary>
    /// Checks run in order and the first match wins. Code checks are exact after trimming, ignoring
    /// case, while message checks look for a phrase anywhere in the trimmed text.
    /// </summary>
    private static string? TranslateCommonDirectoryFailure(string? errorCode, string? message)
    {
        string normalizedCode = errorCode?.Trim() ?? string.Empty;
        string normalizedMessage = message?.Trim() ?? string.Empty;

        // Authentication failures are recognised by code or by common bind-error phrases in the
        // message.
        if (normalizedCode.Equals("InvalidCredentials", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("invalid credentials", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("logon failure", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("error code 49", StringComparison.OrdinalIgnoreCase))
        {
            return "Directory authentication failed. Verify credentials and try Retry in Settings.";
        }

        // "already exists" in any message is enough to report a duplicate, whatever the code.
        if (normalizedCode.Equals("DuplicateUsername", StringComparison.OrdinalIgnoreCase)
            || normalizedCode.Equals("DuplicateDn", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("already exists", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("entry already exists", StringComparison.OrdinalIgnoreCase))
        {
            return "A user with this username or DN already exists.";
        }

        if (normalizedCode.Equals("AccessDenied", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("insufficient access", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("access denied", StringComparison.OrdinalIgnoreCase))
        {
            return "Directory access was denied. Ensure your account has permission to create users in the selected OU.";
        }

        // Message phrases such as "does not exist" are reported as a missing OU even when the code
        // names something else.
        if (normalizedCode.Equals("InvalidOu", StringComparison.OrdinalIgnoreCase)
            || normalizedCode.Equals("NoSuchObject", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("no such object", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
        {
            return "The selected OU was not found. Refresh OU selection and choose a valid OU.";
        }

        // Password policy matches need both "password" and "policy" in the message, or
        // "complexity" alone.
        if (normalizedCode.Equals("PasswordPolicyViolation", StringComparison.OrdinalIgnoreCase)
            || (normalizedMessage.Contains("password", StringComparison.OrdinalIgnoreCase)
                && normalizedMessage.Contains("policy", StringComparison.OrdinalIgnoreCase))
            || normalizedMessage.Contains("complexity", StringComparison.OrdinalIgnoreCase))
        {
            // The trimmed directory message is preferred here because it usually names the failed
            // rule; the fixed wording is used only when it is blank.
            return string.IsNullOrWhiteSpace(normalizedMessage)
                ? "The password does not meet Active Directory policy requirements."
                : normalizedMessage;
        }

        if (normalizedCode.Equals("PasswordSetRejected", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(normalizedMessage)
                ? "Active Directory rejected the password during the set-password step."
                : normalizedMessage;
        }

        if (normalizedCode.Equals("CreatedUserNotReadable", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(normalizedMessage)
                ? "The user was created, but could not be read back immediately for the password set operation."
                : normalizedMessage;
        }

        // A message containing "tls" anywhere is treated as a connectivity failure, and this check
        // runs before the LDAPS arm below.
        if (normalizedCode.Equals("ServerUnavailable", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("server unavailable", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("the server is not operational", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("tls", StringComparison.OrdinalIgnoreCase))
        {
            return "The directory server was unavailable during the password set operation. Check LDAPS/TLS connectivity and try again.";
        }

        if (normalizedCode.Equals("CannotChangePasswordFailed", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(normalizedMessage)
                ? "Failed to prevent the user from changing their password."
                : normalizedMessage;
        }

        // The attribute details are not put into this message; ToCreateUserResult forwards them
        // separately on the result.
        if (normalizedCode.Equals("AttributeConstraintViolation", StringComparison.OrdinalIgnoreCase))
        {
            return "A user attribute was rejected by Active Directory. Check the activity log for the specific attribute.";
        }

        // Placed last, so LDAPS wording is used only when no earlier code or phrase matched.
        if (normalizedCode.Equals("LdapsRequired", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("secure ldap", StringComparison.OrdinalIgnoreCase)
            || normalizedMessage.Contains("ldaps", StringComparison.OrdinalIgnoreCase))
        {
            return "Setting passwords requires Secure LDAP (LDAPS). Enable LDAPS in Settings.";
        }

        // Null tells the caller to fall back to MapErrorCode and ToUserMessage.
        return null;
    }
}
