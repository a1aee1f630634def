/*
 * Gives consumers read-only access to the directory connection options in effect.
 */
using AdProvisioningTool.Core.Models.Directory;

namespace AdProvisioningTool.Core.Interfaces;

public interface IDirectoryContext
{
    DirectoryConnectionOptions ConnectionOptions { get; }
}
