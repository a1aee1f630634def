/*
 * Holds the outcome of resolving home folder defaults: the options to use, whether fallback
 * defaults were used, and details of the settings source, file and any error. Options is
 * CreateDefaults(false) unless it is set.
 */
namespace ADProvisioningTool.Services;

public sealed class HomeFolderProvisioningDefaultsResolution
{
    public AdProvisioningTool.Core.Models.HomeFolderProvisioningOptions Options { get; init; } =
        AdProvisioningTool.Core.Models.HomeFolderProvisioningOptionsNormalizer.CreateDefaults(false);

    public bool UsedFallbackDefaults { get; init; }

    public string SettingsPath { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string ErrorType { get; init; } = string.Empty;

    public string ErrorMessage { get; init; } = string.Empty;

    public bool? PersistedEnableHomeFolderProvisioning { get; init; }

    public int SettingsInstanceHash { get; init; }

    public System.DateTime? SettingsLastWriteUtc { get; init; }
}
