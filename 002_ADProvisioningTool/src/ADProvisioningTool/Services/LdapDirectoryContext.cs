using System.DirectoryServices.Protocols;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

/// <summary>
/// Opens LDAP connections for one set of connection options. Every connection binds with Negotiate
/// as the signed-in user, so the program runs with that account's directory rights and holds no
/// password of its own.
/// </summary>
public sealed class LdapDirectoryContext : IDirectoryContext
{
    public DirectoryConnectionOptions ConnectionOptions { get; }

    public LdapDirectoryContext(DirectoryConnectionOptions options)
    {
        ConnectionOptions = options ?? new DirectoryConnectionOptions();
    }

    /// <summary>
    /// The caller owns the connection. Referral chasing is off because AD answers searches at the
    /// domain root with referrals that cannot be followed with these credentials.
    /// </summary>
    public LdapConnection CreateBoundConnection()
    {
        var connection = new LdapConnection(new LdapDirectoryIdentifier(ConnectionOptions.DomainFqdn, ConnectionOptions.Port))
        {
            AuthType = AuthType.Negotiate,
            Timeout = TimeSpan.FromSeconds(Math.Max(1, ConnectionOptions.ConnectTimeoutSeconds))
        };
        connection.SessionOptions.ProtocolVersion = 3;
        connection.SessionOptions.SecureSocketLayer = ConnectionOptions.UseLdaps;
        connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

        try
        {
            connection.Bind();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Binds and reads the root DSE; any failure but cancellation comes back as a result carrying
    /// the reason.
    /// </summary>
    public Task<DirectoryOperationResult> PingAsync(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                using var connection = CreateBoundConnection();
                var response = (SearchResponse)connection.SendRequest(
                    new SearchRequest(string.Empty, "(objectClass=*)", SearchScope.Base, "defaultNamingContext"));
                return response.Entries.Count > 0
                    ? DirectoryOperationResult.Success($"Connected to {ConnectionOptions.DomainFqdn}.")
                    : DirectoryOperationResult.Failure("DirectoryConnectionFailed", "The directory did not return its root entry.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return DirectoryOperationResult.Failure("DirectoryConnectionFailed", DirectoryConnectionManager.ExtractFailureReason(ex));
            }
        });
    }
}
