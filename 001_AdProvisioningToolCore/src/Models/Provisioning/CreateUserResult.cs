/*
 * Outcome of a user provisioning request: a success flag, an error category, a message and, on
 * failure, which attribute and value were rejected and why.
 */
namespace AdProvisioningTool.Core.Models.Provisioning;

public sealed class CreateUserResult
{
    public bool IsSuccess { get; set; }
    public ProvisioningErrorCode ErrorCode { get; set; } = ProvisioningErrorCode.Unknown;
    public string Message { get; set; } = string.Empty;
    public string? FailedAttributeName { get; set; }
    public string? FailedAttributeValue { get; set; }
    public string? FailedAttributeReason { get; set; }

    /// <summary>
    /// A success still carries ErrorCode Unknown, so callers must test IsSuccess rather than the
    /// code to tell the two outcomes apart.
    /// </summary>
    public static CreateUserResult Success(string message = "")
        => new()
        {
            IsSuccess = true,
            ErrorCode = ProvisioningErrorCode.Unknown,
            Message = message
        };

    /// <summary>
    /// A null message becomes an empty string; the attribute details stay null unless they are
    /// passed in.
    /// </summary>
    public static CreateUserResult Failure(
        ProvisioningErrorCode errorCode,
        string message,
        string? failedAttributeName = null,
        string? failedAttributeValue = null,
        string? failedAttributeReason = null)
        => new()
        {
            IsSuccess = false,
            ErrorCode = errorCode,
            Message = message ?? string.Empty,
            FailedAttributeName = failedAttributeName,
            FailedAttributeValue = failedAttributeValue,
            FailedAttributeReason = failedAttributeReason
        };
}
