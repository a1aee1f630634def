/*
 * Creates, looks up and checks Active Directory user accounts over
 * System.DirectoryServices.Protocols, and turns expected directory errors into
 * DirectoryOperationResult values instead of exceptions. CreateUserAsync runs a fixed sequence,
 * mostly over one bound connection: check the OU, pick a free CN, add the account disabled with
 * normalized extra attributes, set the password, optionally force a change at next logon, enable
 * it, then apply the cannot-change-password ACL, add group memberships and read back the SID. A
 * failure before the add returns an error, a failure of the must-change or enable step deletes the
 * new account, and a failure in any later step only adds a warning. Searches and DN lookups check
 * an optional preload cache first and store what they fetch. Country values resolve through static
 * tables, two of them built from .NET region data.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;
using SearchScope = System.DirectoryServices.Protocols.SearchScope;
using SecurityMasks = System.DirectoryServices.Protocols.SecurityMasks;

namespace ADProvisioningTool.Services;

public sealed partial class LdapDirectoryUserService : IDirectoryUserService
{
    /// <summary>
    /// userAccountControl bits used when composing the account flags. 0x0200 | 0x0002 is 512 + 2 =
    /// 514, the value the add request writes so the account starts out disabled.
    /// </summary>
    private const int UfAccountDisable = 0x0002;
    private const int UfNormalAccount = 0x0200;
    private const int UfDontExpirePassword = 0x10000;
    /// <summary>
    /// Object type that the deny rules target. RemoveChangePasswordDenyRules also matches existing
    /// rules against this GUID.
    /// </summary>
    private static readonly Guid ChangePasswordExtendedRightGuid = new("ab721a53-1e2f-11d0-9819-00aa0040529b");
    /// <summary>
    /// A new instance is built on every access. Rules are matched with SecurityIdentifier.Equals,
    /// which compares the SID value, so separate instances still match.
    /// </summary>
    private static System.Security.Principal.SecurityIdentifier EveryoneSid =>
        new(System.Security.Principal.WellKnownSidType.WorldSid, null);
    private static System.Security.Principal.SecurityIdentifier SelfSid =>
        new(System.Security.Principal.WellKnownSidType.SelfSid, null);
    /// <summary>
    /// Static fields initialize in text order, and this one is declared before
    /// CountryDisplayByIso2. For that reason BuildCountryNameLookup builds its own display table
    /// rather than reading that field, which would still be null at this point.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CountryByName = BuildCountryNameLookup();
    private static readonly IReadOnlyDictionary<string, string> CountryDisplayByIso2 = BuildCountryDisplayLookup();
    /// <summary>
    /// Only these two-letter codes get a numeric countryCode. Other codes still resolve a display
    /// name and a c value, but countryCode stays unset unless the input was itself a number.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> CountryNumericByIso2 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["AU"] = 36,
        ["BR"] = 76,
        ["CA"] = 124,
        ["CH"] = 756,
        ["CN"] = 156,
        ["DE"] = 276,
        ["ES"] = 724,
        ["FR"] = 250,
        ["GB"] = 826,
        ["IE"] = 372,
        ["IN"] = 356,
        ["IT"] = 380,
        ["JP"] = 392,
        ["MX"] = 484,
        ["NL"] = 528,
        ["NZ"] = 554,
        ["SE"] = 752,
        ["SG"] = 702,
        ["US"] = 840,
        ["ZA"] = 710
    };
    /// <summary>
    /// Supplies the connection options and bound connections. Each operation opens its own
    /// connection through CreateBoundConnection and disposes it.
    /// </summary>
    private readonly LdapDirectoryContext _directoryContext;
    /// <summary>
    /// Optional. Without it ResolveGroupDn returns an empty string, so every requested group is
    /// reported as not found.
    /// </summary>
    private readonly IDirectoryGroupService? _directoryGroupService;
    /// <summary>
    /// Optional. When null, searches and DN lookups always go to the directory and nothing is
    /// stored.
    /// </summary>
    private readonly DirectoryPreloadCache? _preloadCache;

    /// <summary>
    /// Only stores its dependencies; no connection is opened until a method runs.
    /// </summary>
    public LdapDirectoryUserService(
        LdapDirectoryContext directoryContext,
        IDirectoryGroupService? directoryGroupService = null,
        DirectoryPreloadCache? preloadCache = null)
    {
        _directoryContext = directoryContext;
        _directoryGroupService = directoryGroupService;
        _preloadCache = preloadCache;
    }

    /// <summary>
    /// Success means the name is free: an existing match yields a Failure with code
    /// DuplicateUsername. An empty name or a missing base DN fails at once without a worker task.
    /// Inside the worker, every exception is reported as DirectoryQueryFailed, including bind
    /// errors and cancellation noticed there.
    /// </summary>
    public Task<DirectoryOperationResult> UserExistsBySamAccountNameAsync(string samAccountName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var sam = samAccountName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sam))
        {
            return Task.FromResult(DirectoryOperationResult.Failure("InvalidRequest", "sAMAccountName is required."));
        }

        var baseDn = _directoryContext.ConnectionOptions.BaseDn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(baseDn))
        {
            return Task.FromResult(DirectoryOperationResult.Failure("InvalidRequest", "Base DN is not configured."));
        }

        return Task.Run(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                using var connection = _directoryContext.CreateBoundConnection();

                // The value is escaped so characters such as * or ( are matched literally instead
                // of changing the filter.
                var escapedSam = EscapeFilterValue(sam);
                // Subtree search from the base DN. One entry is enough to prove the name is taken,
                // hence SizeLimit 1.
                var request = new SearchRequest(
                    baseDn,
                    $"(&(objectClass=user)(sAMAccountName={escapedSam}))",
                    SearchScope.Subtree,
                    "distinguishedName")
                {
                    SizeLimit = 1
                };

                var response = (SearchResponse)connection.SendRequest(request);
                if (response.Entries.Count > 0)
                {
                    return DirectoryOperationResult.Failure(
                        "DuplicateUsername",
                        "A user with this sAMAccountName already exists.");
                }

                return DirectoryOperationResult.Success("Username is available.");
            }
            catch (Exception ex)
            {
                return DirectoryOperationResult.Failure("DirectoryQueryFailed", ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Checks that need no directory access run first and return a completed task. Everything else
    /// runs on a worker thread. Order matters: the account is added disabled, so it never exists
    /// enabled without a password. Only TryEnableAccount clears the disable bit, and it runs after
    /// the password and must-change steps have succeeded.
    /// </summary>
    public Task<DirectoryOperationResult> CreateUserAsync(DirectoryUserCreateRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // A null request is treated as an empty one, so the required-field check below reports it
        // instead of throwing.
        var safeRequest = request ?? new DirectoryUserCreateRequest();
        var sam = safeRequest.SamAccountName?.Trim() ?? string.Empty;
        var upn = safeRequest.UserPrincipalName?.Trim() ?? string.Empty;
        var givenName = safeRequest.GivenName?.Trim() ?? string.Empty;
        var surname = safeRequest.Surname?.Trim() ?? string.Empty;
        var ouDn = safeRequest.OuDistinguishedName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(sam) ||
            string.IsNullOrWhiteSpace(upn) ||
            string.IsNullOrWhiteSpace(givenName) ||
            string.IsNullOrWhiteSpace(surname) ||
            string.IsNullOrWhiteSpace(ouDn))
        {
            return Task.FromResult(
                DirectoryOperationResult.Failure(
                    "InvalidRequest",
                    "Missing required fields for user creation (sAMAccountName, userPrincipalName, givenName, sn, OU DN)."));
        }

        // Checked before any connection is opened; TrySetPassword repeats the same check.
        if (!_directoryContext.ConnectionOptions.UseLdaps)
        {
            return Task.FromResult(DirectoryOperationResult.Failure(
                "LdapsRequired",
                "Connected via LDAP (non-secure). User creation requires LDAPS."));
        }

        var password = safeRequest.Password ?? string.Empty;
        if (string.IsNullOrWhiteSpace(password))
        {
            return Task.FromResult(DirectoryOperationResult.Failure(
                "PasswordRequired",
                "A password is required to complete user creation."));
        }

        // baseCn becomes displayName and the starting CN. Example: GivenName "Jane" and Surname
        // "Doe" with no DisplayName give "Jane Doe".
        var baseCn = string.IsNullOrWhiteSpace(safeRequest.DisplayName)
            ? $"{givenName} {surname}".Trim()
            : safeRequest.DisplayName.Trim();

        return Task.Run(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                using var connection = _directoryContext.CreateBoundConnection();

                // Runs before the CN search so that a missing or malformed OU yields InvalidOu or
                // InvalidDn, not a later add failure.
                var ouValidation = ValidateOuExists(connection, ouDn);
                if (!ouValidation.IsSuccess)
                {
                    return ouValidation;
                }

                // If "Jane Doe" is already taken in the OU, the CN becomes "Jane Doe (2)".
                // displayName keeps the unsuffixed baseCn.
                var uniqueCn = ResolveUniqueCommonName(connection, baseCn, ouDn);
                var escapedCn = EscapeDnComponent(uniqueCn);
                // Only the CN is escaped for DN syntax. ouDn is used as given, so it has to be a
                // valid, already escaped DN.
                var userDn = $"CN={escapedCn},{ouDn}";

                // userAccountControl 514 combines UfNormalAccount and UfAccountDisable: a normal
                // account that stays disabled until TryEnableAccount runs.
                var addRequest = new AddRequest(
                    userDn,
                    Array.Empty<DirectoryAttribute>())
                {
                    Attributes =
                    {
                        new DirectoryAttribute("objectClass", "user"),
                        new DirectoryAttribute("cn", uniqueCn),
                        new DirectoryAttribute("sAMAccountName", sam),
                        new DirectoryAttribute("userPrincipalName", upn),
                        new DirectoryAttribute("givenName", givenName),
                        new DirectoryAttribute("sn", surname),
                        new DirectoryAttribute("displayName", baseCn),
                        new DirectoryAttribute("name", uniqueCn),
                        new DirectoryAttribute("userAccountControl", "514")
                    }
                };

                if (safeRequest.AttributeBag is not null)
                {
                    // Normalization renames aliases, folds the country fields together and drops
                    // core names and empty values. A repeated key keeps only its last value, so
                    // each attribute appears at most once in the add request.
                    var normalizedAttributes = NormalizeAttributeBag(safeRequest.AttributeBag);
                    foreach (var attribute in normalizedAttributes)
                    {
                        var key = attribute.Key?.Trim() ?? string.Empty;
                        var value = attribute.Value?.Trim() ?? string.Empty;

                        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }

                        // Avoid overriding core attributes already set above.
                        if (IsCoreAttribute(key))
                        {
                            continue;
                        }

                        addRequest.Attributes.Add(new DirectoryAttribute(key, value));
                    }
                }

                // Only attribute constraint violations become results here. Other directory errors
                // propagate to the catch blocks at the end of this method and are mapped there.
                var addResult = TryAddUser(connection, addRequest, userDn);
                if (!addResult.IsSuccess)
                {
                    return addResult;
                }

                // TrySetPassword sends the modify over its own connection, not over this one.
                var passwordResult = TrySetPassword(userDn, password, safeRequest);
                if (!passwordResult.IsSuccess)
                {
                    // A password failure comes back as a success that describes the problem. The
                    // account stays in the directory, still disabled, and is not rolled back.
                    return BuildPostCreatePasswordFailureResult(connection, userDn, passwordResult);
                }

                if (safeRequest.MustChangePasswordAtNextLogon)
                {
                    var setMustChangeResult = TrySetMustChangePasswordAtNextLogon(connection, userDn);
                    if (!setMustChangeResult.IsSuccess)
                    {
                        // From this step on, a failure deletes the new account, because it exists
                        // but its setup is incomplete.
                        return RollbackIfNeeded(connection, userDn, setMustChangeResult);
                    }
                }

                var enableResult = TryEnableAccount(connection, userDn, safeRequest);
                if (!enableResult.IsSuccess)
                {
                    return RollbackIfNeeded(connection, userDn, enableResult);
                }

                string? restrictionWarning = null;
                string? restrictionDiagnostic = null;
                // This restriction is best effort. If it fails, the account stays enabled and the
                // success result only carries a warning and the diagnostic text.
                if (safeRequest.UserCannotChangePassword)
                {
                    var restrictionResult = TrySetUserCannotChangePassword(userDn);
                    if (!restrictionResult.IsSuccess)
                    {
                        restrictionWarning = restrictionResult.Message;
                        restrictionDiagnostic = restrictionResult.DiagnosticMessage;
                    }
                }

                // Group failures never fail creation; each one becomes a warning string. The SID
                // read is also best effort and may return null.
                var groupWarnings = AddUserToGroups(connection, userDn, safeRequest.MemberOfSamAccountNames, ct);
                var userSid = TryReadUserSid(connection, userDn);

                // The parts are joined with ". ", for example "User created: CN=Jane Doe,OU=Staff.
                // Group warnings: Sales failed (Group not found)".
                var parts = new List<string> { $"User created: {userDn}" };
                if (!string.IsNullOrWhiteSpace(restrictionWarning))
                {
                    parts.Add($"Post-create warning: {restrictionWarning}");
                }

                if (groupWarnings.Count > 0)
                {
                    parts.Add($"Group warnings: {string.Join("; ", groupWarnings)}");
                }

                return DirectoryOperationResult.Success(
                    string.Join(". ", parts),
                    userDn,
                    diagnosticMessage: restrictionDiagnostic,
                    userSid: userSid);
            }
            catch (DirectoryOperationException dex)
            {
                // Reached for failures the helpers do not map, chiefly those of the add itself.
                // MapDirectoryFailure words its messages for the create step.
                return MapDirectoryFailure(dex);
            }
            catch (LdapException lex)
            {
                return MapLdapFailure(lex);
            }
            catch (Exception ex)
            {
                return DirectoryOperationResult.Failure("DirectoryCreateFailed", ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Prefix search over displayName, sAMAccountName, givenName or sn, limited to person users
    /// under the base DN. An empty term or a missing base DN returns an empty list without touching
    /// the cache or the directory. Directory errors are not caught here, so they fault the returned
    /// task.
    /// </summary>
    public Task<IReadOnlyList<DirectoryUserLookupResult>> SearchUsersAsync(string query, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var baseDn = _directoryContext.ConnectionOptions.BaseDn?.Trim() ?? string.Empty;
        var term = query?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(baseDn) || string.IsNullOrWhiteSpace(term))
        {
            return Task.FromResult<IReadOnlyList<DirectoryUserLookupResult>>(Array.Empty<DirectoryUserLookupResult>());
        }

        // A cache hit returns the stored list without a directory round trip. The cache key is the
        // trimmed term.
        if (_preloadCache?.TryGetUserSearchResults(term, out var cached) == true)
        {
            return Task.FromResult(cached);
        }

        return Task.Run(() =>
        {
            using var connection = _directoryContext.CreateBoundConnection();
            // Escaping keeps user input literal. The trailing * in each clause is added after
            // escaping, so it stays a wildcard: the term "jo" matches "John" and "joe.smith".
            var escaped = EscapeFilterValue(term);
            // SizeLimit caps the server reply at 25 entries before the filtering and sorting
            // below.
            var request = new SearchRequest(
                baseDn,
                $"(&(objectCategory=person)(objectClass=user)(|(displayName={escaped}*)(sAMAccountName={escaped}*)(givenName={escaped}*)(sn={escaped}*)))",
                SearchScope.Subtree,
                "distinguishedName",
                "displayName",
                "sAMAccountName",
                "givenName",
                "sn")
            {
                SizeLimit = 25
            };

            var response = (SearchResponse)connection.SendRequest(request);
            // Entries without a distinguishedName are dropped. The rest are sorted by display
            // name, then by sAMAccountName for ties or empty names, both ignoring case.
            var results = response.Entries.Cast<SearchResultEntry>()
                .Select(MapUserLookupResult)
                .Where(user => !string.IsNullOrWhiteSpace(user.DistinguishedName))
                .OrderBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(user => user.SamAccountName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The list is handed to the cache whether or not it is empty, under the same trimmed
            // term used for the lookup.
            _preloadCache?.SetUserSearchResults(term, results);
            return (IReadOnlyList<DirectoryUserLookupResult>)results;
        }, ct);
    }

    /// <summary>
    /// Reads the given DN at base scope with an objectClass=* filter, so any object found at that
    /// DN is mapped, not only users. A blank DN gives null, a cache hit skips the directory, and an
    /// empty reply gives null. The result is handed to the cache even when it is null. Directory
    /// errors are not caught here.
    /// </summary>
    public Task<DirectoryUserLookupResult?> ResolveUserByDistinguishedNameAsync(string distinguishedName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var dn = distinguishedName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(dn))
        {
            return Task.FromResult<DirectoryUserLookupResult?>(null);
        }

        if (_preloadCache?.TryGetUserByDistinguishedName(dn, out var cached) == true)
        {
            return Task.FromResult(cached);
        }

        return Task.Run(() =>
        {
            using var connection = _directoryContext.CreateBoundConnection();
            var request = new SearchRequest(
                dn,
                "(objectClass=*)",
                SearchScope.Base,
                "distinguishedName",
                "displayName",
                "sAMAccountName",
                "givenName",
                "sn");

            var response = (SearchResponse)connection.SendRequest(request);
            var resolved = response.Entries.Count == 0
                ? null
                : MapUserLookupResult(response.Entries[0]);

            _preloadCache?.SetUserByDistinguishedName(resolved);
            return resolved;
        }, ct);
    }

    /// <summary>
    /// Reads the OU entry itself at base scope. Under LDAP, a search whose base does not exist
    /// fails with a result code rather than returning no entries. Both exception branches therefore
    /// translate the same cases: NoSuchObject or 32 to InvalidOu, and InvalidDNSyntax or 34 to
    /// InvalidDn.
    /// </summary>
    private static DirectoryOperationResult ValidateOuExists(LdapConnection connection, string ouDn)
    {
        try
        {
            var request = new SearchRequest(
                ouDn,
                "(objectClass=*)",
                SearchScope.Base,
                "distinguishedName")
            {
                SizeLimit = 1
            };

            var response = (SearchResponse)connection.SendRequest(request);
            return response.Entries.Count > 0
                ? DirectoryOperationResult.Success("OU validated.")
                : DirectoryOperationResult.Failure("InvalidOu", "The selected OU does not exist.");
        }
        catch (DirectoryOperationException dex)
        {
            return dex.Response?.ResultCode switch
            {
                ResultCode.NoSuchObject => DirectoryOperationResult.Failure(
                    "InvalidOu",
                    "The selected OU does not exist."),
                ResultCode.InvalidDNSyntax => DirectoryOperationResult.Failure(
                    "InvalidDn",
                    "The selected OU DN is invalid."),
                _ => DirectoryOperationResult.Failure("DirectoryQueryFailed", dex.Message)
            };
        }
        catch (LdapException lex)
        {
            // Raw LdapException codes mirror the ResultCode cases above. 49 is reported as an
            // authentication failure, and any other code keeps the exception message.
            return lex.ErrorCode switch
            {
                32 => DirectoryOperationResult.Failure("InvalidOu", "The selected OU does not exist."),
                34 => DirectoryOperationResult.Failure("InvalidDn", "The selected OU DN is invalid."),
                49 => DirectoryOperationResult.Failure("InvalidCredentials", "Directory authentication failed while validating OU access."),
                _ => DirectoryOperationResult.Failure("DirectoryQueryFailed", lex.Message)
            };
        }
    }

    /// <summary>
    /// Escapes the five characters that are special in LDAP filter values into \xx hex form. The
    /// backslash must be replaced first; otherwise the backslashes just inserted would be escaped
    /// again. Example: "a*(b)" becomes "a\2a\28b\29". Null or empty input returns an empty string.
    /// </summary>
    internal static string EscapeFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\\", "\\5c", StringComparison.Ordinal)
            .Replace("*", "\\2a", StringComparison.Ordinal)
            .Replace("(", "\\28", StringComparison.Ordinal)
            .Replace(")", "\\29", StringComparison.Ordinal)
            .Replace("\0", "\\00", StringComparison.Ordinal);
    }

    /// <summary>
    /// Backslash-escapes the DN special characters in a single RDN value, then escapes a leading
    /// space, a trailing space and a leading #. The backslash goes first for the same reason as in
    /// EscapeFilterValue. Example: "#Smith, J " becomes "\#Smith\, J\ ".
    /// </summary>
    private static string EscapeDnComponent(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var escaped = value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace(",", "\\,", StringComparison.Ordinal)
            .Replace("+", "\\+", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("<", "\\<", StringComparison.Ordinal)
            .Replace(">", "\\>", StringComparison.Ordinal)
            .Replace(";", "\\;", StringComparison.Ordinal)
            .Replace("=", "\\=", StringComparison.Ordinal);

        if (escaped.StartsWith(" ", StringComparison.Ordinal))
        {
            escaped = "\\" + escaped;
        }

        if (escaped.EndsWith(" ", StringComparison.Ordinal))
        {
            escaped = escaped[..^1] + "\\ ";
        }

        if (escaped.StartsWith("#", StringComparison.Ordinal))
        {
            escaped = "\\" + escaped;
        }

        return escaped;
    }

    /// <summary>
    /// Names the attributes that CreateUserAsync sets itself or that the attribute bag may not
    /// supply. The comparison ignores case, so "CN" or "UserAccountControl" is blocked too.
    /// </summary>
    private static bool IsCoreAttribute(string attributeName)
    {
        return attributeName.Equals("objectClass", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("cn", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("sAMAccountName", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("userPrincipalName", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("givenName", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("sn", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("displayName", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("name", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase) ||
               attributeName.Equals("userAccountControl", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each pair is trimmed, renamed through CanonicalizeAttributeName, and dropped if blank or
    /// core. The three country attributes feed MergeCountry instead of being copied, and the merged
    /// result is written once after the loop, so a bag holding only c=us still gets co, c and
    /// countryCode. Other values go through NormalizeAttributeValue. The case-insensitive
    /// dictionary keeps the last value for a repeated key, for example "street" followed by
    /// "streetAddress".
    /// </summary>
    private static Dictionary<string, string> NormalizeAttributeBag(IDictionary<string, string> source)
    {
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? countryDisplay = null;
        string? countryIso2 = null;
        int? countryNumeric = null;

        foreach (var pair in source)
        {
            var key = pair.Key?.Trim() ?? string.Empty;
            var value = pair.Value?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var canonicalName = CanonicalizeAttributeName(key);
            if (IsCoreAttribute(canonicalName))
            {
                continue;
            }

            // These three names are compared ignoring case, unlike the exact name matches in
            // NormalizeAttributeValue.
            if (canonicalName.Equals("co", StringComparison.OrdinalIgnoreCase) ||
                canonicalName.Equals("c", StringComparison.OrdinalIgnoreCase) ||
                canonicalName.Equals("countryCode", StringComparison.OrdinalIgnoreCase))
            {
                MergeCountry(value, ref countryDisplay, ref countryIso2, ref countryNumeric);
                continue;
            }

            var normalizedValue = NormalizeAttributeValue(canonicalName, value);
            if (string.IsNullOrWhiteSpace(normalizedValue))
            {
                continue;
            }

            normalized[canonicalName] = normalizedValue;
        }

        // Written after the loop so these keys reflect every country input. A later input
        // overrides only the fields it resolved.
        if (!string.IsNullOrWhiteSpace(countryDisplay))
        {
            normalized["co"] = countryDisplay!;
        }

        if (!string.IsNullOrWhiteSpace(countryIso2))
        {
            normalized["c"] = countryIso2!;
        }

        // Only a positive number is written. When no input resolves to a number, countryCode is
        // left out entirely.
        if (countryNumeric is > 0)
        {
            normalized["countryCode"] = countryNumeric.Value.ToString(CultureInfo.InvariantCulture);
        }

        return normalized;
    }

    /// <summary>
    /// Maps two aliases to directory attribute names. The match is exact and case-sensitive, so
    /// "Street" stays as given. Any other name is returned trimmed.
    /// </summary>
    private static string CanonicalizeAttributeName(string attributeName)
    {
        if (string.IsNullOrWhiteSpace(attributeName))
        {
            return string.Empty;
        }

        return attributeName.Trim() switch
        {
            "street" => "streetAddress",
            "url" => "wWWHomePage",
            _ => attributeName.Trim()
        };
    }

    /// <summary>
    /// Picks a cleanup by exact, case-sensitive attribute name. Phone-type fields collapse runs of
    /// spaces, mail is lower-cased and homeDrive gets drive-letter handling. Other values are only
    /// trimmed.
    /// </summary>
    private static string NormalizeAttributeValue(string attributeName, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        return attributeName switch
        {
            "telephoneNumber" or "mobile" or "facsimileTelephoneNumber" or "ipPhone" or "homePhone" or "pager" =>
                CollapseWhitespace(trimmed),
            "mail" => trimmed.ToLowerInvariant(),
            "homeDrive" => NormalizeHomeDrive(trimmed),
            _ => trimmed
        };
    }

    /// <summary>
    /// Splits only on the space character, so "+1  555   0100" becomes "+1 555 0100". Tabs and line
    /// breaks inside the value are kept.
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Example: "h" becomes "H:" and "h:" becomes "H:". Any longer value is only upper-cased.
    /// </summary>
    private static string NormalizeHomeDrive(string value)
    {
        var normalized = value.Trim().ToUpperInvariant();
        // AD homeDrive is a logical drive letter like "H:".
        if (normalized.Length == 1 && char.IsLetter(normalized[0]))
        {
            return normalized + ":";
        }

        return normalized;
    }

    /// <summary>
    /// Folds one co, c or countryCode value into the running country fields. Only the parts that
    /// resolve overwrite earlier ones. So c=US followed by countryCode=999 keeps co and c from US
    /// but sets countryCode to 999.
    /// </summary>
    private static void MergeCountry(
        string raw,
        ref string? countryDisplay,
        ref string? countryIso2,
        ref int? countryNumeric)
    {
        var source = raw.Trim();
        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        var resolved = ResolveCountry(source);
        if (!string.IsNullOrWhiteSpace(resolved.Display))
        {
            countryDisplay = resolved.Display;
        }

        if (!string.IsNullOrWhiteSpace(resolved.Iso2))
        {
            countryIso2 = resolved.Iso2;
        }

        if (resolved.Numeric.HasValue)
        {
            countryNumeric = resolved.Numeric;
        }
    }

    /// <summary>
    /// Tries three readings in order: a positive integer, a two-letter code, then a name or alias.
    /// "840" is found by a linear scan of CountryNumericByIso2 and gives US. "us" gives the
    /// RegionInfo English name, US and 840. "USA" goes through CountryByName to US. A number
    /// missing from the table keeps only the number.
    /// </summary>
    private static (string? Display, string? Iso2, int? Numeric) ResolveCountry(string input)
    {
        var source = input.Trim();
        if (string.IsNullOrWhiteSpace(source))
        {
            return (null, null, null);
        }

        if (int.TryParse(source, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericOnly) && numericOnly > 0)
        {
            var iso2FromNumeric = CountryNumericByIso2.FirstOrDefault(kvp => kvp.Value == numericOnly).Key;
            if (!string.IsNullOrWhiteSpace(iso2FromNumeric))
            {
                var display = CountryDisplayByIso2.TryGetValue(iso2FromNumeric, out var d) ? d : iso2FromNumeric;
                return (display, iso2FromNumeric, numericOnly);
            }

            return (null, null, numericOnly);
        }

        // Two letters missing from the numeric table still become the c value. For example, "xx"
        // yields display and code "XX" with no number when no region has that code.
        if (source.Length == 2 && source.All(char.IsLetter))
        {
            var iso2 = source.ToUpperInvariant();
            if (CountryNumericByIso2.TryGetValue(iso2, out var numeric))
            {
                var display = CountryDisplayByIso2.TryGetValue(iso2, out var d) ? d : iso2;
                return (display, iso2, numeric);
            }

            return (CountryDisplayByIso2.TryGetValue(iso2, out var fallbackDisplay) ? fallbackDisplay : iso2, iso2, null);
        }

        // Two-letter inputs never reach this line, so this lookup serves only full names and the
        // added aliases.
        if (CountryByName.TryGetValue(source, out var countryIso2))
        {
            var display = CountryDisplayByIso2.TryGetValue(countryIso2, out var d) ? d : source;
            return (display, countryIso2, CountryNumericByIso2.TryGetValue(countryIso2, out var numeric) ? numeric : null);
        }

        // Keep custom/unknown values as-is if no ISO mapping is found.
        return (source, null, null);
    }

    /// <summary>
    /// Maps each English region name and each two-letter code to that code, ignoring case, then
    /// adds three aliases. Built once, into CountryByName, when the type initializes.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildCountryNameLookup()
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in BuildCountryDisplayLookup())
        {
            var iso2 = pair.Key;
            var english = pair.Value;
            lookup[english] = iso2;
            lookup[iso2] = iso2;
        }

        lookup["USA"] = "US";
        lookup["United States of America"] = "US";
        lookup["UK"] = "GB";

        return lookup;
    }

    /// <summary>
    /// Walks all specific cultures and records each region's two-letter code with its English name.
    /// Many cultures share a region, so the same code is simply written again. Cultures whose names
    /// RegionInfo rejects are skipped.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildCountryDisplayLookup()
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            try
            {
                region = new RegionInfo(culture.Name);
            }
            catch
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(region.TwoLetterISORegionName))
            {
                lookup[region.TwoLetterISORegionName] = region.EnglishName;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Translates a DirectoryOperationException from the create flow into a result code and a fixed
    /// message. Unmapped codes keep the server's error text, or the exception message when the
    /// server sent none.
    /// </summary>
    private static DirectoryOperationResult MapDirectoryFailure(DirectoryOperationException ex)
    {
        var resultCode = ex.Response?.ResultCode ?? ResultCode.Other;
        var serverMessage = ex.Response?.ErrorMessage;
        var rawDetail = string.IsNullOrWhiteSpace(serverMessage) ? ex.Message : serverMessage;

        return resultCode switch
        {
            ResultCode.NoSuchObject => DirectoryOperationResult.Failure(
                "InvalidOu",
                "The selected OU does not exist."),
            ResultCode.EntryAlreadyExists => DirectoryOperationResult.Failure(
                "DuplicateUsername",
                "A user with this username or DN already exists."),
            ResultCode.InsufficientAccessRights => DirectoryOperationResult.Failure(
                "AccessDenied",
                "Access denied while creating the user object in directory."),
            ResultCode.InvalidDNSyntax => DirectoryOperationResult.Failure(
                "InvalidDn",
                "The selected OU DN is invalid."),
            ResultCode.ConstraintViolation => DirectoryOperationResult.Failure(
                "AttributeConstraintViolation",
                "A user attribute was rejected by Active Directory. Check the activity log for the specific attribute."),
            _ => DirectoryOperationResult.Failure("DirectoryCreateFailed", rawDetail)
        };
    }

    /// <summary>
    /// Numeric counterpart of MapDirectoryFailure for LdapException. It maps the same cases by raw
    /// LDAP error number plus 49, and anything else keeps the exception message.
    /// </summary>
    private static DirectoryOperationResult MapLdapFailure(LdapException ex)
    {
        return ex.ErrorCode switch
        {
            49 => DirectoryOperationResult.Failure(
                "InvalidCredentials",
                "Directory authentication failed while creating the user object."),
            68 => DirectoryOperationResult.Failure(
                "DuplicateUsername",
                "A user with this username or DN already exists."),
            50 => DirectoryOperationResult.Failure(
                "AccessDenied",
                "Access denied while creating the user object in directory."),
            34 => DirectoryOperationResult.Failure(
                "InvalidDn",
                "The selected OU DN is invalid."),
            32 => DirectoryOperationResult.Failure(
                "InvalidOu",
                "The selected OU does not exist."),
            19 => DirectoryOperationResult.Failure(
                "AttributeConstraintViolation",
                "A user attribute was rejected by Active Directory. Check the activity log for the specific attribute."),
            _ => DirectoryOperationResult.Failure("DirectoryCreateFailed", ex.Message)
        };
    }

    /// <summary>
    /// Sends the add and reports success with the new DN. A constraint violation, either
    /// ResultCode.ConstraintViolation or raw error 19, is logged through StartupTrace and returned
    /// with the attribute the server text points at. Every other exception is left to the caller.
    /// </summary>
    private static DirectoryOperationResult TryAddUser(LdapConnection connection, AddRequest request, string userDn)
    {
        try
        {
            _ = (AddResponse)connection.SendRequest(request);
            return DirectoryOperationResult.Success("User object created.", userDn);
        }
        catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.ConstraintViolation)
        {
            var detail = BuildAttributeConstraintFailureDetail("AddRequest", request.Attributes, ex);
            var diagnosticText = BuildAttributeConstraintDiagnosticMessage("AddRequest", request.Attributes, ex, detail);
            StartupTrace.Write(diagnosticText);
            return DirectoryOperationResult.Failure(
                "AttributeConstraintViolation",
                "A user attribute was rejected by Active Directory. Check the activity log for the specific attribute.",
                userDn,
                diagnosticMessage: diagnosticText,
                attributeName: detail.AttributeName,
                attributeValue: detail.AttributeValue,
                reason: detail.Reason);
        }
        catch (LdapException ex) when (ex.ErrorCode == 19)
        {
            var detail = BuildAttributeConstraintFailureDetail("AddRequest", request.Attributes, ex);
            var diagnosticText = BuildAttributeConstraintDiagnosticMessage("AddRequest", request.Attributes, ex, detail);
            StartupTrace.Write(diagnosticText);
            return DirectoryOperationResult.Failure(
                "AttributeConstraintViolation",
                "A user attribute was rejected by Active Directory. Check the activity log for the specific attribute.",
                userDn,
                diagnosticMessage: diagnosticText,
                attributeName: detail.AttributeName,
                attributeValue: detail.AttributeValue,
                reason: detail.Reason);
        }
    }

    /// <summary>
    /// Replaces unicodePwd with the password wrapped in double quotes and encoded as UTF-16LE, the
    /// form Active Directory expects for this attribute. The modify goes over a new bound
    /// connection, sent after EnsureUserReadyForPasswordSet succeeds. Each failure is logged via
    /// StartupTrace and mapped to a result that carries the diagnostic text.
    /// </summary>
    private DirectoryOperationResult TrySetPassword(string userDn, string password, DirectoryUserCreateRequest request)
    {
        if (!_directoryContext.ConnectionOptions.UseLdaps)
        {
            return DirectoryOperationResult.Failure(
                "LdapsRequired",
                "Password operations require Secure LDAP (LDAPS).",
                userDn);
        }

        try
        {
            var setupResult = EnsureUserReadyForPasswordSet(userDn);
            if (!setupResult.IsSuccess)
            {
                return setupResult;
            }

            var quotedPassword = $"\"{password}\"";
            var encoded = Encoding.Unicode.GetBytes(quotedPassword);
            var modification = new DirectoryAttributeModification
            {
                Name = "unicodePwd",
                Operation = DirectoryAttributeOperation.Replace
            };
            modification.Add(encoded);

            var modifyRequest = new ModifyRequest(userDn, modification);
            using var passwordConnection = _directoryContext.CreateBoundConnection();

            _ = (ModifyResponse)passwordConnection.SendRequest(modifyRequest);
            return DirectoryOperationResult.Success("Password set.", userDn);
        }
        catch (DirectoryOperationException ex)
        {
            // A missing response counts as ResultCode.Other, which falls through to the generic
            // PasswordSetRejected result.
            var resultCode = ex.Response?.ResultCode ?? ResultCode.Other;
            var failureDetail = BuildPasswordSetDiagnosticMessage(userDn, ex);
            StartupTrace.Write(failureDetail);

            // ConstraintViolation always counts as a policy failure. UnwillingToPerform counts
            // only when the server's error text matches IsLikelyPasswordPolicyFailure; otherwise
            // it falls through to the later mappings.
            if (resultCode == ResultCode.ConstraintViolation ||
                (resultCode == ResultCode.UnwillingToPerform && IsLikelyPasswordPolicyFailure(ex.Response?.ErrorMessage)))
            {
                return DirectoryOperationResult.Failure(
                    "PasswordPolicyViolation",
                    BuildPasswordPolicyViolationMessage(request, password),
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            if (resultCode == ResultCode.InsufficientAccessRights)
            {
                return DirectoryOperationResult.Failure(
                    "AccessDenied",
                    "Access denied while setting the password. Ensure your account has reset-password rights on the target OU.",
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            if (resultCode == ResultCode.NoSuchObject)
            {
                return DirectoryOperationResult.Failure(
                    "CreatedUserNotReadable",
                    "The user was created, but could not be read back immediately for the password set operation.",
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            if (resultCode == ResultCode.Unavailable)
            {
                return DirectoryOperationResult.Failure(
                    "ServerUnavailable",
                    "The directory server was unavailable during the password set operation.",
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            return DirectoryOperationResult.Failure(
                "PasswordSetRejected",
                "Active Directory rejected the password during the set-password step.",
                userDn,
                diagnosticMessage: failureDetail);
        }
        catch (LdapException ex)
        {
            var failureDetail = BuildPasswordSetDiagnosticMessage(userDn, ex);
            StartupTrace.Write(failureDetail);

            // Raw-code twin of the mapping above: 19 and 53 play the roles of ConstraintViolation
            // and UnwillingToPerform, 50 of InsufficientAccessRights, and 32 of NoSuchObject.
            if (ex.ErrorCode == 19 || (ex.ErrorCode == 53 && IsLikelyPasswordPolicyFailure(ex.ServerErrorMessage)))
            {
                return DirectoryOperationResult.Failure(
                    "PasswordPolicyViolation",
                    BuildPasswordPolicyViolationMessage(request, password),
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            if (ex.ErrorCode == 50)
            {
                return DirectoryOperationResult.Failure(
                    "AccessDenied",
                    "Access denied while setting the password. Ensure your account has reset-password rights on the target OU.",
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            if (ex.ErrorCode == 32)
            {
                return DirectoryOperationResult.Failure(
                    "CreatedUserNotReadable",
                    "The user was created, but could not be read back immediately for the password set operation.",
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            // Both codes end up as ServerUnavailable, the counterpart of ResultCode.Unavailable in
            // the branch above.
            if (ex.ErrorCode is 81 or 91)
            {
                return DirectoryOperationResult.Failure(
                    "ServerUnavailable",
                    "The directory server was unavailable during the password set operation.",
                    userDn,
                    diagnosticMessage: failureDetail);
            }

            return DirectoryOperationResult.Failure(
                "PasswordSetRejected",
                "Active Directory rejected the password during the set-password step.",
                userDn,
                diagnosticMessage: failureDetail);
        }
    }

    /// <summary>
    /// The name hint is only a guess based on GetIdentityTokens. The server's real reason stays in
    /// the diagnostic text of the result.
    /// </summary>
    private static string BuildPasswordPolicyViolationMessage(DirectoryUserCreateRequest request, string password)
    {
        if (PasswordLikelyContainsIdentityToken(request, password))
        {
            return "The password may contain part of the user's name, username, or sign-in name. Active Directory can reject that even when other complexity rules look valid.";
        }

        return "The password does not meet Active Directory policy requirements.";
    }

    /// <summary>
    /// Case-insensitive substring test of the password against every identity token. Surname
    /// "Doe-Smith" yields "Doe" and "Smith", so the password "xSmith99!" matches.
    /// </summary>
    private static bool PasswordLikelyContainsIdentityToken(DirectoryUserCreateRequest request, string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return false;
        }

        foreach (var token in GetIdentityTokens(request))
        {
            if (password.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields tokens lazily from the given name, surname, display name, sAMAccountName and UPN, in
    /// that order. The raw request values are passed on, and SplitIdentityTokens trims each piece.
    /// </summary>
    private static IEnumerable<string> GetIdentityTokens(DirectoryUserCreateRequest request)
    {
        foreach (var token in SplitIdentityTokens(request.GivenName))
        {
            yield return token;
        }

        foreach (var token in SplitIdentityTokens(request.Surname))
        {
            yield return token;
        }

        foreach (var token in SplitIdentityTokens(request.DisplayName))
        {
            yield return token;
        }

        foreach (var token in SplitIdentityTokens(request.SamAccountName))
        {
            yield return token;
        }

        foreach (var token in SplitIdentityTokens(request.UserPrincipalName))
        {
            yield return token;
        }
    }

    /// <summary>
    /// Splits on space, dot, hyphen, underscore and @, and keeps pieces of at least three
    /// characters that contain at least one letter. "jane.doe_2@corp" gives "jane", "doe" and
    /// "corp". "2" is too short, and a piece like "123" has no letter.
    /// </summary>
    private static IEnumerable<string> SplitIdentityTokens(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        foreach (var token in value.Split(new[] { ' ', '.', '-', '_', '@' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Length >= 3 && token.Any(char.IsLetter))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Returns false for blank text, so an UnwillingToPerform reply with no server message is not
    /// treated as a policy failure.
    /// </summary>
    private static bool IsLikelyPasswordPolicyFailure(string? rawDetail)
    {
        if (string.IsNullOrWhiteSpace(rawDetail))
        {
            return false;
        }

        // This is a substring match on the server's error text, not on the diagnostic string,
        // which always contains "Password set failed".
        return rawDetail.Contains("0000052D", StringComparison.OrdinalIgnoreCase) ||
               rawDetail.Contains("constraint", StringComparison.OrdinalIgnoreCase) ||
               rawDetail.Contains("password", StringComparison.OrdinalIgnoreCase) ||
               rawDetail.Contains("complexity", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a one-line diagnostic for the activity log. A missing response shows as ResultCode
    /// Other with an empty ResponseError.
    /// </summary>
    private static string BuildPasswordSetDiagnosticMessage(string userDn, DirectoryOperationException ex)
    {
        var resultCode = ex.Response?.ResultCode ?? ResultCode.Other;
        var serverError = ex.Response?.ErrorMessage ?? string.Empty;
        return $"Password set failed. Dn={userDn}; ResultCode={resultCode}; ResponseError={serverError}; ExceptionMessage={ex.Message}";
    }

    /// <summary>
    /// Same log line for LdapException, reporting the numeric error code and server message instead
    /// of a ResultCode.
    /// </summary>
    private static string BuildPasswordSetDiagnosticMessage(string userDn, LdapException ex)
    {
        return $"Password set failed. Dn={userDn}; LdapErrorCode={ex.ErrorCode}; ServerError={ex.ServerErrorMessage ?? string.Empty}; ExceptionMessage={ex.Message}";
    }

    /// <summary>
    /// Guesses the failing attribute and its value from the server's error text and the attributes
    /// that were sent. The reason prefers the server text over the exception message.
    /// </summary>
    private static AttributeConstraintFailureDetail BuildAttributeConstraintFailureDetail(
        string step,
        DirectoryAttributeCollection? attributes,
        DirectoryOperationException ex)
    {
        var serverText = ex.Response?.ErrorMessage ?? ex.Message ?? string.Empty;
        var attributeName = TryIdentifyAttributeName(serverText, attributes);
        var attributeValue = TryGetAttributeValue(attributes, attributeName);
        var reason = ExtractDirectoryReason(serverText, ex.Message);

        return new AttributeConstraintFailureDetail(step, attributeName, attributeValue, reason);
    }

    private static AttributeConstraintFailureDetail BuildAttributeConstraintFailureDetail(
        string step,
        DirectoryAttributeCollection? attributes,
        LdapException ex)
    {
        // The server message and the exception message are joined so that an attribute name in
        // either one can be matched.
        var serverText = (ex.ServerErrorMessage ?? string.Empty) + " " + (ex.Message ?? string.Empty);
        var attributeName = TryIdentifyAttributeName(serverText.Trim(), attributes);
        var attributeValue = TryGetAttributeValue(attributes, attributeName);
        var reason = ExtractDirectoryReason(ex.ServerErrorMessage, ex.Message);

        return new AttributeConstraintFailureDetail(step, attributeName, attributeValue, reason);
    }

    /// <summary>
    /// Lists every attribute name in the request as CandidateAttributes, so the log still helps
    /// when no single attribute was identified. Missing details print as "-".
    /// </summary>
    private static string BuildAttributeConstraintDiagnosticMessage(
        string step,
        DirectoryAttributeCollection? attributes,
        DirectoryOperationException ex,
        AttributeConstraintFailureDetail detail)
    {
        var serverText = ex.Response?.ErrorMessage ?? ex.Message ?? string.Empty;
        var candidates = string.Join(",", attributes?.Cast<DirectoryAttribute>().Select(a => a.Name) ?? Array.Empty<string>());
        return $"Directory attribute rejected. Step={step}; Attribute={detail.AttributeName ?? "-"}; Value={detail.AttributeValue ?? "-"}; Reason={detail.Reason ?? "-"}; CandidateAttributes={candidates}; ResultCode={ex.Response?.ResultCode ?? ResultCode.Other}; ServerDiagnostic={serverText}; ExceptionMessage={ex.Message}";
    }

    private static string BuildAttributeConstraintDiagnosticMessage(
        string step,
        DirectoryAttributeCollection? attributes,
        LdapException ex,
        AttributeConstraintFailureDetail detail)
    {
        var candidates = string.Join(",", attributes?.Cast<DirectoryAttribute>().Select(a => a.Name) ?? Array.Empty<string>());
        return $"Directory attribute rejected. Step={step}; Attribute={detail.AttributeName ?? "-"}; Value={detail.AttributeValue ?? "-"}; Reason={detail.Reason ?? "-"}; CandidateAttributes={candidates}; LdapErrorCode={ex.ErrorCode}; ServerDiagnostic={ex.ServerErrorMessage ?? string.Empty}; ExceptionMessage={ex.Message}";
    }

    /// <summary>
    /// Returns the first attribute, in request order, whose name appears anywhere in the text,
    /// ignoring case. Order decides between several matches. Null when the text is blank or nothing
    /// matches.
    /// </summary>
    private static string? TryIdentifyAttributeName(string? rawText, DirectoryAttributeCollection? attributes)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }

        var match = attributes?.Cast<DirectoryAttribute>()
            .FirstOrDefault(attribute => rawText.Contains(attribute.Name, StringComparison.OrdinalIgnoreCase));
        return match?.Name;
    }

    /// <summary>
    /// Renders the named attribute's values as text for logs. Binary values become a byte count,
    /// blank values are skipped, and the rest are joined with "; ". Text longer than 512 characters
    /// is cut to 509 plus "...", exactly 512.
    /// </summary>
    private static string? TryGetAttributeValue(DirectoryAttributeCollection? attributes, string? attributeName)
    {
        if (string.IsNullOrWhiteSpace(attributeName))
        {
            return null;
        }

        var attribute = attributes?.Cast<DirectoryAttribute>()
            .FirstOrDefault(a => a.Name.Equals(attributeName, StringComparison.OrdinalIgnoreCase));
        if (attribute is null || attribute.Count == 0)
        {
            return null;
        }

        var values = new List<string>();
        foreach (var value in attribute)
        {
            if (value is null)
            {
                continue;
            }

            if (value is byte[] bytes)
            {
                values.Add($"<binary:{bytes.Length} bytes>");
                continue;
            }

            var text = value.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                values.Add(text);
            }
        }

        if (values.Count == 0)
        {
            return null;
        }

        var joined = string.Join("; ", values);
        return joined.Length > 512 ? joined[..509] + "..." : joined;
    }

    /// <summary>
    /// Returns the first non-blank of the trimmed server text and the trimmed exception message, or
    /// null if both are blank.
    /// </summary>
    private static string? ExtractDirectoryReason(string? serverDiagnostic, string? exceptionMessage)
    {
        var serverText = serverDiagnostic?.Trim();
        if (!string.IsNullOrWhiteSpace(serverText))
        {
            return serverText;
        }

        var exceptionText = exceptionMessage?.Trim();
        return string.IsNullOrWhiteSpace(exceptionText) ? null : exceptionText;
    }

    /// <summary>
    /// Missing attributes map to empty strings; SearchUsersAsync relies on this to drop entries
    /// without a DN.
    /// </summary>
    private static DirectoryUserLookupResult MapUserLookupResult(SearchResultEntry entry)
    {
        return new DirectoryUserLookupResult
        {
            DistinguishedName = ReadSearchAttribute(entry, "distinguishedName"),
            DisplayName = ReadSearchAttribute(entry, "displayName"),
            SamAccountName = ReadSearchAttribute(entry, "sAMAccountName"),
            GivenName = ReadSearchAttribute(entry, "givenName"),
            Surname = ReadSearchAttribute(entry, "sn")
        };
    }

    /// <summary>
    /// Returns only the first value, trimmed. An absent attribute or one with no values gives an
    /// empty string.
    /// </summary>
    internal static string ReadSearchAttribute(SearchResultEntry entry, string attributeName)
    {
        if (!entry.Attributes.Contains(attributeName) || entry.Attributes[attributeName].Count == 0)
        {
            return string.Empty;
        }

        return entry.Attributes[attributeName][0]?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Tries the preferred name, then "name (2)" through "name (999)", with one one-level search
    /// each, within the target OU only. A blank baseCn becomes "New User".
    /// </summary>
    private static string ResolveUniqueCommonName(LdapConnection connection, string baseCn, string ouDn)
    {
        var preferred = string.IsNullOrWhiteSpace(baseCn) ? "New User" : baseCn.Trim();
        if (!UserCommonNameExists(connection, preferred, ouDn))
        {
            return preferred;
        }

        for (var i = 2; i < 1000; i++)
        {
            var candidate = $"{preferred} ({i})";
            if (!UserCommonNameExists(connection, candidate, ouDn))
            {
                return candidate;
            }
        }

        // Last resort after 998 numbered attempts. The suffix is a UTC timestamp to the second,
        // and it is not checked against existing names.
        return $"{preferred} ({DateTime.UtcNow:yyyyMMddHHmmss})";
    }

    /// <summary>
    /// The CN is escaped as a filter value, so * or ( in a name matches literally. Any search error
    /// is treated as the name being free, so the candidate is chosen and a real clash would appear
    /// later as an add failure.
    /// </summary>
    private static bool UserCommonNameExists(LdapConnection connection, string commonName, string ouDn)
    {
        try
        {
            var escaped = EscapeFilterValue(commonName);
            var request = new SearchRequest(
                ouDn,
                $"(&(objectClass=user)(cn={escaped}))",
                SearchScope.OneLevel,
                "distinguishedName")
            {
                SizeLimit = 1
            };

            var response = (SearchResponse)connection.SendRequest(request);
            return response.Entries.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads objectSid at base scope and converts the binary SID to its S-1-... string form. A
    /// missing entry or value, or any error, gives null.
    /// </summary>
    private static string? TryReadUserSid(LdapConnection connection, string userDn)
    {
        try
        {
            var request = new SearchRequest(
                userDn,
                "(objectClass=*)",
                SearchScope.Base,
                "objectSid");

            var response = (SearchResponse)connection.SendRequest(request);
            if (response.Entries.Count == 0)
            {
                return null;
            }

            var entry = response.Entries[0];
            if (!entry.Attributes.Contains("objectSid") || entry.Attributes["objectSid"].Count == 0)
            {
                return null;
            }

            var value = entry.Attributes["objectSid"][0];
            if (value is not byte[] sidBytes || sidBytes.Length == 0)
            {
                return null;
            }

            return new System.Security.Principal.SecurityIdentifier(sidBytes, 0).Value;
        }
        catch
        {
            // SID retrieval failure should not roll back the created user.
            return null;
        }
    }

    /// <summary>
    /// Uses the caller's connection. Any exception becomes DirectoryUpdateFailed with the exception
    /// message, and CreateUserAsync then rolls the account back.
    /// </summary>
    private static DirectoryOperationResult TrySetMustChangePasswordAtNextLogon(LdapConnection connection, string userDn)
    {
        try
        {
            // pwdLastSet=0 forces change-at-next-logon semantics in AD.
            var modification = new DirectoryAttributeModification
            {
                Name = "pwdLastSet",
                Operation = DirectoryAttributeOperation.Replace
            };
            modification.Add("0");

            var modifyRequest = new ModifyRequest(userDn, modification);
            _ = (ModifyResponse)connection.SendRequest(modifyRequest);
            return DirectoryOperationResult.Success("Must-change flag set.", userDn);
        }
        catch (Exception ex)
        {
            return DirectoryOperationResult.Failure(
                "DirectoryUpdateFailed",
                string.IsNullOrWhiteSpace(ex.Message) ? "Failed to set must-change-password flag." : ex.Message,
                userDn);
        }
    }

    /// <summary>
    /// Reads the current userAccountControl, sets the normal-account bit, clears the disable bit,
    /// and sets or clears the no-expiry bit, then writes the whole value back. Example: 514 becomes
    /// 512, or 66048 with PasswordNeverExpires (512 + 0x10000 = 512 + 65536).
    /// </summary>
    private static DirectoryOperationResult TryEnableAccount(
        LdapConnection connection,
        string userDn,
        DirectoryUserCreateRequest request)
    {
        try
        {
            var currentValue = ReadUserAccountControl(connection, userDn);
            var uac = ComposeEnabledUserAccountControl(currentValue, request.PasswordNeverExpires);
            var modification = new DirectoryAttributeModification
            {
                Name = "userAccountControl",
                Operation = DirectoryAttributeOperation.Replace
            };
            modification.Add(uac.ToString(CultureInfo.InvariantCulture));

            var modifyRequest = new ModifyRequest(userDn, modification);
            _ = (ModifyResponse)connection.SendRequest(modifyRequest);
            return DirectoryOperationResult.Success("Account enabled.", userDn);
        }
        catch (Exception ex)
        {
            return DirectoryOperationResult.Failure(
                "DirectoryUpdateFailed",
                string.IsNullOrWhiteSpace(ex.Message) ? "Failed to enable account." : ex.Message,
                userDn);
        }
    }

    /// <summary>
    /// Falls back to 514 (normal and disabled) when the entry or a parsable number is missing, so
    /// enabling still yields a plain normal account.
    /// </summary>
    private static int ReadUserAccountControl(LdapConnection connection, string userDn)
    {
        var request = new SearchRequest(
            userDn,
            "(objectClass=*)",
            SearchScope.Base,
            "userAccountControl")
        {
            SizeLimit = 1
        };

        var response = (SearchResponse)connection.SendRequest(request);
        if (response.Entries.Count == 0)
        {
            return UfNormalAccount | UfAccountDisable;
        }

        var raw = response.Entries[0].Attributes["userAccountControl"]?[0]?.ToString();
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : UfNormalAccount | UfAccountDisable;
    }

    /// <summary>
    /// Bits other than these three are kept exactly as read.
    /// </summary>
    private static int ComposeEnabledUserAccountControl(int currentValue, bool passwordNeverExpires)
    {
        var uac = currentValue;
        uac |= UfNormalAccount;
        uac &= ~UfAccountDisable;

        if (passwordNeverExpires)
        {
            uac |= UfDontExpirePassword;
        }
        else
        {
            uac &= ~UfDontExpirePassword;
        }

        return uac;
    }

    /// <summary>
    /// Denies the change-password extended right to Everyone and SELF by editing the user's DACL
    /// over LDAP. Existing matching deny rules for those two SIDs are removed first, so repeated
    /// runs do not pile up copies. Every failure becomes CannotChangePasswordFailed. Its diagnostic
    /// holds the bind path and whether the user existed before the attempt.
    /// </summary>
    private DirectoryOperationResult TrySetUserCannotChangePassword(string userDn)
    {
        // The bind path and existence check are declared before the try block so they can be
        // reported in every catch. BuildDirectoryEntryPath throws when DomainFqdn is empty, which
        // the catch below turns into a failure with a blank bind path.
        var bindPath = string.Empty;
        // Checked on its own connection before the change and used only to fill in the diagnostic
        // text.
        var userExists = UserExistsByDistinguishedName(userDn);

        try
        {
            bindPath = BuildDirectoryEntryPath(userDn);
            using var connection = _directoryContext.CreateBoundConnection();
            var securityDescriptor = ReadUserSecurityDescriptor(connection, userDn);

            RemoveChangePasswordDenyRules(securityDescriptor, EveryoneSid);
            RemoveChangePasswordDenyRules(securityDescriptor, SelfSid);

            securityDescriptor.AddAccessRule(CreateChangePasswordDenyRule(EveryoneSid));
            securityDescriptor.AddAccessRule(CreateChangePasswordDenyRule(SelfSid));

            var descriptor = securityDescriptor.GetSecurityDescriptorBinaryForm();
            var modification = new DirectoryAttributeModification
            {
                Name = "nTSecurityDescriptor",
                Operation = DirectoryAttributeOperation.Replace
            };
            modification.Add(descriptor);

            var request = new ModifyRequest(userDn, modification);
            // The flag control limits the write to the DACL, so the owner, group and SACL parts of
            // the descriptor are not replaced.
            request.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));
            _ = (ModifyResponse)connection.SendRequest(request);
            return DirectoryOperationResult.Success("Password change restriction applied.", userDn);
        }
        catch (DirectoryServicesCOMException ex)
        {
            return DirectoryOperationResult.Failure(
                "CannotChangePasswordFailed",
                $"Failed to prevent the user from changing their password. {BuildProvisioningExceptionSummary(ex)}",
                userDn,
                diagnosticMessage: BuildDetailedProvisioningDiagnostic(
                    "Prevent user from changing password",
                    userDn,
                    bindPath,
                    userExists,
                    ex));
        }
        catch (COMException ex)
        {
            return DirectoryOperationResult.Failure(
                "CannotChangePasswordFailed",
                $"Failed to prevent the user from changing their password. {BuildProvisioningExceptionSummary(ex)}",
                userDn,
                diagnosticMessage: BuildDetailedProvisioningDiagnostic(
                    "Prevent user from changing password",
                    userDn,
                    bindPath,
                    userExists,
                    ex));
        }
        catch (DirectoryOperationException ex)
        {
            return DirectoryOperationResult.Failure(
                "CannotChangePasswordFailed",
                $"Failed to prevent the user from changing their password. {BuildProvisioningExceptionSummary(ex)}",
                userDn,
                diagnosticMessage: BuildDetailedProvisioningDiagnostic(
                    "Prevent user from changing password",
                    userDn,
                    bindPath,
                    userExists,
                    ex,
                    ex.Response?.ErrorMessage));
        }
        catch (LdapException ex)
        {
            return DirectoryOperationResult.Failure(
                "CannotChangePasswordFailed",
                $"Failed to prevent the user from changing their password. {BuildProvisioningExceptionSummary(ex)}",
                userDn,
                diagnosticMessage: BuildDetailedProvisioningDiagnostic(
                    "Prevent user from changing password",
                    userDn,
                    bindPath,
                    userExists,
                    ex,
                    ex.ServerErrorMessage));
        }
        catch (Exception ex)
        {
            return DirectoryOperationResult.Failure(
                "CannotChangePasswordFailed",
                $"Failed to prevent the user from changing their password. {BuildProvisioningExceptionSummary(ex)}",
                userDn,
                diagnosticMessage: BuildDetailedProvisioningDiagnostic(
                    "Prevent user from changing password",
                    userDn,
                    bindPath,
                    userExists,
                    ex));
        }
    }

    private string BuildDirectoryEntryPath(string userDn)
    {
        var options = _directoryContext.ConnectionOptions;
        var domainFqdn = options.DomainFqdn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(domainFqdn))
        {
            throw new InvalidOperationException("Domain FQDN is required to update directory security.");
        }

        var port = options.Port > 0 ? options.Port : options.UseLdaps ? 636 : 389;
        return $"LDAP://{domainFqdn}:{port}/{userDn}";
    }

    /// <summary>
    /// Reads nTSecurityDescriptor with the DACL flag control, which limits the returned descriptor
    /// to its DACL part, and parses it into ActiveDirectorySecurity. A missing entry, attribute or
    /// byte value each throws InvalidOperationException, which the caller's general catch reports.
    /// </summary>
    private static ActiveDirectorySecurity ReadUserSecurityDescriptor(LdapConnection connection, string userDn)
    {
        var request = new SearchRequest(
            userDn,
            "(objectClass=*)",
            SearchScope.Base,
            "nTSecurityDescriptor")
        {
            SizeLimit = 1
        };
        request.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));

        var response = (SearchResponse)connection.SendRequest(request);
        if (response.Entries.Count == 0)
        {
            throw new InvalidOperationException("The created user could not be found while applying the cannot-change-password restriction.");
        }

        var entry = response.Entries[0];
        if (!entry.Attributes.Contains("nTSecurityDescriptor") || entry.Attributes["nTSecurityDescriptor"].Count == 0)
        {
            throw new InvalidOperationException("The user security descriptor could not be read while applying the cannot-change-password restriction.");
        }

        var raw = entry.Attributes["nTSecurityDescriptor"][0] as byte[];
        if (raw is null || raw.Length == 0)
        {
            throw new InvalidOperationException("The user security descriptor was empty while applying the cannot-change-password restriction.");
        }

        var security = new ActiveDirectorySecurity();
        security.SetSecurityDescriptorBinaryForm(raw);
        return security;
    }

    /// <summary>
    /// Object-specific deny: ExtendedRight narrowed by ChangePasswordExtendedRightGuid, so other
    /// rights held by the SID are not affected.
    /// </summary>
    private static ActiveDirectoryAccessRule CreateChangePasswordDenyRule(System.Security.Principal.SecurityIdentifier sid)
    {
        return new ActiveDirectoryAccessRule(
            sid,
            ActiveDirectoryRights.ExtendedRight,
            System.Security.AccessControl.AccessControlType.Deny,
            ChangePasswordExtendedRightGuid);
    }

    /// <summary>
    /// Selects the explicit and inherited deny rules for this SID whose object type is the
    /// change-password GUID. They are collected into a list first, then each is removed with
    /// RemoveAccessRuleSpecific.
    /// </summary>
    private static void RemoveChangePasswordDenyRules(ActiveDirectorySecurity security, System.Security.Principal.SecurityIdentifier sid)
    {
        var existingRules = security.GetAccessRules(
                includeExplicit: true,
                includeInherited: true,
                targetType: typeof(System.Security.Principal.SecurityIdentifier))
            .OfType<ActiveDirectoryAccessRule>()
            .Where(rule =>
                rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny
                && rule.ActiveDirectoryRights.HasFlag(ActiveDirectoryRights.ExtendedRight)
                && rule.ObjectType == ChangePasswordExtendedRightGuid
                && sid.Equals(rule.IdentityReference))
            .ToList();

        foreach (var existingRule in existingRules)
        {
            security.RemoveAccessRuleSpecific(existingRule);
        }
    }

    /// <summary>
    /// Returns the message plus the HResult as eight hex digits when it is non-zero; for example,
    /// HResult -1 prints as (0xFFFFFFFF). A blank message becomes "Unknown error.".
    /// </summary>
    private static string BuildProvisioningExceptionSummary(Exception ex)
    {
        var message = string.IsNullOrWhiteSpace(ex.Message)
            ? "Unknown error."
            : ex.Message.Trim();

        if (ex.HResult == 0)
        {
            return message;
        }

        return $"{message} (0x{ex.HResult:X8})";
    }

    /// <summary>
    /// Builds a one-line diagnostic. The inner exception and server detail clauses appear only when
    /// present.
    /// </summary>
    private static string BuildDetailedProvisioningDiagnostic(
        string stepName,
        string userDn,
        string bindPath,
        bool userExists,
        Exception ex,
        string? serverDetail = null)
    {
        var exceptionType = ex.GetType().Name;
        var exceptionMessage = ex.Message?.Trim() ?? string.Empty;
        var innerClause = ex.InnerException is null
            ? string.Empty
            : $"; InnerExceptionType={ex.InnerException.GetType().Name}; InnerMessage={ex.InnerException.Message}";
        var serverClause = string.IsNullOrWhiteSpace(serverDetail)
            ? string.Empty
            : $"; ServerDetail={serverDetail}";

        return $"{stepName} failed. Dn={userDn}; BindPath={bindPath}; UserExistsAtStep={userExists}; ExceptionType={exceptionType}; HResult=0x{ex.HResult:X8}; Message={exceptionMessage}{innerClause}{serverClause}";
    }

    /// <summary>
    /// Opens its own connection. Any error, including a missing entry, counts as false.
    /// </summary>
    private bool UserExistsByDistinguishedName(string userDn)
    {
        try
        {
            using var connection = _directoryContext.CreateBoundConnection();
            var request = new SearchRequest(
                userDn,
                "(objectClass=*)",
                SearchScope.Base,
                "distinguishedName")
            {
                SizeLimit = 1
            };

            var response = (SearchResponse)connection.SendRequest(request);
            return response.Entries.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the user's DN to the member attribute of each requested group over the shared
    /// connection. Names are trimmed and de-duplicated ignoring case, and "Domain Users" is
    /// skipped. Already-member replies (AttributeOrValueExists or EntryAlreadyExists, or raw 20 or
    /// 68) count as done. Any other failure, including a group that does not resolve, becomes a
    /// warning such as "Sales failed (Group not found)".
    /// </summary>
    private List<string> AddUserToGroups(
        LdapConnection connection,
        string userDn,
        IEnumerable<string>? groups,
        CancellationToken ct)
    {
        var warnings = new List<string>();
        if (groups is null)
        {
            return warnings;
        }

        var distinctGroups = groups
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (distinctGroups.Count == 0)
        {
            return warnings;
        }

        foreach (var groupSam in distinctGroups)
        {
            // Cancellation is checked once per group, before that group's lookup and modify.
            ct.ThrowIfCancellationRequested();
            if (string.Equals(groupSam, "Domain Users", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var groupDn = ResolveGroupDn(groupSam, ct);
            if (string.IsNullOrWhiteSpace(groupDn))
            {
                warnings.Add($"{groupSam} failed (Group not found)");
                continue;
            }

            try
            {
                var addMemberMod = new DirectoryAttributeModification
                {
                    Name = "member",
                    Operation = DirectoryAttributeOperation.Add
                };
                addMemberMod.Add(userDn);

                var request = new ModifyRequest(groupDn, addMemberMod);
                _ = (ModifyResponse)connection.SendRequest(request);
            }
            catch (DirectoryOperationException dex)
            {
                var resultCode = dex.Response?.ResultCode ?? ResultCode.Other;
                if (resultCode is ResultCode.AttributeOrValueExists or ResultCode.EntryAlreadyExists)
                {
                    continue;
                }

                var detail = string.IsNullOrWhiteSpace(dex.Response?.ErrorMessage)
                    ? dex.Message
                    : dex.Response.ErrorMessage;
                warnings.Add($"{groupSam} failed ({detail})");
            }
            catch (LdapException lex)
            {
                if (lex.ErrorCode is 20 or 68)
                {
                    continue;
                }

                warnings.Add($"{groupSam} failed ({lex.Message})");
            }
            catch (Exception ex)
            {
                warnings.Add($"{groupSam} failed ({ex.Message})");
            }
        }

        return warnings;
    }

    /// <summary>
    /// Blocks on the group service's async lookup; in CreateUserAsync this runs on the Task.Run
    /// worker thread. A missing service, an unknown group or any exception gives an empty string,
    /// which the caller reports as not found.
    /// </summary>
    private string ResolveGroupDn(string groupSam, CancellationToken ct)
    {
        if (_directoryGroupService is null)
        {
            return string.Empty;
        }

        try
        {
            var group = _directoryGroupService.ResolveBySamAccountNameAsync(groupSam, ct).GetAwaiter().GetResult();
            return group?.DistinguishedName?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Deletes the partly configured user and returns the same failure object with WasRolledBack
    /// set. If the delete fails, a new RollbackFailed result replaces it; its message names the DN
    /// but not the original step's error.
    /// </summary>
    private static DirectoryOperationResult RollbackIfNeeded(
        LdapConnection connection,
        string userDn,
        DirectoryOperationResult failure)
    {
        if (failure.IsSuccess)
        {
            return failure;
        }

        try
        {
            var deleteRequest = new DeleteRequest(userDn);
            _ = (DeleteResponse)connection.SendRequest(deleteRequest);
            // This marks the result object itself, whose code and message stay those of the step
            // that failed.
            failure.WasRolledBack = true;
            return failure;
        }
        catch (Exception rollbackEx)
        {
            return DirectoryOperationResult.Failure(
                "RollbackFailed",
                $"User was created but rollback failed. Manual cleanup may be required. User DN: {userDn}. {rollbackEx.Message}",
                userDn);
        }
    }

    /// <summary>
    /// Reports the password failure inside a success result so callers keep the DN and SID of the
    /// account that now exists. The account stays disabled because TryEnableAccount has not run.
    /// </summary>
    private static DirectoryOperationResult BuildPostCreatePasswordFailureResult(
        LdapConnection connection,
        string userDn,
        DirectoryOperationResult passwordFailure)
    {
        var userSid = TryReadUserSid(connection, userDn);
        var message = string.IsNullOrWhiteSpace(passwordFailure.Message)
            ? "User was created, but the password could not be set."
            : $"User was created, but the password could not be set. {passwordFailure.Message}";

        return DirectoryOperationResult.Success(
            message,
            userDn,
            diagnosticMessage: passwordFailure.DiagnosticMessage,
            userSid: userSid);
    }

    /// <summary>
    /// Details of a rejected attribute: the step name, the guessed attribute, its rendered value
    /// and the server's reason. Any of the last three may be null.
    /// </summary>
    private sealed record AttributeConstraintFailureDetail(
        string Step,
        string? AttributeName,
        string? AttributeValue,
        string? Reason);
}
