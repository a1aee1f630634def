/*
 * Defines a logger with four severity methods plus exception logging, each taking a category, a
 * message and an optional correlation id, and exposing its log directory.
 */
using System;

namespace ADProvisioningTool.Interfaces;

public interface ISupportDiagnosticLogger
{
    string LogDirectory { get; }

    void Debug(string category, string message, string? correlationId = null);
    void Info(string category, string message, string? correlationId = null);
    void Warning(string category, string message, string? correlationId = null);
    void Error(string category, string message, string? correlationId = null);
    void LogException(string category, string message, Exception exception, string? correlationId = null);
}
