/*
 * Converts between stored home-drive letters and the picker values in Options, which lists "None"
 * and then "A:" through "Z:". Both directions go through NormalizeDriveLetter, so only a single
 * letter, with or without a colon, survives. Anything else becomes null, which ToOptionValue shows
 * as "None".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ADProvisioningTool.Services;

internal static class HomeDriveOptionSupport
{
    internal const string NoneOption = "None";

    internal static string ToOptionValue(string? value)
    {
        return NormalizeDriveLetter(value) ?? NoneOption;
    }

    internal static string? FromOptionValue(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        // "None" matches in any case, so "none" or "NONE" gives null.
        if (string.IsNullOrWhiteSpace(normalized) || string.Equals(normalized, NoneOption, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return NormalizeDriveLetter(normalized);
    }

    private static string? NormalizeDriveLetter(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // For example, " d " is trimmed and uppercased to "D" and then gains a colon as "D:".
        // Input such as "DE" or "1:" fails the final check and yields null.
        if (normalized.Length == 1 && normalized[0] is >= 'A' and <= 'Z')
        {
            normalized += ":";
        }

        return normalized.Length == 2 && normalized[0] is >= 'A' and <= 'Z' && normalized[1] == ':'
            ? normalized
            : null;
    }

    /// <summary>
    /// Enumerable.Range('A', 26) yields the character codes of A through Z, so the list holds 27
    /// entries.
    /// </summary>
    internal static readonly IReadOnlyList<string> Options = new[] { NoneOption }
        .Concat(Enumerable.Range('A', 26).Select(letter => $"{(char)letter}:"))
        .ToArray();
}
