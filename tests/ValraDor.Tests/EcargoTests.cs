/*
 * Checks the eCargo configuration editor: building a vehicle's axles, sensor blocks and
 * calibration, showing it in a headless window, generating axle formulas, exporting to JSON and
 * loading it back, rejecting bad input, and the serializer's schema rules. Tractor builds the
 * fixture shared by two tests; the others build their own view model or call EcargoSerializer
 * directly.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using Xunit;

namespace ValraDor.Tests;

public class EcargoTests
{
    /// <summary>A tractor with a calculated steering axle and a measured rear axle.</summary>
    private static EcargoConfigurationViewModel Tractor()
    {
        // New runs first and leaves one axle. The fixture sets that axle's type, then adds a rear
        // axle with one block, one calibration row and LLS settings.
        var vm = new EcargoConfigurationViewModel();
        vm.New();
        vm.Name = "Tractor 7";
        vm.Axles[0].Type = "4";
        vm.AddAxleCommand.Execute(null);
        var rear = vm.Axles[1];
        rear.AddBlockCommand.Execute(null);
        // The MAC is entered with colons and the pressure with a comma decimal; after the round
        // trip, the MAC must come back as AABBCCDDEE01.
        rear.Blocks[0].Mac = "AA:BB:CC:DD:EE:01";
        rear.AddCalibrationCommand.Execute(null);
        (rear.Calibration[0].Pressure, rear.Calibration[0].Mass) = ("4,5", "8000");
        rear.LlsMode = "2";
        rear.LlsAddress = "101";
        (vm.L2, vm.L3, vm.TotalMass, vm.M0, vm.M1, vm.M2) = ("380", "140", "7400", "4100", "3300", "0");
        return vm;
    }

    [AvaloniaFact]
    public void J41_ecargo_editor_builds_exports_and_reopens_a_configuration()
    {
        var vm = Tractor();
        // The view is shown in a sized window so layout runs; exactly two combo boxes must then be
        // bound to either axle's type list.
        var window = new Window { Content = new EcargoConfigurationView { DataContext = vm }, Width = 1200, Height = 900 };
        window.Show();
        window.UpdateLayout();
        Assert.True(vm.HasVehicleArtwork);
        Assert.Equal(2, window.GetVisualDescendants().OfType<ComboBox>().Count(box => box.ItemsSource == vm.Axles[0].AxleTypes || box.ItemsSource == vm.Axles[1].AxleTypes));

        // With L2 and L3 set, the steering axle's formula must read m-MW1+(MW1-M1)*L3/L2.
        vm.GenerateFormula(vm.Axles[0]);
        Assert.Equal("m-MW1+(MW1-M1)*L3/L2", vm.Axles[0].Formula);
        var json = vm.Export();

        // A fresh view model loads the exported JSON; it must have type T, keep the name and have
        // IsDirty false, so loading is not counted as an edit.
        var reopened = new EcargoConfigurationViewModel();
        reopened.Load(json);
        Assert.Equal(("T", "Tractor 7", false), (reopened.VehicleType, reopened.Name, reopened.IsDirty));
        Assert.Equal(new[] { "Front", "Rear" }, reopened.Axles.Select(axle => axle.Position));
        Assert.Equal("AABBCCDDEE01", reopened.Axles[1].Blocks[0].Mac);
        Assert.Equal(("2", "101"), (reopened.Axles[1].LlsMode, reopened.Axles[1].LlsAddress));
        Assert.Equal("380", reopened.L2);
        // Showing a file does not count as an edit, so New or Open asks nothing.
        window.Content = new EcargoConfigurationView { DataContext = reopened };
        window.UpdateLayout();
        Assert.Equal(("T", false), (reopened.VehicleType, reopened.IsDirty));
        window.Close();
    }

    [AvaloniaFact]
    public void Validation_names_each_broken_rule()
    {
        var vm = Tractor();
        // Four rules are broken on purpose: trailer type P with these axles, an empty L2, a short
        // MAC and a non-numeric mass. The axle messages carry number 2 for the rear axle at index
        // 1.
        vm.VehicleType = "P";
        vm.L2 = "";
        vm.Axles[1].Blocks[0].Mac = "AA:BB";
        vm.Axles[1].Calibration[0].Mass = "heavy";
        var errors = vm.Validate();
        Assert.Contains(LanguageManager.GetString("EcargoErrorTrailerAxles"), errors);
        Assert.Contains(string.Format(LanguageManager.GetString("EcargoErrorSteeringValue"), "L2"), errors);
        Assert.Contains(string.Format(LanguageManager.GetString("EcargoErrorSensorInvalid"), 2), errors);
        Assert.Contains(string.Format(LanguageManager.GetString("EcargoErrorCalibration"), 2), errors);
        // Export refuses an invalid configuration with FormatException.
        Assert.Throws<FormatException>(() => vm.Export());
    }

    [Fact]
    public void Reader_refuses_other_revisions_and_keeps_unknown_keys()
    {
        // A schema version other than 1 is refused, and so is version 1 with an empty
        // configurations array.
        Assert.Throws<FormatException>(() => EcargoSerializer.Read("""{"schemaVersion":2,"configurations":[{}]}"""));
        Assert.Throws<FormatException>(() => EcargoSerializer.Read("""{"schemaVersion":1,"configurations":[]}"""));
        // Unknown keys at file level (app) and inside a configuration (extra) must survive Read
        // followed by Write.
        var file = EcargoSerializer.Read("""{"schemaVersion":1,"app":"x","configurations":[{"type":"H","extra":5,"axes":[]}]}""");
        var written = EcargoSerializer.Write(file);
        Assert.Contains("\"app\": \"x\"", written);
        Assert.Contains("\"extra\": 5", written);
    }

    [Fact]
    public void Two_front_axles_get_the_coefficient_formulas()
    {
        // Four axles with the first two of type 4: both front axles must get coefficient formulas
        // using a to d, each ending in m/2.
        var vm = new EcargoConfigurationViewModel();
        vm.New();
        vm.Axles[0].Type = "4";
        vm.AddAxleCommand.Execute(null);
        vm.Axles[1].Type = "4";
        vm.AddAxleCommand.Execute(null);
        vm.AddAxleCommand.Execute(null);
        Assert.Equal("c*(MW2+MW3)-d*(M2+M3)+m/2", vm.GeneratedFormula(vm.Axles[0]));
        Assert.Equal("a*(MW2+MW3)+b*(M2+M3)+m/2", vm.GeneratedFormula(vm.Axles[1]));
    }
}
