using System;
using System.Threading.Tasks;

namespace ValraDor.Modules;

/// <summary>
/// Runs the application shutdown cleanup once: concurrent callers share the same task rather
/// than invoking the cleanup independently.
/// </summary>
public sealed class ApplicationShutdownCoordinator
{
    private readonly object _sync = new();
    private Task? _shutdown;

    public Task RunAsync(Func<Task> cleanup)
    {
        lock (_sync)
        {
            // The first caller's cleanup is used, and later callers' delegates are ignored.
            // Everyone, including callers after completion, gets the same task.
            return _shutdown ??= RunCoreAsync(cleanup);
        }
    }

    private static async Task RunCoreAsync(Func<Task> cleanup)
    {
        try
        {
            // ConfigureAwait(false) avoids needing the UI thread during shutdown.
            await cleanup().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Failures are recorded, not rethrown, so the shared task always completes
            // successfully.
            ApplicationDiagnostics.Record(
                "Shutdown",
                "Transport cleanup failed during application shutdown.",
                exception);
        }
    }
}
