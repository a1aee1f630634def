namespace AdProvisioningTool.Core.Models.Directory;

/// <summary>
/// ErrorCode is a free-form string here, unlike the enum on CreateUserResult.
/// </summary>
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

    public static DirectoryOperationResult Success(string message = "", string? distinguishedName = null, string? diagnosticMessage = null, string? createdUserSid = null)
        => new()
        {
            IsSuccess = true,
            Message = message,
            DistinguishedName = distinguishedName,
            CreatedUserSid = createdUserSid,
            DiagnosticMessage = diagnosticMessage ?? string.Empty
        };

    /// <summary>
    /// A null errorCode or message becomes empty; CreatedUserSid stays null on failure.
    /// </summary>
    public static DirectoryOperationResult Failure(
        string errorCode,
        string message,
        string? distinguishedName = null,
        string? diagnosticMessage = null,
        string? failedAttributeName = null,
        string? failedAttributeValue = null,
        string? failedAttributeReason = null)
        => new()
        {
            IsSuccess = false,
            ErrorCode = errorCode ?? string.Empty,
            Message = message ?? string.Empty,
            DistinguishedName = distinguishedName,
            DiagnosticMessage = diagnosticMessage ?? string.Empty,
            FailedAttributeName = failedAttributeName,
            FailedAttributeValue = failedAttributeValue,
            FailedAttributeReason = failedAttributeReason
        };
}
