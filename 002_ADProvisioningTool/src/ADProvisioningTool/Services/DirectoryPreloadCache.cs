/*
 * Keeps directory browsing data in memory: OU children by parent DN, user search results by
 * normalised query, users by DN, and a sorted, distinct list of group names. Every dictionary
 * access and group-list replacement happens under one lock. Entries are cloned both when stored
 * and when read, so callers never share node or user objects with the cache. Two readiness flags
 * report whether OU and group preloading has finished, and Clear empties everything and resets
 * both flags.
 */
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

public sealed class DirectoryPreloadCache
{
    private readonly object _sync = new();
    /// <summary>
    /// Keys are trimmed parent DNs compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, List<DirectoryOuNode>> _childrenByParentDn = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are already upper-cased by NormalizeLookupKey, so " smith " and "Smith" share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, List<DirectoryUserLookupResult>> _usersBySearchTerm = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by both SetUserSearchResults and SetUserByDistinguishedName; a later write for the
    /// same DN overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, DirectoryUserLookupResult> _usersByDistinguishedName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Outside Clear, the list is replaced as a whole instead of being changed in place, and it is
    /// always distinct and sorted.
    /// </summary>
    private List<string> _preloadedGroups = new();

    /// <summary>
    /// Changed only by SetOuCacheReady and Clear; storing OU children alone does not mark the cache
    /// ready.
    /// </summary>
    public bool IsOuCacheReady { get; private set; }
    /// <summary>
    /// Set true by SetGroups, and by MergeGroups when given at least one non-blank name.
    /// </summary>
    public bool IsGroupCacheReady { get; private set; }

    public void SetOuChildren(string parentDn, IEnumerable<DirectoryOuNode>? children)
    {
        var key = parentDn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Null children store an empty list, so a later lookup returns true with no children, a
        // cached "no children" distinct from a miss.
        var list = children?.Select(CloneOuNode).ToList() ?? new List<DirectoryOuNode>();
        lock (_sync)
        {
            _childrenByParentDn[key] = list;
        }
    }

    public bool TryGetOuChildren(string parentDn, out IReadOnlyList<DirectoryOuNode> children)
    {
        var key = parentDn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            children = Array.Empty<DirectoryOuNode>();
            return false;
        }

        lock (_sync)
        {
            if (_childrenByParentDn.TryGetValue(key, out var values))
            {
                // Returns fresh copies so callers can change the nodes without altering the cache.
                children = values.Select(CloneOuNode).ToList();
                return true;
            }
        }

        children = Array.Empty<DirectoryOuNode>();
        return false;
    }

    public void SetOuCacheReady(bool ready)
    {
        IsOuCacheReady = ready;
    }

    public void SetGroups(IEnumerable<string>? groups)
    {
        // Trims names, drops blanks, removes case-insensitive duplicates (the first one seen wins)
        // and sorts: [" Sales", "sales", ""] becomes ["Sales"]. Null input empties the list but
        // still marks it ready.
        var normalized = groups?.Select(g => g?.Trim() ?? string.Empty)
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
            .ToList()
            ?? new List<string>();

        lock (_sync)
        {
            _preloadedGroups = normalized;
            IsGroupCacheReady = true;
        }
    }

    public void MergeGroups(IEnumerable<string>? groups)
    {
        var incoming = groups?.Select(g => g?.Trim() ?? string.Empty)
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .ToList()
            ?? new List<string>();
        // An empty or all-blank merge leaves both the list and the ready flag unchanged.
        if (incoming.Count == 0)
        {
            return;
        }

        lock (_sync)
        {
            // Existing names come first in the concatenation, so on a case-insensitive duplicate
            // the spelling already stored is kept.
            _preloadedGroups = _preloadedGroups
                .Concat(incoming)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
                .ToList();
            IsGroupCacheReady = true;
        }
    }

    public IReadOnlyList<string> GetGroups()
    {
        lock (_sync)
        {
            // Returns a copy so the caller can enumerate it without holding the lock.
            return _preloadedGroups.ToList();
        }
    }

    public bool TryGetUserSearchResults(
        string query,
        out IReadOnlyList<DirectoryUserLookupResult> users)
    {
        var key = NormalizeLookupKey(query);
        if (string.IsNullOrWhiteSpace(key))
        {
            users = Array.Empty<DirectoryUserLookupResult>();
            return false;
        }

        lock (_sync)
        {
            if (_usersBySearchTerm.TryGetValue(key, out var values))
            {
                users = values.Select(CloneUserLookupResult).ToList();
                return true;
            }
        }

        users = Array.Empty<DirectoryUserLookupResult>();
        return false;
    }

    public void SetUserSearchResults(
        string query,
        IEnumerable<DirectoryUserLookupResult>? users)
    {
        var key = NormalizeLookupKey(query);
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Null users and users without a DN are dropped, so every stored entry can also be indexed
        // by DN below.
        var values = users?
            .Where(user => !string.IsNullOrWhiteSpace(user?.DistinguishedName))
            .Select(CloneUserLookupResult)
            .ToList() ?? new List<DirectoryUserLookupResult>();

        lock (_sync)
        {
            _usersBySearchTerm[key] = values;
            foreach (var user in values)
            {
                // Indexing each result by DN lets a later DN lookup be answered from an earlier
                // search.
                _usersByDistinguishedName[user.DistinguishedName] = CloneUserLookupResult(user);
            }
        }
    }

    public bool TryGetUserByDistinguishedName(string distinguishedName, out DirectoryUserLookupResult? user)
    {
        var key = distinguishedName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            user = null;
            return false;
        }

        lock (_sync)
        {
            if (_usersByDistinguishedName.TryGetValue(key, out var cached))
            {
                user = CloneUserLookupResult(cached);
                return true;
            }
        }

        user = null;
        return false;
    }

    public void SetUserByDistinguishedName(DirectoryUserLookupResult? user)
    {
        if (user is null || string.IsNullOrWhiteSpace(user.DistinguishedName))
        {
            return;
        }

        lock (_sync)
        {
            // Stored under the trimmed DN, matching the trimming done in
            // TryGetUserByDistinguishedName.
            _usersByDistinguishedName[user.DistinguishedName.Trim()] = CloneUserLookupResult(user);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _childrenByParentDn.Clear();
            _usersBySearchTerm.Clear();
            _usersByDistinguishedName.Clear();
            // Resetting both flags tells callers that preloading must run again.
            _preloadedGroups.Clear();
            IsOuCacheReady = false;
            IsGroupCacheReady = false;
        }
    }

    /// <summary>
    /// Copies the three properties into a new node, so the copy and the source can be changed
    /// independently.
    /// </summary>
    private static DirectoryOuNode CloneOuNode(DirectoryOuNode source)
    {
        return new DirectoryOuNode
        {
            DistinguishedName = source.DistinguishedName,
            Name = source.Name,
            HasChildren = source.HasChildren
        };
    }

    private static DirectoryUserLookupResult CloneUserLookupResult(DirectoryUserLookupResult source)
    {
        return new DirectoryUserLookupResult
        {
            DistinguishedName = source.DistinguishedName,
            DisplayName = source.DisplayName,
            SamAccountName = source.SamAccountName,
            GivenName = source.GivenName,
            Surname = source.Surname
        };
    }

    private static string NormalizeLookupKey(string? value)
    {
        // Null becomes an empty key, which every caller treats as "no lookup".
        return value?.Trim().ToUpperInvariant() ?? string.Empty;
    }
}
