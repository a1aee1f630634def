/*
 * Supplies an IDirectoryContext whose only state is connection options, taken from a domain
 * profile or passed in directly, with new default options filling in for any null.
 */
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

/// <summary>
/// Placeholder directory context that only carries connection options.
/// </summary>
public sealed class MockDirectoryContext : IDirectoryContext
{
    public DirectoryConnectionOptions ConnectionOptions { get; }

    public MockDirectoryContext(DomainProfile profile)
    {
        // A null profile and a profile without options both fall back to defaults.
        ConnectionOptions = profile?.DirectoryConnectionOptions
            ?? new DirectoryConnectionOptions();
    }

    public MockDirectoryContext(DirectoryConnectionOptions options)
    {
        ConnectionOptions = options ?? new DirectoryConnectionOptions();
    }
}
