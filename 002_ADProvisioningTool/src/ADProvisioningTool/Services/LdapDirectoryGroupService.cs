/*
 * Searches LDAP for groups, either by name prefix or by exact sAMAccountName. Both public methods
 * trim the input and return an empty result for blank input without contacting the directory. Both
 * then use Search, which binds a new connection, runs a subtree search under BaseDn for
 * distinguishedName and sAMAccountName, and maps each entry to a DirectoryGroup.
 */
using System.DirectoryServices.Protocols;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

/// <summary>
/// Finds security and distribution groups under the configured base DN.
/// </summary>
public sealed class LdapDirectoryGroupService : IDirectoryGroupService
{
    private readonly LdapDirectoryContext _directoryContext;

    public LdapDirectoryGroupService(LdapDirectoryContext directoryContext)
    {
        _directoryContext = directoryContext;
    }

    /// <summary>
    /// Groups whose name or sAMAccountName starts with the query, at most 25, sorted by name.
    /// </summary>
    public Task<IReadOnlyList<DirectoryGroup>> SearchGroupsAsync(string query, CancellationToken ct)
    {
        var term = query?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(term))
        {
            return Task.FromResult<IReadOnlyList<DirectoryGroup>>(Array.Empty<DirectoryGroup>());
        }

        // The escaped term is followed by an unescaped *, which makes both the cn and
        // sAMAccountName clauses prefix matches.
        var escaped = LdapDirectoryUserService.EscapeFilterValue(term);
        // The limit of 25 is applied by the server through SizeLimit. Sorting by SamAccountName,
        // ignoring case, only orders what came back.
        return Task.Run(() => (IReadOnlyList<DirectoryGroup>)Search($"(&(objectClass=group)(|(cn={escaped}*)(sAMAccountName={escaped}*)))", 25)
            .OrderBy(group => group.SamAccountName, StringComparer.OrdinalIgnoreCase)
            .ToList(), ct);
    }

    /// <summary>
    /// Null when no group has that sAMAccountName; the result carries the directory's spelling.
    /// </summary>
    public Task<DirectoryGroup?> ResolveBySamAccountNameAsync(string samAccountName, CancellationToken ct)
    {
        var sam = samAccountName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sam))
        {
            return Task.FromResult<DirectoryGroup?>(null);
        }

        // Exact match with a size limit of 1; FirstOrDefault returns null when no entry comes
        // back.
        var filter = $"(&(objectClass=group)(sAMAccountName={LdapDirectoryUserService.EscapeFilterValue(sam)}))";
        return Task.Run(() => Search(filter, 1).FirstOrDefault(), ct);
    }

    private List<DirectoryGroup> Search(string filter, int sizeLimit)
    {
        // The connection is disposed when Search returns, so entries are copied into
        // DirectoryGroup objects by ToList first.
        using var connection = _directoryContext.CreateBoundConnection();
        var request = new SearchRequest(
            _directoryContext.ConnectionOptions.BaseDn,
            filter,
            SearchScope.Subtree,
            "distinguishedName",
            "sAMAccountName")
        {
            SizeLimit = sizeLimit
        };

        var response = (SearchResponse)connection.SendRequest(request);
        return response.Entries.Cast<SearchResultEntry>()
            .Select(entry => new DirectoryGroup
            {
                DistinguishedName = LdapDirectoryUserService.ReadSearchAttribute(entry, "distinguishedName"),
                SamAccountName = LdapDirectoryUserService.ReadSearchAttribute(entry, "sAMAccountName")
            })
            .ToList();
    }
}
