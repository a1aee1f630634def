using System.DirectoryServices.Protocols;
using System.Text.Json;
using ADProvisioningTool.Services;
using Xunit;

// The program keeps its state in static services and machine-wide files, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADProvisioningTool.Tests;

/// <summary>
/// Gives each test its own per-user data folder (config.json, settings.json, templates.json and the
/// activity log), and starts the program's services the way App does.
/// </summary>
public abstract class ProgramTest : IDisposable
{
    protected const string DomainFqdn = "dc1.corp.test";
    protected const string BaseDn = "DC=corp,DC=test";
    protected const string OuDn = "OU=Provisioning,DC=corp,DC=test";

    protected ProgramTest()
    {
        DataRoot = Directory.CreateTempSubdirectory("adprovisioningtool-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
    }

    protected string DataRoot { get; }

    public virtual void Dispose() => Directory.Delete(DataRoot, recursive: true);

    /// <summary>
    /// Writes config.json as a user would, pointing the program at the test domain controller.
    /// </summary>
    protected static void WriteConfig(bool useLdap = true, string domain = DomainFqdn, bool useLdaps = true, int port = 636, string? sharedLicensePath = null)
    {
        Directory.CreateDirectory(RuntimeDataPaths.Root);
        File.WriteAllText(RuntimeDataPaths.File("config.json"), JsonSerializer.Serialize(new
        {
            UseLdapImplementation = useLdap,
            SharedLicensePath = sharedLicensePath,
            DomainProfiles = new[]
            {
                new { DisplayName = "Corp", DirectoryConnectionOptions = new { DomainFqdn = domain, BaseDn, UseLdaps = useLdaps, Port = port, ConnectTimeoutSeconds = 10 } }
            }
        }));
    }

    /// <summary>
    /// The start's order: activity log, licence refresh, then the directory services.
    /// </summary>
    protected static async Task<(ActivityLogService Log, LicensingService Licensing)> StartAsync()
    {
        var log = new ActivityLogService();
        var licensing = new LicensingService(new LocalAppConfigurationService());
        await licensing.RefreshAsync();
        await AppServiceFactory.InitializeAsync(log, licensing);
        return (log, licensing);
    }

    protected static SearchResultEntry? ReadEntry(string filter, params string[] attributes)
    {
        using var connection = ((LdapDirectoryContext)AppServiceFactory.DirectoryContext!).CreateBoundConnection();
        var response = (SearchResponse)connection.SendRequest(new SearchRequest(BaseDn, filter, SearchScope.Subtree, attributes));
        return response.Entries.Count == 0 ? null : response.Entries[0];
    }

    protected static string Attribute(SearchResultEntry entry, string name)
        => entry.Attributes.Contains(name) ? entry.Attributes[name][0]?.ToString() ?? string.Empty : string.Empty;

    protected static string NewUsername() => "t" + Guid.NewGuid().ToString("N")[..10];
}

/// <summary>
/// Sets the machine's trial file for one test and puts back what was there before, so a test never
/// leaves the real trial longer than it found it.
/// </summary>
public sealed class TrialFileScope : IDisposable
{
    private readonly byte[]? _original;

    public TrialFileScope(DateTimeOffset? firstRunUtc)
    {
        var path = LicensingDataPaths.TrialStateFile;
        _original = File.Exists(path) ? File.ReadAllBytes(path) : null;
        File.Delete(path);
        if (firstRunUtc is { } start)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new { MachineId = Environment.MachineName, FirstRunUtc = start, Version = "1" }));
        }
    }

    public void Dispose()
    {
        if (_original is null)
        {
            File.Delete(LicensingDataPaths.TrialStateFile);
        }
        else
        {
            File.WriteAllBytes(LicensingDataPaths.TrialStateFile, _original);
        }
    }
}
