using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

public sealed partial class LdapDirectoryUserService
{
    private const int UserReadyAttempts = 10;
    private static readonly TimeSpan UserReadyDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Waits, about three seconds at most, until the new object can be read back on a fresh bound
    /// connection, since the password is set over a connection of its own.
    /// </summary>
    private DirectoryOperationResult EnsureUserReadyForPasswordSet(string userDn)
    {
        for (var attempt = 1; attempt <= UserReadyAttempts; attempt++)
        {
            if (UserExistsByDistinguishedName(userDn))
            {
                return DirectoryOperationResult.Success("Created user is readable.", userDn);
            }

            if (attempt < UserReadyAttempts)
            {
                Thread.Sleep(UserReadyDelay);
            }
        }

        return DirectoryOperationResult.Failure(
            "CreatedUserNotReadable",
            "The user was created, but could not be read back immediately for the password set operation.",
            userDn);
    }
}
