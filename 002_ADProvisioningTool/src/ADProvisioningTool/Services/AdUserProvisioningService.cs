/*
 * Provisions one directory user account and records the outcome in the activity log. Requests are
 * rejected early if their password options conflict, if the directory is offline, or if it lacks
 * LDAPS write access; these flags are read from AppServiceFactory's static state. The account is
 * then checked as a duplicate and its group names are normalized before a
 * DirectoryUserCreateRequest goes to the directory user service. After a successful create, a home
 * folder may be provisioned. Any group, password or home-folder warnings are merged into one
 * summary that sets the log level (Success, Warning or Error) and the caller-facing
 * CreateUserResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ADProvisioningTool.Interfaces;
using ADProvisioningTool.Models;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Directory;
using AdProvisioningTool.Core.Models.Provisioning;

namespace ADProvisioningTool.Services
{
    /// <summary>
    /// Orchestrates user provisioning workflow:
    /// validation -> create user -> optional post-create warning handling -> activity log.
    /// Delegates directory create semantics to IDirectoryUserService.
    /// </summary>
    public sealed class AdUserProvisioningService : IUserProvisioningService
    {
        private readonly IDirectoryUserService _directoryUserService;
        /// <summary>
        /// May hold null, because the constructor parameter defaults to null;
        /// NormalizeGroupSamAccountNamesAsync then passes trimmed group names through unresolved.
        /// </summary>
        private readonly IDirectoryGroupService _directoryGroupService;
        private readonly IActivityLogService _activityLogService;

        public AdUserProvisioningService(
            IDirectoryUserService directoryUserService,
            IActivityLogService activityLogService,
            IDirectoryGroupService? directoryGroupService = null)
        {
            _directoryUserService = directoryUserService;
            _activityLogService = activityLogService;
            _directoryGroupService = directoryGroupService;
        }

        public async Task<CreateUserResult> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default)
        {
            var logTarget = ResolveLogTarget(request);

            // Conflicting password options are checked before connectivity, so they are rejected
            // even when the directory is offline.
            if (request.MustChangePasswordAtNextLogon && request.UserCannotChangePassword)
            {
                var incompatibleMessage = "The selected account options are incompatible. A user cannot be required to change their password while also being prevented from changing it.";
                _activityLogService.Add("Create User", logTarget, "Error", $"Failure. ErrorCode={ProvisioningErrorCode.ValidationFailed}; Message={incompatibleMessage}");
                return CreateUserResult.Failure(ProvisioningErrorCode.ValidationFailed, incompatibleMessage);
            }

            // IsDirectoryOnline and HasLdapsWriteAccess are process-wide static flags, so their
            // values at call time decide whether any directory call is made.
            if (!AppServiceFactory.IsDirectoryOnline)
            {
                var failure = CreateUserResult.Failure(
                    ProvisioningErrorCode.DirectoryNotConnected,
                    "Directory is not connected. Configure a domain and connect from a domain-joined machine.");
                _activityLogService.Add("Create User", logTarget, "Error", $"Failure. ErrorCode={failure.ErrorCode}; Message={failure.Message}");
                return failure;
            }

            // A plain LDAP connection is reported as ValidationFailed, not DirectoryNotConnected,
            // because the directory is reachable but not writable over a secure channel.
            if (!AppServiceFactory.HasLdapsWriteAccess)
            {
                var failure = CreateUserResult.Failure(
                    ProvisioningErrorCode.ValidationFailed,
                    "Connected via LDAP (non-secure). User creation requires LDAPS.");
                _activityLogService.Add("Create User", logTarget, "Error", $"Failure. ErrorCode={failure.ErrorCode}; Message={failure.Message}");
                return failure;
            }

            // The try covers only the directory work. Any exception from the duplicate check,
            // group resolution, create or home folder step is logged with its real message but
            // returned as a generic Unknown failure.
            try
            {
                // Step 1: preflight duplicate check.
                var existsResult = await _directoryUserService.UserExistsBySamAccountNameAsync(request.SamAccountName, ct);
                // A non-success lookup is mapped through ProvisioningErrorMapper and returned
                // before any group resolution or create takes place.
                if (!existsResult.IsSuccess)
                {
                    var mapped = ProvisioningErrorMapper.ToCreateUserResult(existsResult);
                    _activityLogService.Add("Create User", logTarget, "Error", $"Failure. ErrorCode={mapped.ErrorCode}; Message={mapped.Message}");
                    return mapped;
                }

                // Step 2: normalize groups and prepare create request.
                var normalizedMemberOfSamAccountNames = await NormalizeGroupSamAccountNamesAsync(request.MemberOfSamAccountNames, ct);

                // Null strings become empty, while Email and Password pass through as given. The
                // attribute bag is copied into a new case-insensitive dictionary, so the edits
                // below do not touch the caller's bag.
                var directoryCreateRequest = new DirectoryUserCreateRequest
                {
                    SamAccountName = request.SamAccountName ?? string.Empty,
                    UserPrincipalName = request.UserPrincipalName ?? string.Empty,
                    DisplayName = request.DisplayName ?? string.Empty,
                    GivenName = request.GivenName ?? string.Empty,
                    Surname = request.Surname ?? string.Empty,
                    Email = request.Email,
                    OuDistinguishedName = request.OuDistinguishedName ?? string.Empty,
                    Password = request.Password,
                    PasswordNeverExpires = request.PasswordNeverExpires,
                    UserCannotChangePassword = request.UserCannotChangePassword,
                    MustChangePasswordAtNextLogon = request.MustChangePasswordAtNextLogon,
                    MemberOfSamAccountNames = normalizedMemberOfSamAccountNames,
                    AttributeBag = new Dictionary<string, string>(request.AttributeBag ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                };

                if (!string.IsNullOrWhiteSpace(request.Email))
                {
                    // Because the bag ignores case, this trimmed value replaces any "mail" or
                    // "MAIL" entry the caller supplied.
                    directoryCreateRequest.AttributeBag["mail"] = request.Email.Trim();
                }

                // When home folder provisioning is enabled, homeDirectory and homeDrive are
                // removed from the create request only. The caller's request still holds them, and
                // that request is what the home folder step clones.
                var effectiveHomeFolderOptions = ResolveEffectiveHomeFolderProvisioningOptions(request.HomeFolderProvisioning);
                if (effectiveHomeFolderOptions.EnableHomeFolderProvisioning)
                {
                    if (effectiveHomeFolderOptions.SetHomeDirectoryAttribute)
                    {
                        directoryCreateRequest.AttributeBag.Remove("homeDirectory");
                    }

                    if (effectiveHomeFolderOptions.SetHomeDriveAttribute)
                    {
                        directoryCreateRequest.AttributeBag.Remove("homeDrive");
                    }
                }

                // Step 3: create user in directory.
                var createResult = await _directoryUserService.CreateUserAsync(directoryCreateRequest, ct);
                var mappedResult = ProvisioningErrorMapper.ToCreateUserResult(createResult);
                HomeFolderProvisioningResult? homeFolderResult = null;

                // A home folder is attempted only after the mapped create result succeeds. A
                // failure here becomes a warning appended to the success message, not a failed
                // result.
                if (mappedResult.IsSuccess && effectiveHomeFolderOptions.EnableHomeFolderProvisioning)
                {
                    homeFolderResult = await TryProvisionHomeFolderAsync(
                        request,
                        effectiveHomeFolderOptions,
                        createResult,
                        ct).ConfigureAwait(false);

                    if (homeFolderResult != null && homeFolderResult.IsEnabled && !homeFolderResult.IsSuccess)
                    {
                        mappedResult.Message = AppendHomeFolderWarning(mappedResult.Message, homeFolderResult);
                    }
                    else if (homeFolderResult != null && homeFolderResult.IsEnabled && homeFolderResult.IsSuccess && !string.IsNullOrWhiteSpace(homeFolderResult.Message))
                    {
                        mappedResult.Message = AppendHomeFolderSuccess(mappedResult.Message, homeFolderResult);
                    }
                }

                // The summary starts as the whole message only when it contains a group-warnings
                // section. For example, "User created. Group warnings: X not found" is kept whole,
                // while "User created." gives "None".
                var warningSummary = mappedResult.Message?.Contains("Group warnings:", StringComparison.OrdinalIgnoreCase) == true
                    ? mappedResult.Message
                    : "None";

                var hasCreateWarning = createResult.IsSuccess && HasPostCreateWarning(createResult);
                if (hasCreateWarning)
                {
                    warningSummary = warningSummary == "None"
                        ? createResult.Message
                        : warningSummary + "; " + createResult.Message;
                }

                // If the summary already holds the full message, it already includes the "Home
                // folder warning" text added above. The containment check avoids appending that
                // failure a second time.
                if (homeFolderResult != null && homeFolderResult.IsEnabled && !homeFolderResult.IsSuccess)
                {
                    warningSummary = warningSummary == "None"
                        ? homeFolderResult.Message
                        : warningSummary.Contains("Home folder warning", StringComparison.OrdinalIgnoreCase)
                            ? warningSummary
                            : warningSummary + "; " + homeFolderResult.Message;
                }

                var logOutcome = mappedResult.IsSuccess
                    ? BuildSuccessOutcomeMessage(createResult, warningSummary)
                    : $"Failure. ErrorCode={mappedResult.ErrorCode}; Message={mappedResult.Message}; DirectoryErrorCode={createResult.ErrorCode}; DirectoryMessage={createResult.Message}; DirectoryDiagnostics={createResult.DiagnosticMessage}";

                _activityLogService.Add(
                    "Create User",
                    logTarget,
                    mappedResult.IsSuccess ? (warningSummary == "None" ? "Success" : "Warning") : "Error",
                    logOutcome);

                return mappedResult;
            }
            catch (Exception ex)
            {
                // The exception text goes only to the activity log, and the caller receives a
                // fixed message.
                _activityLogService.Add(
                    "Create User",
                    logTarget,
                    "Error",
                    $"Failure. ErrorCode={ProvisioningErrorCode.Unknown}; Message={ex.Message}");

                return CreateUserResult.Failure(
                    ProvisioningErrorCode.Unknown,
                    "We couldn't complete provisioning due to an unexpected error. Please try again.");
            }
        }

        /// <summary>
        /// Prefers the UPN, then the sAMAccountName, then a fixed label. The null-conditional reads
        /// make it return "Unknown user" for a null request.
        /// </summary>
        private static string ResolveLogTarget(CreateUserRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request?.UserPrincipalName))
            {
                return request.UserPrincipalName;
            }

            if (!string.IsNullOrWhiteSpace(request?.SamAccountName))
            {
                return request.SamAccountName;
            }

            return "Unknown user";
        }

        /// <summary>
        /// Each entry is trimmed and blank entries are skipped. Each remaining name is replaced by
        /// the canonical sAMAccountName from the group service when one resolves, and otherwise
        /// kept as typed. The list is then de-duplicated and sorted ignoring case. Example with no
        /// group service: [" Sales ", "sales", "", "HR"] becomes ["HR", "Sales"], since Distinct
        /// keeps the first of "Sales"/"sales".
        /// </summary>
        private async Task<List<string>> NormalizeGroupSamAccountNamesAsync(
            IEnumerable<string>? sourceGroups,
            CancellationToken ct)
        {
            var normalized = new List<string>();
            if (sourceGroups == null)
            {
                return normalized;
            }

            foreach (var sourceGroup in sourceGroups)
            {
                // Cancellation is checked before each group so a long list can be stopped between
                // lookups.
                ct.ThrowIfCancellationRequested();

                var sam = sourceGroup?.Trim();
                if (string.IsNullOrWhiteSpace(sam))
                {
                    continue;
                }

                if (_directoryGroupService == null)
                {
                    normalized.Add(sam);
                    continue;
                }

                var resolved = await _directoryGroupService.ResolveBySamAccountNameAsync(sam, ct);
                if (resolved != null && !string.IsNullOrWhiteSpace(resolved.SamAccountName))
                {
                    normalized.Add(resolved.SamAccountName);
                    continue;
                }

                normalized.Add(sam);
            }

            return normalized
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// When the request asks to inherit, its own option values are discarded in favor of the
        /// global defaults from LocalAppSettings. Those defaults are marked as inherited before
        /// normalizing with the second argument set to true.
        /// </summary>
        internal static HomeFolderProvisioningOptions ResolveEffectiveHomeFolderProvisioningOptions(HomeFolderProvisioningOptions? options)
        {
            if (options?.InheritGlobalDefaults == true)
            {
                var globals = LocalAppSettings.GetHomeFolderProvisioningDefaults();
                globals.InheritGlobalDefaults = true;
                return HomeFolderProvisioningOptionsNormalizer.Normalize(globals, true);
            }

            return HomeFolderProvisioningOptionsNormalizer.Normalize(options);
        }

        /// <summary>
        /// Runs three prerequisite checks in order: an LDAP directory context, the created user's
        /// DN, then its SID. The first one missing returns a Failure result naming that stage, so
        /// the caller reports a warning instead of throwing.
        /// </summary>
        private async Task<HomeFolderProvisioningResult?> TryProvisionHomeFolderAsync(
            CreateUserRequest request,
            HomeFolderProvisioningOptions effectiveOptions,
            DirectoryOperationResult createResult,
            CancellationToken ct)
        {
            if (AppServiceFactory.DirectoryContext is not LdapDirectoryContext ldapDirectoryContext)
            {
                return HomeFolderProvisioningResult.Failure(
                    ResolveHomeDirectoryForMessage(request),
                    "directory context",
                    "LDAP directory context is unavailable.");
            }

            if (string.IsNullOrWhiteSpace(createResult.DistinguishedName))
            {
                return HomeFolderProvisioningResult.Failure(
                    ResolveHomeDirectoryForMessage(request),
                    "created user lookup",
                    "Created user distinguished name was not returned.");
            }

            System.Security.Principal.SecurityIdentifier createdUserSid;
            // A missing SID is thrown here on purpose so that it and an unparsable SID string
            // share the single catch below and produce the same failure message.
            try
            {
                if (string.IsNullOrWhiteSpace(createResult.CreatedUserSid))
                {
                    throw new InvalidOperationException("SID missing.");
                }

                createdUserSid = new System.Security.Principal.SecurityIdentifier(createResult.CreatedUserSid);
            }
            catch
            {
                return HomeFolderProvisioningResult.Failure(
                    ResolveHomeDirectoryForMessage(request),
                    "created user SID lookup",
                    "Created user SID was not returned.");
            }

            var requestForHomeFolder = CloneRequestForHomeFolderProvisioning(request, effectiveOptions);
            // A new HomeFolderProvisioningService is built on each call, sharing this class's
            // activity log service.
            var service = new HomeFolderProvisioningService(ldapDirectoryContext, _activityLogService);

            return await service.ProvisionAsync(
                requestForHomeFolder,
                createResult.DistinguishedName,
                createdUserSid,
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The group list and attribute bag are copied into new collections, and the request's own
        /// home folder options are replaced by a clone of the effective options. The home folder
        /// step therefore sees resolved settings and cannot alter the caller's request.
        /// </summary>
        private static CreateUserRequest CloneRequestForHomeFolderProvisioning(
            CreateUserRequest source,
            HomeFolderProvisioningOptions effectiveOptions)
        {
            return new CreateUserRequest
            {
                SamAccountName = source.SamAccountName,
                UserPrincipalName = source.UserPrincipalName,
                DisplayName = source.DisplayName,
                GivenName = source.GivenName,
                Surname = source.Surname,
                Email = source.Email,
                OuDistinguishedName = source.OuDistinguishedName,
                Password = source.Password,
                PasswordNeverExpires = source.PasswordNeverExpires,
                UserCannotChangePassword = source.UserCannotChangePassword,
                MustChangePasswordAtNextLogon = source.MustChangePasswordAtNextLogon,
                MemberOfSamAccountNames = source.MemberOfSamAccountNames?.ToList() ?? new List<string>(),
                AttributeBag = new Dictionary<string, string>(source.AttributeBag ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                HomeFolderProvisioning = effectiveOptions.Clone()
            };
        }

        /// <summary>
        /// Returns the trimmed homeDirectory value for use in failure messages, or an empty string
        /// when the bag is null, lacks the key or holds null.
        /// </summary>
        internal static string ResolveHomeDirectoryForMessage(CreateUserRequest request)
        {
            return request.AttributeBag != null && request.AttributeBag.TryGetValue("homeDirectory", out var value)
                ? value?.Trim() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Builds the warning text from the base message, folder state, failing stage and error.
        /// Example: an empty message, FolderCreated false, FolderAlreadyExisted true, stage
        /// "permissions" and no path give "User created. Home folder warning: account creation
        /// succeeded, folder already existed, but permissions failed for (not resolved). " followed
        /// by the error text.
        /// </summary>
        private static string AppendHomeFolderWarning(
            string? message,
            HomeFolderProvisioningResult result)
        {
            var baseMessage = string.IsNullOrWhiteSpace(message)
                ? "User created."
                : message.Trim();

            var folderStatus = string.IsNullOrWhiteSpace(result.FolderPath)
                ? "(not resolved)"
                : result.FolderPath;

            // FolderCreated is checked first, so it wins over FolderAlreadyExisted if both are
            // set.
            var action = result.FolderCreated
                ? "folder was created"
                : result.FolderAlreadyExisted
                    ? "folder already existed"
                    : "folder state was not confirmed";

            return $"{baseMessage} Home folder warning: account creation succeeded, {action}, but {result.FailureStage} failed for {folderStatus}. {result.ErrorMessage}";
        }

        private static string AppendHomeFolderSuccess(string? message, HomeFolderProvisioningResult result)
        {
            var baseMessage = string.IsNullOrWhiteSpace(message)
                ? "User created."
                : message.Trim();

            return $"{baseMessage} {result.Message}";
        }

        /// <summary>
        /// Post-create warnings are found only by matching these phrases in the directory result's
        /// message, ignoring case. A success message worded differently counts as a clean create.
        /// </summary>
        private static bool HasPostCreateWarning(DirectoryOperationResult result)
        {
            if (!result.IsSuccess)
            {
                return false;
            }

            return result.Message.Contains("password could not be set", StringComparison.OrdinalIgnoreCase)
                || result.Message.Contains("post-create warning", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The DN prints as "-" when absent, and the Diagnostics part is added only when diagnostic
        /// text exists.
        /// </summary>
        private static string BuildSuccessOutcomeMessage(DirectoryOperationResult createResult, string warningSummary)
        {
            var diagnostics = string.IsNullOrWhiteSpace(createResult.DiagnosticMessage)
                ? string.Empty
                : $"; Diagnostics={createResult.DiagnosticMessage}";

            return $"Success. DistinguishedName={createResult.DistinguishedName ?? "-"}; Warnings={warningSummary}{diagnostics}";
        }
    }
}
