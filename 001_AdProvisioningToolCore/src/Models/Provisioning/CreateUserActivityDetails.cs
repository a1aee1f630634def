using System.Collections.Generic;

namespace AdProvisioningTool.Core.Models.Provisioning;

/// <summary>
/// The create-user record kept with an activity entry: who was requested, each item's outcome and
/// a message that is safe to show.
/// </summary>
public sealed class CreateUserActivityDetails
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SamAccountName { get; set; } = string.Empty;
    public string UserPrincipalName { get; set; } = string.Empty;
    public string OuDistinguishedName { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public List<ProvisioningItemOutcome> Attributes { get; set; } = new();
    public List<ProvisioningItemOutcome> Groups { get; set; } = new();
    public string OverallStatus { get; set; } = string.Empty;
    public string OutcomeTitle { get; set; } = string.Empty;
    public string OutcomeMessage { get; set; } = string.Empty;
}
