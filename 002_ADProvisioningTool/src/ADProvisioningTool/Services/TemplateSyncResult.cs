/*
 * An immutable description of one template sync attempt. Each factory sets the outcome and fills
 * only the count fields that fit it, raising any negative input to 0. Deferred marks an attempt
 * that is not final and carries no counts.
 */
namespace ADProvisioningTool.Services;

/// <summary>
/// A GUI-safe result for one template synchronization attempt.
/// </summary>
public sealed record TemplateSyncResult
{
    public TemplateSyncOverallOutcome OverallOutcome { get; init; }
    public int TotalTemplatesConsidered { get; init; }
    public int TemplatesSucceeded { get; init; }
    public int TemplatesSkipped { get; init; }
    public int TemplatesFailed { get; init; }
    public int SourcesProcessed { get; init; }
    /// <summary>
    /// Empty by default. Only the Error factory fills it, with at most one trimmed message.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Only Deferred is non-final. TemplateSyncOperationCoordinator skips recording for non-final
    /// results.
    /// </summary>
    public bool IsFinal => OverallOutcome != TemplateSyncOverallOutcome.Deferred;

    public static TemplateSyncResult Success(int count, int sourcesProcessed = 1)
    {
        return new TemplateSyncResult
        {
            OverallOutcome = TemplateSyncOverallOutcome.Success,
            TotalTemplatesConsidered = Math.Max(0, count),
            TemplatesSucceeded = Math.Max(0, count),
            SourcesProcessed = Math.Max(0, sourcesProcessed)
        };
    }

    /// <summary>
    /// Every considered template is counted as skipped.
    /// </summary>
    public static TemplateSyncResult NoChanges(int count, int sourcesProcessed = 1)
    {
        return new TemplateSyncResult
        {
            OverallOutcome = TemplateSyncOverallOutcome.NoChanges,
            TotalTemplatesConsidered = Math.Max(0, count),
            TemplatesSkipped = Math.Max(0, count),
            SourcesProcessed = Math.Max(0, sourcesProcessed)
        };
    }

    /// <summary>
    /// The total is the sum of the clamped parts. Example: (3, -1, 2) gives total 5, skipped 0 and
    /// failed 2.
    /// </summary>
    public static TemplateSyncResult Warning(int succeeded, int skipped, int failed, int sourcesProcessed = 1)
    {
        return new TemplateSyncResult
        {
            OverallOutcome = TemplateSyncOverallOutcome.Warning,
            TotalTemplatesConsidered = Math.Max(0, succeeded) + Math.Max(0, skipped) + Math.Max(0, failed),
            TemplatesSucceeded = Math.Max(0, succeeded),
            TemplatesSkipped = Math.Max(0, skipped),
            TemplatesFailed = Math.Max(0, failed),
            SourcesProcessed = Math.Max(0, sourcesProcessed)
        };
    }

    /// <summary>
    /// The count goes into both total and failed. A blank message leaves Errors empty, and "
    /// Access denied " becomes ["Access denied"].
    /// </summary>
    public static TemplateSyncResult Error(int count, string? userFacingError = null, int sourcesProcessed = 1)
    {
        return new TemplateSyncResult
        {
            OverallOutcome = TemplateSyncOverallOutcome.Error,
            TotalTemplatesConsidered = Math.Max(0, count),
            TemplatesFailed = Math.Max(0, count),
            SourcesProcessed = Math.Max(0, sourcesProcessed),
            Errors = string.IsNullOrWhiteSpace(userFacingError)
                ? Array.Empty<string>()
                : [userFacingError.Trim()]
        };
    }

    /// <summary>
    /// Every count, SourcesProcessed included, stays 0, unlike the other factories' default of 1
    /// source.
    /// </summary>
    public static TemplateSyncResult Deferred()
    {
        return new TemplateSyncResult
        {
            OverallOutcome = TemplateSyncOverallOutcome.Deferred
        };
    }
}
