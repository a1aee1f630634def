/*
 * Contract for loading and saving the whole AppConfiguration asynchronously, and for picking the
 * active DomainProfile out of a loaded configuration, which may yield null.
 */
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Models;

namespace AdProvisioningTool.Core.Interfaces;

public interface IAppConfigurationService
{
    Task<AppConfiguration> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AppConfiguration configuration, CancellationToken ct = default);
    DomainProfile? GetActiveProfile(AppConfiguration configuration);
}
