/*
 * Implements the group service with no directory behind it: after checking for cancellation,
 * searches return an empty list and lookups by account name return null.
 */
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

public sealed class DisabledDirectoryGroupService : IDirectoryGroupService
{
    public Task<IReadOnlyList<DirectoryGroup>> SearchGroupsAsync(string? query, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<DirectoryGroup>>(Array.Empty<DirectoryGroup>());
    }

    /// <summary>
    /// Null means "not found", so callers must handle a missing group even for a valid name.
    /// </summary>
    public Task<DirectoryGroup?> ResolveBySamAccountNameAsync(string samAccountName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<DirectoryGroup?>(null);
    }
}
