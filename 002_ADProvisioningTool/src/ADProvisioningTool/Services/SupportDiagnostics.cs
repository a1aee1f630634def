/*
 * Holds the process-wide logger, which starts as a default SupportDiagnosticLogger. Configure
 * swaps it atomically, and Current's volatile read lets other threads see the replacement.
 */
using System.Threading;
using ADProvisioningTool.Interfaces;

namespace ADProvisioningTool.Services;

public static class SupportDiagnostics
{
    private static ISupportDiagnosticLogger _current = new SupportDiagnosticLogger();

    public static ISupportDiagnosticLogger Current => Volatile.Read(ref _current);

    public static void Configure(ISupportDiagnosticLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        Interlocked.Exchange(ref _current, logger);
    }
}
