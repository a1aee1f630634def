/*
 * Checks LicensingService's trial and license decisions. TrialFileScope replaces the machine-wide
 * trial file for one test and restores it afterwards. RefreshAsync starts or reads the 30-day
 * trial, and an older legacy per-user trial start takes precedence. An expired trial or an invalid
 * shared license blocks Create User before the directory is touched, and the log records the
 * block. A license file that does not parse counts as invalid.
 */
using System.Text.Json;
using AdProvisioningTool.Core.Models.Licensing;
using AdProvisioningTool.Core.Models.Provisioning;
using ADProvisioningTool.Services;
using Xunit;

namespace ADProvisioningTool.Tests;

public sealed class LicensingTests : ProgramTest
{
    [Fact]
    public async Task FirstRunStartsA30DayTrialAndWritesItsFile()
    {
        // Passing null removes the trial file, so this is a first run.
        using var trial = new TrialFileScope(null);
        var licensing = new LicensingService(new LocalAppConfigurationService());
        // Until RefreshAsync runs, the current status does not allow protected actions.
        Assert.False(licensing.Current.AllowsProtectedActions);

        var status = await licensing.RefreshAsync();

        Assert.Equal(LicenseRuntimeState.TrialActive, status.State);
        Assert.Equal(30, status.TrialDaysRemaining);
        Assert.Equal("Trial", status.LicenseSource);
        Assert.Equal("Not configured", status.SharedLicensePathStatus);
        // The FirstRunUtc in memory matches the one written to the trial file.
        Assert.Equal(status.Trial!.FirstRunUtc, JsonSerializer.Deserialize<TrialState>(File.ReadAllText(LicensingDataPaths.TrialStateFile))!.FirstRunUtc);
    }

    [Fact]
    public async Task TrialKeepsTheEarlierStartOfTheLegacyPerUserTrial()
    {
        using var trial = new TrialFileScope(null);
        // A legacy start 10 days ago leaves 30 - 10 = 20 days, and that earlier start replaces the
        // new machine trial.
        var legacyStart = DateTimeOffset.UtcNow.AddDays(-10);
        Directory.CreateDirectory(Path.GetDirectoryName(LicensingDataPaths.LegacyPerUserTrialStateFile)!);
        File.WriteAllText(LicensingDataPaths.LegacyPerUserTrialStateFile, JsonSerializer.Serialize(new TrialState { FirstRunUtc = legacyStart }));

        var status = await new LicensingService(new LocalAppConfigurationService()).RefreshAsync();

        Assert.Equal(20, status.TrialDaysRemaining);
        Assert.Equal(legacyStart, status.Trial!.FirstRunUtc);
    }

    [Fact]
    public async Task ExpiredTrialBlocksCreateUserBeforeTheDirectory()
    {
        // A start 31 days ago is past the 30-day window, so the remaining days clamp to 0.
        using var trial = new TrialFileScope(DateTimeOffset.UtcNow.AddDays(-31));
        WriteConfig();
        var (log, licensing) = await StartAsync();
        var username = NewUsername();

        var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(new CreateUserRequest
        {
            SamAccountName = username, UserPrincipalName = $"{username}@corp.test", GivenName = "Jo", Surname = "Ng", OuDistinguishedName = OuDn, Password = "Str0ng!Passw0rd#"
        });

        Assert.Equal(LicenseRuntimeState.TrialExpired, licensing.Current.State);
        Assert.Equal(0, licensing.Current.TrialDaysRemaining);
        Assert.Equal("'Create User' is unavailable because the 30-day trial has expired.", result.Message);
        Assert.StartsWith("Blocked by licensing. State=TrialExpired", log.Items.Single(item => item.Action == "Create User").Details);
        // No directory entry exists, so the block happened before the directory was used.
        Assert.Null(ReadEntry($"(sAMAccountName={username})", "cn"));
    }

    [Fact]
    public async Task SharedLicenseWithAMadeUpSignatureIsInvalidAndBlocksCreateUser()
    {
        var licensePath = Path.Combine(DataRoot, "license.json");
        File.WriteAllText(licensePath, JsonSerializer.Serialize(new SignedLicenseFile
        {
            Payload = new LicensePayload { LicenseId = "L-1", LicensedTo = "Corp", Products = ["ADUserPro"], IssuedUtc = DateTimeOffset.UtcNow },
            Signature = Convert.ToBase64String(new byte[64])
        }));
        // The LDAP implementation is off because the licensing check alone decides the outcome.
        WriteConfig(useLdap: false, sharedLicensePath: licensePath);
        var (_, licensing) = await StartAsync();

        var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(new CreateUserRequest { SamAccountName = "jdoe" });

        Assert.Equal(LicenseRuntimeState.InvalidLicense, licensing.Current.State);
        // The file was found but is invalid, so the source is still reported as Shared with its
        // path.
        Assert.Equal(("Shared", licensePath, "Found"), (licensing.Current.LicenseSource, licensing.Current.LicenseSourcePath, licensing.Current.SharedLicensePathStatus));
        Assert.Equal("'Create User' is unavailable because the installed license is invalid.", result.Message);
    }

    [Fact]
    public async Task LicenseFileThatDoesNotParseIsInvalid()
    {
        var licensePath = Path.Combine(DataRoot, "broken.json");
        // The JSON is truncated inside the Payload array.
        File.WriteAllText(licensePath, "{ \"Payload\": [");

        var status = await new LicensingService(new LocalAppConfigurationService()).EvaluateLicenseFileAsync(licensePath);

        Assert.Equal(LicenseRuntimeState.InvalidLicense, status.State);
        Assert.StartsWith("The license file could not be read", status.Message);
    }
}
