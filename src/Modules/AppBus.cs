/*
 * A static event hub. A producer calls a Raise or Request method, which invokes whatever handlers
 * are subscribed at that moment, synchronously on the calling thread. Request methods return the
 * handler's task. When nothing is subscribed they fall back to a fixed default: null, false,
 * Cancel or a completed task. Back-navigation confirmation is the one exception and defaults to
 * true. The events are static, so a subscriber stays referenced until it unsubscribes.
 */
using ValraDor.MVVM.ViewModels;
using System;
using System.Threading.Tasks;

namespace ValraDor.Modules
{
    /// <summary>
    /// Cross-layer event bus. Modules raise typed events; ViewModels and windows subscribe
    /// and marshal to the UI thread themselves.
    /// </summary>
    public static class AppBus
    {
        // Diagnostics
        public static event Action<string>? ErrorRaised;
        /// <summary>
        /// The null-conditional invoke makes raising with no subscribers a no-op. Each subscriber
        /// runs inline before the call returns.
        /// </summary>
        public static void RaiseError(string message) => ErrorRaised?.Invoke(message);

        // Modal error dialog.
        public static event Func<string, string, Task>? ErrorDialogRequested;
        /// <summary>
        /// With several subscribers, a multicast Func runs them all but returns only the last
        /// handler's task, so the earlier handlers' tasks are not awaited. With none, the caller
        /// gets an already completed task.
        /// </summary>
        public static Task RequestErrorDialogAsync(string titleKey, string messageKey) =>
            ErrorDialogRequested?.Invoke(titleKey, messageKey) ?? Task.CompletedTask;

        public static event Func<Task<bool>>? UpdateConfirmationRequested;
        /// <summary>
        /// No subscriber counts as a refusal: callers get false, not approval.
        /// </summary>
        public static Task<bool> RequestUpdateConfirmationAsync() =>
            UpdateConfirmationRequested?.Invoke() ?? Task.FromResult(false);

        public static event Action? UpdateDownloadStarted;
        public static void RaiseUpdateDownloadStarted() => UpdateDownloadStarted?.Invoke();

        public static event Action<double>? UpdateDownloadProgressChanged;
        /// <summary>
        /// The percent passes through unchanged, so any range or clamping is up to the raiser.
        /// </summary>
        public static void RaiseUpdateDownloadProgressChanged(double percent) =>
            UpdateDownloadProgressChanged?.Invoke(percent);

        public static event Action? UpdateDownloadFinished;
        public static void RaiseUpdateDownloadFinished() => UpdateDownloadFinished?.Invoke();

        // Returns true when the operator picked "retry".
        public static event Func<ConnectionFailure, Task<bool>>? ConnectionFailureDialogRequested;
        /// <summary>
        /// Without a handler the result is false, which callers read as "don't retry".
        /// </summary>
        public static Task<bool> RequestConnectionFailureDialogAsync(ConnectionFailure failure) =>
            ConnectionFailureDialogRequested?.Invoke(failure) ?? Task.FromResult(false);

        // Port / BLE open-close
        public static event Action? PortOpened;
        public static event Action? PortClosed;
        /// <summary>
        /// Open and close are separate events, so a subscriber that tracks port state needs both.
        /// </summary>
        public static void RaisePortOpened() => PortOpened?.Invoke();
        public static void RaisePortClosed() => PortClosed?.Invoke();

        public static event Action? BleConnectionChanged;
        public static void RaiseBleConnectionChanged() => BleConnectionChanged?.Invoke();

        // RCS connection / credential flow
        public static event Action? RcsStateChanged;
        public static void RaiseRcsStateChanged() => RcsStateChanged?.Invoke();
        public static event Func<Task<string?>>? RcsPasswordRequested;
        /// <summary>
        /// A null result covers both "no handler" and a handler that returns null, so the caller
        /// cannot tell a missing prompt from an empty answer.
        /// </summary>
        public static Task<string?> RequestRcsPasswordAsync() =>
            RcsPasswordRequested?.Invoke() ?? Task.FromResult<string?>(null);
        public static event Func<Task>? RcsTrackerFirmwareWarningRequested;
        public static Task RequestRcsTrackerFirmwareWarningAsync() =>
            RcsTrackerFirmwareWarningRequested?.Invoke() ?? Task.CompletedTask;

        // Asks the operator to confirm navigating back — true to proceed, false to stay.
        public static event Func<Task<bool>>? ConfiguratorBackConfirmationRequested;
        /// <summary>
        /// Unlike the other confirmations, this one defaults to true, so without a handler the
        /// caller is told to proceed instead of staying.
        /// </summary>
        public static Task<bool> RequestConfiguratorBackConfirmationAsync() =>
            ConfiguratorBackConfirmationRequested?.Invoke() ?? Task.FromResult(true);

        // Sensor-password prompt. Returns null if no handler is subscribed.
        // isRetry: false on first attempt, true after an invalid-password retry.
        public static event Func<bool, Task<string?>>? BleSensorPasswordRequested;
        /// <summary>
        /// isRetry goes straight to the handler. The bus keeps no count of attempts; the caller
        /// decides when to pass true.
        /// </summary>
        public static Task<string?> RequestBleSensorPasswordAsync(bool isRetry) =>
            BleSensorPasswordRequested?.Invoke(isRetry) ?? Task.FromResult<string?>(null);

        // Master-side password prompt. Returns null if no handler is subscribed.
        public static event Func<bool, Task<string?>>? BleMasterPasswordRequested;
        public static Task<string?> RequestBleMasterPasswordAsync(bool isRetry) =>
            BleMasterPasswordRequested?.Invoke(isRetry) ?? Task.FromResult<string?>(null);

        // Sensor-password setup prompt. Returns null if no handler is subscribed.
        public static event Func<Task<string?>>? BleSensorPasswordSetupRequested;
        public static Task<string?> RequestBleSensorPasswordSetupAsync() =>
            BleSensorPasswordSetupRequested?.Invoke() ?? Task.FromResult<string?>(null);

        // COM-mode password prompt. Returns null if no handler is subscribed.
        public static event Func<bool, Task<string?>>? ComSensorPasswordRequested;
        public static Task<string?> RequestComSensorPasswordAsync(bool isRetry) =>
            ComSensorPasswordRequested?.Invoke(isRetry) ?? Task.FromResult<string?>(null);

        // RS232 interval prompt. Returns null if no handler is subscribed.
        public static event Func<Task<System.UInt16?>>? ComRs232IntervalRequested;
        /// <summary>
        /// A nullable UInt16 lets null mean "no interval given", distinct from every number, 0
        /// included.
        /// </summary>
        public static Task<System.UInt16?> RequestComRs232IntervalAsync() =>
            ComRs232IntervalRequested?.Invoke() ?? Task.FromResult<System.UInt16?>(null);

        // Tank-table import/export file pickers. Return null if no handler is subscribed.
        public static event Func<Task<string?>>? TankTableImportFileRequested;
        public static Task<string?> RequestTankTableImportFileAsync() =>
            TankTableImportFileRequested?.Invoke() ?? Task.FromResult<string?>(null);

        public static event Func<Task<string?>>? TankTableExportFileRequested;
        public static Task<string?> RequestTankTableExportFileAsync() =>
            TankTableExportFileRequested?.Invoke() ?? Task.FromResult<string?>(null);

        // Black-box data file pickers. Return null if no handler is subscribed.
        public static event Func<Task<string?>>? BlackBoxOpenFileRequested;
        public static Task<string?> RequestBlackBoxOpenFileAsync() =>
            BlackBoxOpenFileRequested?.Invoke() ?? Task.FromResult<string?>(null);

        public static event Func<string, Task<string?>>? BlackBoxSaveFileRequested;
        /// <summary>
        /// The suggested name goes to the handler as given. The returned path may differ from it,
        /// and is null when no handler is subscribed.
        /// </summary>
        public static Task<string?> RequestBlackBoxSaveFileAsync(string suggestedFileName) =>
            BlackBoxSaveFileRequested?.Invoke(suggestedFileName) ?? Task.FromResult<string?>(null);
        public static event Func<Task<string?>>? FirmwareFileRequested;
        public static Task<string?> RequestFirmwareFileAsync() =>
            FirmwareFileRequested?.Invoke() ?? Task.FromResult<string?>(null);
        public static event Func<Task<bool>>? TankCalibrationSetupConfirmationRequested;
        /// <summary>
        /// Both calibration-setup confirmations default to false, so going ahead needs an explicit
        /// yes from a subscribed handler.
        /// </summary>
        public static Task<bool> RequestTankCalibrationSetupConfirmationAsync() =>
            TankCalibrationSetupConfirmationRequested?.Invoke() ?? Task.FromResult(false);
        public static event Func<Task<bool>>? ComTankCalibrationSetupConfirmationRequested;
        public static Task<bool> RequestComTankCalibrationSetupConfirmationAsync() =>
            ComTankCalibrationSetupConfirmationRequested?.Invoke() ?? Task.FromResult(false);
        public static event Func<string, Task<string?>>? TankCalibrationNewFileRequested;
        public static Task<string?> RequestTankCalibrationNewFileAsync(string suggestedFileName) =>
            TankCalibrationNewFileRequested?.Invoke(suggestedFileName) ?? Task.FromResult<string?>(null);
        public static event Func<Task<string?>>? TankCalibrationContinueFileRequested;
        public static Task<string?> RequestTankCalibrationContinueFileAsync() =>
            TankCalibrationContinueFileRequested?.Invoke() ?? Task.FromResult<string?>(null);
        public static event Func<Task<bool>>? TankCalibrationModeChangeConfirmationRequested;
        public static Task<bool> RequestTankCalibrationModeChangeConfirmationAsync() =>
            TankCalibrationModeChangeConfirmationRequested?.Invoke() ?? Task.FromResult(false);
        public static event Func<Task<bool>>? Tank3dResetConfirmationRequested;
        public static Task<bool> RequestTank3dResetConfirmationAsync() =>
            Tank3dResetConfirmationRequested?.Invoke() ?? Task.FromResult(false);

        public static event Func<bool, Task<TankCalibrationFinishChoice>>? TankCalibrationFinishChoiceRequested;
        /// <summary>
        /// canSaveToSensor goes to the handler unchanged. Without a handler the answer is Cancel.
        /// </summary>
        public static Task<TankCalibrationFinishChoice> RequestTankCalibrationFinishChoiceAsync(bool canSaveToSensor) =>
            TankCalibrationFinishChoiceRequested?.Invoke(canSaveToSensor)
            ?? Task.FromResult(TankCalibrationFinishChoice.Cancel);
        public static event Func<BleTdTankCalibrationViewModel, Task>? TankCalibrationSensorPickerRequested;
        /// <summary>
        /// The view model instance itself is handed to the handler. The caller can await the
        /// handler's task, which completes at once when nothing is subscribed.
        /// </summary>
        public static Task RequestTankCalibrationSensorPickerAsync(BleTdTankCalibrationViewModel picker) =>
            TankCalibrationSensorPickerRequested?.Invoke(picker) ?? Task.CompletedTask;

        // Transport / port list events
        public static event Action? TransportChanged;
        public static void RaiseTransportChanged() => TransportChanged?.Invoke();

        public static event Action<string[], bool>? PortsListChanged;              // (ports, preferLastPort)
        /// <summary>
        /// Every subscriber receives the same array instance, so a change one subscriber makes is
        /// seen by the subscribers after it.
        /// </summary>
        public static void RaisePortsListChanged(string[] ports, bool preferLastPort) =>
            PortsListChanged?.Invoke(ports, preferLastPort);

        // Live state publish — subscribers marshal to the UI thread
        public static event Action<ComData>? FrameReceived;
        /// <summary>
        /// Each subscriber runs inline on the raising thread, and the raiser does not continue
        /// until all of them return.
        /// </summary>
        public static void RaiseFrameReceived(ComData data) => FrameReceived?.Invoke(data);

        // UI language applied.
        public static event Action? LanguageChanged;
        /// <summary>
        /// Carries no payload, so subscribers must read the new language from elsewhere.
        /// </summary>
        public static void RaiseLanguageChanged() => LanguageChanged?.Invoke();

        // Reading display format changed.
        public static event Action? DataFormatChanged;
        public static void RaiseDataFormatChanged() => DataFormatChanged?.Invoke();
    }
}
