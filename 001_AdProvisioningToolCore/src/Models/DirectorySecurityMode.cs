/*
 * Connection security levels, from none, through read-only LDAP, to full-access LDAPS.
 */
namespace AdProvisioningTool.Core.Models;

public enum DirectorySecurityMode
{
    Disconnected,
    LdapReadOnly,
    LdapsFullAccess
}
