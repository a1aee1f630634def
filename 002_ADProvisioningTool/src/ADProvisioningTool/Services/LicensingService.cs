using System.Text.Json;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Licensing;
using AdProvisioningTool.Core.Security;

namespace ADProvisioningTool.Services;

/// <summary>
/// Works out whether protected actions are allowed: an installed licence file decides, then the
/// shared licence file named in the configuration, and without either the 30-day trial that starts
/// at the first run on this machine.
/// </summary>
public sealed class LicensingService : ILicensingService
{
    private const string ProductName = "ADUserPro";
    private const int TrialDays = 30;

    /// <summary>
    /// The public key licence signatures are checked against. This build carries a placeholder:
    /// the P-256 point whose X is the first value at or above SHA-256("AdProvisioningTool licence
    /// verification placeholder key") that lies on the curve. It was found by search, so no private
    /// key for it is known and no licence file verifies until the publisher's key is put here.
    /// </summary>
    private const string LicensePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEDazI31Z9DLP+7vJABGe+P63DWAnYLskUDRgnSFaqw12jils8ly/+rQwK+tCMo5M0bXyAH80GQ9gQ96dMCIgaw==";

    private readonly IAppConfigurationService _configurationService;

    public LicensingService(IAppConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    /// <summary>
    /// Blocks protected actions until the first refresh; a fresh RuntimeLicenseStatus would read as
    /// Licensed.
    /// </summary>
    public RuntimeLicenseStatus Current { get; private set; } = new()
    {
        State = LicenseRuntimeState.InvalidLicense,
        Message = "The license status has not been checked yet."
    };

    public async Task<RuntimeLicenseStatus> RefreshAsync(CancellationToken ct = default)
    {
        LicensingDataPaths.EnsureMachineDataMigrated();
        var configuration = await _configurationService.LoadAsync(ct).ConfigureAwait(false);
        var sharedPath = configuration.SharedLicensePath?.Trim() ?? string.Empty;
        var sharedStatus = string.IsNullOrWhiteSpace(sharedPath) ? "Not configured" : File.Exists(sharedPath) ? "Found" : "Not found";

        RuntimeLicenseStatus status;
        if (File.Exists(LicensingDataPaths.InstalledLicenseFile))
        {
            status = await EvaluateLicenseFileAsync(LicensingDataPaths.InstalledLicenseFile, ct).ConfigureAwait(false);
            status.LicenseSource = "Installed";
            status.LicenseSourcePath = LicensingDataPaths.InstalledLicenseFile;
        }
        else if (sharedStatus == "Found")
        {
            status = await EvaluateLicenseFileAsync(sharedPath, ct).ConfigureAwait(false);
            status.LicenseSource = "Shared";
            status.LicenseSourcePath = sharedPath;
        }
        else
        {
            status = EvaluateTrial();
            status.LicenseSource = "Trial";
            status.LicenseSourcePath = LicensingDataPaths.TrialStateFile;
        }

        status.SharedLicensePath = sharedPath;
        status.SharedLicensePathStatus = sharedStatus;
        Current = status;
        return status;
    }

    /// <summary>
    /// Checks the file without installing it; Current is left as it is.
    /// </summary>
    public async Task<RuntimeLicenseStatus> EvaluateLicenseFileAsync(string path, CancellationToken ct = default)
    {
        SignedLicenseFile? license;
        try
        {
            license = JsonSerializer.Deserialize<SignedLicenseFile>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return new RuntimeLicenseStatus { State = LicenseRuntimeState.InvalidLicense, Message = $"The license file could not be read: {ex.Message}" };
        }

        if (license?.Payload is null || !LicenseSignatureVerifier.Verify(license, LicensePublicKey))
        {
            return new RuntimeLicenseStatus { State = LicenseRuntimeState.InvalidLicense, Message = "The license file is not signed by the publisher or has been changed." };
        }

        if (license.Payload.Products?.Contains(ProductName, StringComparer.OrdinalIgnoreCase) != true)
        {
            return new RuntimeLicenseStatus { State = LicenseRuntimeState.ProductNotLicensed, License = license.Payload, Message = $"The license does not include {ProductName}." };
        }

        if (license.Payload.ExpiresUtc is { } expires && expires <= DateTimeOffset.UtcNow)
        {
            return new RuntimeLicenseStatus { State = LicenseRuntimeState.LicenseExpired, License = license.Payload, Message = $"The license expired on {expires:yyyy-MM-dd}." };
        }

        return new RuntimeLicenseStatus { State = LicenseRuntimeState.Licensed, License = license.Payload, Message = $"Licensed to {license.Payload.LicensedTo}." };
    }

    /// <summary>
    /// The trial file is written at the first run, keeping an earlier start from the legacy
    /// per-user trial file. A trial file that cannot be read ends the trial rather than starting a
    /// new one.
    /// </summary>
    private static RuntimeLicenseStatus EvaluateTrial()
    {
        TrialState trial;
        try
        {
            trial = ReadTrialState(LicensingDataPaths.TrialStateFile) ?? StartTrial();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new RuntimeLicenseStatus { State = LicenseRuntimeState.TrialExpired, TrialDaysRemaining = 0, Message = $"The trial record could not be read: {ex.Message}" };
        }

        var daysRemaining = Math.Clamp(TrialDays - (int)Math.Floor((DateTimeOffset.UtcNow - trial.FirstRunUtc).TotalDays), 0, TrialDays);
        return new RuntimeLicenseStatus
        {
            State = daysRemaining > 0 ? LicenseRuntimeState.TrialActive : LicenseRuntimeState.TrialExpired,
            Trial = trial,
            TrialDaysRemaining = daysRemaining,
            Message = daysRemaining > 0
                ? $"Trial: {daysRemaining} {(daysRemaining == 1 ? "day" : "days")} remaining."
                : "The 30-day trial has expired."
        };
    }

    private static TrialState StartTrial()
    {
        DateTimeOffset? legacyFirstRun = null;
        try
        {
            legacyFirstRun = ReadTrialState(LicensingDataPaths.LegacyPerUserTrialStateFile)?.FirstRunUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            StartupTrace.Write($"Legacy trial file skipped type={ex.GetType().Name} message='{ex.Message}'");
        }

        var trial = new TrialState
        {
            MachineId = Environment.MachineName,
            FirstRunUtc = legacyFirstRun is { } earlier && earlier != default ? earlier : DateTimeOffset.UtcNow
        };
        Directory.CreateDirectory(Path.GetDirectoryName(LicensingDataPaths.TrialStateFile)!);
        File.WriteAllText(LicensingDataPaths.TrialStateFile, JsonSerializer.Serialize(trial));
        return trial;
    }

    private static TrialState? ReadTrialState(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<TrialState>(File.ReadAllText(path)) : null;
}
