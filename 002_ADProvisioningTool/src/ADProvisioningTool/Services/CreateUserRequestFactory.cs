/*
 * Builds CreateUserRequest objects and fills their attribute bag from the form, template
 * attributes and raw key/value pairs. Create turns null strings into empty ones and a blank email
 * into null. It takes home folder settings from application-wide configuration rather than from
 * its arguments. The Apply methods differ in precedence: ApplyCanonicalTemplateAttribute never
 * replaces an existing key, while ApplyTemplateCustomAttributes and ApplyAttributeBagValues
 * overwrite. The order in which callers apply them therefore decides which value wins.
 */
using System.Collections.Generic;
using System.Linq;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;
using System.Collections.ObjectModel;

namespace ADProvisioningTool.Services;

public static class CreateUserRequestFactory
{
    public static CreateUserRequest Create(
        string samAccountName,
        string userPrincipalName,
        string displayName,
        string givenName,
        string surname,
        string? email,
        string ouDistinguishedName,
        string password,
        bool passwordNeverExpires,
        bool userCannotChangePassword,
        bool mustChangePasswordAtNextLogon,
        IEnumerable<string> memberOfSamAccountNames,
        HomeFolderProvisioningOptions? legacyTemplateHomeFolderProvisioning)
    {
        // Names and identifiers are not trimmed here; only Email is, and the password is stored
        // exactly as passed.
        var request = new CreateUserRequest
        {
            SamAccountName = samAccountName ?? string.Empty,
            UserPrincipalName = userPrincipalName ?? string.Empty,
            DisplayName = displayName ?? string.Empty,
            GivenName = givenName ?? string.Empty,
            Surname = surname ?? string.Empty,
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            OuDistinguishedName = ouDistinguishedName ?? string.Empty,
            Password = password,
            PasswordNeverExpires = passwordNeverExpires,
            UserCannotChangePassword = userCannotChangePassword,
            MustChangePasswordAtNextLogon = mustChangePasswordAtNextLogon,
            MemberOfSamAccountNames = memberOfSamAccountNames?.ToList() ?? []
        };

        // The global home folder settings are always applied. The template's own options, after
        // Clone, are kept apart in LegacyTemplateHomeFolderProvisioning.
        request.HomeFolderProvisioning = ResolveGlobalHomeFolderProvisioning();
        request.LegacyTemplateHomeFolderProvisioning = legacyTemplateHomeFolderProvisioning?.Clone();

        return request;
    }

    /// <summary>
    /// Resolves the admin-configured Home Folder defaults. Home Folder is not template or per-request state;
    /// it is application-wide configuration captured from <see cref="LocalAppSettings.GetHomeFolderProvisioningDefaults"/>.
    /// </summary>
    public static HomeFolderProvisioningOptions ResolveGlobalHomeFolderProvisioning()
    {
        return HomeFolderProvisioningOptionsNormalizer.Normalize(
            LocalAppSettings.GetHomeFolderProvisioningDefaults(), false);
    }

    /// <summary>
    /// Every text is trimmed, with null turned into empty. Email instead becomes null when blank,
    /// matching how Create treats it.
    /// </summary>
    public static TemplateSmartKeyResolver.Context CreateSmartKeyContext(
        string firstName,
        string lastName,
        string displayName,
        string username,
        string userPrincipalName,
        string? email)
    {
        return new TemplateSmartKeyResolver.Context(
            (firstName ?? string.Empty).Trim(),
            (lastName ?? string.Empty).Trim(),
            (displayName ?? string.Empty).Trim(),
            (username ?? string.Empty).Trim(),
            (userPrincipalName ?? string.Empty).Trim(),
            string.IsNullOrWhiteSpace(email) ? null : email.Trim());
    }

    public static void ApplyCanonicalTemplateAttribute(
        CreateUserRequest request,
        string ldapName,
        string rawValue,
        TemplateSmartKeyResolver.Context smartKeyContext)
    {
        // An existing key wins, so a value already in the bag is never replaced by the canonical
        // template value. The key is used untrimmed for both the check and the insert.
        if (request.AttributeBag.ContainsKey(ldapName))
        {
            return;
        }

        // Smart keys are resolved against the context before trimming; a value that resolves to
        // blank adds nothing.
        var resolvedValue = TemplateSmartKeyResolver.Resolve(rawValue, smartKeyContext).Trim();
        if (string.IsNullOrWhiteSpace(resolvedValue))
        {
            return;
        }

        request.AttributeBag[ldapName] = resolvedValue;
    }

    public static void ApplyTemplateCustomAttributes(
        CreateUserRequest request,
        IEnumerable<TemplateAttribute> attributes,
        TemplateSmartKeyResolver.Context smartKeyContext)
    {
        // A null attribute list counts as empty. Null entries, blank names and names that
        // TemplateAttributePolicy prohibits are skipped.
        foreach (var attribute in attributes ?? new ObservableCollection<TemplateAttribute>())
        {
            if (attribute is null || string.IsNullOrWhiteSpace(attribute.LdapName) || TemplateAttributePolicy.IsProhibited(attribute.LdapName))
            {
                continue;
            }

            var resolvedValue = TemplateSmartKeyResolver.Resolve(attribute.Value, smartKeyContext).Trim();
            if (string.IsNullOrWhiteSpace(resolvedValue))
            {
                continue;
            }

            // Unlike the canonical path, this overwrites an existing key, and it stores the
            // trimmed LDAP name.
            request.AttributeBag[attribute.LdapName.Trim()] = resolvedValue;
        }
    }

    public static void ApplyAttributeBagValues(
        CreateUserRequest request,
        IEnumerable<KeyValuePair<string, string>> values)
    {
        // Key and value are both trimmed, and pairs that are blank after trimming are skipped. A
        // later pair with the same key overwrites an earlier one.
        foreach (var pair in values)
        {
            var key = pair.Key?.Trim() ?? string.Empty;
            var value = pair.Value?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
            {
                request.AttributeBag[key] = value;
            }
        }
    }
}
