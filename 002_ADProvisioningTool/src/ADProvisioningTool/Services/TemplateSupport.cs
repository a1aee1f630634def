/*
 * Plain data holders for copying user templates between scopes and for reporting on a template
 * store: a conflict records a name clash between two scopes, a decision carries a chosen
 * resolution plus an apply-to-all flag, and the copy result keeps running counts.
 */
using System;
using System.Collections.Generic;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.Services;

public sealed class TemplateCopyConflictDecision
{
    public TemplateCopyConflictResolution Resolution { get; init; }
    public bool ApplyToAll { get; init; }
}

public sealed class TemplateCopyConflict
{
    public required string TemplateName { get; init; }
    public required TemplateScope SourceScope { get; init; }
    public required TemplateScope DestinationScope { get; init; }
}

public sealed class TemplateCopyResult
{
    public int CopiedCount { get; set; }
    public int SkippedCount { get; set; }
    public int ReplacedCount { get; set; }
    public int ConflictCount { get; set; }
    public int IncomingTemplateIdReassignedCount { get; set; }
    public bool Cancelled { get; set; }

    /// <summary>
    /// The get-only lists start empty, so callers append to them rather than replace them.
    /// </summary>
    public List<string> CopiedTemplateNames { get; } = new();
    public List<string> IdentityAdjustmentMessages { get; } = new();
}

public sealed class TemplateStoreInspectionResult
{
    public string Path { get; init; } = string.Empty;
    public bool Exists { get; init; }
    public bool IsValid { get; init; }
    public bool IsUnavailable { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset result still yields an enumerable, non-null list.
    /// </summary>
    public IReadOnlyList<UserTemplate> Templates { get; init; } = Array.Empty<UserTemplate>();
    public string? ErrorMessage { get; init; }
}
