namespace ADProvisioningTool.Services;

/// <summary>
/// Remembers that config.json could not be read and defaults were used instead, so the start can
/// tell the user once.
/// </summary>
public static class ConfigurationRecoveryNotice
{
    private static string? _pendingNotice;

    public static void RecordCorruptConfig(string path, Exception exception)
    {
        SupportDiagnostics.Current.LogException("Configuration", $"Configuration file '{path}' could not be read and was reset to defaults.", exception);
        Volatile.Write(
            ref _pendingNotice,
            $"The configuration file could not be read, so the default configuration is in use. Domain settings may need to be entered again.\n\nFile: {path}");
    }

    /// <summary>
    /// Returns the pending notice once, then null until another file is found unreadable.
    /// </summary>
    public static string? TakePendingNotice() => Interlocked.Exchange(ref _pendingNotice, null);
}
