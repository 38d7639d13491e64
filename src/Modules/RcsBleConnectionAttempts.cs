/*
 * Runs up to ten connection attempts, checking the cancellation delegate before and after each
 * one, and reports whether a connection succeeded, whether the loop was cancelled, and how many
 * attempts finished.
 */
using System;
using System.Threading.Tasks;

namespace ValraDor.Modules;

internal static class RcsBleConnectionAttempts
{
    internal const int MaximumAttempts = 10;

    internal static async Task<RcsBleConnectionAttemptResult> RunAsync(
        Func<int, Task<bool>> attempt,
        Func<bool> cancellationRequested)
    {
        // For example, cancellation seen before attempt 3 gives (false, true, 2), success on
        // attempt 4 gives (true, false, 4), and ten failures give (false, false, 10).
        for (var number = 1; number <= MaximumAttempts; number++)
        {
            if (cancellationRequested())
                return new RcsBleConnectionAttemptResult(false, true, number - 1);
            if (await attempt(number))
                return new RcsBleConnectionAttemptResult(true, false, number);
            if (cancellationRequested())
                return new RcsBleConnectionAttemptResult(false, true, number);
        }
        return new RcsBleConnectionAttemptResult(false, false, MaximumAttempts);
    }
}

internal readonly record struct RcsBleConnectionAttemptResult(
    bool Connected,
    bool Cancelled,
    int AttemptsCompleted);
