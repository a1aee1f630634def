/*
 * Checks what start-up builds from config.json. LDAPS on 636 gives an online LdapDirectoryContext
 * with write access. Plain LDAP on 389 is online but read-only. An unresolvable host stays
 * disconnected, and turning off UseLdapImplementation selects MockDirectoryContext. Other tests
 * cover reset of an unreadable config file with a one-time notice, and group lookup through
 * LdapDirectoryGroupService.
 */
using AdProvisioningTool.Core.Models;
using ADProvisioningTool.Services;
using Xunit;

namespace ADProvisioningTool.Tests;

public sealed class DirectoryConnectionTests : ProgramTest
{
    [Fact]
    public async Task StartConnectsOverLdapsWithWriteAccess()
    {
        WriteConfig();
        var (log, _) = await StartAsync();

        Assert.True(AppServiceFactory.IsDirectoryOnline);
        Assert.True(AppServiceFactory.HasLdapsWriteAccess);
        Assert.IsType<LdapDirectoryContext>(AppServiceFactory.DirectoryContext);
        // The security mode combines the transport and the write access into one value.
        Assert.Equal(DirectorySecurityMode.LdapsFullAccess, AppServiceFactory.DirectoryConnectionManager!.Current.SecurityMode);
        Assert.Equal(DomainFqdn, AppServiceFactory.ActiveDomainProfile!.DirectoryConnectionOptions.DomainFqdn);
        // Exactly one Success entry, so start-up logs the connection once.
        Assert.Single(log.Items, item => item.Action == "Directory Connected" && item.Status == "Success");
    }

    [Fact]
    public async Task PlainLdapConnectsWithoutWriteAccess()
    {
        WriteConfig(useLdaps: false, port: 389);
        await StartAsync();

        Assert.True(AppServiceFactory.IsDirectoryOnline);
        Assert.False(AppServiceFactory.HasLdapsWriteAccess);
        Assert.Equal(DirectorySecurityMode.LdapReadOnly, AppServiceFactory.DirectoryConnectionManager!.Current.SecurityMode);
    }

    [Fact]
    public async Task UnreachableDomainStaysDisconnectedAndLogsOneFailure()
    {
        // The .invalid top-level domain is reserved and never resolves, so the connection must
        // fail.
        WriteConfig(domain: "dc1.missing.invalid");
        var (log, _) = await StartAsync();
        // Even after this extra attempt following start-up, the log must hold a single failure
        // entry (checked below).
        var state = await AppServiceFactory.DirectoryConnectionManager!.TryConnectAsync();

        Assert.False(AppServiceFactory.IsDirectoryOnline);
        Assert.False(state.IsConnected);
        Assert.Equal(DirectorySecurityMode.Disconnected, state.SecurityMode);
        Assert.False(string.IsNullOrWhiteSpace(state.LastError));
        Assert.Single(log.Items, item => item.Action == "Directory Connection Failed");
    }

    [Fact]
    public async Task LdapImplementationOffUsesTheDisabledServices()
    {
        WriteConfig(useLdap: false);
        await StartAsync();

        Assert.IsType<MockDirectoryContext>(AppServiceFactory.DirectoryContext);
        Assert.False(AppServiceFactory.IsDirectoryOnline);
        Assert.False(AppServiceFactory.HasLdapsWriteAccess);
    }

    [Fact]
    public async Task UnreadableConfigurationIsResetAndReportedOnce()
    {
        Directory.CreateDirectory(RuntimeDataPaths.Root);
        // The JSON is cut off in the middle of a value.
        File.WriteAllText(RuntimeDataPaths.File("config.json"), "{ \"UseLdapImplementation\": ");

        var configuration = await new LocalAppConfigurationService().LoadAsync();

        // The recovered configuration uses the defaults, so the LDAP implementation is off.
        Assert.False(configuration.UseLdapImplementation);
        // The notice names the file and is consumed by the first take, so the second take returns
        // null.
        Assert.Contains("config.json", ConfigurationRecoveryNotice.TakePendingNotice());
        Assert.Null(ConfigurationRecoveryNotice.TakePendingNotice());
    }

    [Fact]
    public async Task GroupServiceResolvesAndSearchesGroups()
    {
        WriteConfig();
        await StartAsync();
        var groups = new LdapDirectoryGroupService((LdapDirectoryContext)AppServiceFactory.DirectoryContext!);

        // Surrounding spaces are trimmed and case is ignored. The result carries the directory's
        // own casing, "Sales".
        var sales = await groups.ResolveBySamAccountNameAsync(" sales ", CancellationToken.None);
        Assert.Equal("Sales", sales!.SamAccountName);
        Assert.Equal("CN=Sales,CN=Users,DC=corp,DC=test", sales.DistinguishedName);
        Assert.Null(await groups.ResolveBySamAccountNameAsync("No Such Group", CancellationToken.None));
        // A partial name such as "Sal" finds the group.
        Assert.Contains(await groups.SearchGroupsAsync("Sal", CancellationToken.None), group => group.SamAccountName == "Sales");
    }
}
