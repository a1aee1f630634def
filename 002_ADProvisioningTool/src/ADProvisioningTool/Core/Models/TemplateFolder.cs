/*
 * Defines a named template folder with a color label, and the fixed set of color presets that
 * folder colors are reduced to.
 */
using System;
using System.Collections.Generic;

namespace AdProvisioningTool.Core.Models;

public sealed class TemplateFolderDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = TemplateFolderColors.Default;
}

public static class TemplateFolderColors
{
    public const string Default = "Default";
    public const string Blue = "Blue";
    public const string Green = "Green";
    public const string Orange = "Orange";
    public const string Red = "Red";
    public const string Purple = "Purple";
    public const string Teal = "Teal";
    public const string Gray = "Gray";

    /// <summary>
    /// Order follows the constants, Default first.
    /// </summary>
    public static IReadOnlyList<string> Presets { get; } =
    [Default, Blue, Green, Orange, Red, Purple, Teal, Gray];

    /// <summary>
    /// Trims, then matches case-sensitively against the presets; null, empty or unknown text, e.g.
    /// "blue", becomes Default.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim() switch
    {
        Blue => Blue,
        Green => Green,
        Orange => Orange,
        Red => Red,
        Purple => Purple,
        Teal => Teal,
        Gray => Gray,
        _ => Default
    };

    /// <summary>
    /// Normalizing first means any unrecognized value also counts as default.
    /// </summary>
    public static bool IsDefault(string? value) =>
        string.Equals(Normalize(value), Default, StringComparison.OrdinalIgnoreCase);
}
