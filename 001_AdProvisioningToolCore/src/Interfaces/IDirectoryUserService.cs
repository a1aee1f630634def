/*
 * Contract for user operations against the directory. The existence check and the create call both
 * report through DirectoryOperationResult. A free-text search returns a read-only list. A lookup
 * by distinguished name may return null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Models.Directory;

namespace AdProvisioningTool.Core.Interfaces;

public interface IDirectoryUserService
{
    Task<DirectoryOperationResult> UserExistsBySamAccountNameAsync(string samAccountName, CancellationToken ct);

    Task<DirectoryOperationResult> CreateUserAsync(
        DirectoryUserCreateRequest request,
        CancellationToken ct);

    Task<IReadOnlyList<DirectoryUserLookupResult>> SearchUsersAsync(string query, CancellationToken ct);
    Task<DirectoryUserLookupResult?> ResolveUserByDistinguishedNameAsync(string distinguishedName, CancellationToken ct);
}
