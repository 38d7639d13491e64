/*
 * Exercises tank calibration from three sides. The math pane is opened from the COM configurator
 * over an RCS relay to SensorWorld's wired bus, the 3D wizard is walked step by step, and
 * MathTankCalibrationCalculator is called on its own. The pane tests answer the program's file and
 * finish prompts through AppBus handlers that WithBus installs for one run, so tables are
 * autosaved, exported and written to the sensor with no user. The calculator tests compare full,
 * half and partial volumes with closed-form numbers and check the error key chosen for each
 * invalid input.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using StandIn;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using Xunit;

namespace ValraDor.Tests;

/// <summary>
/// Tests that set GlobalData, COM and AppBus statics share this collection, so xUnit runs them one
/// at a time rather than in parallel.
/// </summary>
[Collection("Transport")]
public class TankCalibrationTests
{
    /// <summary>
    /// Lays the view out once so that visual-tree queries see realised controls.
    /// </summary>
    private static Window Show(Control view)
    {
        var window = new Window { Content = view, Width = 1300, Height = 900 };
        window.Show();
        window.UpdateLayout();
        return window;
    }

    /// <summary>
    /// Every new-file prompt is answered with csvPath, every finish prompt with SaveToSensor and
    /// every export prompt with csvPath plus ".shared.csv". The handlers are removed in finally so
    /// a failing run leaves none on the static bus.
    /// </summary>
    private static async Task<T> WithBus<T>(string csvPath, Func<Task<T>> run)
    {
        Func<string, Task<string?>> newFile = _ => Task.FromResult<string?>(csvPath);
        Func<bool, Task<TankCalibrationFinishChoice>> finish = _ => Task.FromResult(TankCalibrationFinishChoice.SaveToSensor);
        Func<Task<string?>> export = () => Task.FromResult<string?>(csvPath + ".shared.csv");
        AppBus.TankCalibrationNewFileRequested += newFile;
        AppBus.TankCalibrationFinishChoiceRequested += finish;
        AppBus.TankTableExportFileRequested += export;
        try { return await run(); }
        finally
        {
            AppBus.TankCalibrationNewFileRequested -= newFile;
            AppBus.TankCalibrationFinishChoiceRequested -= finish;
            AppBus.TankTableExportFileRequested -= export;
        }
    }

    /// <summary>
    /// The math pane as the COM card opens it for a wired TD600 on the stand-in's bus (reached through
    /// the RCS relay's tracker, as a test process has no serial port):
    /// a table over the sensor's 20 rows is refused, a 20-row one is written with F1.
    /// </summary>
    [AvaloniaFact]
    public async Task J25_math_calibration_from_a_wired_sensor_autosaves_and_writes_its_table()
    {
        var world = new SensorWorld();
        using var stop = new CancellationTokenSource();
        // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
        // relay server can bind that port itself.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The relay, COM and AsyncWorker share one token, cancelled in finally, which ends their
        // loops after the test.
        _ = new RcsRelayServer(world, port, autoAttach: true).RunAsync(stop.Token);
        var com = new COM(stop.Token);
        _ = new AsyncWorker(stop.Token);
        GlobalData.Transport = TransportKind.Rcs;
        GlobalData.MathTankCalibration = new MathTankCalibrationPreferences();
        var csv = Path.GetTempFileName();
        try
        {
            await com.OpenRcsAsync("127.0.0.1", port);
            // Polls up to 200 times at 50 ms, about 10 s, for the RCS link. The scan loop below
            // allows about 20 s for scanning to stop with at least four sensors found.
            for (var i = 0; i < 200 && !GlobalData.RcsReady; i++)
                await Task.Delay(50);
            var host = new ComConfiguratorViewModel(TransportKind.Rcs);
            host.OnActivated();
            host.ScanCommand.Execute(null);
            for (var i = 0; i < 400 && (host.IsScanning || host.Sensors.Count < 4); i++)
                await Task.Delay(50);
            // Address 3 is the sensor whose stored table is compared with the generated rows at
            // the end.
            host.SelectedSensor = host.Sensors.Single(sensor => sensor.Address == 3);
            var card = host.Cards.Single(card => card.TitleKey == "CardTankCalibration");
            card.Command.Execute(card.TitleKey);
            Assert.IsType<TankCalibrationMethodViewModel>(host.OpenPane).MathematicalCommand.Execute(null);
            var vm = Assert.IsType<MathTankCalibrationViewModel>(host.OpenPane);
            (vm.ShapeIndex, vm.WidthCm, vm.LengthCm, vm.HeightCm) = (0, "50", "100", "50");
            (vm.SensorLengthCm, vm.DistanceToBottomCm, vm.WallThicknessCm, vm.RowCount) = ("50", "1", "0", "50");
            var window = Show(new MathTankCalibrationView { DataContext = vm });

            await WithBus(csv, async () =>
            {
                await ((IAsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);
                Assert.True(vm.ShowResults);
                vm.SelectChartCommand.Execute(null);
                window.UpdateLayout();
                Assert.Single(window.GetVisualDescendants().OfType<TankCalibrationChart>(), chart => chart.IsEffectivelyVisible);
                await ((IAsyncRelayCommand)vm.FinishCommand).ExecuteAsync(null);
                Assert.Equal(LanguageManager.GetString("BleTankCalibrationTooManyRows"), vm.Status);

                // Back returns to the inputs so the row count can be lowered to 20 and the table
                // generated again.
                vm.BackCommand.Execute(null);
                vm.RowCount = "20";
                await ((IAsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);
                // 100 x 50 x 50 cm holds 250 L; the first row is the 1 cm below the sensor.
                Assert.Equal(("1", "5"), (vm.Rows[0].Level, vm.Rows[0].Liters));
                Assert.Equal(("4095", "250"), (vm.Rows[^1].Level, vm.Rows[^1].Liters));
                // Editing a cell triggers the autosave. The 200 ms wait gives it time to write
                // before the file is compared with the session CSV of the edited rows.
                vm.Rows[^1].Liters = "251";
                await Task.Delay(200);
                Assert.Equal(TdTankTable.ToSessionCsv(vm.Rows), await File.ReadAllTextAsync(csv));
                // A table file that cannot be written keeps the pane open with the failure shown.
                File.Delete(csv);
                // A directory at the CSV path makes the write fail while the path itself stays the
                // same.
                Directory.CreateDirectory(csv);
                await ((IAsyncRelayCommand)vm.FinishCommand).ExecuteAsync(null);
                Assert.Equal((LanguageManager.GetString("TankCalibrationSaveFailed"), vm), (vm.Status, host.OpenPane));
                Directory.Delete(csv);
                // With the path free again Finish succeeds, and because the handler chose
                // SaveToSensor the sensor's litres must now equal the rows and the pane must be
                // closed.
                await ((IAsyncRelayCommand)vm.FinishCommand).ExecuteAsync(null);
                return 0;
            });
            var sensor = world.WiredBus.Sensors.Single(sensor => sensor.Address == 3);
            Assert.Equal(vm.Rows.Select(row => row.Liters), sensor.TableLitres.Select(litres => litres.ToString()));
            Assert.Null(host.OpenPane);
            window.Close();
        }
        finally
        {
            com.ClosePort();
            stop.Cancel();
        }
    }

    [AvaloniaFact]
    public async Task J26_3d_wizard_walks_tank_sensor_and_table_then_shares_the_csv()
    {
        GlobalData.ThreeDimensionalTankCalibration = new ThreeDimensionalTankCalibrationPreferences();
        var csv = Path.GetTempFileName();
        var closed = false;
        // The first callback sets closed, which the final assertion expects Finish to have
        // triggered; the second does nothing.
        var vm = new ThreeDimensionalTankCalibrationViewModel(() => closed = true, () => { });
        var window = Show(new ThreeDimensionalTankCalibrationView { DataContext = vm });

        // Shape "1" takes a length, outer diameter and wall, as the next inputs show. Each
        // NextStep advances one step, so two calls are needed between the dimensions, sensor and
        // table steps.
        vm.SelectShapeCommand.Execute("1");
        vm.NextStepCommand.Execute(null);
        Assert.True(vm.IsDimensionsTab);
        vm.LengthCm = "150";
        vm.OuterDiameterCm = "60";
        vm.WallThicknessCm = "0.5";
        vm.NextStepCommand.Execute(null);
        vm.NextStepCommand.Execute(null);
        Assert.True(vm.IsSensorStep);
        Assert.NotNull(vm.Scene);
        vm.SensorLengthCm = "55";
        vm.NextStepCommand.Execute(null);
        vm.NextStepCommand.Execute(null);
        Assert.True(vm.IsTableStep);
        vm.RowCount = "30";
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants().OfType<Tank3dPreview>(), preview => preview.IsEffectivelyVisible);

        await WithBus(csv, async () =>
        {
            await ((IAsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);
            Assert.True(vm.ShowResults);
            // Full row traced: pi x 29.5² x 149 = pi x 129,667.25 ≈ 407,362 cm³, about 407 L,
            // inside the accepted 395 to 408.
            Assert.Equal(30, vm.Rows.Count);
            // Inner cylinder 149 cm long, 29.5 cm radius: about 407 L when full.
            Assert.InRange(int.Parse(vm.Rows[^1].Liters), 395, 408);
            // Sharing goes through the export handler, so the CSV lands at csv + ".shared.csv" and
            // is compared with the rows once the handlers are gone.
            await ((IAsyncRelayCommand)vm.ShareTableCommand).ExecuteAsync(null);
            await ((IAsyncRelayCommand)vm.FinishCommand).ExecuteAsync(null);
            return 0;
        });
        Assert.Equal(TdTankTable.ToSessionCsv(vm.Rows), await File.ReadAllTextAsync(csv + ".shared.csv"));
        Assert.True(closed);
        window.Close();
    }

    /// <summary>
    /// Shape 0 is a 100 x 50 x 50 cm box of 250 L, and a given 300 L total scales the full row to
    /// 300. Shape 1 is a 60 cm diameter cylinder 150 cm long: 3.1416 x 900 x 150 ≈ 424,115 cm³,
    /// read as 424 L.
    /// </summary>
    [Theory]
    [InlineData(0, 300d, 300)]   // a given total volume rescales the whole table
    [InlineData(1, null, 424)]   // flat cylinder: pi * 30^2 * 150 cm
    public void Math_calculator_full_row_holds_the_tank_volume(int shape, double? total, int liters)
    {
        var input = new MathTankCalibrationInput
        {
            Shape = (TankShape)shape, WidthCm = 50, LengthCm = shape == 0 ? 100 : 150, HeightCm = 50, OuterDiameterCm = 60,
            SensorLengthCm = 200, SensorHeadAllowanceCm = 0, TotalVolumeLiters = total, RowCount = 10
        };
        var result = MathTankCalibrationCalculator.Calculate(input);
        Assert.True(result.IsSuccess, result.ErrorKey);
        Assert.Equal(liters, int.Parse(result.Rows[^1].Liters));
    }

    [Fact]
    public void Half_filled_cylinder_holds_half_and_torispherical_ends_add_volume()
    {
        var flat = new MathTankCalibrationInput { Shape = TankShape.Cylinder, LengthCm = 150, OuterDiameterCm = 60, SensorLengthCm = 60 };
        Assert.True(MathTankCalibrationCalculator.TryCreateVolumeProfile(flat, out var profile, out _));
        // Precision 3 means agreement to three decimals. Filling to 30 cm, half the 60 cm
        // diameter, must give half the volume, and the same holds with dished ends because the
        // shape is symmetric about mid-height.
        Assert.Equal(profile!.FullVolumeLiters / 2, profile.VolumeAtHeightCm(30), 3);
        flat.Shape = TankShape.TorisphericalCylinder;
        Assert.True(MathTankCalibrationCalculator.TryCreateVolumeProfile(flat, out var dished, out _));
        Assert.True(dished!.FullVolumeLiters > profile.FullVolumeLiters);
        Assert.Equal(dished.FullVolumeLiters / 2, dished.VolumeAtHeightCm(30), 3);
    }

    [Fact]
    public void Rectangular_corner_radii_grow_from_floor_to_roof_at_every_fill()
    {
        // 100 x 50 x 50 cm with square bottom corners and 20 cm top corners: at half height the
        // corners have grown to 10 cm, so each removes (1 - pi/4) r(z)^2 with r rising linearly.
        var input = new MathTankCalibrationInput
        {
            Shape = TankShape.Rectangular, LengthCm = 100, WidthCm = 50, HeightCm = 50, SensorLengthCm = 50,
            TopFrontLeftCornerRadiusCm = 20, TopFrontRightCornerRadiusCm = 20, TopRearLeftCornerRadiusCm = 20, TopRearRightCornerRadiusCm = 20
        };
        Assert.True(MathTankCalibrationCalculator.TryCreateVolumeProfile(input, out var profile, out _));
        // Each corner radius is 0.2 m x z / 0.5 m. Integrating the removed area (1 - pi/4) r² from
        // 0 to 0.25 m gives (1 - pi/4) x 0.04 x 0.25³ / (3 x 0.25) m³ per corner. The box slice is
        // 1 x 0.5 x 0.25 = 0.125 m³, and x 1000 turns m³ into litres.
        var cornersAtHalf = 4 * (1 - Math.PI / 4) * 0.2 * 0.2 * Math.Pow(0.25, 3) / (3 * 0.5 * 0.5);
        Assert.Equal((1 * 0.5 * 0.25 - cornersAtHalf) * 1000, profile!.VolumeAtHeightCm(25), 3);
    }

    [Theory]
    [InlineData(30, 0, 4096, "MathTankTooManyRowsForRange")]  // more rows than levels the sensor reaches
    [InlineData(30, 30, 20, "MathTankInvalidGeometry")]       // walls leave no inner space
    [InlineData(-5, 0, 20, "MathTankInvalidValue")]
    public void Math_calculator_reports_why_a_table_cannot_be_made(double width, double wall, int rows, string errorKey)
    {
        // Width 30 with 30 cm walls leaves 30 - 2 x 30 cm inside. 4096 rows exceed the levels the
        // sensor reaches. A negative width is an invalid value.
        var input = new MathTankCalibrationInput
        {
            Shape = TankShape.Rectangular, WidthCm = width, LengthCm = 100, HeightCm = 50, SensorLengthCm = 50,
            WallThicknessCm = wall, RowCount = rows
        };
        Assert.Equal(errorKey, MathTankCalibrationCalculator.Calculate(input).ErrorKey);
    }
}
