/*
 * Contract for finding directory groups: a free-text search that returns a read-only list, and a
 * lookup by sAMAccountName whose result may be null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Models.Directory;

namespace AdProvisioningTool.Core.Interfaces;

public interface IDirectoryGroupService
{
    Task<IReadOnlyList<DirectoryGroup>> SearchGroupsAsync(string query, CancellationToken ct);
    Task<DirectoryGroup?> ResolveBySamAccountNameAsync(string samAccountName, CancellationToken ct);
}
