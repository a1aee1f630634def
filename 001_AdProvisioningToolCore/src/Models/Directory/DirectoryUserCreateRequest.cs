using System;
using System.Collections.Generic;

namespace AdProvisioningTool.Core.Models.Directory;

/// <summary>
/// What the directory layer needs to create one user. AttributeBag holds the extra LDAP attributes
/// by name, ignoring case.
/// </summary>
public sealed class DirectoryUserCreateRequest
{
    public string SamAccountName { get; set; } = string.Empty;
    public string UserPrincipalName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string GivenName { get; set; } = string.Empty;
    public string Surname { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string OuDistinguishedName { get; set; } = string.Empty;
    public string? Password { get; set; }
    public bool PasswordNeverExpires { get; set; }
    public bool UserCannotChangePassword { get; set; }
    public bool MustChangePasswordAtNextLogon { get; set; }
    public List<string> MemberOfSamAccountNames { get; set; } = new();
    public Dictionary<string, string> AttributeBag { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
