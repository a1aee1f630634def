/*
 * Rewrites raw activity and user-creation outcomes into a short summary and a detail sentence for
 * display. ForCreateUser classifies a live CreateUserResult, plus optional directory and
 * home-folder results. It folds their codes and messages into one string and tests a fixed
 * sequence of phrase rules, where the first match wins. Normalize cleans stored activity text: it
 * keeps readable entries, re-runs old create-user records through ForCreateUser using a rebuilt
 * directory result, and replaces anything that looks like raw directory or exception output.
 * ToUserFacing combines Normalize with ActivityStatusMapper to produce the display copy of an
 * ActivityItem.
 */
using System.Linq;
using System.Text.RegularExpressions;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Directory;
using AdProvisioningTool.Core.Models.Provisioning;
using ADProvisioningTool.Interfaces;
using ADProvisioningTool.Models;

namespace ADProvisioningTool.Services;

/// <summary>
/// Pair returned by the mapping methods: a one-line summary and a longer detail text.
/// </summary>
public readonly record struct ActivityMessage(string Summary, string Details);

public static class ActivityMessageMapper
{
    /// <summary>
    /// Shared by ForCreateUser and the create-user path of Normalize, so live and historical
    /// password failures read the same.
    /// </summary>
    public const string PasswordPolicySummary = "User was not created because the password did not meet the domain password requirements.";
    public const string PasswordPolicyDetails = "The user was not created because the password was rejected by the domain password policy. Enter a different password and try again. Active Directory may reject passwords because of length, complexity, password history, or other domain-specific requirements.";

    /// <summary>
    /// Case-insensitive substrings that mark text as raw technical output in
    /// ContainsTechnicalPayload. One match is enough, so adding a common word here would send
    /// ordinary messages to generic fallback wording.
    /// </summary>
    private static readonly string[] TechnicalMarkers =
    [
        "ErrorCode=",
        "DirectoryErrorCode=",
        "DirectoryMessage=",
        "DirectoryDiagnostics=",
        "ResultCode=",
        "ResponseError=",
        "ExceptionMessage=",
        "ServerErrorMessage=",
        "ServerDiagnostic=",
        "LdapErrorCode=",
        "BaseDn:",
        "UseLdaps=",
        "TimeoutSeconds=",
        "State=",
        "CN=",
        "DC=",
        "DSID-",
        "SvcErr:",
        "WILL_NOT_PERFORM",
        "0000052D",
        "[HomeFolderProvisioning]",
        "System.DirectoryServices",
        "StackTrace"
    ];

    /// <summary>
    /// Branches are ordered and the first match wins, so moving a check changes results. For
    /// example, text containing both "rolled back" and "rollback failed" is reported as incomplete
    /// cleanup because that check runs first, and password-policy wording outranks every other
    /// failure rule. Optional arguments may be null; missing parts add nothing to the searched
    /// text.
    /// </summary>
    public static ActivityMessage ForCreateUser(
        CreateUserResult result,
        DirectoryOperationResult? directoryResult = null,
        string? warningText = null,
        HomeFolderProvisioningResult? homeFolderResult = null)
    {
        if (result.IsSuccess)
        {
            // A warning of "None" in any casing counts as no warning; any other non-blank text
            // containing "group" gets the group-membership wording.
            if (!string.IsNullOrWhiteSpace(warningText) &&
                !warningText.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                if (warningText.Contains("group", StringComparison.OrdinalIgnoreCase))
                {
                    return new ActivityMessage(
                        "The user was created with group membership warnings.",
                        "The user was created, but one or more group memberships could not be applied. Review the selected groups and apply any missing memberships.");
                }

                return new ActivityMessage(
                    "The user was created with a warning.",
                    "The user account was created, but one or more follow-up settings could not be applied. Review the account and complete any remaining changes.");
            }

            return new ActivityMessage("User created successfully.", "The user account was created successfully.");
        }

        // Prefers the directory layer's code string; without a directory result the provisioning
        // enum name is used, e.g. DuplicateUsername.
        var directoryCode = directoryResult?.ErrorCode ?? result.ErrorCode.ToString();
        // All non-blank codes and messages are joined with spaces into one string, so each rule
        // below can search every source at once.
        var combined = string.Join(" ", new[]
        {
            directoryCode,
            result.Message,
            directoryResult?.Message,
            directoryResult?.DiagnosticMessage,
            directoryResult?.FailedAttributeName,
            directoryResult?.FailedAttributeReason,
            homeFolderResult?.FailureStage,
            homeFolderResult?.Message,
            homeFolderResult?.ErrorMessage
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        if (IsPasswordPolicyFailure(directoryCode, combined))
        {
            return new ActivityMessage(PasswordPolicySummary, PasswordPolicyDetails);
        }

        if (ContainsAny(combined, "RollbackFailed", "rollback failed", "cleanup was not completed"))
        {
            return new ActivityMessage(
                "User creation failed and automatic cleanup was incomplete.",
                "The user could not be created, and cleanup was not completed automatically. Review Active Directory for the affected account.");
        }

        if (directoryResult?.WasRolledBack == true ||
            ContainsAny(combined, "RolledBack", "rolled back", "created account was removed"))
        {
            return new ActivityMessage(
                "User creation failed and the partial account was removed.",
                "The account could not be completed, so AD User Pro removed the partial account. Review the requested values and try again.");
        }

        // && binds tighter than ||, so this fires for an enabled home folder that failed, or for
        // home-folder wording anywhere in the text. Inside, permission wording is checked before
        // path wording.
        if (homeFolderResult?.IsEnabled == true && !homeFolderResult.IsSuccess ||
            ContainsAny(combined, "home folder", "homeDirectory", "Home Directory"))
        {
            if (ContainsAny(combined, "ACL", "permission"))
            {
                return new ActivityMessage(
                    "The home folder permissions could not be configured.",
                    "The home folder was created, but its permissions could not be configured. Verify access to the folder and review the configured home-folder permissions.");
            }

            if (ContainsAny(combined, "valid UNC", "UNC path", "Home Directory is required", "HomeDirectory is blank"))
            {
                return new ActivityMessage(
                    "The home folder path is invalid.",
                    "The home folder path is missing or is not a valid UNC path. Enter a path such as \\\\server\\share\\username and try again.");
            }

            return new ActivityMessage(
                "The home folder could not be created.",
                "The user could not be fully created because the home folder could not be created. Verify the network path and permissions, then try again.");
        }

        // The attribute test is a case-insensitive substring match, so any failed attribute name
        // containing "mail" qualifies. It counts only together with duplicate wording in the
        // combined text.
        if (ContainsAny(combined, "DuplicateUpn", "DuplicateEmail", "sign-in name", "UPN already", "email already") ||
            (ContainsAny(directoryResult?.FailedAttributeName ?? string.Empty, "userPrincipalName", "mail") &&
             ContainsAny(combined, "duplicate", "already exists", "already in use")))
        {
            return new ActivityMessage(
                "A user with this sign-in name already exists.",
                "The user was not created because the sign-in name or email address is already in use. Enter a different value and try again.");
        }

        // Runs after the sign-in-name check, so a UPN or email clash is not reported as a username
        // clash.
        if (result.ErrorCode == ProvisioningErrorCode.DuplicateUsername ||
            ContainsAny(combined, "DuplicateUsername", "DuplicateDn", "username already", "entry already exists"))
        {
            return new ActivityMessage(
                "A user with this username already exists.",
                "The user was not created because the username is already in use. Enter a different username and try again.");
        }

        if (ContainsAny(combined, "AccessDenied", "access denied", "insufficient access", "permission to create"))
        {
            return new ActivityMessage(
                "Permission was denied.",
                "The current account does not have permission to complete this operation. Verify the delegated Active Directory permissions and try again.");
        }

        if (ContainsAny(combined, "InvalidOu", "NoSuchObject", "selected OU", "organizational unit", "no such object"))
        {
            return new ActivityMessage(
                "The selected organizational unit is unavailable.",
                "The selected organizational unit could not be found or is no longer available. Refresh the organizational unit list, select a valid location, and try again.");
        }

        // The enum check catches a disconnected directory even when no message text was recorded.
        if (result.ErrorCode == ProvisioningErrorCode.DirectoryNotConnected ||
            ContainsAny(combined, "ServerUnavailable", "server unavailable", "server is not operational", "socket", "could not be reached", "DirectoryNotConnected"))
        {
            return new ActivityMessage(
                "Active Directory could not be reached.",
                "Active Directory could not be reached. Check the directory connection and try again.");
        }

        if (ContainsAny(combined, "LdapsRequired", "LDAPS", "secure directory connection", "TLS"))
        {
            return new ActivityMessage(
                "The secure directory connection could not be established.",
                "The secure directory connection could not be established. Verify the LDAPS configuration and connection, then try again.");
        }

        if (ContainsAny(combined, "group membership", "Group warnings", "group assignment"))
        {
            return new ActivityMessage(
                "The user was created with group membership warnings.",
                "The user was created, but one or more group memberships could not be applied. Review the selected groups and apply any missing memberships.");
        }

        if (ContainsAny(combined, "manager resolution", "manager could not", "manager was not found") ||
            string.Equals(directoryResult?.FailedAttributeName, "manager", StringComparison.OrdinalIgnoreCase))
        {
            return new ActivityMessage(
                "The requested manager could not be applied.",
                "The account could not be completed because the selected manager could not be resolved or applied. Verify the manager and try again.");
        }

        if (ContainsAny(combined, "AttributeConstraintViolation", "required attribute", "attribute was rejected") ||
            !string.IsNullOrWhiteSpace(directoryResult?.FailedAttributeName))
        {
            // Splits camel case for display: "telephoneNumber" becomes "telephone Number". Names
            // with no lowercase-to-uppercase step are left unchanged.
            var attributeName = string.IsNullOrWhiteSpace(directoryResult?.FailedAttributeName)
                ? "A required attribute"
                : Regex.Replace(directoryResult!.FailedAttributeName!, "([a-z])([A-Z])", "$1 $2");

            return new ActivityMessage(
                "A required user attribute could not be applied.",
                $"{attributeName} was rejected by Active Directory. Review the requested value and try again.");
        }

        // The provisioning message is shown only when it carries no technical payload;
        // EnsureSentence still uses the fallback if the message is blank.
        if (result.ErrorCode == ProvisioningErrorCode.ValidationFailed && !ContainsTechnicalPayload(result.Message))
        {
            return new ActivityMessage(
                "The user information is incomplete or invalid.",
                EnsureSentence(result.Message, "Review the entered values and try again."));
        }

        // Reached only when no phrase rule matched; a non-blank directory code alone is enough to
        // report a directory rejection.
        if (!string.IsNullOrWhiteSpace(directoryResult?.ErrorCode))
        {
            return new ActivityMessage(
                "Active Directory rejected the operation.",
                "Active Directory rejected the operation. Review the entered values and try again.");
        }

        return new ActivityMessage(
            "The operation could not be completed.",
            "The operation could not be completed because of an unexpected error. Review the entered values and try again.");
    }

    /// <summary>
    /// Inputs may be null, and each is trimmed first. Summary and details are joined with one space
    /// to form the text that the technical and phrase checks search.
    /// </summary>
    public static ActivityMessage Normalize(string action, string status, string summary, string details)
    {
        var normalizedAction = action?.Trim() ?? string.Empty;
        var normalizedStatus = status?.Trim() ?? string.Empty;
        var normalizedSummary = summary?.Trim() ?? string.Empty;
        var normalizedDetails = details?.Trim() ?? string.Empty;
        var combined = normalizedSummary + " " + normalizedDetails;

        // Readable entries with both parts present are kept; only runs of spaces and tabs are
        // collapsed.
        if (!string.IsNullOrWhiteSpace(normalizedSummary) &&
            !string.IsNullOrWhiteSpace(normalizedDetails) &&
            !ContainsTechnicalPayload(combined))
        {
            return new ActivityMessage(NormalizeWhitespace(normalizedSummary), NormalizeWhitespace(normalizedDetails));
        }

        if (normalizedAction.Equals("Create User", StringComparison.OrdinalIgnoreCase) ||
            normalizedAction.Equals("User Create", StringComparison.OrdinalIgnoreCase))
        {
            // Historical records carry only text, so an Unknown failure built from the combined
            // text lets ForCreateUser rerun its phrase rules on it.
            var historicalResult = CreateUserResult.Failure(ProvisioningErrorCode.Unknown, combined);
            // Uses the same password terms as IsPasswordPolicyFailure and runs before the success
            // checks, so a record marked Success whose text names a password policy failure is
            // still reported as that failure.
            if (ContainsAny(combined, "PasswordPolicyViolation", "PasswordSetRejected", "0000052D", "WILL_NOT_PERFORM") ||
                (combined.Contains("password", StringComparison.OrdinalIgnoreCase) && ContainsAny(combined, "policy", "complexity", "history")))
            {
                return new ActivityMessage(PasswordPolicySummary, PasswordPolicyDetails);
            }

            if (normalizedStatus.Equals("Success", StringComparison.OrdinalIgnoreCase) && !ContainsTechnicalPayload(combined))
            {
                return new ActivityMessage(
                    string.IsNullOrWhiteSpace(normalizedSummary) ? "User created successfully." : normalizedSummary,
                    string.IsNullOrWhiteSpace(normalizedDetails) ? "The user account was created successfully." : normalizedDetails);
            }

            // A success whose stored text is technical keeps the success wording but drops the raw
            // text.
            if (normalizedStatus.Equals("Success", StringComparison.OrdinalIgnoreCase))
            {
                return new ActivityMessage("User created successfully.", "The user account was created successfully.");
            }

            // A failed or unrecognized status goes through the full create-user classification.
            return ForCreateUser(historicalResult, BuildHistoricalDirectoryResult(combined));
        }

        // Connection failures with readable details fall through and keep their own text.
        if (normalizedAction.Equals("Directory Connection Failed", StringComparison.OrdinalIgnoreCase) &&
            (ContainsTechnicalPayload(combined) || string.IsNullOrWhiteSpace(normalizedDetails)))
        {
            return new ActivityMessage(
                "Active Directory could not be reached.",
                "Active Directory could not be reached. Check the directory connection and try again.");
        }

        // For other actions, technical text is never shown. ActivityStatusMapper decides between
        // failure wording and a neutral completion message. The non-error summary is the bare
        // action name, with no trailing period.
        if (ContainsTechnicalPayload(combined))
        {
            var normalizedStatusText = ActivityStatusMapper.Normalize(normalizedStatus, normalizedAction, normalizedSummary, normalizedDetails);
            return normalizedStatusText.Equals(ActivityStatusMapper.Error, StringComparison.Ordinal)
                ? new ActivityMessage($"{ReadableAction(normalizedAction)} could not be completed.", "The operation could not be completed because of an unexpected error. Review the entered values and try again.")
                : new ActivityMessage(ReadableAction(normalizedAction), "The operation completed. No additional user-facing details are available.");
        }

        // Blank details get a placeholder. A blank summary is derived from the first sentence of
        // the details, or else from the action and status.
        var resolvedDetails = string.IsNullOrWhiteSpace(normalizedDetails)
            ? "No additional details were recorded for this activity."
            : NormalizeWhitespace(normalizedDetails);
        var resolvedSummary = string.IsNullOrWhiteSpace(normalizedSummary)
            ? BuildSummary(normalizedAction, normalizedStatus, NormalizeWhitespace(normalizedDetails))
            : NormalizeWhitespace(normalizedSummary);

        return new ActivityMessage(resolvedSummary, resolvedDetails);
    }

    /// <summary>
    /// Returns a new item rather than changing the input. Details come from UserFacingDetails when
    /// present, otherwise from the raw Details. Both output detail fields receive the same cleaned
    /// text, so the raw value is not carried over. Status is normalized against the cleaned text,
    /// not the original.
    /// </summary>
    public static ActivityItem ToUserFacing(ActivityItem item)
    {
        var message = Normalize(item.Action, item.Status, item.Summary, string.IsNullOrWhiteSpace(item.UserFacingDetails) ? item.Details : item.UserFacingDetails);
        var normalized = ActivityStatusMapper.Normalize(item.Status, item.Action, message.Summary, message.Details);
        return new ActivityItem
        {
            Timestamp = item.Timestamp,
            Action = item.Action,
            Target = item.Target,
            Status = normalized,
            Summary = message.Summary,
            UserFacingDetails = message.Details,
            Details = message.Details,
            CreateUserDetails = item.CreateUserDetails
        };
    }

    /// <summary>
    /// Flags text as technical in three cases. Any marker appears. A Dn, CN, DC, problem or data
    /// key is assigned at the start of the text or after a semicolon or line break, e.g. "Bind
    /// failed;data=1". Or a line looks like a stack frame, starting with an indented "at ". Null or
    /// blank input is never technical.
    /// </summary>
    public static bool ContainsTechnicalPayload(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return TechnicalMarkers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase)) ||
               Regex.IsMatch(value, @"(^|[;\r\n])\s*(Dn|CN|DC|problem|data)\s*=", RegexOptions.IgnoreCase) ||
               Regex.IsMatch(value, @"\r?\n\s+at\s+\S", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Rebuilds a failure from stored text alone. It passes the combined text in two argument
    /// positions, together with a code extracted from that text.
    /// </summary>
    private static DirectoryOperationResult? BuildHistoricalDirectoryResult(string combined)
    {
        return DirectoryOperationResult.Failure(
            ExtractKnownCode(combined),
            combined,
            null,
            combined);
    }

    /// <summary>
    /// Returns the first candidate found in list order, not text order: text holding both
    /// "AccessDenied" and "DuplicateUpn" yields DuplicateUpn. Returns "Unknown" when none match.
    /// </summary>
    private static string ExtractKnownCode(string value)
    {
        foreach (var candidate in new[]
        {
            "PasswordPolicyViolation",
            "DuplicateUsername",
            "DuplicateUpn",
            "DuplicateEmail",
            "AccessDenied",
            "ServerUnavailable",
            "LdapsRequired",
            "InvalidOu",
            "NoSuchObject",
            "RollbackFailed"
        })
        {
            if (value.Contains(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return "Unknown";
    }

    /// <summary>
    /// True for either password code, for those codes or certain specific markers anywhere in the
    /// text, or for the word "password" alongside policy, complexity or history.
    /// </summary>
    private static bool IsPasswordPolicyFailure(string? code, string combined)
    {
        return string.Equals(code, "PasswordPolicyViolation", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(code, "PasswordSetRejected", StringComparison.OrdinalIgnoreCase) ||
               ContainsAny(combined, "PasswordPolicyViolation", "PasswordSetRejected", "0000052D", "WILL_NOT_PERFORM") ||
               (combined.Contains("password", StringComparison.OrdinalIgnoreCase) && ContainsAny(combined, "policy", "complexity", "history"));
    }

    private static bool ContainsAny(string value, params string[] terms)
    {
        return terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank or technical text yields the fallback. Otherwise a period is appended if missing, e.g.
    /// "Last name is required" becomes "Last name is required.".
    /// </summary>
    private static string EnsureSentence(string? value, string fallback)
    {
        var normalized = NormalizeWhitespace(value ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalized) || ContainsTechnicalPayload(normalized))
        {
            return fallback;
        }

        return normalized.EndsWith('.') ? normalized : normalized + ".";
    }

    /// <summary>
    /// Takes the text before the first period: "Group sync ran. 3 added." gives "Group sync ran.".
    /// With no usable details it falls back to "Action: status.", then to the bare action or "The
    /// operation".
    /// </summary>
    private static string BuildSummary(string action, string status, string details)
    {
        var firstSentence = details.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(firstSentence))
        {
            return firstSentence + ".";
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            return $"{ReadableAction(action)}: {status}.";
        }

        return ReadableAction(action);
    }

    private static string ReadableAction(string action)
    {
        return string.IsNullOrWhiteSpace(action) ? "The operation" : action.Trim();
    }

    /// <summary>
    /// Collapses runs of spaces and tabs into one space; line breaks are kept.
    /// </summary>
    private static string NormalizeWhitespace(string value)
    {
        return Regex.Replace(value.Trim(), @"[ \t]+", " ");
    }
}
