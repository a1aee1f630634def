/*
 * Where the template store configuration was read from, numbered zero to two.
 */
namespace ADProvisioningTool.Services;

public enum TemplateStoreConfigurationSource
{
    MachineWide = 0,
    UserOverride = 1,
    DefaultMachineWide = 2
}
