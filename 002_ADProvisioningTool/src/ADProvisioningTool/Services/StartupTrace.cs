/*
 * Appends timestamped lines to startup-trace.log in the runtime data folder, but only when the
 * trace variable equals "1". That variable is read once when the type is first used. Writes are
 * serialized by a lock, and any failure is swallowed so tracing never throws to callers.
 */
using System.IO;
using System.Text;

namespace ADProvisioningTool.Services;

public static class StartupTrace
{
    private static readonly object Sync = new();
    private static readonly bool Enabled = string.Equals(
        Environment.GetEnvironmentVariable("ADUSERPRO_STARTUP_TRACE"),
        "1",
        StringComparison.Ordinal);

    public static void Write(string message)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            var root = RuntimeDataPaths.Root;
            Directory.CreateDirectory(root);
            var logPath = Path.Combine(root, "startup-trace.log");
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}";
            lock (Sync)
            {
                // FileShare.ReadWrite lets the log be read or appended by others while this write
                // holds it open.
                using var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream, Encoding.UTF8);
                writer.Write(line);
                writer.Flush();
            }
        }
        catch
        {
        }
    }
}
