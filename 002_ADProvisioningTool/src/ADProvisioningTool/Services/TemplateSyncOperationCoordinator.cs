/*
 * Makes concurrent template syncs that share a key (compared case-insensitively) share one run.
 * The first caller for a key starts the operation, and later callers during that run receive the
 * same task. ExecuteAsync runs the delegate, hands final results to the recorder callback and
 * completes the shared task. Its finally block then removes the dictionary entry so the next call
 * starts a fresh run. The dictionary is only touched under _sync.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ADProvisioningTool.Services;

/// <summary>
/// Shares a process-local template-sync operation by key so concurrent callers
/// converge on one sync per distinct key.
/// </summary>
public sealed class TemplateSyncOperationCoordinator
{
    private readonly object _sync = new();
    private readonly Dictionary<string, Task<TemplateSyncResult>> _activeOperations =
        new(StringComparer.OrdinalIgnoreCase);

    public Task<TemplateSyncResult> RunAsync(
        string operationKey,
        Func<Task<TemplateSyncResult>> operation,
        Action<TemplateSyncResult> recordFinalResult)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationKey);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(recordFinalResult);

        lock (_sync)
        {
            // A joining caller's own operation and recorder are ignored; it simply awaits the run
            // already in progress.
            if (_activeOperations.TryGetValue(operationKey, out Task<TemplateSyncResult>? active))
            {
                return active;
            }

            // RunContinuationsAsynchronously keeps awaiting callers' continuations off the thread
            // that completes the task, so they do not run inline before ExecuteAsync reaches its
            // finally block.
            var completion = new TaskCompletionSource<TemplateSyncResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _activeOperations[operationKey] = completion.Task;
            // The entry is stored before starting. If the operation finishes synchronously, the
            // finally block re-enters the same Monitor on this thread and still finds and removes
            // it.
            _ = ExecuteAsync(operationKey, operation, recordFinalResult, completion);
            return completion.Task;
        }
    }

    private async Task ExecuteAsync(
        string operationKey,
        Func<Task<TemplateSyncResult>> operation,
        Action<TemplateSyncResult> recordFinalResult,
        TaskCompletionSource<TemplateSyncResult> completion)
    {
        try
        {
            TemplateSyncResult result = await operation().ConfigureAwait(false);
            // Deferred results go back to callers but are not passed to the recorder.
            if (result.IsFinal)
            {
                TryRecordFinalResult(recordFinalResult, result);
            }

            completion.TrySetResult(result);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation completes the shared task as canceled and records nothing.
            completion.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            // Any other failure records an error result with zero counts and no message, then
            // faults the shared task so every waiting caller sees the exception.
            TryRecordFinalResult(recordFinalResult, TemplateSyncResult.Error(0));
            completion.TrySetException(ex);
        }
        finally
        {
            // The entry is removed only if it still refers to this run's task, leaving any other
            // task stored under the key in place.
            lock (_sync)
            {
                if (_activeOperations.TryGetValue(operationKey, out Task<TemplateSyncResult>? active)
                    && ReferenceEquals(active, completion.Task))
                {
                    _activeOperations.Remove(operationKey);
                }
            }
        }
    }

    private static void TryRecordFinalResult(
        Action<TemplateSyncResult> recorder,
        TemplateSyncResult result)
    {
        // A failed log write must not replace a completed sync outcome.
        try
        {
            recorder(result);
        }
        catch
        {
        }
    }
}
