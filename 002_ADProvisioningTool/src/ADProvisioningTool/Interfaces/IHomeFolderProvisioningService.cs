/*
 * A contract for a new user's home folder. It resolves the effective options, computes a possibly
 * null path from a CreateUserRequest, and provisions the folder. Provisioning takes the created
 * user's distinguished name and optional SID, and returns a HomeFolderProvisioningResult.
 */
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;
using ADProvisioningTool.Models;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ADProvisioningTool.Interfaces;

public interface IHomeFolderProvisioningService
{
    /// <summary>
    /// Resolves the effective home folder provisioning options for the requested options.
    /// </summary>
    HomeFolderProvisioningOptions ResolveEffectiveHomeFolderProvisioningOptions(HomeFolderProvisioningOptions requestOptions);

    string? ResolveHomeFolderPath(CreateUserRequest request);

    Task<HomeFolderProvisioningResult> ProvisionAsync(CreateUserRequest request, string createdUserDistinguishedName, SecurityIdentifier? createdUserSid, CancellationToken ct = default);
}
