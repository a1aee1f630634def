namespace AdProvisioningTool.Core.Models.Provisioning;

/// <summary>
/// The outcome of one requested attribute, account option or group: Status is Success, Warning or
/// Failure.
/// </summary>
public sealed class ProvisioningItemOutcome
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Message { get; set; }
}
