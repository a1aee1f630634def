/*
 * Holds one template attribute's label, LDAP name, optional value and optional home-folder
 * settings.
 */
namespace AdProvisioningTool.Core.Models;

public sealed class TemplateAttribute
{
    public string DisplayName { get; set; } = "";
    public string LdapName    { get; set; } = "";
    public string? Value      { get; set; }
    /// <summary>
    /// Whitespace-only values count as Unset.
    /// </summary>
    public string SetState    => string.IsNullOrWhiteSpace(Value) ? "Unset" : "Set";
    public HomeFolderProvisioningOptions? HomeFolderProvisioning { get; set; }
}
