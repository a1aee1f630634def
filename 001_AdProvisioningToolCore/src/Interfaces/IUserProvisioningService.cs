/*
 * Single async entry point that takes a CreateUserRequest and reports the outcome as a
 * CreateUserResult.
 */
using AdProvisioningTool.Core.Models.Provisioning;
using System.Threading;
using System.Threading.Tasks;

namespace AdProvisioningTool.Core.Interfaces;

public interface IUserProvisioningService
{
    Task<CreateUserResult> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default);
}
