using System.Text.RegularExpressions;

namespace ADProvisioningTool.Services;

/// <summary>
/// Fills {Key} placeholders in template values from the user being created, for example
/// "{FirstName}.{LastName}@corp.test".
/// </summary>
public static class TemplateSmartKeyResolver
{
    private static readonly Regex KeyPattern = new(@"\{(?<key>[A-Za-z][A-Za-z0-9]*)\}", RegexOptions.Compiled);

    /// <summary>
    /// The values one user's keys resolve to; Email is null when the user has none.
    /// </summary>
    public sealed record Context(string FirstName, string LastName, string DisplayName, string Username, string UserPrincipalName, string? Email);

    public static IEnumerable<string> SupportedTokenNames { get; } =
        ["FirstName", "LastName", "DisplayName", "Username", "UserPrincipalName", "Email"];

    /// <summary>
    /// Known keys are matched ignoring case; unknown keys stay as written, and null gives "".
    /// </summary>
    public static string Resolve(string? rawValue, Context context)
    {
        if (rawValue is null)
        {
            return string.Empty;
        }

        return KeyPattern.Replace(rawValue, match => match.Groups["key"].Value.ToLowerInvariant() switch
        {
            "firstname" => context.FirstName,
            "lastname" => context.LastName,
            "displayname" => context.DisplayName,
            "username" => context.Username,
            "userprincipalname" => context.UserPrincipalName,
            "email" => context.Email ?? string.Empty,
            _ => match.Value
        });
    }
}
