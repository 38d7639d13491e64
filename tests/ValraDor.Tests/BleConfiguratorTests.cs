/*
 * Drives the Bluetooth configurator page against the sensors in BleStandIn.World, one job per
 * test: scanning and connecting, unlocking, clock sync, settings and calibration panes, tank
 * tables and live tank calibration. After these come checks of mode-word packing and GA fallbacks
 * that need no connection. Most tests connect through ConnectAsync, open a pane with OpenCard,
 * await its commands through Run and read the outcome back from the view model's latest GA.
 * Dialogs are answered by handlers on static AppBus events, which are removed in finally blocks
 * along with StopAndDisconnect. This matters because the sensors and the GlobalData settings
 * persist across tests, so a leftover handler, connection or policy would change later tests.
 */
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using StandIn;
using StandIn.Ble;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using Xunit;

namespace ValraDor.Tests;

/// <summary>
/// The Bluetooth configurator page (BleConfiguratorViewModel and its panes) against the stand-in's
/// BLE radio run in-process, then the rules its jobs rest on.
/// </summary>
[Collection("BLE radio")]
public sealed class BleConfiguratorTests
{
    /// <summary>
    /// Picks the one sensor with this type and name; Single throws if none or several match.
    /// </summary>
    private static T Sensor<T>(string name) where T : BleSensorSim => BleStandIn.World.BleSensors.OfType<T>().Single(s => s.Name == name);

    /// <summary>
    /// Polls up to 150 times at 100 ms, about fifteen seconds, and then asserts the condition, so a
    /// timeout fails the test instead of passing silently.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>Scans, picks the sensor by name and connects.</summary>
    private static async Task<BleConfiguratorViewModel> ConnectAsync(string name, bool requirePassword = false)
    {
        _ = BleStandIn.World;
        GlobalData.RequireBleSensorPassword = requirePassword;
        var vm = new BleConfiguratorViewModel();
        await vm.OnActivatedAsync();
        await Until(() => vm.Devices.Any(d => d.Name == name));
        vm.SelectedDevice = vm.Devices.First(d => d.Name == name);
        Assert.True(await vm.ConnectAsync());
        return vm;
    }

    /// <summary>
    /// Runs the card's command with its own key as the parameter, then asserts that the pane it
    /// opened has type T.
    /// </summary>
    private static T OpenCard<T>(BleConfiguratorViewModel vm, string key)
    {
        vm.Cards.Single(card => card.ActionKey == key).Command.Execute(key);
        return Assert.IsType<T>(vm.OpenPane);
    }

    /// <summary>
    /// Casting to IAsyncRelayCommand makes the command awaitable; Execute alone would return before
    /// the async work ends. A command of any other kind fails the cast.
    /// </summary>
    internal static Task Run(System.Windows.Input.ICommand command, object? parameter = null)
        => ((IAsyncRelayCommand)command).ExecuteAsync(parameter);

    [AvaloniaFact]
    public async Task J8_ScanFiltersAndConnectShowTheDashboard()
    {
        _ = BleStandIn.World;
        GlobalData.Mode = "configurator";
        // log.Text is read later to check the traffic, so the log view model exists before
        // connecting.
        var log = new ConfiguratorLogViewModel();
        var vm = new BleConfiguratorViewModel();
        await vm.OnActivatedAsync();
        // Waits for both sensors, so the nearby filter has one sensor to keep and one to drop.
        await Until(() => vm.Devices.Any(d => d.Name == "TD_10231") && vm.Devices.Any(d => d.Name == "TH_50012"));
        vm.OnlyNearby = true;
        var shown = vm.DeviceGroups.SelectMany(group => group.Devices).Select(d => d.Name).ToList();
        Assert.Contains("TD_10231", shown);
        Assert.DoesNotContain("TH_50012", shown);
        vm.OnlyNearby = false;
        // The sensor picked before the radio check is the one connected, though the list drops it meanwhile.
        vm.ConnectDeviceCommand.Execute(vm.Devices.First(d => d.Name == "TD_10231"));
        vm.SelectedDevice = null;
        // The connection is ready once the console is shown and a first GA has arrived.
        await Until(() => vm.ShowConsole && vm.LastGa != null);
        try
        {
            // Back on the page after leaving it, the dashboard is polled again.
            vm.OnDeactivated();
            await vm.OnActivatedAsync();
            var shownGa = vm.LastGa;
            // A new GA object after reactivating shows that polling resumed.
            await Until(() => vm.LastGa != shownGa);
            // The log holds the traffic only in encoded form: decoding with SupportPassword
            // reveals the TX and RX lines, while the raw "AGA," never appears in log.Text.
            string Decoded() => BleLogDecoder.Decode(log.Text, ConfiguratorDiagnosticLog.SupportPassword, out _, out _);
            await Until(() => Decoded().Contains("BLE TX: GA") && Decoded().Contains("BLE RX: AGA,"));
            Assert.DoesNotContain("AGA,", log.Text);
            Assert.Equal(Sensor<BleFuelSensorSim>("TD_10231").Mac, vm.Dashboard.MacText);
            // The dashboard shows the GA's UL field unchanged as the level.
            Assert.Equal(vm.LastGa!.GetString("UL"), vm.Dashboard.LevelText);
            vm.StopAndDisconnect();
            vm.FilterTd = false;
            vm.SearchText = "TW_";
            // With the TD filter off and the search set to "TW_", only TW_20411 is listed.
            await Until(() => vm.Devices.Count > 0);
            Assert.All(vm.Devices, d => Assert.Equal("TW_20411", d.Name));
        }
        finally
        {
            // Disconnects even when an assertion above failed.
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J9_UnlockPromptsUntilThePasswordFitsAndThePolicyAsksForOne()
    {
        var prompts = new List<bool>();
        // The prompt records each retry flag and answers "9" first and "1234" on retry, so [false,
        // true] means one rejected try and then a successful one.
        Func<bool, Task<string?>> prompt = retry => { prompts.Add(retry); return Task.FromResult<string?>(retry ? "1234" : "9"); };
        Func<Task<string?>> setup = () => Task.FromResult<string?>("2468");
        AppBus.BleSensorPasswordRequested += prompt;
        AppBus.BleSensorPasswordSetupRequested += setup;
        try
        {
            var locked = await ConnectAsync("TD_10232");
            Assert.True(await locked.EnsureUnlockedAsync());
            Assert.Equal([false, true], prompts);
            locked.StopAndDisconnect();

            // With the policy on, connecting TQ_30555 writes the setup handler's 2468 and leaves
            // the sensor unlocked.
            var open = await ConnectAsync("TQ_30555", requirePassword: true);
            Assert.Equal(2468, Sensor<BleFuelSensorSim>("TQ_30555").Password);
            Assert.True(open.IsUnlocked);
            // TQ_30555's password is changed to "0" before leaving, because the sensor object
            // comes from the static BleStandIn.World and later tests reuse it.
            Assert.True((await open.Commands!.ChangePasswordAsync("0")).IsSuccess);
            open.StopAndDisconnect();
        }
        finally
        {
            // RequireBleSensorPassword is global, so it is reset whatever the outcome.
            GlobalData.RequireBleSensorPassword = false;
            AppBus.BleSensorPasswordRequested -= prompt;
            AppBus.BleSensorPasswordSetupRequested -= setup;
        }
    }

    [AvaloniaFact]
    public async Task J10_ClockSyncBringsADriftedSensorBackInTime()
    {
        var vm = await ConnectAsync("TD_10231");
        try
        {
            Assert.True(await vm.EnsureUnlockedAsync());
            // Sets the sensor clock three hours behind, so the fresh GA reads more than two hours
            // off.
            Assert.True((await vm.Commands!.SetTimeAsync(DateTimeOffset.UtcNow.AddHours(-3))).IsSuccess);
            await vm.RequestGaAsync();
            Assert.True(vm.HasSensorTime);
            Assert.True(DateTimeOffset.UtcNow - BleTdParameters.ReadSensorTime(vm.LastGa)!.Value > TimeSpan.FromHours(2));

            await Run(vm.SynchronizeTimeCommand);

            // Duration makes the check symmetric, so after syncing the clock must be within one
            // minute on either side.
            Assert.True((DateTimeOffset.UtcNow - BleTdParameters.ReadSensorTime(vm.LastGa)!.Value).Duration() < TimeSpan.FromMinutes(1));
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J11_TdSettingsSaveTheModeWord()
    {
        var vm = await ConnectAsync("TD_10231");
        try
        {
            var pane = OpenCard<BleTdSettingsViewModel>(vm, "CardGeneralSettings");
            // Picks whichever range the sensor isn't using, so the save has to change the mode
            // word; encryption is flipped in the same way.
            var target = vm.Mode.Range == TdRange.Range4095 ? TdRange.Range1023 : TdRange.Range4095;
            pane.SelectedRange = pane.Ranges.Single(choice => choice.Value == target);
            pane.Encryption = !pane.Encryption;

            await Run(pane.SaveModeCommand);
            await Run(pane.SaveEncryptionCommand);

            // Both values are read from the connected view model's state, not from the pane, so
            // they reflect what the sensor reports.
            Assert.Equal(target, vm.Mode.Range);
            Assert.Equal(pane.Encryption, BleTdParameters.ReadEncryption(vm.LastGa));
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J12_TwSettingsAndAdditionalFeaturesWriteAddressLimitsAndTwMode()
    {
        var vm = await ConnectAsync("TW_20411");
        try
        {
            var settings = OpenCard<BleTwSettingsViewModel>(vm, "CardGeneralSettings");
            settings.NetworkAddress = "7";
            await Run(settings.SaveNetworkAddressCommand);
            settings.UpperLimit = "12.5";
            settings.LowerLimit = "2";
            await Run(settings.SaveFrequencyLimitsCommand);
            // The address and limits are typed as text and read back from the GA as numbers, 7 and
            // 12.5.
            Assert.Equal(7, BleTwParameters.ReadNetworkAddress(vm.LastGa));
            Assert.Equal(12.5, BleTwParameters.ReadUpperLimit(vm.LastGa));

            var features = OpenCard<BleTwAdditionalFeaturesViewModel>(vm, "CardAdditionalFeatures");
            // Flipping the current value guarantees that the save writes a change.
            var thermal = !features.ThermalCompensation;
            features.ThermalCompensation = thermal;
            await Run(features.SaveThermalCompensationCommand);
            Assert.Equal(thermal, BleTwParameters.ReadMode(vm.LastGa).ThermalCompensation);
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J13_CalibrationWithoutFuelAndManualWriteTheAnchors()
    {
        var vm = await ConnectAsync("TD_10231");
        try
        {
            var pane = OpenCard<BleTdCalibrationViewModel>(vm, "CardCalibration");
            // US is captured before calibrating; afterwards LK equals it, and HK equals GetHighCal
            // computed from the same US together with the GA's UT.
            var cnt = vm.LastGa!.GetInteger("US");
            await Run(pane.CalibrateWithoutFuelCommand);
            Assert.Equal(cnt, vm.LastGa!.GetInteger("LK"));
            Assert.Equal((int)new AutoCalibrationData().GetHighCal(9, vm.LastGa.GetInteger("UT")!.Value, (uint)cnt!.Value), vm.LastGa.GetInteger("HK"));

            pane.ManualEmpty = "15000";
            pane.ManualFull = "20800";
            await Run(pane.SaveManualCommand);
            // Saving the manual anchors puts the full value 20800 into HK.
            Assert.Equal(20800, vm.LastGa!.GetInteger("HK"));
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J14_AdditionalFeaturesZeroTheAngleAndStartFastCalibration()
    {
        var vm = await ConnectAsync("TD_10231");
        try
        {
            var pane = OpenCard<BleTdAdditionalFeaturesViewModel>(vm, "CardAdditionalFeatures");
            await Run(pane.SetZeroAngleCommand);
            await Run(pane.EnableFastTankCalibrationCommand);
            // After zeroing, the angle reads "0", and the fast tank calibration shows as active.
            Assert.Equal("0", BleTdParameters.ReadAngle(vm.LastGa));
            Assert.True(vm.IsFastTankCalibrationActive);
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J15_AdvancedThermalCompensationNeedsTheMasterPassword()
    {
        Func<bool, Task<string?>> sensorPassword = _ => Task.FromResult<string?>("1234");
        // The master prompt answers "1" first and "7531" on retry, while the sensor prompt always
        // gives "1234" to unlock TD_10232.
        Func<bool, Task<string?>> master = retry => Task.FromResult<string?>(retry ? "7531" : "1");
        AppBus.BleSensorPasswordRequested += sensorPassword;
        AppBus.BleMasterPasswordRequested += master;
        var vm = await ConnectAsync("TD_10232");
        try
        {
            var features = OpenCard<BleTdAdditionalFeaturesViewModel>(vm, "CardAdditionalFeatures");
            await Run(features.OpenAdvancedThermalCompensationCommand);
            var pane = Assert.IsType<BleTdAdvancedThermalCompensationViewModel>(vm.OpenPane);
            // Waits for the pane to go idle after opening before any value is edited.
            await Until(() => !pane.IsBusy);
            pane.FuelCoefficient = "1200";
            await Run(pane.SaveFuelCoefficientCommand);
            await Run(pane.RefreshCommand);
            // Refresh reads the coefficient back from the sensor as "1200".
            Assert.Equal("1200", pane.FuelCoefficientReading);
        }
        finally
        {
            AppBus.BleSensorPasswordRequested -= sensorPassword;
            AppBus.BleMasterPasswordRequested -= master;
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J16_TankTableIsReadEditedAndWrittenBack()
    {
        var vm = await ConnectAsync("TD_10231");
        try
        {
            OpenCard<BleTdSettingsViewModel>(vm, "CardGeneralSettings").OpenTankTableCommand.Execute(null);
            var table = Assert.IsType<BleTdTankTableViewModel>(vm.OpenPane);
            await Run(table.ReadCommand);
            // A read fills exactly TdTankTable.RowCount rows.
            Assert.Equal(TdTankTable.RowCount, table.Rows.Count);
            // Adding 7 to the last row's litres guarantees a change that the save and the second
            // read must both carry.
            var liters = (int.Parse(table.Rows[^1].Liters) + 7).ToString();
            table.Rows[^1].Liters = liters;

            await Run(table.SaveCommand);
            await Run(table.ReadCommand);

            Assert.Equal(liters, table.Rows[^1].Liters);
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J17_LiveTankCalibrationRecordsPortionsAndWritesTheTable()
    {
        var file = Path.Combine(TestApp.Home, "live-calibration.csv");
        Func<Task<bool>> confirm = () => Task.FromResult(true);
        Func<string, Task<string?>> newFile = _ => Task.FromResult<string?>(file);
        // The three dialogs are answered as: setup confirmed, a fixed new file, and saving the
        // finished table to the sensor.
        Func<bool, Task<TankCalibrationFinishChoice>> finish = _ => Task.FromResult(TankCalibrationFinishChoice.SaveToSensor);
        AppBus.TankCalibrationSetupConfirmationRequested += confirm;
        AppBus.TankCalibrationNewFileRequested += newFile;
        AppBus.TankCalibrationFinishChoiceRequested += finish;
        var sensor = Sensor<BleFuelSensorSim>("TD_10231");
        var vm = await ConnectAsync("TD_10231");
        try
        {
            OpenCard<TankCalibrationMethodViewModel>(vm, "CardTankCalibration").ManualCommand.Execute(null);
            var session = Assert.IsType<BleTdTankCalibrationViewModel>(vm.OpenPane).ActiveSession!;
            await Until(() => session.ShowFileChoice);
            // Fill sets the sensor's level; RequestGaAsync makes the view model see the new level
            // before the session records it.
            sensor.Fill = 0.1;
            await vm.RequestGaAsync();
            await Run(session.StartNewCommand);
            session.PortionSize = "40";
            sensor.Fill = 0.6;
            await vm.RequestGaAsync();
            await Run(session.AddPortionCommand);
            // The recorded rows are captured before finishing, so they can be compared with both
            // the sensor's table and the file.
            var rows = session.Rows.Select(row => (row.Level, row.Liters)).ToList();

            await Run(session.FinishCommand);

            var written = TdTankTable.FromMessage((await vm.Commands!.ReadTankTableAsync()).Message)!;
            // The first two rows of the table read back from the sensor match the two recorded
            // rows, and the second holds the one 40-litre portion.
            Assert.Equal(rows, written.Take(2).Select(row => (row.Level, row.Liters)));
            Assert.Equal("40", rows[1].Liters);
            // The file holds one "Level, Liters" line per recorded row.
            Assert.Equal(rows.Select(row => $"{row.Level}, {row.Liters}"), File.ReadAllLines(file));
        }
        finally
        {
            AppBus.TankCalibrationSetupConfirmationRequested -= confirm;
            AppBus.TankCalibrationNewFileRequested -= newFile;
            AppBus.TankCalibrationFinishChoiceRequested -= finish;
            // Fill is restored because the same sensor object is reused by later tests.
            sensor.Fill = 0.42;
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J20_DuModeAndThresholdsAreSaved()
    {
        var vm = await ConnectAsync("DU_40077");
        try
        {
            var modes = OpenCard<BleDuSettingsViewModel>(vm, "CardGeneralSettings");
            modes.SelectModeCommand.Execute(modes.Modes.Single(mode => mode.Value == 7));
            // Choosing mode 7 leaves a BleDuSettingsViewModel open for entering the thresholds.
            var configuration = Assert.IsType<BleDuSettingsViewModel>(vm.OpenPane);
            configuration.Top = "120";
            configuration.Bottom = "30";

            await Run(configuration.SaveConfigurationCommand);

            // Saving writes the mode to WM and the Top value to HK.
            Assert.Equal((7, "120"), (vm.LastGa!.GetInteger("WM"), vm.LastGa.GetString("HK")));
            // ViewLocator maps the password view model opened by the card to BleDuPasswordView.
            Assert.IsType<BleDuPasswordView>(new ViewLocator().Build(OpenCard<BleDuPasswordViewModel>(vm, "CardAdditionalFeatures")));
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task J21_ThDataFormatIsSaved()
    {
        var vm = await ConnectAsync("TH_50012");
        try
        {
            var pane = OpenCard<BleThSettingsViewModel>(vm, "CardGeneralSettings");
            pane.IncludeDigitalInputs = !pane.IncludeDigitalInputs;
            await Run(pane.SaveCommand);
            // AM reads 1 when digital inputs are included and 0 otherwise.
            Assert.Equal(pane.IncludeDigitalInputs ? 1 : 0, vm.LastGa!.GetInteger("AM"));
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task TwKeepsItsModeWordOnTheGaugeAndThroughTankCalibrationAndPanesKeepUnsavedEdits()
    {
        Func<Task<bool>> confirm = () => Task.FromResult(true);
        AppBus.TankCalibrationSetupConfirmationRequested += confirm;
        var vm = await ConnectAsync("TW_20411");
        try
        {
            var mode = BleTwParameters.ReadMode(vm.LastGa);
            // The gauge's scale maximum comes from the mode word's MaxLevel.
            Assert.Equal(mode.MaxLevel.ToString(), vm.Dashboard.ScaleMaxText);
            var features = OpenCard<BleTwAdditionalFeaturesViewModel>(vm, "CardAdditionalFeatures");
            features.SelectedBaudrate = features.Baudrates.First(choice => choice.Value == 4800);
            // The baudrate is changed without saving; a GA refresh must not reset the pane, so
            // CanSaveRs485 stays true.
            await vm.RequestGaAsync();
            Assert.True(features.CanSaveRs485);

            features.BackCommand.Execute(null);
            OpenCard<TankCalibrationMethodViewModel>(vm, "CardTankCalibration").ManualCommand.Execute(null);
            await Until(() => !Assert.IsType<BleTdTankCalibrationViewModel>(vm.OpenPane).ActiveSession!.IsBusy);

            // Once the calibration session is idle, the mode word equals the original except that
            // Filtration is 0.
            Assert.Equal(mode with { Filtration = 0 }, BleTwParameters.ReadMode(vm.LastGa));
        }
        finally
        {
            AppBus.TankCalibrationSetupConfirmationRequested -= confirm;
            vm.StopAndDisconnect();
        }
    }

    [AvaloniaFact]
    public async Task PasswordPolicyLeavesProtectedSensorsAndAnOffPolicyAlone()
    {
        var asked = 0;
        // Counts the setup prompts and dismisses each one by returning null.
        Func<Task<string?>> setup = () => { asked++; return Task.FromResult<string?>(null); };
        AppBus.BleSensorPasswordSetupRequested += setup;
        try
        {
            (await ConnectAsync("TD_10232", requirePassword: true)).StopAndDisconnect();
            (await ConnectAsync("TD_10231", requirePassword: false)).StopAndDisconnect();
            // A sensor that already has a password with the policy on, and an unprotected sensor
            // with the policy off, are neither prompted.
            Assert.Equal(0, asked);
            var dismissed = await ConnectAsync("TD_10231", requirePassword: true);
            Assert.Equal(1, asked);
            // With the policy on, an unprotected sensor is prompted once, and dismissing the
            // prompt leaves its password at 0.
            Assert.Equal(0, Sensor<BleFuelSensorSim>("TD_10231").Password);
            dismissed.StopAndDisconnect();
        }
        finally
        {
            GlobalData.RequireBleSensorPassword = false;
            AppBus.BleSensorPasswordSetupRequested -= setup;
        }
    }

    [AvaloniaFact]
    public async Task UnlockFailsWhenThePromptIsCancelled()
    {
        var vm = await ConnectAsync("TD_10232");
        try
        {
            // No password handler is attached in this test; unlocking TD_10232 fails and the
            // sensor stays locked.
            Assert.False(await vm.EnsureUnlockedAsync());
            Assert.True(vm.IsLocked);
        }
        finally
        {
            vm.StopAndDisconnect();
        }
    }

    [Fact]
    public void TwModePacksTheWiredModeAndConfigurationBytes()
    {
        var mode = TwMode.FromWm(0x9045);
        Assert.Equal(new TwMode(TwRs485Mode.Rs485Active, TdRange.Range4095, false, true, TwFiltrationType.Median, 5), mode);
        // 0x9045 unpacks to the fields above and packs back to the same word.
        Assert.Equal(0x9045, mode.ToWm());
        Assert.Equal(new TwMode(TwRs485Mode.Frequency, TdRange.Range1023, true, false, TwFiltrationType.Smart, 0), TwMode.FromWm(0x4480));
        // 0x44 and 0x80 are the high and low bytes of 0x4480 and give the same mode as the word.
        Assert.Equal(TwMode.FromWm(0x4480), TwMode.FromAdvertisingBytes(0x44, 0x80));
        // A filtration of 99 on the default mode packs as 0x800F.
        Assert.Equal(0x800F, (TwMode.Default with { Filtration = 99 }).ToWm());
    }

    [Fact]
    public void TdModeReadsOnlyItsMarkerNibbles()
    {
        Assert.Equal(new TdMode(TdRange.Range4095, TdCalcAlgorithm.TankTable, true, 5), TdMode.FromWm(0x8105));
        Assert.Equal(new TdMode(TdRange.Range1023, TdCalcAlgorithm.Standard, false, 3), TdMode.FromWm(0x9283));
        // A filtration of 40 with range 4095, the Standard algorithm and the flag off packs as
        // 0x808F.
        Assert.Equal(0x808F, new TdMode(TdRange.Range4095, TdCalcAlgorithm.Standard, false, 40).ToWm());
    }

    [Fact]
    public void TwParametersFallBackWhenTheGaLacksTheirFields()
    {
        // The GA has no WM field, so the mode falls back to TwMode.Default and conversion to
        // litres reads as unsupported; HV, LV, BR and PAR are still read.
        var ga = BleGaParser.TryParse("AGA,HV:2:12.5,LV:2:2,BR:1:9600,PAR:3:EVEN,NA:1:7");
        Assert.Equal(TwMode.Default, BleTwParameters.ReadMode(ga));
        Assert.False(BleTwParameters.SupportsConversionToLitres(ga));
        Assert.Equal<(double?, double?, int?, string?)>((12.5, 2.0, 9600, "EVEN"), (BleTwParameters.ReadUpperLimit(ga), BleTwParameters.ReadLowerLimit(ga), BleTwParameters.ReadBaudrate(ga), BleTwParameters.ReadParity(ga)));
        // Without a UV field the voltage shows "—", and UV 2.5 formats as "2.5 V".
        Assert.Equal("—", BleTwParameters.FormatOutputVoltage(ga));
        Assert.Equal("2.5 V", BleTwParameters.FormatOutputVoltage(BleGaParser.TryParse("AGA,UV:2:2.5")));
    }
}
