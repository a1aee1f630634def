using ADProvisioningTool.Models;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Licensing;
using AdProvisioningTool.Core.Models.Provisioning;

namespace ADProvisioningTool.Services;

    /// <summary>
    /// Service decorator that prevents user creation when the application is not licensed.
    /// 
    /// This decorator wraps the base user provisioning service and enforces licensing 
    /// restrictions before allowing user creation. It checks the current runtime license
    /// status and either delegates to the inner service (if licensed) or returns a failure
    /// result with detailed error information.
    /// 
    /// This is part of the decorator pattern implementation for adding cross-cutting concerns
    /// like licensing validation without modifying the core business logic.
    /// </summary>
    public sealed class LicensedUserProvisioningService : IUserProvisioningService
    {
        /// <summary>
        /// The inner service that actually performs user creation operations.
        /// </summary>
        private readonly IUserProvisioningService _inner;

        /// <summary>
        /// Service that provides current runtime license status information.
        /// </summary>
        private readonly ILicensingService _licensingService;

        /// <summary>
        /// Service for logging license-related activities (e.g., blocked attempts).
        /// </summary>
        private readonly IActivityLogService _activityLogService;

        /// <summary>
        /// Initializes a new instance of the LicensedUserProvisioningService class.
        /// Sets up the decorator with required dependencies.
        /// </summary>
        /// <param name="inner">The service that will actually create users if licensed.</param>
        /// <param name="licensingService">Service providing current license status.</param>
        /// <param name="activityLogService">Service for logging license-related blocks.</param>
        public LicensedUserProvisioningService(
            IUserProvisioningService inner,
            ILicensingService licensingService,
            IActivityLogService activityLogService)
        {
            // Each dependency is stored as given with no null check, so a missing one only
            // surfaces when CreateUserAsync first uses it.
            _inner = inner;
            // The licence status is read on every call rather than cached here, so a licence
            // installed or expired while the app runs takes effect on the next request.
            _licensingService = licensingService;
            // The activity log is written only on the blocked path; successful and failed
            // creations are left for the inner service to report.
            _activityLogService = activityLogService;
        }

        /// <summary>
        /// Creates a new user account, but only if the application is licensed.
        /// 
        /// If licensed: delegates the creation to the inner service.
        /// If not licensed: logs the blocked attempt and returns a failure result.
        /// 
        /// The failure result includes specific error information about the license
        /// status to help users understand why their request was blocked.
        /// </summary>
        /// <param name="request">The user creation request containing all user details.</param>
        /// <param name="ct">Cancellation token for async operations.</param>
        /// <returns>
        /// Task that resolves to a CreateUserResult. If licensed, returns result from inner service.
        /// If not licensed, returns a failure result with license-specific error information.
        /// </returns>
        public Task<CreateUserResult> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default)
        {
            // Get current license status
            var status = _licensingService.Current;
            
            // Validate licensing - check if user creation is allowed
            if (!ProtectedActionGuard.IsAllowed(status, "Create User", out var message))
            {
                // Determine user principal name for logging (prefer UPN, fallback to SAM)
                var userPrincipal = !string.IsNullOrWhiteSpace(request?.UserPrincipalName)
                    ? request.UserPrincipalName
                    : !string.IsNullOrWhiteSpace(request?.SamAccountName)
                      ? request.SamAccountName
                      : "Unknown user";

                // Log the blocked attempt for security/audit purposes
                _activityLogService.Add("Create User", userPrincipal, "Error", $"Blocked by licensing. State={status.State}; Message={message}");

                // Return failure result with specific licensing error information
                return Task.FromResult(CreateUserResult.Failure(
                    ProvisioningErrorCode.Unknown,
                    message,
                    null, null, null));
            }

            // License check passed - delegate to inner service
            return _inner.CreateUserAsync(request, ct);
        }
    }
