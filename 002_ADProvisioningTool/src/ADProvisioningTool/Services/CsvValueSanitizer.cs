namespace ADProvisioningTool.Services;

/// <summary>
/// Writes CSV fields that spreadsheets read back as plain text.
/// </summary>
public static class CsvValueSanitizer
{
    /// <summary>
    /// A value starting with =, +, - or @ gets a leading apostrophe so a spreadsheet does not run it
    /// as a formula; a value holding a comma, quote or line break is quoted, with quotes doubled.
    /// </summary>
    public static string Escape(string? value)
    {
        var text = value ?? string.Empty;
        if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@')
        {
            text = "'" + text;
        }

        return text.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? $"\"{text.Replace("\"", "\"\"", StringComparison.Ordinal)}\""
            : text;
    }

    public static string JoinRow(params string[] values) => string.Join(",", values.Select(Escape));
}
