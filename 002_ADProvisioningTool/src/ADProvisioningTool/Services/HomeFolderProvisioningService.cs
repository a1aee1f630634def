/*
 * Sets up a home folder for a user who was just created. ProvisionAsync resolves the effective
 * options and stops early when provisioning is off. Otherwise it runs Provision on a worker thread
 * and writes the outcome to the activity log. Provision checks the path, creates the folder,
 * applies the permission rules, then writes the home attributes over a fresh bound LDAP
 * connection. On failure, the result also records whether this run created the folder or found it
 * already there.
 */
using System.DirectoryServices.Protocols;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using ADProvisioningTool.Interfaces;
using ADProvisioningTool.Models;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;

namespace ADProvisioningTool.Services;

/// <summary>
/// Creates a new user's home folder on a UNC share, applies the configured permission entries and
/// writes homeDirectory and homeDrive to the user. Each stage that fails ends the run with a result
/// naming it; nothing is thrown.
/// </summary>
public sealed class HomeFolderProvisioningService : IHomeFolderProvisioningService
{
    private static readonly Regex UncPathPattern = new(@"^\\\\[^\\/?.][^\\/]*\\[^\\/]+", RegexOptions.Compiled);
    private readonly LdapDirectoryContext _directoryContext;
    private readonly IActivityLogService _activityLogService;

    public HomeFolderProvisioningService(LdapDirectoryContext directoryContext, IActivityLogService activityLogService)
    {
        _directoryContext = directoryContext;
        _activityLogService = activityLogService;
    }

    /// <summary>
    /// Delegates to AdUserProvisioningService's static resolver, so both services derive the
    /// effective settings the same way.
    /// </summary>
    public HomeFolderProvisioningOptions ResolveEffectiveHomeFolderProvisioningOptions(HomeFolderProvisioningOptions requestOptions)
        => AdUserProvisioningService.ResolveEffectiveHomeFolderProvisioningOptions(requestOptions);

    public string? ResolveHomeFolderPath(CreateUserRequest request)
    {
        // A blank or whitespace result becomes null, so Provision has a single blank case to
        // reject.
        var path = AdUserProvisioningService.ResolveHomeDirectoryForMessage(request);
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    public Task<HomeFolderProvisioningResult> ProvisionAsync(CreateUserRequest request, string createdUserDistinguishedName, SecurityIdentifier? createdUserSid, CancellationToken ct = default)
    {
        // The resolved options decide whether anything runs, not the raw request options.
        var options = ResolveEffectiveHomeFolderProvisioningOptions(request.HomeFolderProvisioning ?? new HomeFolderProvisioningOptions());
        if (!options.EnableHomeFolderProvisioning)
        {
            // A skipped run reports success with IsEnabled false, so callers can tell it from a
            // completed run; nothing is logged.
            return Task.FromResult(new HomeFolderProvisioningResult { IsEnabled = false, IsSuccess = true, Message = "Home folder provisioning is not enabled." });
        }

        // The file-system and LDAP calls block, so they run on the thread pool. The token can only
        // cancel the task before it starts, because Provision does not check it.
        return Task.Run(() =>
        {
            var result = Provision(request, options, createdUserDistinguishedName, createdUserSid);
            // Each enabled run adds one entry. The target is the folder path when one is known,
            // else the user's DN, and failures carry a Stage tag.
            _activityLogService.Add(
                "Home Folder",
                result.FolderPath ?? createdUserDistinguishedName,
                result.IsSuccess ? "Success" : "Error",
                result.IsSuccess ? result.Message : $"[HomeFolderProvisioning] Stage={result.FailureStage}; {result.ErrorMessage}");
            return result;
        }, ct);
    }

    private HomeFolderProvisioningResult Provision(CreateUserRequest request, HomeFolderProvisioningOptions options, string userDn, SecurityIdentifier? userSid)
    {
        var path = ResolveHomeFolderPath(request);
        if (path is null)
        {
            return HomeFolderProvisioningResult.Failure(string.Empty, "path validation", "HomeDirectory is blank.");
        }

        if (!UncPathPattern.IsMatch(path))
        {
            return HomeFolderProvisioningResult.Failure(path, "path validation", $"'{path}' is not a valid UNC path such as \\\\server\\share\\user.");
        }

        // Besides giving a clear message off Windows, this check satisfies the platform analyzer
        // for the Windows-only ApplyAcl call.
        if (!OperatingSystem.IsWindows())
        {
            return HomeFolderProvisioningResult.Failure(path, "folder creation", "Home folders on network shares can only be created on Windows.");
        }

        // Read before creation so the result can say whether this run made the folder.
        var existed = Directory.Exists(path);
        try
        {
            Directory.CreateDirectory(path);
            ApplyAcl(path, options.AclConfiguration!, userSid);
        }
        catch (Exception ex)
        {
            // The stage is inferred afterwards: if the folder now exists, the ACL step failed;
            // otherwise creation failed. Example: existed=false and a failed ACL step gives stage
            // ACL with FolderCreated=true, which shows a folder was left behind.
            var stage = Directory.Exists(path) ? "ACL" : "folder creation";
            return WithFolderState(HomeFolderProvisioningResult.Failure(path, stage, ex.Message), !existed && Directory.Exists(path), existed);
        }

        try
        {
            WriteHomeAttributes(userDn, path, options);
        }
        catch (Exception ex)
        {
            // The folder exists by now, so FolderCreated is just !existed. The folder and its
            // permissions stay in place when the directory write fails.
            return WithFolderState(HomeFolderProvisioningResult.Failure(path, "directory attribute update", ex.Message), !existed, existed);
        }

        return new HomeFolderProvisioningResult
        {
            IsEnabled = true,
            IsSuccess = true,
            FolderPath = path,
            FolderCreated = !existed,
            FolderAlreadyExisted = existed,
            Message = existed ? $"Home folder {path} already existed and was configured." : $"Home folder {path} was created."
        };
    }

    /// <summary>
    /// Full Control for each enabled rule; the applies-to presets map to the inheritance flags
    /// Windows uses for the same choices. Inherited entries are kept when PreserveInheritance is on.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void ApplyAcl(string path, HomeFolderAclConfiguration configuration, SecurityIdentifier? userSid)
    {
        var directory = new DirectoryInfo(path);
        var security = directory.GetAccessControl();
        // When PreserveInheritance is off, the folder stops inheriting from its parent. The true
        // second argument still copies the current inherited entries in as explicit ones.
        security.SetAccessRuleProtection(!configuration.PreserveInheritance, true);
        foreach (var rule in configuration.Rules.Where(rule => rule.Enabled))
        {
            // A user rule with no SID throws here; Provision reports that as an ACL-stage failure
            // with the folder already created.
            var principal = rule.PrincipalType == HomeFolderAclPrincipalType.BuiltInAdministrators
                ? new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                : userSid ?? throw new InvalidOperationException("The created user's SID is not known, so its permission entry could not be applied.");
            // SubfoldersAndFilesOnly adds InheritOnly, so the entry skips the folder itself.
            // ThisFolderSubfoldersAndFiles covers everything, and any other preset covers only
            // this folder.
            var (inheritance, propagation) = rule.AppliesTo switch
            {
                HomeFolderAclAppliesToPreset.SubfoldersAndFilesOnly => (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly),
                HomeFolderAclAppliesToPreset.ThisFolderSubfoldersAndFiles => (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None),
                _ => (InheritanceFlags.None, PropagationFlags.None)
            };
            security.AddAccessRule(new FileSystemAccessRule(principal, FileSystemRights.FullControl, inheritance, propagation, AccessControlType.Allow));
        }

        // Rules are built in memory and written only here, so a throw inside the loop leaves the
        // folder's ACL unchanged.
        directory.SetAccessControl(security);
    }

    private void WriteHomeAttributes(string userDn, string path, HomeFolderProvisioningOptions options)
    {
        // All chosen attributes go in one ModifyRequest, so they are sent in a single request.
        var request = new ModifyRequest(userDn);
        if (options.SetHomeDirectoryAttribute)
        {
            request.Modifications.Add(Replace("homeDirectory", path));
        }

        // A blank drive letter skips homeDrive even when it is switched on.
        if (options.SetHomeDriveAttribute && !string.IsNullOrWhiteSpace(options.HomeDriveLetter))
        {
            request.Modifications.Add(Replace("homeDrive", options.HomeDriveLetter));
        }

        // With nothing to change, no connection is opened.
        if (request.Modifications.Count == 0)
        {
            return;
        }

        // A new bound connection is used per call and disposed on return. Anything thrown by
        // SendRequest or the cast is reported by Provision as the directory attribute update
        // stage.
        using var connection = _directoryContext.CreateBoundConnection();
        _ = (ModifyResponse)connection.SendRequest(request);
    }

    private static DirectoryAttributeModification Replace(string name, string value)
    {
        // Replace with one value overwrites whatever the attribute held before.
        var modification = new DirectoryAttributeModification { Name = name, Operation = DirectoryAttributeOperation.Replace };
        modification.Add(value);
        return modification;
    }

    /// <summary>
    /// Mutates the failure result in place and returns the same object.
    /// </summary>
    private static HomeFolderProvisioningResult WithFolderState(HomeFolderProvisioningResult result, bool created, bool existed)
    {
        result.FolderCreated = created;
        result.FolderAlreadyExisted = existed;
        return result;
    }
}
