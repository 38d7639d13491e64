using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ValraDor.Modules;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValraDor.MVVM.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// How long a success or error result stays on the overlay before it reverts to Idle.
    /// </summary>
    private static readonly TimeSpan SaveResultLinger = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Per-page write-overlay state. Set via <see cref="BeginSave"/> / <see cref="EndSave"/> around
    /// each guarded write so the spinner shows only while that page's write is in flight and its
    /// result lingers briefly afterwards.
    /// </summary>
    private SaveState _saveState = SaveState.Idle;

    /// <summary>
    /// Drives the spinner overlay's busy/success/error states. Raises the per-state change
    /// notifications alongside <see cref="SaveState"/> itself so the overlay can also bind
    /// to a plain boolean.
    /// </summary>
    public SaveState SaveState
    {
        get => _saveState;
        private set
        {
            if (SetProperty(ref _saveState, value))
            {
                OnPropertyChanged(nameof(IsSaveSpinner));
                OnPropertyChanged(nameof(IsSaveSuccess));
                OnPropertyChanged(nameof(IsSaveError));
                OnPropertyChanged(nameof(IsSaveOverlayVisible));
            }
        }
    }

    /// <summary><c>true</c> while a guarded save is in flight (<see cref="SaveState.Busy"/>).</summary>
    public bool IsSaveSpinner => _saveState == SaveState.Busy;

    /// <summary><c>true</c> briefly after a guarded save completes successfully.</summary>
    public bool IsSaveSuccess => _saveState == SaveState.Success;

    /// <summary><c>true</c> briefly after a guarded save fails.</summary>
    public bool IsSaveError => _saveState == SaveState.Error;

    /// <summary>
    /// Collapses the per-state flags down to a single "is anything showing" boolean.
    /// </summary>
    public bool IsSaveOverlayVisible => _saveState != SaveState.Idle;

    /// <summary>
    /// One outstanding "linger then revert to <see cref="SaveState.Idle"/>" under the current
    /// success/error state. <see cref="EndSave"/> installs a fresh source (cancelling any prior
    /// one) and hands it to the delayed revert so a superseded linger can detect it no longer
    /// owns the spinner.
    /// </summary>
    private CancellationTokenSource? _saveResetCts;

    /// <summary>
    /// Cancels any pending revert first so an earlier result's timer cannot clear the spinner of
    /// this new write.
    /// </summary>
    protected void BeginSave()
    {
        CancelSaveReset();
        SaveState = SaveState.Busy;
    }

    /// <summary>
    /// The result state is set before the old linger is cancelled, so the overlay goes straight
    /// from Busy to Success or Error.
    /// </summary>
    protected void EndSave(bool success)
    {
        SaveState = success ? SaveState.Success : SaveState.Error;

        CancelSaveReset();
        var cts = new CancellationTokenSource();
        _saveResetCts = cts;

        // The delay runs on the thread pool, and only the posted body touches the state, on the UI
        // thread.
        _ = Task.Delay(SaveResultLinger).ContinueWith(_ =>
        {
            // The source may already be disposed here, but reading IsCancellationRequested on a
            // disposed source does not throw.
            if (cts.IsCancellationRequested)
                return;

            Dispatcher.UIThread.Post(() =>
            {
                // Only revert if a *newer* result hasn't taken over since this timer started.
                if (ReferenceEquals(_saveResetCts, cts))
                    SaveState = SaveState.Idle;
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Call when the page is torn down so a pending revert cannot post a state change to a dead
    /// view model.
    /// </summary>
    protected void DisposeSaveFeedback() => CancelSaveReset();

    private void CancelSaveReset()
    {
        // The swap to null means only one caller cancels and disposes a given source, even under a
        // race.
        var current = Interlocked.Exchange(ref _saveResetCts, null);
        if (current == null)
            return;

        current.Cancel();
        current.Dispose();
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the Avalonia UI thread and awaits it. An exception thrown
    /// inside <paramref name="action"/> propagates back out of the returned task rather than being
    /// routed to the unhandled-exception handler.
    /// </summary>
    protected static Task OnUiThreadAsync(Func<Task> action)
    {
        var completion = new TaskCompletionSource();

        // Posting an async lambda makes it fire-and-forget, so the try/catch is what routes
        // failures back to the caller's task.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await action();
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        });

        return completion.Task;
    }
}
