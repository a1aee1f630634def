/*
 * Turns a TemplateSyncResult into one "Template Sync" activity entry. The entry's status, short
 * message and details text come only from the outcome and counts, never from the result's Errors
 * list. Any outcome without its own arm, including Deferred, is logged as an error.
 */
using AdProvisioningTool.Core.Interfaces;

namespace ADProvisioningTool.Services;

/// <summary>Converts the final synchronization result into safe activity rows.</summary>
public static class TemplateSyncActivityWriter
{
    public static void Record(
        IActivityLogService activityLogService,
        string target,
        TemplateSyncResult result)
    {
        ArgumentNullException.ThrowIfNull(activityLogService);

        // For Success, a count of 1 gives "1 template synchronized successfully.", 3 gives "3
        // templates ...", and 0 falls back to the generic sentence.
        var (status, message, details) = result.OverallOutcome switch
        {
            TemplateSyncOverallOutcome.Success => (
                "Success",
                result.TemplatesSucceeded > 0
                    ? $"{result.TemplatesSucceeded} {Pluralize(result.TemplatesSucceeded, "template", "templates")} synchronized successfully."
                    : "Templates synchronized successfully.",
                "All configured templates were synchronized successfully."),
            TemplateSyncOverallOutcome.NoChanges => (
                "Info",
                "Template library is already up to date.",
                "No template changes were found."),
            TemplateSyncOverallOutcome.Warning => (
                "Warning",
                "Template synchronization completed with issues.",
                BuildWarningDetails(result)),
            _ => (
                "Error",
                "Template synchronization failed.",
                "The template library could not be synchronized. Check access to the configured template location and try again.")
        };

        // The details text is passed before the message in the argument order, and the last
        // argument is null.
        activityLogService.Add("Template Sync", target, status, details, message, null);
    }

    private static string BuildWarningDetails(TemplateSyncResult result)
    {
        // Counts appear only when both successes and failures exist. Example: 2 and 1 give "2
        // templates were synchronized successfully, but 1 template could not be synchronized."
        // Every other case gets the generic sentence.
        if (result.TemplatesSucceeded > 0 && result.TemplatesFailed > 0)
        {
            return $"{result.TemplatesSucceeded} {Pluralize(result.TemplatesSucceeded, "template was", "templates were")} synchronized successfully, " +
                   $"but {result.TemplatesFailed} {Pluralize(result.TemplatesFailed, "template", "templates")} could not be synchronized.";
        }

        return "The template library was synchronized, but one or more items need attention.";
    }

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads as plural.
    /// </summary>
    private static string Pluralize(int count, string singular, string plural)
    {
        return count == 1 ? singular : plural;
    }
}
