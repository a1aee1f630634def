/*
 * Decides which LDAP attribute names a user template must not carry, and strips them from a
 * template. The prohibited set is every LDAP name from the optional user-creation field registry
 * plus the core identity and password attributes, compared case-insensitively.
 * RemoveProhibitedValues deletes matching custom attributes, clears four dedicated contact
 * properties, and returns a sorted list of the names it removed.
 */
using System.Collections.ObjectModel;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.Services;

public static class TemplateAttributePolicy
{
    private static readonly HashSet<string> CoreIdentityAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "givenName", "sn", "displayName", "sAMAccountName", "userPrincipalName",
        "unicodePwd", "userPassword", "password"
    };

    /// <summary>
    /// Built once when the type initializes, so the registry's contents at that moment fix the set
    /// for the rest of the process.
    /// </summary>
    private static readonly HashSet<string> ProhibitedAttributes = new(
        UserCreationOptionalFieldRegistry.All
            .Select(field => field.LdapAttributeName)
            .Concat(CoreIdentityAttributes),
        StringComparer.OrdinalIgnoreCase);

    public static IReadOnlySet<string> ProhibitedLdapNames => ProhibitedAttributes;

    public static bool IsProhibited(string? ldapName)
    {
        // The name is trimmed, so " SN " matches "sn". A null or blank name is never prohibited.
        return !string.IsNullOrWhiteSpace(ldapName) && ProhibitedAttributes.Contains(ldapName.Trim());
    }

    public static IReadOnlyList<string> RemoveProhibitedValues(UserTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null collection is replaced with an empty one, so the caller gets back a template with
        // a usable collection.
        template.CustomAttributes ??= new ObservableCollection<TemplateAttribute>();

        // Walks backwards so RemoveAt does not shift entries not yet visited. Null entries fail
        // IsProhibited and stay in place.
        for (int index = template.CustomAttributes.Count - 1; index >= 0; index--)
        {
            TemplateAttribute attribute = template.CustomAttributes[index];
            if (!IsProhibited(attribute?.LdapName))
            {
                continue;
            }

            // Names are stored trimmed in a case-insensitive set, so "Mail" and "mail" are
            // reported once.
            removed.Add(attribute!.LdapName.Trim());
            template.CustomAttributes.RemoveAt(index);
        }

        // These four properties are cleared whenever they hold text, no matter what the set
        // contains, and are reported under the fixed LDAP names given here.
        ClearCanonicalValue(template.Mail, "mail", value => template.Mail = value, removed);
        ClearCanonicalValue(template.BusinessPhone, "telephoneNumber", value => template.BusinessPhone = value, removed);
        ClearCanonicalValue(template.MobilePhone, "mobile", value => template.MobilePhone = value, removed);
        ClearCanonicalValue(template.IpPhone, "ipPhone", value => template.IpPhone = value, removed);

        // Example: removing mobile, then mail, returns ["mail", "mobile"].
        return removed.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void ClearCanonicalValue(
        string? currentValue,
        string ldapName,
        Action<string?> assign,
        ISet<string> removed)
    {
        // Blank values are left unchanged and are not reported as removed.
        if (string.IsNullOrWhiteSpace(currentValue))
        {
            return;
        }

        assign(null);
        removed.Add(ldapName);
    }
}
