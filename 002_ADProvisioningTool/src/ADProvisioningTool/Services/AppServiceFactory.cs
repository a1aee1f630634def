using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.Services;

/// <summary>
/// Builds and holds the directory services the screens use. Initialize reads config.json, joins
/// the LDAP services when the LDAP implementation is on and a domain profile exists (the disabled
/// ones otherwise), and tries to connect once.
/// </summary>
public static class AppServiceFactory
{
    /// <summary>
    /// Raised after every initialization, so screens can read the new state.
    /// </summary>
    public static event Action? DirectoryServicesReinitialized;

    public static bool IsDirectoryOnline { get; private set; }

    /// <summary>
    /// True only for a connected LDAPS session, the one channel over which users can be created.
    /// </summary>
    public static bool HasLdapsWriteAccess { get; private set; }

    public static IDirectoryContext? DirectoryContext { get; private set; }

    public static IDirectoryConnectionManager? DirectoryConnectionManager { get; private set; }

    public static DomainProfile? ActiveDomainProfile { get; private set; }

    public static IUserProvisioningService UserProvisioningService { get; private set; } = null!;

    /// <summary>
    /// Every service that logs gets the given activity log, and every user creation goes through
    /// the licence check of the given licensing service.
    /// </summary>
    public static async Task InitializeAsync(
        IActivityLogService activityLogService,
        ILicensingService licensingService,
        CancellationToken ct = default)
    {
        var configurationService = new LocalAppConfigurationService();
        var configuration = await configurationService.LoadAsync(ct).ConfigureAwait(false);
        var profile = configurationService.GetActiveProfile(configuration);

        IDirectoryContext context;
        IDirectoryUserService userService;
        IDirectoryGroupService groupService;
        if (configuration.UseLdapImplementation && profile is not null)
        {
            var ldapContext = new LdapDirectoryContext(profile.DirectoryConnectionOptions);
            groupService = new LdapDirectoryGroupService(ldapContext);
            userService = new LdapDirectoryUserService(ldapContext, groupService, new DirectoryPreloadCache());
            context = ldapContext;
        }
        else
        {
            context = new MockDirectoryContext(profile!);
            groupService = new DisabledDirectoryGroupService();
            userService = new DisabledDirectoryUserService();
        }

        var connectionManager = new DirectoryConnectionManager(configurationService, context, activityLogService);
        var state = await connectionManager.TryConnectAsync(ct).ConfigureAwait(false);

        ActiveDomainProfile = profile;
        DirectoryContext = context;
        DirectoryConnectionManager = connectionManager;
        UserProvisioningService = new LicensedUserProvisioningService(
            new AdUserProvisioningService(userService, activityLogService, groupService),
            licensingService,
            activityLogService);
        IsDirectoryOnline = state.IsConnected;
        HasLdapsWriteAccess = state.IsConnected && state.SecurityMode == DirectorySecurityMode.LdapsFullAccess;
        DirectoryServicesReinitialized?.Invoke();
    }
}
