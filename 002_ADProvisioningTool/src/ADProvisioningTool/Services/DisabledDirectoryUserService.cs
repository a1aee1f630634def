/*
 * Answers the directory user contract without contacting any directory. Each method first checks
 * the cancellation token and then completes at once with a fixed result. Existence checks report
 * success with the availability message, and creation reports a DirectoryNotEnabled failure.
 * Searches return an empty list, and distinguished-name lookups return null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

public sealed class DisabledDirectoryUserService : IDirectoryUserService
{
    private readonly string _availabilityMessage;
    private readonly string _createFailureMessage;

    public DisabledDirectoryUserService(
        string availabilityMessage = "Directory not enabled",
        string createFailureMessage = "Directory integration is not enabled. Enable LDAP implementation in configuration to create users.")
    {
        _availabilityMessage = availabilityMessage;
        _createFailureMessage = createFailureMessage;
    }

    /// <summary>
    /// The account name is not looked up, so the result is the same Success with the availability
    /// message for any input.
    /// </summary>
    public Task<DirectoryOperationResult> UserExistsBySamAccountNameAsync(string samAccountName, CancellationToken ct)
    {
        // If the token is already cancelled, this throws OperationCanceledException before any
        // result is built.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(DirectoryOperationResult.Success(_availabilityMessage));
    }

    public Task<DirectoryOperationResult> CreateUserAsync(DirectoryUserCreateRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The request is never read, and the fixed code DirectoryNotEnabled marks this outcome
        // apart from other failures.
        return Task.FromResult(DirectoryOperationResult.Failure("DirectoryNotEnabled", _createFailureMessage));
    }

    public Task<IReadOnlyList<DirectoryUserLookupResult>> SearchUsersAsync(string query, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<DirectoryUserLookupResult>>(Array.Empty<DirectoryUserLookupResult>());
    }

    public Task<DirectoryUserLookupResult?> ResolveUserByDistinguishedNameAsync(string distinguishedName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<DirectoryUserLookupResult?>(null);
    }
}
