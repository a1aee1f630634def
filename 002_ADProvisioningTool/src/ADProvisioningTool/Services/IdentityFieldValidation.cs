namespace ADProvisioningTool.Services;

/// <summary>
/// Checks a username and UPN against the rules Active Directory puts on them. Blank values are left
/// to the callers' own "is required" checks.
/// </summary>
public static class IdentityFieldValidation
{
    private static readonly char[] InvalidUsernameCharacters = ['"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>'];

    /// <summary>
    /// Null when both are acceptable, else one sentence naming the first problem found.
    /// </summary>
    public static string? ValidateUsernameAndUpn(string username, string upn)
    {
        if (!string.IsNullOrWhiteSpace(username))
        {
            if (username.Length > 20)
            {
                return "Username must be 20 characters or fewer.";
            }

            if (username.IndexOfAny(InvalidUsernameCharacters) >= 0)
            {
                return "Username must not contain any of these characters: \" / \\ [ ] : ; | = , + * ? < >";
            }

            if (username.All(character => character is '.' or ' '))
            {
                return "Username must not consist only of periods or spaces.";
            }

            if (username.EndsWith('.'))
            {
                return "Username must not end with a period.";
            }
        }

        if (!string.IsNullOrWhiteSpace(upn))
        {
            if (upn.Any(char.IsWhiteSpace))
            {
                return "UPN must not contain spaces.";
            }

            var parts = upn.Split('@');
            if (parts.Length > 2)
            {
                return "UPN must contain at most one '@'.";
            }

            if (parts.Length == 2 && (parts[0].Length == 0 || parts[1].Length == 0))
            {
                return "UPN must have text on both sides of the '@'.";
            }
        }

        return null;
    }
}
