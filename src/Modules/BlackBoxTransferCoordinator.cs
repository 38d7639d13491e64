/*
 * Runs a black-box download as up to five receive attempts and feeds each filled attempt to a
 * recovery object that keeps its state across attempts and runs. Each attempt checks cancellation
 * and connection, marks the stream as needing a stop, receives, and then lets the recovery's
 * verdict decide whether to finish, give up, or stop the stream, back off and retry. A stop that
 * reports failure leaves the coordinator unusable, and a finally block sends a stop whenever a
 * receive may still be streaming.
 */
namespace ValraDor.Modules;

public sealed class BlackBoxTransferCoordinator
{
    public const int MaxAttempts = 5;
    public static readonly TimeSpan InactivityTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The receive delegate fills the attempt it is given and returns the command result, while the
    /// stop delegate ends streaming and reports whether that worked.
    /// </summary>
    private readonly Func<BlackBoxTransferAttempt, CancellationToken, Task<BleCommandResult>> _receive;
    private readonly Func<CancellationToken, Task<bool>> _stop;
    private readonly Func<bool> _connected;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly BlackBoxTransferRecovery _recovery = new();
    /// <summary>
    /// Set just before each receive and cleared before any stop is sent, so each receive is
    /// followed by at most one stop.
    /// </summary>
    private bool _needsCleanup;
    /// <summary>
    /// Nothing here clears this flag, so after one failed stop every later RunAsync returns
    /// CleanupFailed without contacting the device.
    /// </summary>
    private bool _unsafeStream;
    private int _attempts;

    public BlackBoxTransferCoordinator(
        Func<BlackBoxTransferAttempt, CancellationToken, Task<BleCommandResult>> receive,
        Func<CancellationToken, Task<bool>> stop, Func<bool> connected,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _receive = receive;
        _stop = stop;
        _connected = connected;
        // An injected delay replaces Task.Delay, so the backoff waits can be controlled.
        _delay = delay ?? Task.Delay;
    }

    public async Task<BlackBoxTransferResult> RunAsync(int blocks, bool multiColumn,
        Action<BlackBoxTransferProgress> progress, CancellationToken cancellationToken)
    {
        _attempts = 0;
        var lastOutcome = BlackBoxTransferOutcome.Incomplete;
        try
        {
            if (_unsafeStream) return Result(BlackBoxTransferOutcome.CleanupFailed);
            for (var number = 1; number <= MaxAttempts; number++)
            {
                _attempts = number;
                cancellationToken.ThrowIfCancellationRequested();
                if (!_connected()) return Result(BlackBoxTransferOutcome.Disconnected);
                if (_needsCleanup)
                {
                    _needsCleanup = false;
                    if (!await _stop(cancellationToken).ConfigureAwait(false))
                    {
                        _unsafeStream = true;
                        return Result(BlackBoxTransferOutcome.CleanupFailed);
                    }
                }
                var attempt = new BlackBoxTransferAttempt(blocks, multiColumn);
                attempt.Progress = () => progress?.Invoke(new BlackBoxTransferProgress(number,
                    attempt.Blocks.Count, _recovery.Count,
                    attempt.Expected ?? 0, BlackBoxTransferOutcome.Incomplete, 0));
                progress?.Invoke(new BlackBoxTransferProgress(number, 0, _recovery.Count, 0, lastOutcome, 0));
                // Set before receiving, so an exception or cancellation during the receive still
                // makes the finally block send a stop.
                _needsCleanup = true;
                var result = await _receive(attempt, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (!_connected()) return Result(BlackBoxTransferOutcome.Disconnected);
                // A refusal ends the run at once, with no retry.
                if (result.IsRefusal) return Result(BlackBoxTransferOutcome.Refused);
                lastOutcome = _recovery.Accept(attempt);
                progress?.Invoke(new BlackBoxTransferProgress(number, attempt.Blocks.Count,
                    _recovery.Count, attempt.Expected ?? 0, lastOutcome, 0));
                // A Conflict verdict is final, and no further attempts are made.
                if (lastOutcome == BlackBoxTransferOutcome.Conflict) return Result(lastOutcome);
                if (lastOutcome == BlackBoxTransferOutcome.Success)
                {
                    var download = _recovery.BuildDownload(multiColumn);
                    // Here _needsCleanup is still true, so the finally block sends the stop before
                    // Incomplete is returned.
                    if (download is null) return Result(BlackBoxTransferOutcome.Incomplete);
                    _needsCleanup = false;
                    if (!await _stop(cancellationToken).ConfigureAwait(false))
                    {
                        _unsafeStream = true;
                        return Result(BlackBoxTransferOutcome.CleanupFailed);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    return new BlackBoxTransferResult(lastOutcome, 0, download,
                        _recovery.Recovered, 0);
                }
                // Any other verdict is replaced by Timeout when the receive timed out, and by
                // CrcRejected otherwise.
                lastOutcome = result.Outcome == BleCommandOutcome.Timeout
                    ? BlackBoxTransferOutcome.Timeout : BlackBoxTransferOutcome.CrcRejected;
                _needsCleanup = false;
                if (!await _stop(cancellationToken).ConfigureAwait(false))
                {
                    _unsafeStream = true;
                    return Result(BlackBoxTransferOutcome.CleanupFailed);
                }
                // The last attempt skips the backoff and returns its own outcome after the loop.
                if (number == MaxAttempts) break;
                // This gives waits of 2, 4, 8 and 16 seconds after attempts 1 to 4.
                var backoff = 1 << number;
                progress?.Invoke(new BlackBoxTransferProgress(number, attempt.Blocks.Count,
                    _recovery.Count, attempt.Expected ?? 0, lastOutcome, backoff));
                await _delay(TimeSpan.FromSeconds(backoff), cancellationToken).ConfigureAwait(false);
            }
            return Result(lastOutcome);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Result(BlackBoxTransferOutcome.Cancelled);
        }
        finally
        {
            if (_needsCleanup)
            {
                _needsCleanup = false;
                // The stop gets its own 11-second token, because the caller's token may already be
                // cancelled, and a timeout of this stop is swallowed.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(11));
                try { await _stop(cleanup.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }
    }

    /// <summary>
    /// Failure results carry the recovery's Missing value and the attempt count, with no download.
    /// </summary>
    private BlackBoxTransferResult Result(BlackBoxTransferOutcome outcome) =>
        new(outcome, _recovery.Missing, null, false, _attempts);
}
