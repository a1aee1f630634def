/*
 * Supports the home-folder permission editor. Fixed option lists pair enum values with display
 * labels, and conversion helpers move rules between a HomeFolderAclConfiguration and editable row
 * view models. Both directions pass through HomeFolderAclConfigurationFactory.Normalize, so the
 * rows that are shown and the configuration built from them are normalized the same way. The three
 * message methods read a configuration and return null when there is nothing to report. Otherwise
 * they return an error for duplicate enabled rules, a warning when inheritance is off with no
 * enabled rules, or a note when only inherited permissions apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ADProvisioningTool.ViewModels;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.Services;

public static class HomeFolderAclEditorSupport
{
    /// <summary>
    /// Each option list is built once and shared by every caller.
    /// </summary>
    public static IReadOnlyList<HomeFolderAclOptionItem<HomeFolderAclPrincipalType>> PrincipalOptions { get; } =
    [
        new(HomeFolderAclPrincipalType.CreatedUser, "Created User"),
        new(HomeFolderAclPrincipalType.BuiltInAdministrators, "Built-in Administrators")
    ];

    public static IReadOnlyList<HomeFolderAclOptionItem<HomeFolderAclAppliesToPreset>> AppliesToOptions { get; } =
    [
        new(HomeFolderAclAppliesToPreset.ThisFolderOnly, "This folder only"),
        new(HomeFolderAclAppliesToPreset.SubfoldersAndFilesOnly, "Subfolders and files only"),
        new(HomeFolderAclAppliesToPreset.ThisFolderSubfoldersAndFiles, "This folder, subfolders, and files")
    ];

    public static IReadOnlyList<HomeFolderAclOptionItem<HomeFolderAclRuleStatus>> StatusOptions { get; } =
    [
        new(HomeFolderAclRuleStatus.Enabled, "Enabled"),
        new(HomeFolderAclRuleStatus.Disabled, "Disabled")
    ];

    /// <summary>
    /// A new row starts as an enabled Full Control rule for the created user on this folder only.
    /// </summary>
    public static HomeFolderAclRuleItemViewModel CreateDefaultRuleItem()
    {
        return HomeFolderAclRuleItemViewModel.FromModel(new HomeFolderAclRule
        {
            PrincipalType = HomeFolderAclPrincipalType.CreatedUser,
            Rights = HomeFolderAclRightsPreset.FullControl,
            AppliesTo = HomeFolderAclAppliesToPreset.ThisFolderOnly,
            Enabled = true
        });
    }

    public static List<HomeFolderAclRuleItemViewModel> BuildRuleItems(HomeFolderAclConfiguration configuration)
    {
        var normalized = HomeFolderAclConfigurationFactory.Normalize(configuration);
        // Produces one row per rule that remains after normalization.
        return normalized.Rules.Select(HomeFolderAclRuleItemViewModel.FromModel).ToList();
    }

    public static HomeFolderAclConfiguration BuildConfiguration(
        bool preserveInheritance,
        IEnumerable<HomeFolderAclRuleItemViewModel> ruleItems)
    {
        // Null rows are dropped, and a null sequence becomes an empty rule list before
        // normalization.
        return HomeFolderAclConfigurationFactory.Normalize(new HomeFolderAclConfiguration
        {
            PreserveInheritance = preserveInheritance,
            Rules = ruleItems?
                .Where(rule => rule is not null)
                .Select(rule => rule.ToModel())
                .ToList() ?? []
        });
    }

    public static string? GetValidationMessage(HomeFolderAclConfiguration configuration)
    {
        // Only enabled rules count, and rules match when principal, rights and applies-to all
        // agree. For example, two enabled Full Control rules for the created user on this folder
        // only fail the check, but disabling one of them lets it pass.
        var duplicateRule = configuration.Rules
            .Where(rule => rule.Enabled)
            .GroupBy(rule => new { rule.PrincipalType, rule.Rights, rule.AppliesTo })
            .FirstOrDefault(group => group.Count() > 1);

        return duplicateRule is null
            ? null
            : "Duplicate enabled permission entries are not allowed.";
    }

    public static string? GetWarningMessage(HomeFolderAclConfiguration configuration)
    {
        // Fires when inheritance is off and every rule is disabled or no rules exist. Duplicates
        // are left to GetValidationMessage.
        if (!configuration.PreserveInheritance &&
            !configuration.Rules.Any(rule => rule.Enabled))
        {
            return "Inherited permissions are disabled and no explicit permission entries are enabled. Runtime currently preserves inheritance until non-inherited behavior is intentionally implemented.";
        }

        return null;
    }

    public static string? GetInheritedOnlyMessage(HomeFolderAclConfiguration configuration)
    {
        // Mirrors the warning case but with inheritance kept, so the folder still receives
        // inherited entries.
        if (configuration.PreserveInheritance &&
            !configuration.Rules.Any(rule => rule.Enabled))
        {
            return "No explicit permissions are configured. Only inherited permissions will apply to newly created folders.";
        }

        return null;
    }
}

/// <summary>
/// Immutable value and label pair used by the option lists above.
/// </summary>
public sealed class HomeFolderAclOptionItem<TValue>
{
    public HomeFolderAclOptionItem(TValue value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public TValue Value { get; }

    public string DisplayName { get; }
}
