/*
 * Hosts the main window and answers requests raised through AppBus. The constructor subscribes one
 * handler per request, and the final close path removes the same set. Most handlers build a modal
 * overlay window on the UI thread and hand its result back through a TaskCompletionSource, so a
 * caller on any thread gets a Task that finishes when the dialog closes; the file pickers instead
 * await the storage provider directly. Window size, content scale and position are recomputed from
 * the current screen's scaling and working area when the window opens, and again, debounced
 * through a timer, after scaling or position changes. Closing takes two passes: the first is
 * cancelled while the root view model shuts down, and the second unsubscribes, saves settings and
 * lets the window close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using System.Threading;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using System.Threading.Tasks;

namespace ValraDor.MVVM.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lets only one tracker firmware warning be open at a time. The gate is held until that
        /// dialog's completion task finishes, so a second request waits until the first dialog has
        /// closed.
        /// </summary>
        private readonly SemaphoreSlim _rcsFirmwareWarningGate = new(1, 1);
        /// <summary>
        /// Serialises error dialogs the same way, so a burst of error requests queues up and the
        /// dialogs appear one after another rather than stacking on top of each other.
        /// </summary>
        private readonly SemaphoreSlim _errorDialogGate = new(1, 1);
        /// <summary>
        /// Set after the first sizing pass has run; passed to the refresh check together with the
        /// last applied scaling and working area.
        /// </summary>
        private bool _dpiSizingApplied;
        /// <summary>
        /// Marks that a scaling or position change has arrived since the last timer tick; a tick
        /// that finds it false does nothing.
        /// </summary>
        private bool _dpiSizingRefreshPending;
        /// <summary>
        /// Debounce timer. Each change restarts its 200 ms interval, so a drag that fires many
        /// position changes leads to a single sizing pass about 200 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _dpiSizingRefreshTimer;
        /// <summary>
        /// Scaling and working area used by the last applied sizing pass, kept so a later pass can
        /// tell whether anything relevant has changed since.
        /// </summary>
        private double _lastScreenScaling;
        private PixelRect _lastWorkArea;
        /// <summary>
        /// True once the first close attempt has started the asynchronous shutdown, so further
        /// close attempts during shutdown do not start it a second time.
        /// </summary>
        private bool _shutdownStarted;
        /// <summary>
        /// Set only after shutdown has finished; it lets the next OnClosing run the cleanup path
        /// instead of cancelling the close again.
        /// </summary>
        private bool _allowFinalClose;

        /// <summary>
        /// Wires the sizing events and the AppBus handlers. The handlers added here must stay in
        /// step with the removals in OnClosing; a handler added here but not removed there would
        /// stay attached to the bus after the window has closed.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _dpiSizingRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _dpiSizingRefreshTimer.Tick += DpiSizingRefreshTimer_Tick;
            // The first pass centres the window on its screen; later passes keep the user's chosen
            // position and only clamp it to the working area.
            Opened += (_, _) => ApplyDpiNeutralSizing(centerOnActiveScreen: true);
            // Both events go through the debounce rather than resizing directly, because dragging
            // the window or moving it between monitors raises them many times in a row.
            ScalingChanged += (_, _) => ScheduleDpiNeutralSizing();
            PositionChanged += (_, _) => ScheduleDpiNeutralSizing();
            AppBus.RcsPasswordRequested += ShowRcsPasswordPromptAsync;
            AppBus.BleSensorPasswordRequested += ShowBleSensorPasswordPromptAsync;
            AppBus.BleMasterPasswordRequested += ShowBleMasterPasswordPromptAsync;
            AppBus.BleSensorPasswordSetupRequested += ShowBleSensorPasswordSetupPromptAsync;
            AppBus.ComSensorPasswordRequested += ShowComSensorPasswordPromptAsync;
            AppBus.ComRs232IntervalRequested += ShowComRs232IntervalPromptAsync;
            AppBus.ConfiguratorBackConfirmationRequested += ShowConfiguratorBackConfirmationAsync;
            AppBus.TankTableImportFileRequested += ShowTankTableImportPickerAsync;
            AppBus.TankTableExportFileRequested += ShowTankTableExportPickerAsync;
            AppBus.BlackBoxOpenFileRequested += ShowBlackBoxOpenPickerAsync;
            AppBus.BlackBoxSaveFileRequested += ShowBlackBoxSavePickerAsync;
            AppBus.FirmwareFileRequested += ShowFirmwarePickerAsync;
            AppBus.TankCalibrationSetupConfirmationRequested += ShowTankCalibrationSetupConfirmationAsync;
            AppBus.ComTankCalibrationSetupConfirmationRequested += ShowComTankCalibrationSetupConfirmationAsync;
            AppBus.TankCalibrationNewFileRequested += ShowTankCalibrationNewFilePickerAsync;
            AppBus.TankCalibrationContinueFileRequested += ShowTankCalibrationContinueFilePickerAsync;
            AppBus.TankCalibrationModeChangeConfirmationRequested += ShowTankCalibrationModeChangeConfirmationAsync;
            AppBus.Tank3dResetConfirmationRequested += ShowTank3dResetConfirmationAsync;
            AppBus.TankCalibrationFinishChoiceRequested += ShowTankCalibrationFinishChoiceAsync;
            AppBus.TankCalibrationSensorPickerRequested += ShowTankCalibrationSensorPickerAsync;
            AppBus.ConnectionFailureDialogRequested += ShowConnectionFailureDialogAsync;
            AppBus.ErrorDialogRequested += ShowErrorDialogAsync;
            AppBus.UpdateConfirmationRequested += ShowUpdateConfirmationAsync;
            AppBus.RcsTrackerFirmwareWarningRequested += ShowRcsTrackerFirmwareWarningAsync;
        }

        /// <summary>
        /// Calling Stop and then Start pushes the next tick back by the full interval on every
        /// call, which is what turns a burst of events into one refresh.
        /// </summary>
        private void ScheduleDpiNeutralSizing()
        {
            _dpiSizingRefreshPending = true;
            _dpiSizingRefreshTimer.Stop();
            _dpiSizingRefreshTimer.Start();
        }

        private void DpiSizingRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // Stopped first so the timer fires once per burst instead of repeating every 200 ms.
            _dpiSizingRefreshTimer.Stop();
            if (!_dpiSizingRefreshPending)
                return;

            _dpiSizingRefreshPending = false;
            // Passes false so the window is not recentred after the user has moved it somewhere
            // else.
            ApplyDpiNeutralSizing(centerOnActiveScreen: false);
        }

        /// <summary>
        /// Sizes the window and scales its content for the screen the window is on, then positions
        /// it. With centerOnActiveScreen false, the pass is skipped unless
        /// DpiNeutralWindowSizing.RequiresRefresh reports a change from the stored values; with
        /// true, it runs whenever a screen is found.
        /// </summary>
        private void ApplyDpiNeutralSizing(bool centerOnActiveScreen)
        {
            // Falls back to the primary screen when the window's own screen cannot be found; if
            // there is neither, the window is left unchanged.
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null)
                return;

            var workArea = screen.WorkingArea;
            // Prefers the window's own render scaling and uses the screen's scaling only when
            // RenderScaling is zero or negative.
            var screenScaling = RenderScaling > 0 ? RenderScaling : screen.Scaling;
            if (!centerOnActiveScreen && !DpiNeutralWindowSizing.RequiresRefresh(
                    _dpiSizingApplied,
                    _lastScreenScaling,
                    _lastWorkArea,
                    screenScaling,
                    workArea))
            {
                return;
            }

            // The metrics are computed from the scaling and the working area's pixel width and
            // height, and they supply the size bounds, the window size, the content scale and the
            // physical size used for placement below.
            var metrics = DpiNeutralWindowSizing.Calculate(screenScaling, workArea.Width, workArea.Height);
            MinWidth = metrics.MinimumWidth;
            MinHeight = metrics.MinimumHeight;
            MaxWidth = metrics.MaximumWidth;
            MaxHeight = metrics.MaximumHeight;
            Width = metrics.Width;
            Height = metrics.Height;
            // The scale is applied as a LayoutTransform, so layout measures the scaled size. The
            // three invalidations force a new measure, arrange and redraw with that scale.
            DpiNeutralContent.LayoutTransform = new ScaleTransform(
                metrics.ContentScale,
                metrics.ContentScale);
            DpiNeutralContent.InvalidateMeasure();
            DpiNeutralContent.InvalidateArrange();
            DpiNeutralContent.InvalidateVisual();

            // x and y are physical pixels, in the same units as the working area. When the window
            // is not being centred, ClampPosition takes the current position, the physical window
            // size and the working area bounds and returns the coordinates to use.
            int x;
            int y;
            if (centerOnActiveScreen)
            {
                // Centring example: a work area with X 0 and width 1920 and a physical width of
                // 1200 give x = 0 + 720 / 2 = 360. The division is on integers, so an odd
                // difference such as 721 also gives 360.
                x = workArea.X + ((workArea.Width - metrics.PhysicalWidth) / 2);
                y = workArea.Y + ((workArea.Height - metrics.PhysicalHeight) / 2);
            }
            else
            {
                (x, y) = DpiNeutralWindowSizing.ClampPosition(
                    Position.X,
                    Position.Y,
                    metrics.PhysicalWidth,
                    metrics.PhysicalHeight,
                    workArea.X,
                    workArea.Y,
                    workArea.Width,
                    workArea.Height);
            }

            // Setting Position can raise PositionChanged and schedule another pass. Storing the
            // applied scaling and working area right after lets that later pass compare against
            // what was just applied.
            Position = new PixelPoint(x, y);
            _dpiSizingApplied = true;
            _lastScreenScaling = screenScaling;
            _lastWorkArea = workArea;
        }

        /// <summary>
        /// Asks whether to install an available update. Resolves to true for Yes or Enter and to
        /// false for No or Escape. An exception while building or showing the dialog resolves it to
        /// false instead of faulting the task.
        /// </summary>
        private Task<bool> ShowUpdateConfirmationAsync()
        {
            var completion = new TaskCompletionSource<bool>();
            // The dialog is built on the UI thread, and the returned task completes only when the
            // dialog closes, so callers can await it from a background thread.
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var no = new Button
                    {
                        Content = LanguageManager.GetString("No"),
                        MinWidth = 104
                    };
                    var yes = new Button
                    {
                        Classes = { "accent" },
                        Content = LanguageManager.GetString("Yes"),
                        MinWidth = 104
                    };
                    var dialog = CreateCardDialog(
                        "UpdateAvailableTitle",
                        null,
                        420,
                        new TextBlock
                        {
                            Text = LanguageManager.GetString("UpdateAvailableMessage"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        ButtonRow(no, yes));
                    no.Click += (_, _) => dialog.Close(false);
                    yes.Click += (_, _) => dialog.Close(true);
                    // Enter accepts and Escape declines; unlike the other confirmations, these
                    // keys are not marked handled.
                    dialog.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter)
                            dialog.Close(true);
                        if (e.Key == Key.Escape)
                            dialog.Close(false);
                    };
                    // Showing the dialog with this window as owner keeps the main window blocked
                    // until a button or key closes the dialog with a bool.
                    completion.SetResult(await dialog.ShowDialog<bool>(this));
                }
                catch
                {
                    completion.SetResult(false);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Shows the tank calibration sensor picker view bound to the given view model and
        /// completes once the overlay closes. The task carries no value.
        /// </summary>
        private Task ShowTankCalibrationSensorPickerAsync(BleTdTankCalibrationViewModel picker)
        {
            var completion = new TaskCompletionSource();
            Dispatcher.UIThread.Post(async () =>
            {
                // Declared outside the try block so the finally block can detach it even when
                // something after the subscription throws.
                PropertyChangedEventHandler? changed = null;
                try
                {
                    var content = new TankCalibrationSensorPickerView { DataContext = picker };
                    var dialog = CreateModalOverlay(picker.PickerTitle, content);
                    // When the view model sets IsPickerOpen to false, the overlay closes.
                    changed = (_, e) =>
                    {
                        if (e.PropertyName == nameof(picker.IsPickerOpen) && !picker.IsPickerOpen)
                            dialog.Close();
                    };
                    picker.PropertyChanged += changed;
                    // If the overlay is closed some other way while the picker still counts as
                    // open, the close command is run so the view model's state matches what is on
                    // screen.
                    dialog.Closing += (_, _) =>
                    {
                        if (picker.IsPickerOpen)
                            picker.ClosePickerCommand.Execute(null);
                    };
                    await dialog.ShowDialog<object?>(this);
                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
                finally
                {
                    // Detaching means the picker view model no longer holds this dialog's handler
                    // after the overlay is gone; a later picker session subscribes afresh.
                    if (changed != null)
                        picker.PropertyChanged -= changed;
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Reports a failed or lost connection. Returns true when the user chooses to reconnect
        /// (the button or Enter) and false for Close or Escape. Exceptions fault the returned task
        /// rather than being swallowed.
        /// </summary>
        private Task<bool> ShowConnectionFailureDialogAsync(ConnectionFailure failure)
        {
            var completion = new TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var close = new Button
                    {
                        Content = LanguageManager.GetString("Close"),
                        MinWidth = 104
                    };
                    var reconnect = new Button
                    {
                        Classes = { "accent" },
                        Content = LanguageManager.GetString("ConnectionReconnect"),
                        MinWidth = 130
                    };
                    // The connection name is shown in semibold above the muted failure reason;
                    // both wrap inside the 500-wide card.
                    var body = new StackPanel { Spacing = 8 };
                    body.Children.Add(new TextBlock
                    {
                        Text = failure.ConnectionName,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 15
                    });
                    body.Children.Add(new TextBlock
                    {
                        Text = failure.Reason,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14,
                        Classes = { "muted" }
                    });
                    // WasConnected picks the title key: true selects the lost-connection title and
                    // false the failed-connection title.
                    var dialog = CreateCardDialog(
                        failure.WasConnected ? "ConnectionLostTitle" : "ConnectionFailedTitle",
                        "IconSignal",
                        500,
                        body,
                        ButtonRow(close, reconnect));
                    close.Click += (_, _) => dialog.Close(false);
                    reconnect.Click += (_, _) => dialog.Close(true);
                    dialog.KeyDown += (_, e) =>
                    {
                        switch (e.Key)
                        {
                            case Key.Enter:
                                dialog.Close(true);
                                e.Handled = true;
                                break;
                            case Key.Escape:
                                dialog.Close(false);
                                e.Handled = true;
                                break;
                        }
                    };
                    var result = await dialog.ShowDialog<bool>(this);
                    completion.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Shows a localized error message with a single Close button. Unlike most dialogs here,
        /// this method awaits the dialog itself and holds the gate meanwhile, so the returned task
        /// finishes only after the dialog closes and the next queued error can show.
        /// </summary>
        private async Task ShowErrorDialogAsync(string titleKey, string messageKey)
        {
            // The wait is asynchronous, so a queued request does not block the calling thread,
            // including the UI thread.
            await _errorDialogGate.WaitAsync();
            try
            {
                var completion = new TaskCompletionSource();
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        var close = new Button
                        {
                            Classes = { "accent" },
                            Content = LanguageManager.GetString("Close"),
                            MinWidth = 104
                        };
                        var dialog = CreateCardDialog(
                            titleKey,
                            "IconSignal",
                            500,
                            new TextBlock
                            {
                                Text = LanguageManager.GetString(messageKey),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 14,
                                Classes = { "muted" }
                            },
                            ButtonRow(close));
                        close.Click += (_, _) => dialog.Close();
                        dialog.KeyDown += (_, e) =>
                        {
                            // Enter and Escape both just dismiss the dialog, since it offers only
                            // one action.
                            if (e.Key is Key.Escape or Key.Enter)
                            {
                                dialog.Close();
                                e.Handled = true;
                            }
                        };
                        await dialog.ShowDialog<object?>(this);
                        completion.TrySetResult();
                    }
                    catch (Exception exception)
                    {
                        completion.TrySetException(exception);
                    }
                });
                // Awaiting completion inside the try block keeps the gate held for as long as the
                // dialog is open; the finally block releases it even if showing the dialog failed.
                await completion.Task;
            }
            finally
            {
                _errorDialogGate.Release();
            }
        }

        /// <summary>
        /// Returns the local path of one chosen CSV or TXT file. Returns null when the picker is
        /// cancelled or when the chosen item's path is not a file URI and so has no file-system
        /// path.
        /// </summary>
        private async Task<string?> ShowTankTableImportPickerAsync()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = LanguageManager.GetString("BleTankTableImport"),
                AllowMultiple = false,
                FileTypeFilter = [new("CSV/TXT") { Patterns = ["*.csv", "*.txt"] }]
            });
            return files.Count > 0 && files[0].Path.IsFile ? files[0].Path.LocalPath : null;
        }

        private async Task<string?> ShowTankTableExportPickerAsync()
        {
            // The overwrite prompt is left to the platform dialog, so the returned path may name
            // an existing file that the user agreed to replace.
            var file = await StorageProvider.SaveFilePickerAsync(new()
            {
                Title = LanguageManager.GetString("BleTankTableExport"),
                SuggestedFileName = "tank-calibration.csv",
                FileTypeChoices = [new("CSV") { Patterns = ["*.csv"] }],
                DefaultExtension = "csv",
                ShowOverwritePrompt = true
            });
            // A null file means the save dialog was cancelled; a non-file URI is also reported as
            // null.
            return file is not null && file.Path.IsFile ? file.Path.LocalPath : null;
        }

        private async Task<string?> ShowBlackBoxOpenPickerAsync()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = LanguageManager.GetString("BleBlackBoxOpenFile"),
                AllowMultiple = false,
                FileTypeFilter = [new("CSV/TXT/WLN") { Patterns = ["*.csv", "*.txt", "*.wln"] }]
            });
            return files.Count > 0 && files[0].Path.IsFile ? files[0].Path.LocalPath : null;
        }

        private async Task<string?> ShowBlackBoxSavePickerAsync(string? suggestedFileName)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new()
            {
                Title = LanguageManager.GetString("BleBlackBoxSaveFile"),
                SuggestedFileName = string.IsNullOrWhiteSpace(suggestedFileName) ? "black box.csv" : suggestedFileName,
                FileTypeChoices = [new("CSV") { Patterns = ["*.csv"] }],
                DefaultExtension = "csv",
                ShowOverwritePrompt = true
            });
            return file is not null && file.Path.IsFile ? file.Path.LocalPath : null;
        }

        /// <summary>
        /// Lets the user choose a single firmware archive; only the zip pattern is offered. The
        /// result is the local path, or null on cancel or when the path is not a file URI.
        /// </summary>
        private async Task<string?> ShowFirmwarePickerAsync()
        {
            var options = new FilePickerOpenOptions
            {
                Title = LanguageManager.GetString("BleFwSelectFile"),
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Firmware (*.zip)") { Patterns = ["*.zip"] }]
            };
            var files = await StorageProvider.OpenFilePickerAsync(options);
            return files.Count > 0 && files[0].Path.IsFile ? files[0].Path.LocalPath : null;
        }

        /// <summary>
        /// Picks where to save a new calibration session. It has the same fallback as the black box
        /// save picker, with its own default name, and returns null on cancel.
        /// </summary>
        private async Task<string?> ShowTankCalibrationNewFilePickerAsync(string? suggestedFileName)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new()
            {
                Title = LanguageManager.GetString("BleTankCalibrationStartNew"),
                SuggestedFileName = string.IsNullOrWhiteSpace(suggestedFileName) ? "tank-calibration-session.csv" : suggestedFileName,
                FileTypeChoices = [new("CSV") { Patterns = ["*.csv"] }],
                DefaultExtension = "csv",
                ShowOverwritePrompt = true
            });
            return file is not null && file.Path.IsFile ? file.Path.LocalPath : null;
        }

        /// <summary>
        /// Continuing a session reads an existing file, so this reuses the import picker, including
        /// its CSV/TXT filter and its import title.
        /// </summary>
        private Task<string?> ShowTankCalibrationContinueFilePickerAsync()
            => ShowTankTableImportPickerAsync();

        /// <summary>
        /// All four confirmations below share ShowSimpleConfirmationAsync; the BLE and COM setup
        /// variants differ only in the key of the warning text.
        /// </summary>
        private Task<bool> ShowTankCalibrationSetupConfirmationAsync()
            => ShowSimpleConfirmationAsync(
                "CardTankCalibration",
                "BleTankCalibrationSetupWarning",
                "OK");

        private Task<bool> ShowComTankCalibrationSetupConfirmationAsync()
            => ShowSimpleConfirmationAsync(
                "CardTankCalibration",
                "ComTdTankCalibrationSetupWarning",
                "OK");

        private Task<bool> ShowTankCalibrationModeChangeConfirmationAsync()
            => ShowSimpleConfirmationAsync(
                "BleTankCalibrationModeChangeTitle",
                "BleTankCalibrationModeChangeMessage",
                "BleTankCalibrationModeChangeConfirm");

        private Task<bool> ShowTank3dResetConfirmationAsync()
            => ShowSimpleConfirmationAsync(
                "Tank3dResetAllValues",
                "Tank3dResetAllValuesMessage",
                "Tank3dResetAllValuesConfirm");

        /// <summary>
        /// Offers three choices: cancel, close without saving, or save to the sensor. Escape maps
        /// to Cancel, and Enter has no binding, so any other choice needs a click. Exceptions fault
        /// the returned task.
        /// </summary>
        private Task<TankCalibrationFinishChoice> ShowTankCalibrationFinishChoiceAsync(bool canSaveToSensor)
        {
            var completion = new TaskCompletionSource<TankCalibrationFinishChoice>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var cancel = new Button
                    {
                        Content = LanguageManager.GetString("Cancel"),
                        MinWidth = 104
                    };
                    var closeOnly = new Button
                    {
                        Content = LanguageManager.GetString("BleTankCalibrationCloseOnly"),
                        MinWidth = 140
                    };
                    // With canSaveToSensor false this button is disabled, so SaveToSensor cannot
                    // be chosen.
                    var save = new Button
                    {
                        Classes = { "accent" },
                        Content = LanguageManager.GetString("BleTankCalibrationSaveToSensor"),
                        MinWidth = 150,
                        IsEnabled = canSaveToSensor
                    };
                    var body = new StackPanel { Spacing = 8 };
                    body.Children.Add(new TextBlock
                    {
                        Text = LanguageManager.GetString("BleTankCalibrationFinishMessage"),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14,
                        Classes = { "muted" }
                    });
                    // The extra line tells the user why saving is unavailable; it appears only
                    // when the save button is disabled.
                    if (!canSaveToSensor)
                    {
                        body.Children.Add(new TextBlock
                        {
                            Text = LanguageManager.GetString("BleTankCalibrationTooManyRows"),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 14,
                            Classes = { "muted" }
                        });
                    }
                    var dialog = CreateCardDialog(
                        "BleTankCalibrationFinish",
                        null,
                        540,
                        body,
                        ButtonRow(cancel, closeOnly, save));
                    cancel.Click += (_, _) => dialog.Close(TankCalibrationFinishChoice.Cancel);
                    closeOnly.Click += (_, _) => dialog.Close(TankCalibrationFinishChoice.CloseOnly);
                    save.Click += (_, _) => dialog.Close(TankCalibrationFinishChoice.SaveToSensor);
                    dialog.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Escape)
                        {
                            dialog.Close(TankCalibrationFinishChoice.Cancel);
                            e.Handled = true;
                        }
                    };
                    var result = await dialog.ShowDialog<TankCalibrationFinishChoice>(this);
                    completion.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Confirms leaving the configurator. Returns true for the exit button or Enter and false
        /// for Cancel or Escape; exceptions fault the returned task.
        /// </summary>
        private Task<bool> ShowConfiguratorBackConfirmationAsync()
        {
            var completion = new TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var cancel = new Button { Content = LanguageManager.GetString("Cancel"), MinWidth = 104 };
                    var exit = new Button
                    {
                        Classes = { "accent" },
                        Content = LanguageManager.GetString("ConfiguratorBackCloseConfirm"),
                        MinWidth = 104
                    };
                    var dialog = CreateCardDialog(
                        "ConfiguratorBackCloseTitle",
                        null,
                        460,
                        new TextBlock
                        {
                            Text = LanguageManager.GetString("ConfiguratorBackCloseMessage"),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 14,
                            Classes = { "muted" }
                        },
                        ButtonRow(cancel, exit));
                    cancel.Click += (_, _) => dialog.Close(false);
                    exit.Click += (_, _) => dialog.Close(true);
                    dialog.KeyDown += (_, e) =>
                    {
                        switch (e.Key)
                        {
                            case Key.Enter:
                                dialog.Close(true);
                                e.Handled = true;
                                break;
                            case Key.Escape:
                                dialog.Close(false);
                                e.Handled = true;
                                break;
                        }
                    };
                    var accept = await dialog.ShowDialog<bool>(this);
                    completion.TrySetResult(accept);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Shared two-button confirmation. The title, message and confirm-button text all come from
        /// language keys. Cancel and Escape give false, and the confirm button and Enter give true.
        /// Exceptions fault the returned task.
        /// </summary>
        private Task<bool> ShowSimpleConfirmationAsync(string titleKey, string messageKey, string confirmKey)
        {
            var completion = new TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var cancel = new Button { Content = LanguageManager.GetString("Cancel"), MinWidth = 104 };
                    var confirm = new Button
                    {
                        Classes = { "accent" },
                        Content = LanguageManager.GetString(confirmKey),
                        MinWidth = 104
                    };
                    var dialog = CreateCardDialog(
                        titleKey,
                        null,
                        500,
                        new TextBlock
                        {
                            Text = LanguageManager.GetString(messageKey),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 14,
                            Classes = { "muted" }
                        },
                        ButtonRow(cancel, confirm));
                    cancel.Click += (_, _) => dialog.Close(false);
                    confirm.Click += (_, _) => dialog.Close(true);
                    dialog.KeyDown += (_, e) =>
                    {
                        switch (e.Key)
                        {
                            case Key.Enter:
                                dialog.Close(true);
                                e.Handled = true;
                                break;
                            case Key.Escape:
                                dialog.Close(false);
                                e.Handled = true;
                                break;
                        }
                    };
                    var accept = await dialog.ShowDialog<bool>(this);
                    completion.TrySetResult(accept);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// The RCS prompt has no retry variant; it always uses the same title, message and
        /// placeholder keys.
        /// </summary>
        private Task<string?> ShowRcsPasswordPromptAsync()
            => ShowPasswordPromptAsync("RcsPasswordTitle", "RcsPasswordMessage", "RcsPasswordPlaceholder");

        /// <summary>
        /// Shows an informational tracker firmware warning with a single OK button. The gate makes
        /// concurrent requests wait, so each request shows its own dialog, one at a time, and the
        /// task ends when that dialog closes.
        /// </summary>
        private async Task ShowRcsTrackerFirmwareWarningAsync()
        {
            await _rcsFirmwareWarningGate.WaitAsync();
            try
            {
                var completion = new TaskCompletionSource();
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        var ok = new Button
                        {
                            Classes = { "accent" },
                            Content = LanguageManager.GetString("OK"),
                            MinWidth = 104
                        };
                        var dialog = CreateCardDialog(
                            "RcsTrackerFirmwareWarningTitle",
                            null,
                            520,
                            new TextBlock
                            {
                                Text = LanguageManager.GetString("RcsTrackerFirmwareWarningMessage"),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 14,
                                Classes = { "muted" }
                            },
                            ButtonRow(ok));
                        ok.Click += (_, _) => dialog.Close();
                        dialog.KeyDown += (_, e) =>
                        {
                            // Enter and Escape both dismiss the warning and are marked handled so
                            // they go no further.
                            if (e.Key is Key.Enter or Key.Escape)
                            {
                                dialog.Close();
                                e.Handled = true;
                            }
                        };
                        await dialog.ShowDialog<object?>(this);
                        completion.TrySetResult();
                    }
                    catch (Exception exception)
                    {
                        completion.TrySetException(exception);
                    }
                });
                // The gate stays held until the dialog has closed; the finally block releases it
                // even when showing the dialog failed.
                await completion.Task;
            }
            finally
            {
                _rcsFirmwareWarningGate.Release();
            }
        }

        /// <summary>
        /// isRetry only switches the message key; the title and placeholder stay the same on every
        /// attempt.
        /// </summary>
        private Task<string?> ShowBleSensorPasswordPromptAsync(bool isRetry)
            => ShowPasswordPromptAsync("BleSensorPasswordTitle", isRetry ? "BleSensorPasswordRetryMessage" : "BleSensorPasswordMessage", "BleSensorPasswordPlaceholder");

        private Task<string?> ShowBleMasterPasswordPromptAsync(bool isRetry)
            => ShowPasswordPromptAsync("BleMasterPasswordTitle", isRetry ? "BleMasterPasswordRetryMessage" : "BleMasterPasswordMessage", "BleMasterPasswordPlaceholder");

        /// <summary>
        /// Asks for a new sensor password entered twice. Resolves to the trimmed password when
        /// confirmed, or to null when the user skips or presses Escape.
        /// </summary>
        private Task<string?> ShowBleSensorPasswordSetupPromptAsync()
        {
            var completion = new TaskCompletionSource<string?>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var password = PasswordBox("BleSensorPasswordNew");
                    var repeat = PasswordBox("BleSensorPasswordRepeat");
                    // The error texts start hidden and are shown only once the matching box has
                    // content that fails its check.
                    var passwordError = new TextBlock { Classes = { "error" }, IsVisible = false };
                    var repeatError = new TextBlock { Classes = { "error" }, IsVisible = false };
                    var skip = new Button { Classes = { "link" }, Content = LanguageManager.GetString("BlePasswordSetupDismiss") };
                    var confirm = new Button
                    {
                        Classes = { "accent" },
                        Content = LanguageManager.GetString("BleSensorPasswordChange"),
                        MinWidth = 104,
                        IsEnabled = false
                    };
                    // Runs on every text change in either box. The password must pass
                    // FieldValidation.Password and must not be "0" after trimming. The repeat must
                    // equal the password exactly, using an ordinal and untrimmed comparison.
                    // Errors show only for non-empty boxes, so an empty form shows none. Example:
                    // "abc1" and "abc" leave confirm disabled and show the mismatch text under the
                    // repeat box.
                    void validate(object? _, TextChangedEventArgs __)
                    {
                        var passwordResult = FieldValidation.Password(password.Text);
                        var passwordIsValid = passwordResult.IsValid && password.Text?.Trim() != "0";
                        var matches = string.Equals(password.Text, repeat.Text, StringComparison.Ordinal);
                        password.Classes.Set("invalid", !string.IsNullOrEmpty(password.Text) && !passwordIsValid);
                        repeat.Classes.Set("invalid", !string.IsNullOrEmpty(repeat.Text) && !matches);
                        passwordError.Text = passwordIsValid ? string.Empty : passwordResult.Message;
                        passwordError.IsVisible = !string.IsNullOrEmpty(password.Text) && !passwordIsValid;
                        repeatError.Text = matches ? string.Empty : LanguageManager.GetString("ValidationPasswordMismatch");
                        repeatError.IsVisible = !string.IsNullOrEmpty(repeat.Text) && !matches;
                        confirm.IsEnabled = passwordIsValid && matches && !string.IsNullOrEmpty(repeat.Text);
                    }
                    password.TextChanged += validate;
                    repeat.TextChanged += validate;
                    var dialog = CreateCardDialog(
                        "BlePasswordSetupTitle",
                        "IconLock",
                        460,
                        new TextBlock
                        {
                            Text = LanguageManager.GetString("BlePasswordSetupMessage"),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 14,
                            Classes = { "muted" }
                        },
                        new Border { Classes = { "filterField" }, Height = 48, Child = password },
                        passwordError,
                        new Border { Classes = { "filterField" }, Height = 48, Child = repeat },
                        repeatError,
                        ButtonRow(skip, confirm));
                    skip.Click += (_, _) => dialog.Close(null);
                    // Returns the trimmed text even though the comparison used the untrimmed text;
                    // two identical entries with surrounding spaces, if the validator accepts
                    // them, come back without the spaces.
                    confirm.Click += (_, _) => dialog.Close(password.Text?.Trim());
                    dialog.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Escape)
                        {
                            dialog.Close(null);
                            e.Handled = true;
                        }
                        else if (e.Key == Key.Enter && confirm.IsEnabled)
                        {
                            // Enter confirms only while the confirm button is enabled, so the
                            // keyboard cannot bypass the validation.
                            dialog.Close(password.Text?.Trim());
                            e.Handled = true;
                        }
                    };
                    // Focus is requested once the box has been attached to the visual tree, so the
                    // cursor starts in the first box when the dialog appears.
                    password.AttachedToVisualTree += (_, _) => password.Focus();
                    var result = await dialog.ShowDialog<string?>(this);
                    completion.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Builds the masked, borderless text box used by the setup prompt. The surrounding Border
        /// with the filterField class supplies the visible frame.
        /// </summary>
        private static TextBox PasswordBox(string placeholderKey)
            => new()
            {
                Classes = { "mono" },
                PasswordChar = '*',
                MinWidth = 300,
                Height = 46,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 15,
                PlaceholderText = LanguageManager.GetString(placeholderKey)
            };

        /// <summary>
        /// The COM sensor prompt reuses the BLE sensor texts, including the retry message.
        /// </summary>
        private Task<string?> ShowComSensorPasswordPromptAsync(bool isRetry)
            => ShowPasswordPromptAsync("BleSensorPasswordTitle", isRetry ? "BleSensorPasswordRetryMessage" : "BleSensorPasswordMessage", "BleSensorPasswordPlaceholder");

        /// <summary>
        /// Asks for an RS-232 interval as a whole number and resolves to it, or to null on Cancel
        /// or Escape. The box starts with "0", so pressing Save without editing returns 0.
        /// </summary>
        private Task<ushort?> ShowComRs232IntervalPromptAsync()
        {
            var completion = new TaskCompletionSource<ushort?>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var intervalBox = new TextBox
                    {
                        Classes = { "mono" },
                        MinWidth = 300,
                        Height = 46,
                        VerticalAlignment = VerticalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        FontSize = 15,
                        Text = "0"
                    };
                    var border = new Border { Classes = { "filterField" }, Height = 48, Child = intervalBox };
                    var error = new TextBlock { Classes = { "error" }, IsVisible = false };
                    var cancel = new Button { Content = LanguageManager.GetString("Cancel"), MinWidth = 104 };
                    var save = new Button { Classes = { "accent" }, Content = LanguageManager.GetString("Save"), MinWidth = 104 };
                    // Declared before submit and the click handlers so those closures can refer to
                    // the window created below; it is assigned before the dialog is shown, so it
                    // is set whenever a handler runs.
                    Window? dialog = null;
                    void submit()
                    {
                        // Accepts only text that parses as a ushort after trimming, that is 0 to
                        // 65535. " 250 " closes with 250, while "70000", "-1" or an empty box keep
                        // the dialog open and show the error.
                        if (ushort.TryParse(intervalBox.Text?.Trim(), out var value))
                        {
                            dialog?.Close(value);
                            return;
                        }
                        // The error stays visible until a valid value is submitted; editing the
                        // box does not hide it.
                        error.Text = LanguageManager.GetString("Invalid input");
                        error.IsVisible = true;
                    }
                    cancel.Click += (_, _) => dialog!.Close(null);
                    save.Click += (_, _) => submit();
                    dialog = CreateCardDialog(
                        "ComTdRs232Interval",
                        null,
                        460,
                        new TextBlock { Text = LanguageManager.GetString("ComTdRs232Interval"), TextWrapping = TextWrapping.Wrap, FontSize = 14, Classes = { "muted" } },
                        border,
                        error,
                        ButtonRow(cancel, save));
                    dialog.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter)
                        {
                            submit();
                            e.Handled = true;
                        }
                        else if (e.Key == Key.Escape)
                        {
                            dialog.Close(null);
                            e.Handled = true;
                        }
                    };
                    // Focus moves to the box as soon as it is attached, so the user can type over
                    // the default at once.
                    intervalBox.AttachedToVisualTree += (_, _) => intervalBox.Focus();
                    var result = await dialog.ShowDialog<ushort?>(this);
                    completion.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Shared single-field password prompt. Returns null on Cancel or Escape and the untrimmed
        /// text otherwise. An empty box gives an empty string, so callers can tell a cancelled
        /// prompt (null) from an empty entry ("").
        /// </summary>
        private Task<string?> ShowPasswordPromptAsync(string titleKey, string messageKey, string placeholderKey)
        {
            var completion = new TaskCompletionSource<string?>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var passwordBox = new TextBox
                    {
                        Classes = { "mono" },
                        PasswordChar = '*',
                        MinWidth = 300,
                        Height = 46,
                        VerticalAlignment = VerticalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        FontSize = 15,
                        PlaceholderText = LanguageManager.GetString(placeholderKey)
                    };
                    var passwordBorder = new Border
                    {
                        Classes = { "filterField" },
                        Height = 48,
                        Child = passwordBox
                    };
                    var cancel = new Button
                    {
                        Content = LanguageManager.GetString("Cancel"),
                        MinWidth = 104
                    };
                    var ok = new Button
                    {
                        Classes = { "accent" },
                        Content = LanguageManager.GetString("OK"),
                        MinWidth = 104
                    };
                    var dialog = CreateCardDialog(
                        titleKey,
                        "IconLock",
                        460,
                        new TextBlock
                        {
                            Text = LanguageManager.GetString(messageKey),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 14,
                            Classes = { "muted" }
                        },
                        passwordBorder,
                        ButtonRow(cancel, ok));
                    cancel.Click += (_, _) => dialog.Close(null);
                    // Text can be null on a box that was never typed into; ?? turns that into an
                    // empty string, so only Cancel and Escape produce null.
                    ok.Click += (_, _) => dialog.Close(passwordBox.Text ?? string.Empty);
                    dialog.KeyDown += (_, e) =>
                    {
                        switch (e.Key)
                        {
                            case Key.Enter:
                                dialog.Close(passwordBox.Text ?? string.Empty);
                                e.Handled = true;
                                break;
                            case Key.Escape:
                                dialog.Close(null);
                                e.Handled = true;
                                break;
                        }
                    };
                    passwordBox.AttachedToVisualTree += (_, _) => passwordBox.Focus();
                    var result = await dialog.ShowDialog<string?>(this);
                    completion.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Builds a borderless, transparent window the size of this window's client area and at its
        /// position, with a dimmed backdrop and a centred card. The card holds a header (an
        /// optional icon and the title) followed by the given body controls in order. The caller
        /// fixes the card's width, and its height follows its content.
        /// </summary>
        private Window CreateCardDialog(string titleKey, string? iconKey, double width, params Control[] body)
        {
            var chrome = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            if (iconKey is not null)
            {
                // The icon is looked up in the application resources; a missing key or a resource
                // that is not an image leaves the header with only the title.
                if (Application.Current?.Resources.TryGetResource(iconKey, null, out var rawIcon) == true
                    && rawIcon is IImage icon)
                {
                    chrome.Children.Add(new Image
                    {
                        Source = icon,
                        Width = 26,
                        Height = 38,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }
            }

            chrome.Children.Add(new TextBlock
            {
                Text = LanguageManager.GetString(titleKey),
                FontSize = 19,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            var panel = new StackPanel { Spacing = 18 };
            panel.Children.Add(chrome);
            foreach (var control in body)
                panel.Children.Add(control);
            var card = new Border
            {
                Classes = { "card" },
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(26),
                Margin = new Thickness(20),
                BoxShadow = BoxShadows.Parse("0 14 44 0 #33000000"),
                Child = panel
            };
            card.Width = width;
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.VerticalAlignment = VerticalAlignment.Center;
            // The half-transparent black grid fills the whole overlay and dims the main window
            // underneath, with the card centred on top of it.
            var contents = new Grid { Background = new SolidColorBrush(Color.Parse("#80000000")) };
            contents.Children.Add(card);
            // Width and Height copy the client size, and Position copies this window's position,
            // so the overlay lies exactly over the main window.
            var dialog = new Window
            {
                Title = LanguageManager.GetString(titleKey),
                Width = ClientSize.Width,
                Height = ClientSize.Height,
                SizeToContent = SizeToContent.Manual,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Position = Position,
                CanResize = false,
                WindowDecorations = WindowDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
                Content = contents
            };
            // Pressing the left button on the card drags the whole overlay window, since the
            // dialog has no title bar of its own.
            card.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                    dialog.BeginMoveDrag(e);
            };
            return dialog;
        }

        /// <summary>
        /// Builds the same full-size dimmed overlay as CreateCardDialog but hosts the given content
        /// directly, with no card or header, and keeps the window out of the taskbar.
        /// </summary>
        private Window CreateModalOverlay(string title, Control content)
        {
            var contents = new Grid { Background = new SolidColorBrush(Color.Parse("#80000000")) };
            contents.Children.Add(content);
            return new Window
            {
                Title = title,
                Width = ClientSize.Width,
                Height = ClientSize.Height,
                SizeToContent = SizeToContent.Manual,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Position = Position,
                CanResize = false,
                ShowInTaskbar = false,
                WindowDecorations = WindowDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
                Content = contents
            };
        }

        /// <summary>
        /// Adds the buttons to a right-aligned row in argument order, so the last argument sits at
        /// the right edge; each caller here passes its accent button last.
        /// </summary>
        private static StackPanel ButtonRow(params Control[] buttons)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10,
                Margin = new Thickness(0, 4, 0, 0)
            };
            foreach (var button in buttons)
                row.Children.Add(button);
            return row;
        }

        /// <summary>
        /// Two-pass close. While _allowFinalClose is false, every close attempt is cancelled, and
        /// the first one starts ShutdownAndCloseAsync. That method later calls Close again with the
        /// flag set, and this method then runs the cleanup below.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (!_allowFinalClose)
            {
                e.Cancel = true;
                if (!_shutdownStarted)
                {
                    _shutdownStarted = true;
                    // The close handler cannot await, so the task is discarded; its completion
                    // triggers the second Close.
                    _ = ShutdownAndCloseAsync();
                }
                return;
            }
            // Cleanup runs only on the final pass. The timer is stopped so no sizing tick reaches
            // a closed window, every handler added in the constructor is removed, and settings are
            // saved if the DataContext is a RootViewModel.
            _dpiSizingRefreshTimer.Stop();
            AppBus.RcsPasswordRequested -= ShowRcsPasswordPromptAsync;
            AppBus.BleSensorPasswordRequested -= ShowBleSensorPasswordPromptAsync;
            AppBus.BleMasterPasswordRequested -= ShowBleMasterPasswordPromptAsync;
            AppBus.BleSensorPasswordSetupRequested -= ShowBleSensorPasswordSetupPromptAsync;
            AppBus.ComSensorPasswordRequested -= ShowComSensorPasswordPromptAsync;
            AppBus.ComRs232IntervalRequested -= ShowComRs232IntervalPromptAsync;
            AppBus.ConfiguratorBackConfirmationRequested -= ShowConfiguratorBackConfirmationAsync;
            AppBus.TankTableImportFileRequested -= ShowTankTableImportPickerAsync;
            AppBus.TankTableExportFileRequested -= ShowTankTableExportPickerAsync;
            AppBus.BlackBoxOpenFileRequested -= ShowBlackBoxOpenPickerAsync;
            AppBus.BlackBoxSaveFileRequested -= ShowBlackBoxSavePickerAsync;
            AppBus.FirmwareFileRequested -= ShowFirmwarePickerAsync;
            AppBus.TankCalibrationSetupConfirmationRequested -= ShowTankCalibrationSetupConfirmationAsync;
            AppBus.ComTankCalibrationSetupConfirmationRequested -= ShowComTankCalibrationSetupConfirmationAsync;
            AppBus.TankCalibrationNewFileRequested -= ShowTankCalibrationNewFilePickerAsync;
            AppBus.TankCalibrationContinueFileRequested -= ShowTankCalibrationContinueFilePickerAsync;
            AppBus.TankCalibrationModeChangeConfirmationRequested -= ShowTankCalibrationModeChangeConfirmationAsync;
            AppBus.Tank3dResetConfirmationRequested -= ShowTank3dResetConfirmationAsync;
            AppBus.TankCalibrationFinishChoiceRequested -= ShowTankCalibrationFinishChoiceAsync;
            AppBus.TankCalibrationSensorPickerRequested -= ShowTankCalibrationSensorPickerAsync;
            AppBus.ConnectionFailureDialogRequested -= ShowConnectionFailureDialogAsync;
            AppBus.ErrorDialogRequested -= ShowErrorDialogAsync;
            AppBus.UpdateConfirmationRequested -= ShowUpdateConfirmationAsync;
            AppBus.RcsTrackerFirmwareWarningRequested -= ShowRcsTrackerFirmwareWarningAsync;
            (DataContext as RootViewModel)?.SaveSettings();
            // Reached only with the flag set, so the base close goes ahead.
            base.OnClosing(e);
        }

        /// <summary>
        /// Waits for the root view model to shut down, then closes the window for real. A
        /// DataContext that is not a RootViewModel awaits an already completed task instead. The
        /// finally block means a failed shutdown still ends with the window closing.
        /// </summary>
        private async Task ShutdownAndCloseAsync()
        {
            try
            {
                var root = DataContext as RootViewModel;
                await (root?.ShutdownAsync() ?? Task.CompletedTask);
            }
            finally
            {
                // The flag must be set before Close, so the re-entered OnClosing takes the final
                // path instead of cancelling again.
                _allowFinalClose = true;
                Close();
            }
        }
    }
}
