/*
 * Implements the OU service with no directory behind it: after checking for cancellation, both
 * root and child queries return an empty list, so any tree built from it has no nodes.
 */
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

public sealed class DisabledDirectoryOuService : IDirectoryOuService
{
    public Task<IReadOnlyList<DirectoryOuNode>> GetRootNodesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<DirectoryOuNode>>(Array.Empty<DirectoryOuNode>());
    }

    /// <summary>
    /// parentDn is ignored; every parent is reported as having no children.
    /// </summary>
    public Task<IReadOnlyList<DirectoryOuNode>> GetChildrenAsync(string parentDn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<DirectoryOuNode>>(Array.Empty<DirectoryOuNode>());
    }
}
