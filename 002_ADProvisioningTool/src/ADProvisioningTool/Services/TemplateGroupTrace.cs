/*
 * Logs a user template's group list at named stages through StartupTrace when its own variable is
 * "1". An optional name variable narrows output to one template. Because StartupTrace has its own
 * switch, nothing is written unless both are enabled. Each line records the group count, how many
 * entries are "Domain Users", the duplicates, and an identity hash of the object so the same
 * instance can be followed across stages.
 */
using System.Runtime.CompilerServices;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.Services;

internal static class TemplateGroupTrace
{
    private static readonly bool Enabled = string.Equals(
        Environment.GetEnvironmentVariable("ADUSERPRO_TEMPLATE_GROUP_TRACE"),
        "1",
        StringComparison.Ordinal);

    /// <summary>
    /// Blank means every template is traced; otherwise names are compared trimmed and ignoring
    /// case.
    /// </summary>
    private static readonly string TraceTemplateName =
        Environment.GetEnvironmentVariable("ADUSERPRO_TEMPLATE_GROUP_TRACE_NAME")?.Trim() ?? string.Empty;

    public static bool IsEnabled => Enabled;

    public static void WriteTemplateStage(string stage, UserTemplate? template, IEnumerable<string>? groups = null, string? note = null, object? instance = null)
    {
        if (!Enabled)
        {
            return;
        }

        var templateName = template?.Name?.Trim() ?? string.Empty;
        if (!ShouldTrace(templateName))
        {
            return;
        }

        // Groups passed in take precedence over the template's own groups, and the template itself
        // is used as the instance when none is given. A null template with no groups logs an empty
        // list.
        Write(stage, templateName, groups ?? template?.Groups ?? Array.Empty<string>(), note, instance ?? template);
    }

    public static void WriteNamedStage(string stage, string? templateName, IEnumerable<string>? groups, string? note = null, object? instance = null)
    {
        if (!Enabled)
        {
            return;
        }

        var normalizedName = templateName?.Trim() ?? string.Empty;
        if (!ShouldTrace(normalizedName))
        {
            return;
        }

        Write(stage, normalizedName, groups ?? Array.Empty<string>(), note, instance);
    }

    private static bool ShouldTrace(string templateName)
    {
        if (string.IsNullOrWhiteSpace(TraceTemplateName))
        {
            return true;
        }

        return string.Equals(templateName, TraceTemplateName, StringComparison.OrdinalIgnoreCase);
    }

    private static void Write(string stage, string templateName, IEnumerable<string> groups, string? note, object? instance)
    {
        // Null entries become empty strings and are kept, so the count includes blank entries.
        var normalized = groups
            .Select(group => group?.Trim() ?? string.Empty)
            .ToList();

        // Duplicates ignore case and skip blanks. For example, ["Sales", "sales", "HR"] gives
        // "Sales x2", keyed by the first spelling seen.
        var duplicates = normalized
            .Where(group => !string.IsNullOrWhiteSpace(group))
            .GroupBy(group => group, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => $"{group.Key} x{group.Count()}")
            .OrderBy(group => group, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var domainUsersCount = normalized.Count(group => string.Equals(group, "Domain Users", StringComparison.OrdinalIgnoreCase));
        // RuntimeHelpers.GetHashCode ignores overridden hash codes, so the same object shows the
        // same id at every stage, though different objects can share one.
        var instanceId = instance is null ? "null" : RuntimeHelpers.GetHashCode(instance).ToString();
        var noteText = string.IsNullOrWhiteSpace(note) ? string.Empty : $" note={note}";

        StartupTrace.Write(
            $"TemplateGroupTrace stage=\"{stage}\" template=\"{templateName}\" count={normalized.Count} domainUsersCount={domainUsersCount} duplicates=[{string.Join(", ", duplicates)}] objectId={instanceId}{noteText} groups=[{string.Join(" | ", normalized)}]");
    }
}
