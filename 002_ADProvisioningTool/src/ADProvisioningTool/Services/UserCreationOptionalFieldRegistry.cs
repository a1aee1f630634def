/*
 * Holds a fixed, ordered table of optional user-creation fields and maps user input onto it.
 * Selected keys are matched without regard to case, returned in the registry's own spelling and
 * order, and GetSelectedFields uses that result to pick the matching definitions. Clipboard or CSV
 * headers are matched against each field's column name and aliases once whitespace, underscores
 * and hyphens are removed. A separate set names LDAP attributes that callers can test against.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ADProvisioningTool.Services;

/// <summary>
/// Metadata for an optional user-creation field exposed through clipboard import.
/// </summary>
public sealed record UserCreationOptionalFieldDefinition(
    string Key,
    string DisplayLabel,
    string LdapAttributeName,
    string CsvColumnName,
    IReadOnlyList<string> CsvAliases,
    bool DefaultSelected,
    bool OmitWhenBlank,
    bool IncludeInGeneratedCsvWhenSelected);

/// <summary>
/// Registry that defines every optional user-creation clipboard/CSV field this build supports.
/// </summary>
public static class UserCreationOptionalFieldRegistry
{
    /// <summary>
    /// Declaration order here sets the order that NormalizeSelectedKeys sorts into and
    /// GetSelectedFields returns; only email is selected by default.
    /// </summary>
    private static readonly UserCreationOptionalFieldDefinition[] Fields =
    [
        new(
            "email",
            "Email",
            "mail",
            "Email",
            ["email", "mail"],
            DefaultSelected: true,
            OmitWhenBlank: true,
            IncludeInGeneratedCsvWhenSelected: true),
        new(
            "employee-id",
            "Employee ID",
            "employeeID",
            "EmployeeID",
            ["Employee ID", "employeeID"],
            DefaultSelected: false,
            OmitWhenBlank: true,
            IncludeInGeneratedCsvWhenSelected: true),
        new(
            "employee-number",
            "Employee Number",
            "employeeNumber",
            "EmployeeNumber",
            ["Employee Number", "employeeNumber"],
            DefaultSelected: false,
            OmitWhenBlank: true,
            IncludeInGeneratedCsvWhenSelected: true),
        new(
            "telephone-number",
            "Telephone Number",
            "telephoneNumber",
            "TelephoneNumber",
            ["Telephone Number", "Telephone", "Phone", "telephoneNumber"],
            DefaultSelected: false,
            OmitWhenBlank: true,
            IncludeInGeneratedCsvWhenSelected: true),
        new(
            "mobile-phone",
            "Mobile Phone",
            "mobile",
            "MobilePhone",
            ["Mobile Phone", "Mobile", "mobile"],
            DefaultSelected: false,
            OmitWhenBlank: true,
            IncludeInGeneratedCsvWhenSelected: true),
        new(
            "extension",
            "Extension",
            "ipPhone",
            "Extension",
            ["IpPhone", "IP Phone", "ipPhone"],
            DefaultSelected: false,
            OmitWhenBlank: true,
            IncludeInGeneratedCsvWhenSelected: true),
        new(
            "initials",
            "Initials",
            "initials",
            "Initials",
            ["initials"],
            DefaultSelected: false,
            OmitWhenBlank: true,
            IncludeInGeneratedCsvWhenSelected: true)
    ];

    /// <summary>
    /// The set ignores case, so "Department" and "department" both match in
    /// IsTemplateControlledOrExcludedAttribute.
    /// </summary>
    private static readonly HashSet<string> ExcludedTemplateControlledAttributes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "department",
            "title",
            "physicalDeliveryOfficeName",
            "company",
            "manager",
            "homeDrive",
            "homeDirectory",
            "proxyAddresses",
            "mailNickname",
            "targetAddress"
        };

    /// <summary>
    /// Hands out the backing array itself through a read-only interface, not a copy.
    /// </summary>
    public static IReadOnlyList<UserCreationOptionalFieldDefinition> All => Fields;

    /// <summary>
    /// This list is rebuilt on every access, and with the current table it holds only "email".
    /// </summary>
    public static IReadOnlyList<string> DefaultSelectedKeys =>
        Fields.Where(static definition => definition.DefaultSelected)
              .Select(static definition => definition.Key)
              .ToList();

    /// <summary>
    /// Filters Fields rather than mapping the keys, so results keep registry order and unknown keys
    /// drop out; a null argument falls back to the default selection.
    /// </summary>
    public static IReadOnlyList<UserCreationOptionalFieldDefinition> GetSelectedFields(IEnumerable<string> selectedKeys)
    {
        var normalizedKeys = NormalizeSelectedKeys(selectedKeys);
        return Fields.Where(field => normalizedKeys.Contains(field.Key)).ToList();
    }

    public static IReadOnlyList<string> NormalizeSelectedKeys(IEnumerable<string> selectedKeys)
    {
        // Null means no explicit choice, so the defaults apply, while an empty sequence yields an
        // empty list.
        if (selectedKeys == null)
            return DefaultSelectedKeys;

        // Matching is case-insensitive, so "EMAIL" is accepted and returned as the registry's key
        // after trimming; null entries become empty strings and are dropped here.
        var supportedKeys = Fields.Select(static field => field.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: [" Initials ", "EMAIL", "email", "bogus"] gives ["email", "initials"], with
        // duplicates removed and the keys sorted by their position in Fields.
        return selectedKeys
            .Select(static key => key?.Trim() ?? string.Empty)
            .Where(supportedKeys.Contains)
            .Select(key => supportedKeys.TryGetValue(key, out var registryKey) ? registryKey : key)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => Array.FindIndex(Fields, field => string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Returns null for a blank header or one that matches nothing; if several fields match, the
    /// first in table order wins.
    /// </summary>
    public static UserCreationOptionalFieldDefinition? FindByCsvHeader(string csvHeader)
    {
        string normalizedHeader = NormalizeCsvHeader(csvHeader);
        if (string.IsNullOrWhiteSpace(normalizedHeader))
            return null;

        // Both sides are normalized the same way, so "Employee_ID" and "employee-id" both match
        // the EmployeeID column of the employee-id field, ignoring case.
        return Fields.FirstOrDefault(field =>
            string.Equals(NormalizeCsvHeader(field.CsvColumnName), normalizedHeader, StringComparison.OrdinalIgnoreCase) ||
            field.CsvAliases.Any(alias => string.Equals(NormalizeCsvHeader(alias), normalizedHeader, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Trims the key before comparing, so " Email " counts; null matches nothing because every
    /// registry key is non-null.
    /// </summary>
    public static bool IsSupportedKey(string? key) =>
        Fields.Any(field => string.Equals(field.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks only the fixed excluded set and never consults Fields.
    /// </summary>
    public static bool IsTemplateControlledOrExcludedAttribute(string ldapAttributeName) =>
        ExcludedTemplateControlledAttributes.Contains(ldapAttributeName);

    /// <summary>
    /// Only trims the value and turns null into an empty string, whatever the definition; the
    /// result is never null despite the nullable return type.
    /// </summary>
    public static string? NormalizeValue(UserCreationOptionalFieldDefinition definition, string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Strips whitespace, underscores and hyphens anywhere in the text, so "IP Phone" becomes
    /// "IPPhone" and "ip_phone" becomes "ipphone".
    /// </summary>
    private static string NormalizeCsvHeader(string? value) =>
        new((value ?? string.Empty).Trim().Where(ch => !char.IsWhiteSpace(ch) && ch != '_' && ch != '-').ToArray());
}
