/*
 * Holds one user's creation input: names, target OU, password, account flags, groups by
 * sAMAccountName, extra attributes and optional home-folder settings.
 */
using System;
using System.Collections.Generic;

namespace AdProvisioningTool.Core.Models.Provisioning;

/// <summary>
/// One user to create. MemberOfSamAccountNames and AttributeBag start empty, and AttributeBag
/// ignores the case of attribute names.
/// </summary>
public sealed class CreateUserRequest
{
    public string SamAccountName { get; set; } = string.Empty;
    public string UserPrincipalName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string GivenName { get; set; } = string.Empty;
    public string Surname { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string OuDistinguishedName { get; set; } = string.Empty;
    /// <summary>
    /// Unlike DirectoryUserCreateRequest.Password, this is never null and starts as an empty
    /// string.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public bool PasswordNeverExpires { get; set; }
    public bool UserCannotChangePassword { get; set; }
    public bool MustChangePasswordAtNextLogon { get; set; }
    public List<string> MemberOfSamAccountNames { get; set; } = new();
    public Dictionary<string, string> AttributeBag { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When this is null, HomeFolderProvisioningService.ProvisionAsync uses a new default options
    /// object before resolving the effective settings.
    /// </summary>
    public HomeFolderProvisioningOptions? HomeFolderProvisioning { get; set; }
    public HomeFolderProvisioningOptions? LegacyTemplateHomeFolderProvisioning { get; set; }
    public string? TemplateName { get; set; }
}
