/*
 * Exposes the current runtime license status, recomputes it on request, and evaluates the license
 * file at a given path, with each call yielding a RuntimeLicenseStatus.
 */
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Models.Licensing;

namespace AdProvisioningTool.Core.Interfaces;

public interface ILicensingService
{
    RuntimeLicenseStatus Current { get; }

    Task<RuntimeLicenseStatus> RefreshAsync(CancellationToken ct = default);

    Task<RuntimeLicenseStatus> EvaluateLicenseFileAsync(string path, CancellationToken ct = default);
}
