/*
 * Maps free-form activity status text onto four fixed levels: Success, Info, Warning and Error. An
 * explicit status is first matched case-insensitively against fixed synonym lists in order. Only
 * when it matches none are the action, summary and details searched, first for failure wording and
 * then for progress wording. Anything still unclassified becomes Warning.
 */
using System.Linq;

namespace ADProvisioningTool.Services;

public static class ActivityStatusMapper
{
    public const string Success = "Success";
    public const string Info = "Info";
    public const string Warning = "Warning";
    public const string Error = "Error";

    /// <summary>
    /// "Unknown" counts as Error, while cancelled, skipped and pending states count as Warning. In
    /// free text, failure words win over progress words: a blank status with "Retry requested after
    /// sync failed" yields Error. An empty or null status with no matching text yields Warning.
    /// </summary>
    public static string Normalize(string? status, string? action = null, string? summary = null, string? details = null)
    {
        var explicitStatus = status?.Trim() ?? string.Empty;
        // Null or blank parts are dropped before joining, so the search string holds only real
        // text.
        var combined = string.Join(" ", new[] { action, summary, details }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

        if (explicitStatus.Equals(Success, StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Succeeded", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Complete", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("OK", StringComparison.OrdinalIgnoreCase))
        {
            return Success;
        }

        if (explicitStatus.Equals(Warning, StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Warn", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Partial", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Skipped", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Canceled", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Pending", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Pending Sync", StringComparison.OrdinalIgnoreCase))
        {
            return Warning;
        }

        if (explicitStatus.Equals(Info, StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Information", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Informational", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Started", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Starting", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("In Progress", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Syncing", StringComparison.OrdinalIgnoreCase))
        {
            return Info;
        }

        if (explicitStatus.Equals(Error, StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Failed", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Failure", StringComparison.OrdinalIgnoreCase) ||
            explicitStatus.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return Error;
        }

        // Substring matching means words such as "errors" or "rejected by policy" also count, and
        // the search covers the action name as well as the messages.
        if (ContainsAny(combined, "failed", "failure", "error", "denied", "rejected", "could not"))
        {
            return Error;
        }

        if (ContainsAny(combined, "started", "starting", "in progress", "syncing", "retry requested"))
        {
            return Info;
        }

        // Unrecognized statuses, including blank ones with neutral text, default to Warning rather
        // than Success.
        return Warning;
    }

    private static bool ContainsAny(string value, params string[] candidates)
    {
        return candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));
    }
}
