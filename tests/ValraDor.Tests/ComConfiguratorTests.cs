/*
 * Drives the COM configurator view models end to end against an in-process RCS relay that owns a
 * simulated bus of wired sensors, then reads the sensors' stored fields directly. Each test opens
 * a Bench, which starts the relay on a free loopback port, opens the program's COM session, waits
 * for it to report ready, scans, and selects one address. Commands are awaited through Run so a
 * sensor's state can be checked as soon as they finish. Dialog answers come from handlers added to
 * static AppBus events and removed in finally blocks, so no later test inherits them.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using StandIn;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.Tests;

/// <summary>
/// The COM card (J1-J7) as the program runs it on a tracker's RS-485 bus: an RCS session to the
/// in-process relay whose tracker owns the stand-in's wired sensors (a serial port needs the
/// stubs/serial namespace, which a test process does not have).
/// </summary>
[Collection("Transport")]
public sealed class ComConfiguratorTests
{
    /// <summary>
    /// Binds a listener to port 0 so the operating system picks an unused loopback port, reads the
    /// number and releases it for the relay to bind; RcsTests reuses this helper.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls the condition every 50 ms, 20 times per second, so the default 20 seconds allows 400
    /// checks. The final Assert checks once more, so a condition that turns true during the last
    /// delay still passes, and a timeout fails the test instead of hanging it.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var i = 0; i < seconds * 20 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>A scanned COM card on the tracker's bus, with the sensor at <paramref name="address"/> selected.</summary>
    private sealed class Bench : IAsyncDisposable
    {
        /// <summary>
        /// World holds the simulated sensors the tests read back; Stop's token is shared by the
        /// relay, the COM instance and the worker.
        /// </summary>
        public readonly SensorWorld World = new();
        public readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// Vm and _com are assigned only inside OpenAsync; the null-forgiving initialisers stand
        /// until then.
        /// </summary>
        public ComConfiguratorViewModel Vm = null!;
        private COM _com = null!;

        /// <summary>
        /// Single throws when no sensor, or more than one, has the address, so a lookup also fails
        /// if an address change left a duplicate.
        /// </summary>
        public WiredSensor Sensor(int address) => World.WiredBus.Sensors.Single(s => s.Address == address);

        public static async Task<Bench> OpenAsync(int address)
        {
            var bench = new Bench();
            var port = FreePort();
            // autoAttach is true here, while RcsTests passes false and attaches the tracker itself
            // through ConnectTrackerToRcs.
            _ = new RcsRelayServer(bench.World, port, autoAttach: true).RunAsync(bench.Stop.Token);
            bench._com = new COM(bench.Stop.Token);
            _ = new AsyncWorker(bench.Stop.Token);
            // The transport is set to Rcs before the session opens, and the view model is later
            // built for the same kind.
            GlobalData.Transport = TransportKind.Rcs;
            await bench._com.OpenRcsAsync("127.0.0.1", port);
            // The view model is created only after RcsReady, and a sensor is chosen only once
            // scanning has stopped with at least one sensor listed; Single throws if the requested
            // address is missing.
            await Until(() => GlobalData.RcsReady);
            bench.Vm = new ComConfiguratorViewModel(TransportKind.Rcs);
            bench.Vm.OnActivated();
            bench.Vm.ScanCommand.Execute(null);
            await Until(() => !bench.Vm.IsScanning && bench.Vm.Sensors.Count > 0);
            bench.Vm.SelectedSensor = bench.Vm.Sensors.Single(s => s.Address == address);
            return bench;
        }

        public ValueTask DisposeAsync()
        {
            // Stops the view model's activity first, then closes the COM port, and only then
            // cancels the token that ends the relay.
            Vm.StopActivity();
            _com.ClosePort();
            Stop.Cancel();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Casting to IAsyncRelayCommand lets the test await the command's whole run, since
    /// ICommand.Execute returns at once; the cast throws for a command that is not an async relay
    /// command.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    [AvaloniaFact]
    public async Task J1_ScanFindsEverySensorAndInterrogatingOneAddressKeepsOnlyIt()
    {
        await using var bench = await Bench.OpenAsync(1);

        // The scan must list the same addresses in the same order as the simulated bus.
        Assert.Equal(bench.World.WiredBus.Sensors.Select(s => (int)s.Address), bench.Vm.Sensors.Select(s => s.Address));
        Assert.Equal(bench.Sensor(1).Serial.ToString(), bench.Vm.SelectedSerial);
        Assert.Equal("TD-500", bench.Vm.SelectedModel);
        Assert.NotEqual("—", bench.Vm.LiveCnt);

        // Interrogating address 3 replaces the list: the wait ends only when exactly one sensor
        // remains and scanning has stopped, and that sensor must be identified.
        bench.Vm.AddressText = "3";
        bench.Vm.InterrogateAddressCommand.Execute(null);
        await Until(() => bench.Vm.Sensors.Count == 1 && !bench.Vm.IsScanning);
        Assert.True(bench.Vm.SelectedSensor is { Address: 3, IsIdentified: true });
        Assert.True(bench.Vm.SupportsTd600Features);
    }

    [AvaloniaFact]
    public async Task J2_RejectedWriteAsksForThePasswordUntilTheSensorTakesIt()
    {
        await using var bench = await Bench.OpenAsync(7);
        var asked = new List<bool>();
        // The first prompt (retry false) answers 999 and the second (retry true) answers 1234.
        // Since asked must end as [false, true], the sensor is expected to refuse the first
        // password, accept the second, and cause no third prompt.
        Func<bool, Task<string?>> prompt = retry => { asked.Add(retry); return Task.FromResult<string?>(retry ? "1234" : "999"); };
        AppBus.ComSensorPasswordRequested += prompt;
        try
        {
            var settings = new ComTdSettingsViewModel(bench.Vm);
            await Run(settings.SaveModeCommand);
            // IsUnlocked is polled rather than asserted once right after the save.
            await Until(() => bench.Vm.IsUnlocked);

            Assert.Equal([false, true], asked);
            // With the sensor already unlocked, a second save must go through without prompting
            // and clear the 0x40 bit of Configuration once MedianFiltration is off.
            settings.MedianFiltration = false;
            await Run(settings.SaveModeCommand);
            Assert.Equal(0, bench.Sensor(7).Configuration & 0x40);
        }
        finally
        {
            // Detached so later tests on the static AppBus event get no answer from this handler.
            AppBus.ComSensorPasswordRequested -= prompt;
        }
    }

    [AvaloniaFact]
    public async Task J3_GeneralSettingsWriteModeByteAndMoveTheAddress()
    {
        await using var bench = await Bench.OpenAsync(2);
        var settings = new ComTdSettingsViewModel(bench.Vm);

        // Filtration level 9 is expected back in the low four bits of Configuration, and WideRange
        // as a set 0x80 bit of Mode.
        settings.SelectedFiltration = settings.FiltrationLevels.Single(f => f.Value == 9);
        settings.WideRange = true;
        await Run(settings.SaveModeCommand);
        Assert.Equal(9, bench.Sensor(2).Configuration & 0x0F);
        Assert.NotEqual(0, bench.Sensor(2).Mode & 0x80);

        // After the move, the selected sensor must report address 12, and the bus must hold a
        // sensor at 12 with serial 100202.
        settings.NewAddress = "12";
        await Run(settings.ChangeAddressCommand);
        Assert.Equal(12, bench.Vm.SelectedSensor?.Address);
        Assert.Contains(bench.World.WiredBus.Sensors, s => s.Address == 12 && s.Serial == 100202);

        // An address no sensor answers on: the unlock before the change goes unanswered, so the
        // change is not reported done.
        Assert.Equal(ComTdCommandResult.NoAnswer, await new ComTdCommands(() => 30).ChangeAddressAsync(31));
    }

    [AvaloniaFact]
    public async Task J4_CalibrationWithoutFuelAndManualValuesReachTheSensor()
    {
        await using var bench = await Bench.OpenAsync(1);
        var calibration = new ComTdCalibrationViewModel(bench.Vm);

        // Empty is recorded first so the test can require that calibrating without fuel changed it
        // and left Full above Empty.
        var dryEmpty = bench.Sensor(1).Empty;
        await Run(calibration.CalibrateWithoutFuelCommand);
        Assert.NotEqual(dryEmpty, bench.Sensor(1).Empty);
        Assert.True(bench.Sensor(1).Full > bench.Sensor(1).Empty);

        // Manual entry takes strings; 12000 and 31000 must arrive as the uint Empty and Full
        // values.
        calibration.SelectManualCommand.Execute(null);
        calibration.ManualEmpty = "12000";
        calibration.ManualFull = "31000";
        await Run(calibration.SaveManualCommand);
        Assert.Equal((12000u, 31000u), (bench.Sensor(1).Empty, bench.Sensor(1).Full));
    }

    [AvaloniaFact]
    public async Task J5_PouringSessionSavesItsCsvAndWritesTheTableToTheSensor()
    {
        await using var bench = await Bench.OpenAsync(1);
        // The CSV goes under TestApp.Home, and the new-file handler returns this path instead of
        // asking.
        var file = Path.Combine(TestApp.Home, "pouring.csv");
        Func<Task<bool>> setup = () => Task.FromResult(true);
        Func<string, Task<string?>> newFile = _ => Task.FromResult<string?>(file);
        // The finish handler picks SaveToSensor, and the asserts check both the file and the
        // sensor's table.
        Func<bool, Task<TankCalibrationFinishChoice>> finish = _ => Task.FromResult(TankCalibrationFinishChoice.SaveToSensor);
        AppBus.ComTankCalibrationSetupConfirmationRequested += setup;
        AppBus.TankCalibrationNewFileRequested += newFile;
        AppBus.TankCalibrationFinishChoiceRequested += finish;
        try
        {
            var pane = new ComTdTankCalibrationViewModel(bench.Vm);
            // ActiveSession already exists once the pane is built; the test waits for its file
            // choice before starting a new file.
            var session = pane.ActiveSession!;
            await Until(() => session.ShowFileChoice);
            await Run(session.StartNewCommand);
            // Two portions of 25 give the points 0, 25 and 50: the CSV must have three lines, and
            // the sensor's first three table litres must match.
            session.PortionSize = "25";
            await Run(session.AddPortionCommand);
            await Run(session.AddPortionCommand);
            await Run(session.FinishCommand);

            Assert.Equal(3, File.ReadAllLines(file).Length);
            Assert.Equal([0, 25, 50], bench.Sensor(1).TableLitres.Take(3).Select(l => (int)l));
        }
        finally
        {
            AppBus.ComTankCalibrationSetupConfirmationRequested -= setup;
            AppBus.TankCalibrationNewFileRequested -= newFile;
            AppBus.TankCalibrationFinishChoiceRequested -= finish;
        }
    }

    [AvaloniaFact]
    public async Task J6_AdditionalFeaturesSetLampPasswordAndSlavePolling()
    {
        await using var bench = await Bench.OpenAsync(3);
        var features = new ComTdAdditionalFeaturesViewModel(bench.Vm);

        features.EmergencyLamp = "35";
        await Run(features.SaveEmergencyLampCommand);
        Assert.Equal(35, bench.Sensor(3).LampPercent);

        // Slave row 0, active with address 9, must be stored as SlaveActive[0] == 1 and
        // SlaveAddresses[0] == 9.
        features.SlaveRows[0].IsActive = true;
        features.SlaveRows[0].Address = "9";
        await Run(features.SaveSlavePollingCommand);
        Assert.Equal((1, 9), (bench.Sensor(3).SlaveActive[0], bench.Sensor(3).SlaveAddresses[0]));

        // The new password is typed twice; afterwards the sensor must hold 4242 and the view model
        // must report a password.
        features.NewPassword = "4242";
        features.RepeatPassword = "4242";
        await Run(features.ChangePasswordCommand);
        Assert.Equal(4242u, bench.Sensor(3).Password);
        Assert.True(bench.Vm.HasPassword);
    }

    [AvaloniaFact]
    public async Task J7_TableEditorImportsCsvWritesAndReadsItBack()
    {
        await using var bench = await Bench.OpenAsync(1);
        var csv = Path.Combine(TestApp.Home, "table.csv");
        // Each CSV line is level then litres; the levels 100, 400 and 900 must reach the sensor's
        // table after Save.
        File.WriteAllLines(csv, ["100, 0", "400, 20", "900, 55"]);
        Func<Task<string?>> import = () => Task.FromResult<string?>(csv);
        AppBus.TankTableImportFileRequested += import;
        try
        {
            var table = new ComTdTankTableViewModel(bench.Vm);
            await Run(table.ImportCommand);
            await Run(table.SaveCommand);
            Assert.Equal([100, 400, 900], bench.Sensor(1).TableLevels.Take(3).Select(l => (int)l));

            // The first row is edited to 1 before reading, so the read must replace it with the
            // sensor's 100. The read must also yield 20 rows, with the third row's litres at the
            // imported 55.
            table.Rows[0].Level = "1";
            await Run(table.ReadCommand);
            Assert.Equal(20, table.Rows.Count);
            Assert.Equal(("100", "55"), (table.Rows[0].Level, table.Rows[2].Liters));
        }
        finally
        {
            AppBus.TankTableImportFileRequested -= import;
        }
    }
}
