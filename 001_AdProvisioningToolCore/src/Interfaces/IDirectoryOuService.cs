/*
 * Contract for walking a tree of DirectoryOuNode items: fetch the root nodes first, then ask for
 * each node's children by passing the parent's distinguished name.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Models.Directory;

namespace AdProvisioningTool.Core.Interfaces;

public interface IDirectoryOuService
{
    Task<IReadOnlyList<DirectoryOuNode>> GetRootNodesAsync(CancellationToken ct);
    Task<IReadOnlyList<DirectoryOuNode>> GetChildrenAsync(string parentDn, CancellationToken ct);
}
