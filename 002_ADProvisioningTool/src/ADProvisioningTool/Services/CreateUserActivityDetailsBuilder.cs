/*
 * Turns a create-user request, plus the results of the create call and the optional directory
 * operation, into an activity record for display. Build copies the trimmed identity fields. It
 * then lists one outcome per requested attribute, account option and group, using a matching
 * directory outcome where there is one and otherwise deriving a status from the create result.
 * These item statuses roll up into an overall Success, Warning or Failure, and anything but
 * Success also gets a title and message. Directory text that ActivityMessageMapper flags as
 * technical is replaced with generic wording throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdProvisioningTool.Core.Models.Directory;
using AdProvisioningTool.Core.Models.Provisioning;
using System.Text.RegularExpressions;

namespace ADProvisioningTool.Services;

public static class CreateUserActivityDetailsBuilder
{
    /// <summary>
    /// Case-insensitive map from LDAP attribute names to display labels;
    /// ResolveFriendlyAttributeName checks it before the optional field registry and the camel-case
    /// split.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FriendlyAttributeNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["department"] = "Department",
            ["title"] = "Title",
            ["company"] = "Company",
            ["employeeID"] = "Employee ID",
            ["employeeNumber"] = "Employee Number",
            ["physicalDeliveryOfficeName"] = "Office",
            ["manager"] = "Manager",
            ["description"] = "Description",
            ["mail"] = "Email",
            ["telephoneNumber"] = "Telephone Number",
            ["mobile"] = "Mobile Phone",
            ["ipPhone"] = "Extension",
            ["streetAddress"] = "Street Address",
            ["l"] = "City",
            ["st"] = "State",
            ["postalCode"] = "Postal Code",
            ["co"] = "Country",
            ["homeDirectory"] = "Home Directory",
            ["homeDrive"] = "Home Drive",
            ["employeeType"] = "Employee Type",
            ["initials"] = "Initials"
        };

    /// <summary>
    /// A null directoryResult is allowed, and every item then takes its status from createResult
    /// alone.
    /// </summary>
    public static CreateUserActivityDetails Build(
        CreateUserRequest request,
        CreateUserResult createResult,
        DirectoryOperationResult? directoryResult)
    {
        var details = new CreateUserActivityDetails
        {
            FirstName = request.GivenName?.Trim() ?? string.Empty,
            LastName = request.Surname?.Trim() ?? string.Empty,
            DisplayName = request.DisplayName?.Trim() ?? string.Empty,
            SamAccountName = request.SamAccountName?.Trim() ?? string.Empty,
            UserPrincipalName = request.UserPrincipalName?.Trim() ?? string.Empty,
            OuDistinguishedName = request.OuDistinguishedName?.Trim() ?? string.Empty,
            TemplateName = string.IsNullOrWhiteSpace(request.TemplateName)
                ? "None"
                : request.TemplateName.Trim()
        };

        // Entries with a blank key or value are skipped, and the rest are sorted by display label
        // rather than LDAP name, so "l" (City) comes before "department" (Department).
        foreach (var attribute in request.AttributeBag
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => ResolveFriendlyAttributeName(pair.Key), StringComparer.OrdinalIgnoreCase))
        {
            details.Attributes.Add(ResolveAttributeOutcome(attribute.Key, attribute.Value, createResult, directoryResult));
        }

        // The bag's "mail" entry resolves to the label "Email", so request.Email is added only
        // when the bag gave no mail value; the bag's value wins.
        if (!string.IsNullOrWhiteSpace(request.Email) &&
            !details.Attributes.Any(item => item.Name.Equals("Email", StringComparison.OrdinalIgnoreCase)))
        {
            details.Attributes.Add(ResolveAttributeOutcome("mail", request.Email, createResult, directoryResult));
        }

        // Account options are appended after the sorted attribute list, so they always follow it
        // in Attributes.
        AddAccountOptionOutcomes(details, request, createResult, directoryResult);

        // Group names are trimmed and de-duplicated case-insensitively, so " Staff" and "staff"
        // produce a single outcome.
        foreach (var group in request.MemberOfSamAccountNames
            .Where(group => !string.IsNullOrWhiteSpace(group))
            .Select(group => group.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            details.Groups.Add(ResolveGroupOutcome(group, createResult, directoryResult));
        }

        // A successful directory operation still counts as a warning if its message mentions a
        // post-create warning. The same holds if any of its own attribute or group outcomes is
        // Warning or Failure, even when that outcome matched no requested item.
        var hasWarningOutcome = directoryResult?.IsSuccess == true
            && (directoryResult.Message.Contains("post-create warning", StringComparison.OrdinalIgnoreCase)
                || directoryResult.AttributeOutcomes.Concat(directoryResult.GroupOutcomes).Any(IsWarningOrFailure));

        // A failed create is always Failure whatever the item outcomes; otherwise any warning
        // signal turns Success into Warning.
        details.OverallStatus = createResult.IsSuccess
            ? hasWarningOutcome || details.Attributes.Concat(details.Groups).Any(IsWarningOrFailure)
                ? "Warning"
                : "Success"
            : "Failure";

        // Must run after OverallStatus is set, because the summary is skipped entirely for
        // Success.
        ApplyOutcomeSummary(details, request, createResult, directoryResult);

        return details;
    }

    /// <summary>
    /// Fills OutcomeTitle and OutcomeMessage only for Warning or Failure; a Success record keeps
    /// whatever values the details object already had.
    /// </summary>
    private static void ApplyOutcomeSummary(
        CreateUserActivityDetails details,
        CreateUserRequest request,
        CreateUserResult createResult,
        DirectoryOperationResult? directoryResult)
    {
        if (details.OverallStatus.Equals("Success", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A duplicate username is recognised from either the provisioning error code or the
        // directory error code string. It gets a fixed message that names the username when one
        // was given.
        if (!createResult.IsSuccess &&
            (createResult.ErrorCode == ProvisioningErrorCode.DuplicateUsername ||
             string.Equals(directoryResult?.ErrorCode, "DuplicateUsername", StringComparison.OrdinalIgnoreCase)))
        {
            var samAccountName = request.SamAccountName?.Trim();
            details.OutcomeTitle = "User creation failed";
            details.OutcomeMessage = string.IsNullOrWhiteSpace(samAccountName)
                ? "An account with this username already exists in Active Directory. No new user was created."
                : $"An account with the username {samAccountName} already exists in Active Directory. No new user was created.";
            return;
        }

        // Group problems take precedence over attribute problems for the fallback text; with
        // neither, null is passed and the mapper works from the results alone.
        var fallbackDetails = details.Groups.Any(IsWarningOrFailure)
            ? "One or more requested group memberships could not be applied."
            : details.Attributes.Any(IsWarningOrFailure)
                ? "One or more requested user settings could not be fully applied."
                : null;

        var mapped = ActivityMessageMapper.ForCreateUser(createResult, directoryResult, fallbackDetails);
        details.OutcomeTitle = createResult.IsSuccess
            ? "User created with warnings"
            : "User creation failed";

        // If the mapped text still holds a technical payload, a generic sentence is used instead,
        // worded for success or failure of the create.
        details.OutcomeMessage = ActivityMessageMapper.ContainsTechnicalPayload(mapped.Details)
            ? createResult.IsSuccess
                ? "The account was created, but one or more requested directory changes could not be completed."
                : "The account could not be created. Review the entered values and try again."
            : mapped.Details;
    }

    /// <summary>
    /// A directory outcome matches on either its LDAP name or its display label, so both naming
    /// styles from the directory layer line up with the request entry.
    /// </summary>
    private static ProvisioningItemOutcome ResolveAttributeOutcome(
        string ldapName,
        string value,
        CreateUserResult createResult,
        DirectoryOperationResult? directoryResult)
    {
        var friendlyName = ResolveFriendlyAttributeName(ldapName);
        var outcome = directoryResult?.AttributeOutcomes.FirstOrDefault(outcome =>
            outcome.Name.Equals(ldapName, StringComparison.OrdinalIgnoreCase) ||
            outcome.Name.Equals(friendlyName, StringComparison.OrdinalIgnoreCase));
        if (outcome is not null)
        {
            return CopyOutcome(friendlyName, ResolveFriendlyAttributeValue(ldapName, value), outcome);
        }

        // Without a matching outcome, the attribute is Failure if the directory reported it as the
        // failed attribute or the whole create failed; otherwise it is reported as applied.
        var fallbackStatus = string.Equals(directoryResult?.FailedAttributeName, ldapName, StringComparison.OrdinalIgnoreCase) || !createResult.IsSuccess
            ? "Failure"
            : "Success";
        return new ProvisioningItemOutcome
        {
            Name = friendlyName,
            Value = ResolveFriendlyAttributeValue(ldapName, value),
            Status = fallbackStatus,
            Message = fallbackStatus == "Success"
                ? "Applied successfully."
                : "The requested value could not be applied."
        };
    }

    /// <summary>
    /// Groups match directory outcomes by name, case-insensitively. The fallback status follows
    /// only the create result, and a group outcome carries no Value.
    /// </summary>
    private static ProvisioningItemOutcome ResolveGroupOutcome(
        string group,
        CreateUserResult createResult,
        DirectoryOperationResult? directoryResult)
    {
        var outcome = directoryResult?.GroupOutcomes.FirstOrDefault(outcome =>
            outcome.Name.Equals(group, StringComparison.OrdinalIgnoreCase));
        if (outcome is not null)
        {
            return CopyOutcome(group, string.Empty, outcome);
        }

        var fallbackStatus = createResult.IsSuccess
            ? "Success"
            : "Failure";
        return new ProvisioningItemOutcome
        {
            Name = group,
            Status = fallbackStatus,
            Message = fallbackStatus == "Success"
                ? "Group membership applied."
                : "Group membership was not applied."
        };
    }

    private static void AddAccountOptionOutcomes(
        CreateUserActivityDetails details,
        CreateUserRequest request,
        CreateUserResult createResult,
        DirectoryOperationResult? directoryResult)
    {
        AddAccountOption(details, "Password Never Expires", request.PasswordNeverExpires, createResult.IsSuccess, warning: false);
        AddAccountOption(details, "Must Change Password at Next Logon", request.MustChangePasswordAtNextLogon, createResult.IsSuccess, warning: false);

        // Only "User Cannot Change Password" can become Warning: it must be requested and the
        // directory step must succeed with a post-create warning message. The other two options
        // are Success or Failure by the create result alone.
        var cannotChangePasswordWarning = request.UserCannotChangePassword &&
            directoryResult?.IsSuccess == true &&
            directoryResult.Message.Contains("post-create warning", StringComparison.OrdinalIgnoreCase);
        AddAccountOption(details, "User Cannot Change Password", request.UserCannotChangePassword, createResult.IsSuccess, cannotChangePasswordWarning);
    }

    /// <summary>
    /// An option that was not requested adds no entry; a requested one always shows the value
    /// "Enabled".
    /// </summary>
    private static void AddAccountOption(
        CreateUserActivityDetails details,
        string name,
        bool requested,
        bool createSucceeded,
        bool warning)
    {
        if (!requested)
        {
            return;
        }

        var status = !createSucceeded
            ? "Failure"
            : warning
                ? "Warning"
                : "Success";
        details.Attributes.Add(new ProvisioningItemOutcome
        {
            Name = name,
            Value = "Enabled",
            Status = status,
            Message = status switch
            {
                "Success" => "Applied successfully.",
                "Warning" => "The requested account setting could not be fully applied.",
                _ => "The requested account setting was not applied."
            }
        });
    }

    /// <summary>
    /// Keeps the caller's name and value, falling back to the directory value only when the
    /// caller's is blank. The status is normalised, so unrecognised values read as Success.
    /// </summary>
    private static ProvisioningItemOutcome CopyOutcome(string name, string value, ProvisioningItemOutcome source)
    {
        return new ProvisioningItemOutcome
        {
            Name = name,
            Value = string.IsNullOrWhiteSpace(value) ? source.Value : value,
            Status = NormalizeOutcomeStatus(source.Status),
            Message = ActivityMessageMapper.ContainsTechnicalPayload(source.Message)
                ? "The requested operation could not be completed."
                : source.Message?.Trim() ?? string.Empty
        };
    }

    private static bool IsWarningOrFailure(ProvisioningItemOutcome outcome)
    {
        var status = NormalizeOutcomeStatus(outcome.Status);
        return status == "Warning" || status == "Failure";
    }

    /// <summary>
    /// Case-insensitive: "warning" becomes Warning, "failure" or "error" becomes Failure, and
    /// anything else, including null or empty, becomes Success.
    /// </summary>
    private static string NormalizeOutcomeStatus(string status)
    {
        if (status?.Equals("Warning", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "Warning";
        }

        if (status?.Equals("Failure", StringComparison.OrdinalIgnoreCase) == true ||
            status?.Equals("Error", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "Failure";
        }

        return "Success";
    }

    /// <summary>
    /// Resolution order is the static map, then the optional field registry's label for the LDAP
    /// name, then a split at each lower-to-upper case boundary, e.g. "extensionAttribute1" becomes
    /// "extension Attribute1".
    /// </summary>
    private static string ResolveFriendlyAttributeName(string ldapName)
    {
        var normalized = ldapName?.Trim() ?? string.Empty;
        if (FriendlyAttributeNames.TryGetValue(normalized, out var friendlyName))
        {
            return friendlyName;
        }

        var optionalField = UserCreationOptionalFieldRegistry.All.FirstOrDefault(field =>
            field.LdapAttributeName.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (optionalField is not null)
        {
            return optionalField.DisplayLabel;
        }

        return Regex.Replace(normalized, "([a-z])([A-Z])", "$1 $2");
    }

    /// <summary>
    /// Only a manager value that starts with "CN=" is shortened to its common name; every other
    /// value comes back just trimmed.
    /// </summary>
    private static string ResolveFriendlyAttributeValue(string ldapName, string value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        if (!ldapName.Equals("manager", StringComparison.OrdinalIgnoreCase) ||
            !trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var commaIndex = trimmed.IndexOf(',', StringComparison.Ordinal);
        // Commas escaped with a backslash belong to the name, so the search skips them. For
        // "CN=Smith\, John,OU=Staff", the comma at index 9 is escaped and the next one is at 15.
        // Substring(3, 12) then gives "Smith\, John", which is unescaped to "Smith, John".
        while (commaIndex > 0 && trimmed[commaIndex - 1] == '\\')
        {
            commaIndex = trimmed.IndexOf(',', commaIndex + 1);
        }

        // With no unescaped comma (index -1) or an empty name such as "CN=,OU=x" (index 3), the
        // value is returned unchanged.
        if (commaIndex <= 3)
        {
            return trimmed;
        }

        return trimmed.Substring(3, commaIndex - 3).Replace("\\,", ",", StringComparison.Ordinal);
    }
}
