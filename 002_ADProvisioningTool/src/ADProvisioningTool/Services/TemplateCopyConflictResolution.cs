/*
 * Choices for a template copy that collides with an existing template.
 */
namespace ADProvisioningTool.Services;

public enum TemplateCopyConflictResolution
{
    KeepBoth = 0,
    SkipExisting = 1,
    ReplaceExisting = 2,
    Cancel = 3
}
