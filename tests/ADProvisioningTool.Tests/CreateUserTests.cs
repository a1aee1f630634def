/*
 * Creates users against the test domain controller and checks the written entry. Each test writes
 * config.json and starts the services with StartAsync. It then builds a request with a random
 * username so runs never collide, and calls
 * AppServiceFactory.UserProvisioningService.CreateUserAsync. Results are read back with ReadEntry
 * and compared with the activity log. Hard failures set IsSuccess false with an ErrorCode. Partial
 * problems still succeed but add warning text to Message and log the entry as "Warning".
 */
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;
using ADProvisioningTool.Services;
using Xunit;

namespace ADProvisioningTool.Tests;

/// <summary>
/// User creation through the chain the start builds: licence check, provisioning rules, LDAP.
/// </summary>
public sealed class CreateUserTests : ProgramTest
{
    /// <summary>
    /// Email is upper-cased here so the test can check that the stored mail comes back lower case.
    /// InheritGlobalDefaults is false so saved home-folder settings cannot affect these tests.
    /// </summary>
    private static CreateUserRequest NewRequest(string username, string password = "Str0ng!Passw0rd#") => new()
    {
        SamAccountName = username,
        UserPrincipalName = $"{username}@corp.test",
        GivenName = "Jane",
        Surname = "Doe",
        DisplayName = $"Jane Doe {username}",
        Email = $"{username.ToUpperInvariant()}@corp.test",
        OuDistinguishedName = OuDn,
        Password = password,
        HomeFolderProvisioning = new HomeFolderProvisioningOptions { InheritGlobalDefaults = false }
    };

    [Fact]
    public async Task CreatesAnEnabledUserWithGroupsAttributesAndAWarningForTheMissingGroup()
    {
        WriteConfig();
        var (log, _) = await StartAsync();
        var username = NewUsername();
        var request = NewRequest(username);
        request.MustChangePasswordAtNextLogon = true;
        // One group exists and one does not. The missing group does not fail the creation; it
        // becomes a group warning in the message.
        request.MemberOfSamAccountNames = ["sales", "No Such Group"];
        request.AttributeBag["department"] = "Finance";
        // Setting "co" also yields c=DE and countryCode=276 on the entry (see the assertion
        // below), the ISO 3166 alpha-2 and numeric codes for that country.
        request.AttributeBag["co"] = "Germany";

        var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(request);

        Assert.True(result.IsSuccess, result.Message);
        Assert.Contains("Group warnings: No Such Group failed (Group not found)", result.Message);
        var user = ReadEntry($"(sAMAccountName={username})", "userAccountControl", "pwdLastSet", "memberOf", "department", "co", "c", "countryCode", "mail", "distinguishedName")!;
        Assert.Equal($"CN=Jane Doe {username},{OuDn}", Attribute(user, "distinguishedName"));
        // 512 is the normal, enabled account flag. pwdLastSet of 0 is how the directory records
        // MustChangePasswordAtNextLogon.
        Assert.Equal("512", Attribute(user, "userAccountControl"));
        Assert.Equal("0", Attribute(user, "pwdLastSet"));
        // "sales" resolves to the Sales group DN ignoring case. The missing group adds no memberOf
        // value.
        Assert.Equal("CN=Sales,CN=Users,DC=corp,DC=test", Attribute(user, "memberOf"));
        Assert.Equal(("Finance", "Germany", "DE", "276"), (Attribute(user, "department"), Attribute(user, "co"), Attribute(user, "c"), Attribute(user, "countryCode")));
        Assert.Equal($"{username}@corp.test", Attribute(user, "mail"));
        var entry = Assert.Single(log.Items, item => item.Action == "Create User");
        // Any warning turns the log status from Success to Warning.
        Assert.Equal("Warning", entry.Status);
    }

    [Fact]
    public async Task RefusesADuplicateUsernameAndIncompatibleOptions()
    {
        WriteConfig();
        await StartAsync();
        var username = NewUsername();
        // The first creation must succeed so that the second request meets an existing user.
        Assert.True((await AppServiceFactory.UserProvisioningService.CreateUserAsync(NewRequest(username))).IsSuccess);

        var duplicate = await AppServiceFactory.UserProvisioningService.CreateUserAsync(NewRequest(username));
        Assert.False(duplicate.IsSuccess);
        Assert.Equal(ProvisioningErrorCode.DuplicateUsername, duplicate.ErrorCode);
        Assert.Equal("A user with this username or DN already exists.", duplicate.Message);

        var other = NewUsername();
        var incompatible = NewRequest(other);
        incompatible.MustChangePasswordAtNextLogon = true;
        // Must-change and cannot-change together are contradictory. The request is refused as
        // ValidationFailed, and no entry is written, as the null read below confirms.
        incompatible.UserCannotChangePassword = true;
        var refused = await AppServiceFactory.UserProvisioningService.CreateUserAsync(incompatible);
        Assert.Equal(ProvisioningErrorCode.ValidationFailed, refused.ErrorCode);
        Assert.Null(ReadEntry($"(sAMAccountName={other})", "cn"));
    }

    [Fact]
    public async Task WeakPasswordLeavesTheAccountDisabledWithAWarning()
    {
        WriteConfig();
        var (log, _) = await StartAsync();
        var username = NewUsername();

        // "abc" fails the directory's password rules. The account is still created, but it stays
        // disabled with a warning.
        var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(NewRequest(username, "abc"));

        Assert.True(result.IsSuccess);
        Assert.Contains("the password could not be set", result.Message);
        // 514 is 512 with the disabled bit (2) added.
        Assert.Equal("514", Attribute(ReadEntry($"(sAMAccountName={username})", "userAccountControl")!, "userAccountControl"));
        Assert.Equal("Warning", log.Items.Single(item => item.Action == "Create User").Status);
    }

    [Fact]
    public async Task PlainLdapConnectionIsRefusedBeforeTheDirectory()
    {
        // Port 389 without LDAPS connects read-only, so creation is refused before any write.
        WriteConfig(useLdaps: false, port: 389);
        var (log, _) = await StartAsync();

        var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(NewRequest(NewUsername()));

        Assert.Equal("Connected via LDAP (non-secure). User creation requires LDAPS.", result.Message);
        // The logged details keep the raw ErrorCode text that the exporters later map away.
        Assert.Contains("ErrorCode=ValidationFailed", log.Items.Single(item => item.Action == "Create User").Details);
    }

    [Fact]
    public async Task OfflineDirectoryIsLoggedUnderTheNameTheMapperReads()
    {
        // With the LDAP implementation off the mock context is used, which reports
        // DirectoryNotConnected.
        WriteConfig(useLdap: false);
        var (log, _) = await StartAsync();

        var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(NewRequest(NewUsername()));

        Assert.Equal(ProvisioningErrorCode.DirectoryNotConnected, result.ErrorCode);
        var entry = ActivityMessageMapper.ToUserFacing(log.Items.Single(item => item.Action == "Create User"));
        Assert.Equal("Active Directory could not be reached.", entry.Summary);
    }

    [Fact]
    public async Task EnabledHomeFolderTurnsIntoAWarningWhenTheNewUsersSidCannotBeRead()
    {
        WriteConfig();
        // The saved global defaults turn home-folder provisioning on.
        LocalAppSettings.SaveHomeFolderProvisioningDefaults(new HomeFolderProvisioningOptions { EnableHomeFolderProvisioning = true });
        await StartAsync();
        var username = NewUsername();
        var request = NewRequest(username);
        // Default options replace the non-inheriting ones from NewRequest, so the saved global
        // setting applies.
        request.HomeFolderProvisioning = new HomeFolderProvisioningOptions();
        request.AttributeBag["homeDirectory"] = $@"\\files.corp.test\home\{username}";

        var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(request);

        Assert.True(result.IsSuccess);
        // The SID lookup fails, so the home-folder step becomes a warning instead of a failure,
        // and the user entry still exists.
        Assert.Contains("Home folder warning: account creation succeeded", result.Message);
        Assert.NotNull(ReadEntry($"(sAMAccountName={username})", "cn"));
    }
}
