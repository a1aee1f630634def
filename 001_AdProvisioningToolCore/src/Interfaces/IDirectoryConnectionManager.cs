/*
 * Exposes the latest directory connection state and an async connect attempt that returns the
 * resulting state.
 */
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Models;

namespace AdProvisioningTool.Core.Interfaces;

public interface IDirectoryConnectionManager
{
    DirectoryConnectionState Current { get; }

    Task<DirectoryConnectionState> TryConnectAsync(CancellationToken ct = default);
}
