/*
 * The three scopes a template can have: user, machine or custom.
 */
namespace AdProvisioningTool.Core.Models;

public enum TemplateScope
{
    User,
    Machine,
    Custom
}
