/*
 * Serialises async operations through one process-wide semaphore, while an AsyncLocal depth
 * counter marks the flow that currently holds it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValraDor.Modules;

/// <summary>
/// Runs configurator actions one at a time so they cannot interleave.
/// Nested calls on the same asynchronous flow run directly.
/// </summary>
public static class ConfiguratorCommandQueue
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// AsyncLocal values flow into work started after they are set, so an operation started by the
    /// holder sees a value above 0, while unrelated flows see 0 and wait.
    /// </summary>
    private static readonly AsyncLocal<int> OwnershipDepth = new();

    public static async Task<T> RunAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        // Without this bypass a nested call would wait on the single-slot gate its own caller
        // holds and never get it.
        if (OwnershipDepth.Value > 0)
            return await operation().ConfigureAwait(false);

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        OwnershipDepth.Value++;
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the operation throws, so the gate is always released for the next
            // waiter.
            OwnershipDepth.Value--;
            Gate.Release();
        }
    }

    public static async Task RunAsync(Func<Task> operation, CancellationToken cancellationToken = default)
    {
        if (OwnershipDepth.Value > 0)
        {
            await operation().ConfigureAwait(false);
            return;
        }

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        OwnershipDepth.Value++;
        try
        {
            await operation().ConfigureAwait(false);
        }
        finally
        {
            OwnershipDepth.Value--;
            Gate.Release();
        }
    }
}
