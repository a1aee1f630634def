/*
 * Carries the outcome of one directory call: the success flag, error code and messages, the
 * affected distinguished name and created user SID, the failing attribute's name, value and
 * reason, a rollback flag, and per-item outcome lists. The Success and Failure factories fill the
 * fields that fit their case and leave the rest at their defaults.
 */
using System.Collections.Generic;
using AdProvisioningTool.Core.Models.Provisioning;

namespace AdProvisioningTool.Core.Models.Directory;

public sealed class DirectoryOperationResult
{
    public bool IsSuccess { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? DistinguishedName { get; set; }
    public string? CreatedUserSid { get; set; }
    public string DiagnosticMessage { get; set; } = string.Empty;
    public string? FailedAttributeName { get; set; }
    public string? FailedAttributeValue { get; set; }
    public string? FailedAttributeReason { get; set; }
    /// <summary>
    /// True when a failed create removed the partly created user again.
    /// </summary>
    public bool WasRolledBack { get; set; }
    /// <summary>
    /// Per-item outcomes the directory layer reports; empty unless it fills them.
    /// </summary>
    public List<ProvisioningItemOutcome> AttributeOutcomes { get; set; } = new();
    /// <summary>
    /// Starts empty, like AttributeOutcomes; neither factory below fills either list.
    /// </summary>
    public List<ProvisioningItemOutcome> GroupOutcomes { get; set; } = new();

    /// <summary>
    /// Sets only the success-side fields, so ErrorCode stays empty and the failed-attribute fields
    /// stay null; a null diagnostic becomes an empty string.
    /// </summary>
    public static DirectoryOperationResult Success(string message = "", string? distinguishedName = null, string? diagnosticMessage = null, string? userSid = null)
        => new()
        {
            IsSuccess = true,
            Message = message,
            DistinguishedName = distinguishedName,
            CreatedUserSid = userSid,
            DiagnosticMessage = diagnosticMessage ?? string.Empty
        };

    /// <summary>
    /// Turns a null error code, message or diagnostic into an empty string so readers need no null
    /// checks; CreatedUserSid stays null and WasRolledBack stays false.
    /// </summary>
    public static DirectoryOperationResult Failure(
        string errorCode,
        string message,
        string? distinguishedName = null,
        string? diagnosticMessage = null,
        string? attributeName = null,
        string? attributeValue = null,
        string? reason = null)
        => new()
        {
            IsSuccess = false,
            ErrorCode = errorCode ?? string.Empty,
            Message = message ?? string.Empty,
            DistinguishedName = distinguishedName,
            DiagnosticMessage = diagnosticMessage ?? string.Empty,
            FailedAttributeName = attributeName,
            FailedAttributeValue = attributeValue,
            FailedAttributeReason = reason
        };
}
