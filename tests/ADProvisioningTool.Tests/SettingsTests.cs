/*
 * Checks LocalAppSettings and the home-folder ACL editor in SettingsViewModel. Missing or damaged
 * settings.json gives defaults. Edits set an unsaved flag. Saving validates the rules, writes
 * settings.json and makes the values visible to new editors and to CreateUserRequestFactory.
 * Discarding restores the saved rules.
 */
using AdProvisioningTool.Core.Models;
using ADProvisioningTool.Services;
using ADProvisioningTool.ViewModels;
using Wpf.Ui.Appearance;
using Xunit;

namespace ADProvisioningTool.Tests;

public sealed class SettingsTests : ProgramTest
{
    [Fact]
    public void MissingOrDamagedSettingsFileGivesTheDefaults()
    {
        // No settings file exists yet, so the defaults apply, including the default ACL.
        var defaults = LocalAppSettings.GetHomeFolderProvisioningDefaults();
        Assert.False(defaults.EnableHomeFolderProvisioning);
        Assert.True(HomeFolderAclConfigurationFactory.IsDefaultAducEquivalent(defaults.AclConfiguration));
        Assert.False(LocalAppSettings.GetHasCompletedFirstLaunch());

        LocalAppSettings.SetHasCompletedFirstLaunch(true);
        Assert.True(LocalAppSettings.GetHasCompletedFirstLaunch());
        // "[" is not a settings object. Every getter falls back to its default, including the
        // first-launch flag that was just saved.
        File.WriteAllText(RuntimeDataPaths.File("settings.json"), "[");
        Assert.Equal(ApplicationTheme.Light, LocalAppSettings.GetTheme());
        Assert.False(LocalAppSettings.GetHasCompletedFirstLaunch());
        Assert.Equal(string.Empty, LocalAppSettings.GetDefaultUpnSuffix());
    }

    [Fact]
    public void EditedRulesAreSavedAndReachNewUserRequests()
    {
        using var editor = new SettingsViewModel(new LocalTemplateService());
        editor.EnableHomeFolderProvisioningByDefault = true;
        // The editor starts with four default rules, so adding one gives the five counted later.
        editor.AddHomeFolderAclRule();
        editor.HomeFolderAclRules[^1].PrincipalType = HomeFolderAclPrincipalType.BuiltInAdministrators;
        editor.HomeFolderAclRules[^1].AppliesTo = HomeFolderAclAppliesToPreset.ThisFolderSubfoldersAndFiles;
        Assert.True(editor.HasUnsavedHomeFolderProvisioningDefaults);

        Assert.True(editor.TrySaveHomeFolderProvisioningDefaults());

        Assert.False(editor.HasUnsavedHomeFolderProvisioningDefaults);
        // The preset enum is written to the file by its name.
        Assert.Contains("ThisFolderSubfoldersAndFiles", File.ReadAllText(RuntimeDataPaths.File("settings.json")));
        using var reopened = new SettingsViewModel(new LocalTemplateService());
        Assert.True(reopened.EnableHomeFolderProvisioningByDefault);
        Assert.Equal(5, reopened.HomeFolderAclRules.Count);
        // The saved settings now drive the global defaults that new user requests start from.
        var global = CreateUserRequestFactory.ResolveGlobalHomeFolderProvisioning();
        Assert.True(global.EnableHomeFolderProvisioning);
        Assert.Contains(global.AclConfiguration!.Rules, rule => rule.AppliesTo == HomeFolderAclAppliesToPreset.ThisFolderSubfoldersAndFiles);
        Assert.Equal(5, LocalAppSettings.GetHomeFolderProvisioningDefaults().AclConfiguration!.Rules.Count);
    }

    [Fact]
    public void DuplicateEnabledRuleIsRefusedAndDiscardRestoresTheSavedRules()
    {
        using var editor = new SettingsViewModel(new LocalTemplateService());
        // Removing one rule and adding two identical new rules creates a duplicate enabled pair,
        // which the save must refuse.
        editor.RemoveHomeFolderAclRule(editor.HomeFolderAclRules[0]);
        editor.AddHomeFolderAclRule();
        editor.AddHomeFolderAclRule();

        Assert.False(editor.TrySaveHomeFolderProvisioningDefaults());
        Assert.Equal("Duplicate enabled permission entries are not allowed.", editor.HomeFolderAclMessage);
        // A refused save writes no file.
        Assert.False(File.Exists(RuntimeDataPaths.File("settings.json")));

        editor.DiscardHomeFolderProvisioningDefaults();
        Assert.False(editor.HasUnsavedHomeFolderProvisioningDefaults);
        // Discard goes back to the four default rules and clears the error message.
        Assert.Equal(4, editor.HomeFolderAclRules.Count);
        Assert.Null(editor.HomeFolderAclMessage);
    }

    [Fact]
    public void SharedNetworkPathsAreMadeFull()
    {
        // Whitespace-only input resolves to an empty path.
        Assert.Equal(string.Empty, LocalAppSettings.ResolveSharedNetworkFilePath("  ").NormalizedPath);
        var resolution = LocalAppSettings.ResolveSharedNetworkFilePath("licenses/license.json");
        // A relative path is made absolute with Path.GetFullPath against the current directory,
        // and it is not flagged as a mapped drive.
        Assert.Equal(Path.GetFullPath("licenses/license.json"), resolution.NormalizedPath);
        Assert.False(resolution.IsMappedDrivePath);
    }
}
