/*
 * Calls HomeFolderProvisioningService directly with a context built from default options and its
 * own activity log. Disabled options return a result marked not enabled. Blank or local paths fail
 * at the "path validation" stage, before any directory work. Each such failure is mapped to a
 * user-facing summary and logged as a Home Folder error.
 */
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Directory;
using AdProvisioningTool.Core.Models.Provisioning;
using ADProvisioningTool.Services;
using Xunit;

namespace ADProvisioningTool.Tests;

public sealed class HomeFolderTests : ProgramTest
{
    /// <summary>
    /// InheritGlobalDefaults is false so saved settings cannot change the outcome. homeDirectory is
    /// added only when a value is given.
    /// </summary>
    private static CreateUserRequest Request(string? homeDirectory, bool enabled)
    {
        var request = new CreateUserRequest
        {
            SamAccountName = "jdoe",
            HomeFolderProvisioning = new HomeFolderProvisioningOptions { EnableHomeFolderProvisioning = enabled, InheritGlobalDefaults = false }
        };
        if (homeDirectory is not null)
        {
            request.AttributeBag["homeDirectory"] = homeDirectory;
        }

        return request;
    }

    [Fact]
    public async Task DisabledOptionsDoNothing()
    {
        var service = new HomeFolderProvisioningService(new LdapDirectoryContext(new DirectoryConnectionOptions()), new ActivityLogService());

        var result = await service.ProvisionAsync(Request(@"\\files\home\jdoe", enabled: false), "CN=jdoe," + OuDn, null);

        // IsEnabled false means the step was skipped, not that it failed.
        Assert.False(result.IsEnabled);
    }

    [Fact]
    public async Task BlankOrLocalPathsFailAsAnInvalidHomeFolderPath()
    {
        var log = new ActivityLogService();
        var service = new HomeFolderProvisioningService(new LdapDirectoryContext(new DirectoryConnectionOptions()), log);

        // A whitespace-only path and a drive-letter path are both rejected.
        foreach (var path in new[] { "  ", @"C:\home\jdoe" })
        {
            var result = await service.ProvisionAsync(Request(path, enabled: true), "CN=jdoe," + OuDn, null);

            Assert.True(result.IsEnabled);
            Assert.False(result.IsSuccess);
            Assert.Equal("path validation", result.FailureStage);
            // The create result is an empty failure, so the summary comes from the home-folder
            // result's failure stage.
            var message = ActivityMessageMapper.ForCreateUser(CreateUserResult.Failure(ProvisioningErrorCode.Unknown, string.Empty), null, null, result);
            Assert.Equal("The home folder path is invalid.", message.Summary);
        }

        // Each failed attempt logs one error, giving two for the two paths.
        Assert.Equal(2, log.Items.Count(item => item.Action == "Home Folder" && item.Status == "Error"));
    }
}
