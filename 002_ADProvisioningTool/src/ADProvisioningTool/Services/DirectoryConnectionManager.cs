/*
 * Checks whether the directory can be reached by pinging an LDAP context, and records each outcome
 * by replacing the Current connection state. TryConnectAsync takes the timeout from the active
 * configuration profile, else from the context's own options, else 10 seconds. It passes that
 * timeout to a helper that makes up to two pings, each with its own deadline. The success path and
 * SetFailure share a flag, so a run of failures while disconnected writes a single activity-log
 * entry. Full exception details go to the startup trace, while the state and the log get a shorter
 * reason.
 */
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Directory;

namespace ADProvisioningTool.Services;

public sealed class DirectoryConnectionManager : IDirectoryConnectionManager
{
    private readonly IAppConfigurationService _appConfigurationService;
    private readonly IDirectoryContext _directoryContext;
    private readonly IActivityLogService _activityLogService;
    /// <summary>
    /// Set once a failure has been logged and cleared on success, so repeated failures while
    /// disconnected do not flood the activity log.
    /// </summary>
    private bool _hasLoggedFailureWhileDisconnected;

    /// <summary>
    /// Holds a default state until the first attempt; each attempt then replaces the whole object
    /// instead of changing its fields.
    /// </summary>
    public DirectoryConnectionState Current { get; private set; } = new();

    public DirectoryConnectionManager(
        IAppConfigurationService appConfigurationService,
        IDirectoryContext directoryContext,
        IActivityLogService activityLogService)
    {
        _appConfigurationService = appConfigurationService;
        _directoryContext = directoryContext;
        _activityLogService = activityLogService;
    }

    public async Task<DirectoryConnectionState> TryConnectAsync(CancellationToken ct = default)
    {
        // Captured before any await so that both the success and failure paths can tell a state
        // change from a repeat of the same result.
        var previousConnected = Current.IsConnected;
        try
        {
            // Respect existing app config; use what's in config (e.g. DirectoryConnectionOptions.ConnectTimeoutSeconds).
            var config = await _appConfigurationService.LoadAsync(ct);
            var profile = _appConfigurationService.GetActiveProfile(config);
            // Falls back in order: the profile's option, then the context's own option (only when
            // it is an LdapDirectoryContext), then 10 seconds.
            var configuredTimeoutSeconds = profile?.DirectoryConnectionOptions?.ConnectTimeoutSeconds
                                          ?? ((_directoryContext as LdapDirectoryContext)?.ConnectionOptions.ConnectTimeoutSeconds ?? 10);
            // Clamps the timeout to at least 1 second, so a configured 0 or -5 becomes 1 instead
            // of a deadline that expires at once.
            var directoryTimeoutSeconds = Math.Max(1, configuredTimeoutSeconds);

            var context = _directoryContext as LdapDirectoryContext;
            // Only the LDAP context has the ping used below; any other context is reported as a
            // failure without contacting the directory.
            if (context is null)
            {
                return SetFailure(previousConnected, "Domain could not be reached or you are not authenticated. Run on a domain-joined machine with appropriate access.");
            }

            var pingResult = await TryPingWithWarmupRetryAsync(context, directoryTimeoutSeconds, ct).ConfigureAwait(false);
            if (pingResult.IsSuccess)
            {
                // LDAPS maps to full access and plain LDAP to read-only, so the security mode
                // follows the transport in use.
                Current = new DirectoryConnectionState
                {
                    IsEnabled = true,
                    IsConnected = true,
                    SecurityMode = context.ConnectionOptions.UseLdaps
                        ? DirectorySecurityMode.LdapsFullAccess
                        : DirectorySecurityMode.LdapReadOnly,
                    LastError = null,
                    LastAttemptUtc = DateTimeOffset.UtcNow
                };
                // Logged only on the change from disconnected to connected, so repeated successful
                // checks add no entries.
                if (!previousConnected)
                {
                    _activityLogService.Add(
                        "Directory Connected",
                        context.ConnectionOptions.DomainFqdn ?? "Directory",
                        "Success",
                        "Directory connection established.");
                }

                // Re-arms failure logging so that the next failure after this success is logged
                // again.
                _hasLoggedFailureWhileDisconnected = false;
                return Current;
            }

            // A blank ping message is replaced with generic guidance, so LastError is never empty
            // on failure.
            var errorMessage = string.IsNullOrWhiteSpace(pingResult.Message)
                ? "Domain could not be reached or you are not authenticated. Run on a domain-joined machine with appropriate access."
                : pingResult.Message.Trim();
            return SetFailure(previousConnected, errorMessage);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller propagates instead of being stored as a failure; a
            // cancellation from any other source falls to the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            var detailed = BuildExceptionDetails(ex);
            // The trace gets the type name and stack trace, while the state and activity log get
            // only the shorter reason.
            StartupTrace.Write($"DIR connect failed:{Environment.NewLine}{detailed}");
            return SetFailure(previousConnected, ExtractFailureReason(ex));
        }
    }

    /// <summary>
    /// Pings up to twice with a 750 ms pause between attempts, because a first attempt may fail
    /// while the connection warms up. Every failure kind (an unsuccessful result, the per-attempt
    /// timeout, or an exception) is traced and retried, and the last attempt returns a
    /// DirectoryConnectionFailed result.
    /// </summary>
    private static async Task<DirectoryOperationResult> TryPingWithWarmupRetryAsync(
        LdapDirectoryContext ldapContext,
        int configuredTimeoutSeconds,
        CancellationToken ct)
    {
        const int maxAttempts = 2;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // The linked source lets either the caller's token or this attempt's deadline cancel
            // the ping; it is disposed at the end of each loop iteration.
            using var attemptTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each attempt gets the full timeout, so with 10 seconds the worst case is about 10 +
            // 0.75 + 10 = 20.75 seconds.
            attemptTimeoutCts.CancelAfter(TimeSpan.FromSeconds(configuredTimeoutSeconds));
            var operationToken = attemptTimeoutCts.Token;
            var pingTimer = Stopwatch.StartNew();
            try
            {
                var pingResult = await ldapContext.PingAsync(operationToken).ConfigureAwait(false);
                pingTimer.Stop();
                if (pingResult.IsSuccess)
                {
                    return pingResult;
                }

                var failureMessage = string.IsNullOrWhiteSpace(pingResult.Message)
                    ? "Domain could not be reached or you are not authenticated. Run on a domain-joined machine with appropriate access."
                    : pingResult.Message.Trim();
                StartupTrace.Write($"PING fail ({pingTimer.ElapsedMilliseconds} ms) attempt={attempt}: {failureMessage}");
                if (attempt == maxAttempts)
                {
                    return DirectoryOperationResult.Failure("DirectoryConnectionFailed", failureMessage);
                }
            }
            catch (OperationCanceledException) when (attemptTimeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Reached only when this attempt's deadline fired and the caller did not cancel; a
                // caller cancellation is not caught and propagates.
                pingTimer.Stop();
                StartupTrace.Write($"PING fail ({pingTimer.ElapsedMilliseconds} ms) attempt={attempt}: Timeout while checking directory connection.");
                if (attempt == maxAttempts)
                {
                    return DirectoryOperationResult.Failure(
                        "DirectoryConnectionFailed",
                        "Timeout while checking directory connection. Please try again.");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter catches everything except an OperationCanceledException raised while
                // the caller's token is cancelled, which propagates.
                pingTimer.Stop();
                StartupTrace.Write($"PING fail ({pingTimer.ElapsedMilliseconds} ms) attempt={attempt}");
                StartupTrace.Write(BuildExceptionDetails(ex));
                if (attempt == maxAttempts)
                {
                    return DirectoryOperationResult.Failure("DirectoryConnectionFailed", ExtractFailureReason(ex));
                }
            }

            if (attempt < maxAttempts)
            {
                // The pause uses the caller's token, so cancelling during the pause throws instead
                // of starting another attempt.
                await Task.Delay(750, ct).ConfigureAwait(false);
            }
        }

        // Every branch of the last attempt returns, so this line is reached only if maxAttempts is
        // below 1.
        return DirectoryOperationResult.Failure(
            "DirectoryConnectionFailed",
            "Domain could not be reached or you are not authenticated. Run on a domain-joined machine with appropriate access.");
    }

    /// <summary>
    /// Always replaces Current with a disconnected state. It logs only when the previous state was
    /// connected or no failure has been logged since the last success.
    /// </summary>
    private DirectoryConnectionState SetFailure(bool previousConnected, string errorMessage)
    {
        Current = new DirectoryConnectionState
        {
            IsEnabled = true,
            IsConnected = false,
            SecurityMode = DirectorySecurityMode.Disconnected,
            LastError = errorMessage,
            LastAttemptUtc = DateTimeOffset.UtcNow
        };

        // Example: connected, then a failure (logged), another failure (skipped), a success, and a
        // failure (logged again).
        if (previousConnected || !_hasLoggedFailureWhileDisconnected)
        {
            _activityLogService.Add(
                "Directory Connection Failed",
                "Directory",
                "Error",
                errorMessage);
            _hasLoggedFailureWhileDisconnected = true;
        }

        return Current;
    }

    /// <summary>
    /// Builds trace text: type name and message; for an LdapException, the error code and server
    /// message ("-" when blank); then the full ToString output with its stack trace.
    /// </summary>
    private static string BuildExceptionDetails(Exception ex)
    {
        if (ex is LdapException ldap)
        {
            var server = string.IsNullOrWhiteSpace(ldap.ServerErrorMessage) ? "-" : ldap.ServerErrorMessage.Trim();
            return $"{ldap.GetType().FullName}: {ldap.Message} (ErrorCode={ldap.ErrorCode}; ServerErrorMessage={server}){Environment.NewLine}{ldap}";
        }

        return $"{ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex}";
    }

    /// <summary>
    /// Same as the trace text but without the type name and stack trace; this is the reason shown
    /// in the state and activity log.
    /// </summary>
    internal static string ExtractFailureReason(Exception ex)
    {
        if (ex is LdapException ldap)
        {
            var server = string.IsNullOrWhiteSpace(ldap.ServerErrorMessage) ? "-" : ldap.ServerErrorMessage.Trim();
            return $"{ldap.Message} (ErrorCode={ldap.ErrorCode}; ServerErrorMessage={server})";
        }

        return ex.Message;
    }
}
