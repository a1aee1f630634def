/*
 * Lists the overall results of a template sync, with fixed numeric values.
 */
namespace ADProvisioningTool.Services;

public enum TemplateSyncOverallOutcome
{
    Success = 0,
    NoChanges = 1,
    Warning = 2,
    Error = 3,
    Deferred = 4,
}
