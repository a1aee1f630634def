using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace AdProvisioningTool.Core.Models;

/// <summary>
/// A reusable set of account settings for new users. Id starts as a fresh 32-character hex GUID and
/// is kept when the template is saved and read back.
/// </summary>
public sealed class UserTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? Name { get; set; }
    public string? FolderName { get; set; }

    /// <summary>
    /// The name, with the folder in front when the template sits in one.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(FolderName)
        ? Name?.Trim() ?? string.Empty
        : $"{FolderName.Trim()} / {Name?.Trim()}";

    public string? OuDistinguishedName { get; set; }
    public IList<string> Groups { get; set; } = new ObservableCollection<string>();
    public ObservableCollection<TemplateAttribute> CustomAttributes { get; set; } = new();
    public string? Mail { get; set; }
    public string? BusinessPhone { get; set; }
    public string? MobilePhone { get; set; }
    public string? IpPhone { get; set; }
    public bool MustChangePasswordAtNextLogon { get; set; }
    public bool UserCannotChangePassword { get; set; }
    public bool? PasswordNeverExpires { get; set; }
    public HomeFolderProvisioningOptions? HomeFolderProvisioning { get; set; }
}
