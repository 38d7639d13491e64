using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using Xunit;

namespace ValraDor.Tests;

public class TankCalibrationTests
{
    /// <summary>Records what the math pane writes; the COM and BLE targets need a connected sensor.</summary>
    private sealed class RecordingTarget(int maxRows) : ITankCalibrationWriteTarget
    {
        public List<TdTankTableRow> Written { get; } = [];
        public int MaxRows => maxRows;
        public bool CanWrite => true;
        public string LimitText => string.Empty;
        public Task<TankTableWriteResult> WriteAsync(IReadOnlyList<TdTankTableRow> rows, Action<int, int>? progress = null)
        {
            Written.AddRange(rows);
            return Task.FromResult(new TankTableWriteResult(true, "BleTankTableSaved"));
        }
    }

    private static Window Show(Control view)
    {
        var window = new Window { Content = view, Width = 1300, Height = 900 };
        window.Show();
        window.UpdateLayout();
        return window;
    }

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

    private static MathTankCalibrationViewModel RectangularPane(Action close, ITankCalibrationWriteTarget? target, string rows)
    {
        GlobalData.MathTankCalibration = new MathTankCalibrationPreferences();
        return new MathTankCalibrationViewModel(closePane: close, writeTarget: target)
        {
            ShapeIndex = 0, WidthCm = "50", LengthCm = "100", HeightCm = "50",
            SensorLengthCm = "50", DistanceToBottomCm = "1", WallThicknessCm = "0", RowCount = rows
        };
    }

    [AvaloniaFact]
    public async Task J25_math_calibration_generates_autosaves_and_finish_writes_the_sensor()
    {
        var csv = Path.GetTempFileName();
        var closed = false;
        var target = new RecordingTarget(20);
        var vm = RectangularPane(() => closed = true, target, "20");
        var window = Show(new MathTankCalibrationView { DataContext = vm });

        await WithBus(csv, async () =>
        {
            await ((IAsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);
            Assert.True(vm.ShowResults);
            Assert.Equal(20, vm.Rows.Count);
            // 100 x 50 x 50 cm holds 250 L; the first row is the 1 cm below the sensor.
            Assert.Equal(("1", "5"), (vm.Rows[0].Level, vm.Rows[0].Liters));
            Assert.Equal(("4095", "250"), (vm.Rows[^1].Level, vm.Rows[^1].Liters));
            vm.Rows[^1].Liters = "251";
            await Task.Delay(200);
            Assert.Equal(TdTankTable.ToSessionCsv(vm.Rows), await File.ReadAllTextAsync(csv));
            vm.SelectChartCommand.Execute(null);
            window.UpdateLayout();
            Assert.Single(window.GetVisualDescendants().OfType<TankCalibrationChart>(), chart => chart.IsEffectivelyVisible);

            await ((IAsyncRelayCommand)vm.FinishCommand).ExecuteAsync(null);
            return 0;
        });
        Assert.Equal(vm.Rows.Select(row => row.Liters), target.Written.Select(row => row.Liters));
        Assert.True(closed);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Math_finish_keeps_the_pane_open_when_the_table_exceeds_the_sensor_limit()
    {
        var closed = false;
        var target = new RecordingTarget(20);
        var vm = RectangularPane(() => closed = true, target, "50");
        await WithBus(Path.GetTempFileName(), async () =>
        {
            await ((IAsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);
            Assert.False(vm.CanSaveToSensor);
            await ((IAsyncRelayCommand)vm.FinishCommand).ExecuteAsync(null);
            return 0;
        });
        Assert.Empty(target.Written);
        Assert.False(closed);
        Assert.Equal(LanguageManager.GetString("BleTankCalibrationTooManyRows"), vm.Status);
    }

    [AvaloniaFact]
    public async Task J26_3d_wizard_walks_tank_sensor_and_table_then_shares_the_csv()
    {
        GlobalData.ThreeDimensionalTankCalibration = new ThreeDimensionalTankCalibrationPreferences();
        var csv = Path.GetTempFileName();
        var closed = false;
        var vm = new ThreeDimensionalTankCalibrationViewModel(() => closed = true, () => { });
        var window = Show(new ThreeDimensionalTankCalibrationView { DataContext = vm });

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
            Assert.Equal(30, vm.Rows.Count);
            // Inner cylinder 149 cm long, 29.5 cm radius: about 407 L when full.
            Assert.InRange(int.Parse(vm.Rows[^1].Liters), 395, 408);
            await ((IAsyncRelayCommand)vm.ShareTableCommand).ExecuteAsync(null);
            await ((IAsyncRelayCommand)vm.FinishCommand).ExecuteAsync(null);
            return 0;
        });
        Assert.Equal(TdTankTable.ToSessionCsv(vm.Rows), await File.ReadAllTextAsync(csv + ".shared.csv"));
        Assert.True(closed);
        window.Close();
    }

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
        Assert.Equal(profile!.FullVolumeLiters / 2, profile.VolumeAtHeightCm(30), 3);
        flat.Shape = TankShape.TorisphericalCylinder;
        Assert.True(MathTankCalibrationCalculator.TryCreateVolumeProfile(flat, out var dished, out _));
        Assert.True(dished!.FullVolumeLiters > profile.FullVolumeLiters);
    }

    [Theory]
    [InlineData(30, 0, 4096, "MathTankTooManyRowsForRange")]  // more rows than levels the sensor reaches
    [InlineData(30, 30, 20, "MathTankInvalidGeometry")]       // walls leave no inner space
    [InlineData(-5, 0, 20, "MathTankInvalidValue")]
    public void Math_calculator_reports_why_a_table_cannot_be_made(double width, double wall, int rows, string errorKey)
    {
        var input = new MathTankCalibrationInput
        {
            Shape = TankShape.Rectangular, WidthCm = width, LengthCm = 100, HeightCm = 50, SensorLengthCm = 50,
            WallThicknessCm = wall, RowCount = rows
        };
        Assert.Equal(errorKey, MathTankCalibrationCalculator.Calculate(input).ErrorKey);
    }
}
