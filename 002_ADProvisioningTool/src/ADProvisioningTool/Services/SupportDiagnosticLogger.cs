/*
 * Writes support log lines to one UTF-8 file per day and redacts secrets before anything reaches
 * disk. Every level method passes its text to Write. Write holds a lock while it recreates the
 * folder, prunes expired files, sanitizes and flattens the message and correlation id onto one
 * line, and appends the line. Pruning scans the folder only when the local date differs from the
 * last prune, so it runs at most once per local date for each instance. Failures while writing or
 * pruning are swallowed.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ADProvisioningTool.Interfaces;

namespace ADProvisioningTool.Services;

public sealed class SupportDiagnosticLogger : ISupportDiagnosticLogger
{
    /// <summary>
    /// The constructor raises any value below 1 to 1, so at least one prior day's file is always
    /// kept.
    /// </summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>
    /// The same prefix names files in Write and selects and parses them in PruneExpiredLogs, so
    /// files written under a different prefix are never pruned.
    /// </summary>
    private const string FilePrefix = "ADUserPro-";
    private static readonly UTF8Encoding Utf8WithoutBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Matches a key that ends in password, pwd, token or secret (with any prefix of letters,
    /// digits, underscore, dot or dash), or securestring, api key, private key or license key,
    /// followed by ':' or '='. The value is a double-quoted, single-quoted or bare token that stops
    /// at ';', whitespace or ','. Example: "DbPassword: 'x1'; next" becomes "DbPassword=[REDACTED];
    /// next".
    /// </summary>
    private static readonly Regex SensitiveAssignmentPattern = new(
        @"(?ix)
\b(?<key>[A-Za-z0-9_.-]*(?:password|pwd|token|secret)|securestring|api[\s_-]*key|private[\s_-]*key|license[\s_-]*key)\b
\s*[:=]\s*(?<value>""[^""]*""|'[^']*'|[^;\s,]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs whitespace after the key and a quoted value, with an optional "is", "was" or "value"
    /// between them. Example: temporary password was 'Tmp1' becomes "temporary password
    /// [REDACTED]".
    /// </summary>
    private static readonly Regex SensitiveQuotedValuePattern = new(
        @"(?ix)
\b(?<key>password|generated[\s_-]*password|confirmation[\s_-]*password|temporary[\s_-]*password|license[\s_-]*key|activation[\s_-]*secret)\b
\s+(?:is|was|value)?\s*[""'](?<value>[^""']*)[""']",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Catches the next bare token after a key phrase. Because it runs last, the "password
    /// [REDACTED]" left by the quoted pass matches again and is rewritten to the same text.
    /// </summary>
    private static readonly Regex SensitiveLooseValuePattern = new(
        @"(?ix)
\b(?<key>password|generated[\s_-]*password|confirmation[\s_-]*password|temporary[\s_-]*password|access[\s_-]*token|refresh[\s_-]*token|license[\s_-]*key|activation[\s_-]*secret)\b
\s+(?:is\s+|was\s+|value\s+)?(?<value>\S+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex BearerPattern = new(
        @"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy body ends each match at the first END marker, so two key blocks are redacted
    /// separately and the text between them is kept.
    /// </summary>
    private static readonly Regex PrivateKeyPattern = new(
        @"-----BEGIN(?: RSA)? PRIVATE KEY-----[\s\S]*?-----END(?: RSA)? PRIVATE KEY-----",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly int _retentionDays;
    private readonly Func<DateTimeOffset> _nowProvider;
    private readonly object _sync = new();
    /// <summary>
    /// Holds the local date of the last prune, or null before the first write. It is read and
    /// written only under _sync.
    /// </summary>
    private DateOnly? _lastRetentionDate;

    public SupportDiagnosticLogger(
        string? logDirectory = null,
        int retentionDays = DefaultRetentionDays,
        Func<DateTimeOffset>? nowProvider = null)
    {
        // Any non-blank path is made absolute once, against the current directory at construction
        // time.
        LogDirectory = string.IsNullOrWhiteSpace(logDirectory)
            ? ResolveDefaultLogDirectory()
            : Path.GetFullPath(logDirectory);
        _retentionDays = Math.Max(1, retentionDays);
        // An injectable clock. It drives both the timestamp and file name in Write and the
        // retention date in PruneExpiredLogs.
        _nowProvider = nowProvider ?? (() => DateTimeOffset.Now);
    }

    public string LogDirectory { get; }

    /// <summary>
    /// Places logs under the machine-wide application data folder, so they do not depend on which
    /// user runs the app.
    /// </summary>
    public static string ResolveDefaultLogDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PriviMex",
            "ADUserPro",
            "Logs");
    }

    public void Debug(string category, string message, string? correlationId = null)
    {
        Write("DEBUG", category, message, correlationId);
    }

    public void Info(string category, string message, string? correlationId = null)
    {
        Write("INFO", category, message, correlationId);
    }

    public void Warning(string category, string message, string? correlationId = null)
    {
        Write("WARNING", category, message, correlationId);
    }

    public void Error(string category, string message, string? correlationId = null)
    {
        Write("ERROR", category, message, correlationId);
    }

    /// <summary>
    /// A null exception falls back to a plain error line. Otherwise the line carries the type name,
    /// HResult as eight hex digits (for example -2146233088 prints as 0x80131500) and
    /// exception.ToString(), all of which Write later sanitizes.
    /// </summary>
    public void LogException(string category, string message, Exception exception, string? correlationId = null)
    {
        if (exception is null)
        {
            Error(category, message, correlationId);
            return;
        }

        string detail =
            $"{message} ExceptionType={exception.GetType().FullName}; HResult=0x{exception.HResult:X8}; Exception={exception}";
        Write("ERROR", category, detail, correlationId);
    }

    /// <summary>
    /// Null or empty input returns an empty string. The whole private key blocks and bearer tokens
    /// are replaced first, then the three key/value passes run on the output of the earlier ones.
    /// </summary>
    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        string sanitized = PrivateKeyPattern.Replace(value, "[REDACTED PRIVATE KEY]");
        sanitized = BearerPattern.Replace(sanitized, "Bearer [REDACTED]");
        // The replacement rebuilds the match as key=[REDACTED], which drops the original separator
        // and spacing.
        sanitized = SensitiveAssignmentPattern.Replace(
            sanitized,
            match => $"{match.Groups["key"].Value}=[REDACTED]");
        sanitized = SensitiveQuotedValuePattern.Replace(
            sanitized,
            match => $"{match.Groups["key"].Value} [REDACTED]");
        sanitized = SensitiveLooseValuePattern.Replace(
            sanitized,
            match => $"{match.Groups["key"].Value} [REDACTED]");

        return sanitized;
    }

    private void Write(string level, string category, string message, string? correlationId)
    {
        try
        {
            lock (_sync)
            {
                // The clock is read inside the lock, so this instance writes lines in timestamp
                // order.
                DateTimeOffset now = _nowProvider();

                // Recreate the logs folder before each append so that later log lines are not
                // dropped if the folder is deleted while the app is running.
                Directory.CreateDirectory(LogDirectory);

                // Pruning runs before the append, so the file about to be written is never a
                // candidate for deletion.
                PruneExpiredLogs(now);

                // Only the message and correlation id go through Sanitize. Category and level are
                // written after line-flattening only.
                string safeCategory = NormalizeLineValue(category, "General");
                string safeMessage = NormalizeLineValue(Sanitize(message), "No message supplied.");
                string safeCorrelationId = NormalizeLineValue(Sanitize(correlationId), string.Empty);
                string correlationFragment = string.IsNullOrWhiteSpace(safeCorrelationId)
                    ? string.Empty
                    : $" [CorrelationId={safeCorrelationId}]";
                string line =
                    $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{safeCategory}]{correlationFragment} {safeMessage}{Environment.NewLine}";

                // The file name uses the date of now in its own offset, which gives one file per
                // day.
                string filePath = Path.Combine(
                    LogDirectory,
                    $"{FilePrefix}{now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.log");
                // Append creates the file if it is missing. FileShare.ReadWrite lets log viewers
                // and other writers keep the file open at the same time.
                using var stream = new FileStream(
                    filePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                using var writer = new StreamWriter(stream, Utf8WithoutBom);
                writer.Write(line);
            }
        }
        catch
        {
            // Logging must never disrupt caller authentication, provisioning, credential, or UI flows.
        }
    }

    /// <summary>
    /// Example: with 30-day retention the cutoff is today minus 30. A file dated exactly on the
    /// cutoff is kept, and files 31 or more days old are deleted. _lastRetentionDate is set before
    /// scanning, so a failed scan is not retried until the date changes.
    /// </summary>
    private void PruneExpiredLogs(DateTimeOffset now)
    {
        DateOnly today = DateOnly.FromDateTime(now.LocalDateTime);
        if (_lastRetentionDate == today)
        {
            return;
        }

        _lastRetentionDate = today;

        try
        {
            DateOnly cutoff = today.AddDays(-_retentionDays);
            foreach (string path in Directory.EnumerateFiles(LogDirectory, $"{FilePrefix}*.log"))
            {
                string stem = Path.GetFileNameWithoutExtension(path);
                // A name no longer than the prefix, or with any text after the date, fails the
                // exact parse and is left alone.
                string dateText = stem.Length > FilePrefix.Length ? stem[FilePrefix.Length..] : string.Empty;
                if (!DateOnly.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day))
                {
                    continue;
                }

                if (day < cutoff)
                {
                    try
                    {
                        // A failed delete, such as a file held open, is ignored so the remaining
                        // files are still checked.
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// "\r\n" is replaced before single '\r' and '\n', so a Windows line break becomes one space
    /// rather than two. A value that ends up blank is replaced by the fallback.
    /// </summary>
    private static string NormalizeLineValue(string? value, string fallback)
    {
        string normalized = (value ?? string.Empty)
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        return !string.IsNullOrWhiteSpace(normalized) ? normalized : fallback;
    }
}
