/*
 * Models home-folder provisioning settings with their ACL rules, and turns partial or older input
 * into complete, independent copies. HomeFolderProvisioningOptionsNormalizer.Normalize fills each
 * missing setting with a default and hands the ACL part to
 * HomeFolderAclConfigurationFactory.Normalize. It then recomputes MatchAducPermissions from the
 * result through IsDefaultAducEquivalent, so the returned flag agrees with the returned rules.
 * When no ACL configuration exists, the older MatchAducPermissions flag chooses between the
 * four-rule default set and an empty rule list. The Clone methods make deep copies that skip null
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdProvisioningTool.Core.Models;

public enum HomeFolderAclPrincipalType
{
    CreatedUser,
    BuiltInAdministrators
}

public enum HomeFolderAclRightsPreset
{
    FullControl
}

public enum HomeFolderAclAppliesToPreset
{
    ThisFolderOnly,
    SubfoldersAndFilesOnly,
    ThisFolderSubfoldersAndFiles
}

public enum HomeFolderAclRuleStatus
{
    Enabled,
    Disabled
}

public sealed class HomeFolderProvisioningOptions
{
    public bool EnableHomeFolderProvisioning { get; set; }
    /// <summary>
    /// Kept in step with AclConfiguration by the normalizer; it only chooses the ACL preset when
    /// AclConfiguration is null.
    /// </summary>
    public bool MatchAducPermissions { get; set; } = true;
    public bool SetHomeDirectoryAttribute { get; set; } = true;
    public bool SetHomeDriveAttribute { get; set; }
    public string? HomeDriveLetter { get; set; }
    public bool InheritGlobalDefaults { get; set; } = true;
    public HomeFolderAclConfiguration? AclConfiguration { get; set; }

    /// <summary>
    /// Deep copy: AclConfiguration is cloned too, so editing the copy's rules leaves this instance
    /// untouched; a null AclConfiguration stays null.
    /// </summary>
    public HomeFolderProvisioningOptions Clone()
        => new()
        {
            EnableHomeFolderProvisioning = EnableHomeFolderProvisioning,
            MatchAducPermissions = MatchAducPermissions,
            SetHomeDirectoryAttribute = SetHomeDirectoryAttribute,
            SetHomeDriveAttribute = SetHomeDriveAttribute,
            HomeDriveLetter = HomeDriveLetter,
            InheritGlobalDefaults = InheritGlobalDefaults,
            AclConfiguration = AclConfiguration?.Clone()
        };
}

public sealed class HomeFolderAclConfiguration
{
    public bool PreserveInheritance { get; set; } = true;
    public List<HomeFolderAclRule> Rules { get; set; } = new();

    /// <summary>
    /// Copies each non-null rule; a null Rules list becomes an empty list in the clone.
    /// </summary>
    public HomeFolderAclConfiguration Clone()
        => new()
        {
            PreserveInheritance = PreserveInheritance,
            Rules = Rules?.Where(static rule => rule is not null).Select(static rule => rule.Clone()).ToList() ?? new List<HomeFolderAclRule>()
        };
}

public sealed class HomeFolderAclRule
{
    public HomeFolderAclPrincipalType PrincipalType { get; set; } = HomeFolderAclPrincipalType.CreatedUser;
    public HomeFolderAclRightsPreset Rights { get; set; } = HomeFolderAclRightsPreset.FullControl;
    public HomeFolderAclAppliesToPreset AppliesTo { get; set; } = HomeFolderAclAppliesToPreset.ThisFolderOnly;
    public bool Enabled { get; set; } = true;

    public HomeFolderAclRule Clone()
        => new()
        {
            PrincipalType = PrincipalType,
            Rights = Rights,
            AppliesTo = AppliesTo,
            Enabled = Enabled
        };
}

public static class HomeFolderAclConfigurationFactory
{
    /// <summary>
    /// Four enabled full-control rules with inheritance preserved. The created user and
    /// BuiltInAdministrators each get one rule for this folder only and one for subfolders and
    /// files only. IsDefaultAducEquivalent compares against this set, so editing it changes which
    /// configurations count as the default.
    /// </summary>
    public static HomeFolderAclConfiguration CreateDefaultAducEquivalent()
        => new()
        {
            PreserveInheritance = true,
            Rules = new List<HomeFolderAclRule>
            {
                new() { PrincipalType = HomeFolderAclPrincipalType.CreatedUser, Rights = HomeFolderAclRightsPreset.FullControl, AppliesTo = HomeFolderAclAppliesToPreset.ThisFolderOnly, Enabled = true },
                new() { PrincipalType = HomeFolderAclPrincipalType.CreatedUser, Rights = HomeFolderAclRightsPreset.FullControl, AppliesTo = HomeFolderAclAppliesToPreset.SubfoldersAndFilesOnly, Enabled = true },
                new() { PrincipalType = HomeFolderAclPrincipalType.BuiltInAdministrators, Rights = HomeFolderAclRightsPreset.FullControl, AppliesTo = HomeFolderAclAppliesToPreset.ThisFolderOnly, Enabled = true },
                new() { PrincipalType = HomeFolderAclPrincipalType.BuiltInAdministrators, Rights = HomeFolderAclRightsPreset.FullControl, AppliesTo = HomeFolderAclAppliesToPreset.SubfoldersAndFilesOnly, Enabled = true }
            }
        };

    /// <summary>
    /// Keeps inherited permissions and adds no explicit rules.
    /// </summary>
    public static HomeFolderAclConfiguration CreatePreserveInheritanceOnly()
        => new()
        {
            PreserveInheritance = true,
            Rules = new List<HomeFolderAclRule>()
        };

    /// <summary>
    /// true maps to the four-rule default set; false maps to the empty preserve-inheritance set.
    /// </summary>
    public static HomeFolderAclConfiguration FromLegacyMatchAducPermissions(bool matchAducPermissions)
        => matchAducPermissions ? CreateDefaultAducEquivalent() : CreatePreserveInheritanceOnly();

    /// <summary>
    /// Always returns a new configuration whose rule objects are not shared with source.
    /// </summary>
    public static HomeFolderAclConfiguration Normalize(HomeFolderAclConfiguration? source, bool? legacyMatchAducPermissions = null)
    {
        if (source is null)
        {
            // A missing legacy flag counts as true, so a null source with a null flag yields the
            // four-rule default.
            return FromLegacyMatchAducPermissions(legacyMatchAducPermissions ?? true);
        }

        // Copies field by field, drops null rules but keeps disabled ones, and turns a null Rules
        // list into an empty one.
        return new HomeFolderAclConfiguration
        {
            PreserveInheritance = source.PreserveInheritance,
            Rules = source.Rules?.Where(static rule => rule is not null).Select(static rule => new HomeFolderAclRule
            {
                PrincipalType = rule.PrincipalType,
                Rights = rule.Rights,
                AppliesTo = rule.AppliesTo,
                Enabled = rule.Enabled
            }).ToList() ?? new List<HomeFolderAclRule>()
        };
    }

    /// <summary>
    /// Compares the enabled rules as an unordered collection: disabled rules and storage order are
    /// ignored, but duplicates count. For example, the four default rules plus a disabled fifth
    /// rule give true, while the four rules with one of them duplicated give 5 against 4, so false.
    /// </summary>
    public static bool IsDefaultAducEquivalent(HomeFolderAclConfiguration? source)
    {
        if (source is null)
        {
            return false;
        }

        var normalized = Normalize(source);
        var target = CreateDefaultAducEquivalent();

        // A configuration that breaks inheritance cannot match, whatever its rules.
        if (normalized.PreserveInheritance != target.PreserveInheritance)
        {
            return false;
        }

        // Sorting both lists by principal, rights and applies-to lets the loop below compare them
        // position by position, whatever order the rules were stored in.
        var sourceRules = normalized.Rules.Where(static rule => rule.Enabled)
            .OrderBy(static rule => rule.PrincipalType)
            .ThenBy(static rule => rule.Rights)
            .ThenBy(static rule => rule.AppliesTo)
            .ToList();

        var targetRules = target.Rules.Where(static rule => rule.Enabled)
            .OrderBy(static rule => rule.PrincipalType)
            .ThenBy(static rule => rule.Rights)
            .ThenBy(static rule => rule.AppliesTo)
            .ToList();

        if (sourceRules.Count != targetRules.Count)
        {
            return false;
        }

        // Both lists hold only enabled rules here, so in practice the three enum fields decide the
        // match.
        for (var index = 0; index < sourceRules.Count; index++)
        {
            var sourceRule = sourceRules[index];
            var targetRule = targetRules[index];
            if (sourceRule.PrincipalType != targetRule.PrincipalType ||
                sourceRule.Rights != targetRule.Rights ||
                sourceRule.AppliesTo != targetRule.AppliesTo ||
                sourceRule.Enabled != targetRule.Enabled)
            {
                return false;
            }
        }

        return true;
    }

}

public static class HomeFolderProvisioningOptionsNormalizer
{
    /// <summary>
    /// Normalizing null gives provisioning off, the home directory attribute on, the drive
    /// attribute off, no drive letter, the four-rule ACL default and MatchAducPermissions true.
    /// Here inheritGlobalDefaults defaults to false, unlike the fallback of true in Normalize.
    /// </summary>
    public static HomeFolderProvisioningOptions CreateDefaults(bool inheritGlobalDefaults = false)
        => Normalize(null, inheritGlobalDefaults);

    /// <summary>
    /// An explicit inheritGlobalDefaults overrides the source's value; with neither given, it
    /// becomes true.
    /// </summary>
    public static HomeFolderProvisioningOptions Normalize(HomeFolderProvisioningOptions? source, bool? inheritGlobalDefaults = null)
    {
        // The source's old MatchAducPermissions flag only counts when AclConfiguration is null. A
        // source with both keeps its rules, and the flag is recomputed from them below.
        var normalizedAcl = HomeFolderAclConfigurationFactory.Normalize(source?.AclConfiguration, source?.MatchAducPermissions);

        return new HomeFolderProvisioningOptions
        {
            EnableHomeFolderProvisioning = source?.EnableHomeFolderProvisioning ?? false,
            MatchAducPermissions = HomeFolderAclConfigurationFactory.IsDefaultAducEquivalent(normalizedAcl),
            SetHomeDirectoryAttribute = source?.SetHomeDirectoryAttribute ?? true,
            SetHomeDriveAttribute = source?.SetHomeDriveAttribute ?? false,
            HomeDriveLetter = NormalizeDriveLetter(source?.HomeDriveLetter),
            InheritGlobalDefaults = inheritGlobalDefaults ?? source?.InheritGlobalDefaults ?? true,
            AclConfiguration = normalizedAcl
        };
    }

    /// <summary>
    /// Accepts a lone letter or a letter plus colon, ignoring surrounding spaces and case, and
    /// returns the upper-case "X:" form; anything else becomes null. Examples: " h " gives "H:",
    /// "h:" gives "H:", "HH" gives null, and "H:\" gives null because its length is 3.
    /// </summary>
    private static string? NormalizeDriveLetter(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // A bare letter gets its colon here, so the final check accepts both input forms.
        if (normalized.Length == 1 && normalized[0] is >= 'A' and <= 'Z')
        {
            normalized += ":";
        }

        return normalized.Length == 2 && normalized[0] is >= 'A' and <= 'Z' && normalized[1] == ':'
            ? normalized
            : null;
    }
}
