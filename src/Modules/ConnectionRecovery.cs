/*
 * Reports connection failures, offers at most one failure dialog at a time, and then reconnects or
 * gives up according to the answer.
 */
using ValraDor;

namespace ValraDor.Modules;

public static class ConnectionRecovery
{
    private static int _dialogOpen;

    public static void Report(ConnectionFailure failure, Func<Task>? reconnect = null, Action? onGiveUp = null)
    {
        SetError.Error(ConnectionErrorMessage.Disconnected(failure.ConnectionName, failure.Reason));
        // Every failure is logged, but while the flag is 1 a later failure stops here without
        // opening a second dialog.
        if (Interlocked.CompareExchange(ref _dialogOpen, 1, 0) != 0)
            return;

        _ = RunAsync(failure, reconnect, onGiveUp);
    }

    private static async Task RunAsync(ConnectionFailure failure, Func<Task>? reconnect, Action? onGiveUp)
    {
        bool reconnectRequested;
        try
        {
            reconnectRequested = await AppBus.RequestConnectionFailureDialogAsync(failure).ConfigureAwait(false);
        }
        catch
        {
            reconnectRequested = false;
        }
        finally
        {
            // The flag is cleared before acting on the answer, so a failure during the reconnect
            // can open a new dialog. A dialog that throws counts as giving up.
            Interlocked.Exchange(ref _dialogOpen, 0);
        }

        if (!reconnectRequested)
        {
            onGiveUp?.Invoke();
            return;
        }
        if (reconnect == null)
            return;

        try
        {
            await reconnect().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SetError.Error(ConnectionErrorMessage.Disconnected(failure.ConnectionName, ConnectionErrorMessage.ReasonFrom(ex)));
        }
    }
}
