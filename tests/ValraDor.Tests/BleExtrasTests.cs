/*
 * Drives the BLE firmware update, telemetry card, ECB driver card, console and log decoder view
 * models against the local BLE radio started by BleStandIn.World, then tests the parsers, codecs
 * and catalog rules under them directly. The "BLE radio" collection keeps these tests from running
 * alongside others that use the process-wide BLE transport. Until and Run come from
 * BleConfiguratorTests through the static import. Each UI test reads BleStandIn.World before
 * anything else, so the radio is listening before the first scan.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using StandIn;
using StandIn.Ble;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using static ValraDor.Tests.BleConfiguratorTests;

namespace ValraDor.Tests;

/// <summary>
/// Firmware update, multi-sensor telemetry, ECB axle loads, the BLE console and the BLE log decoder
/// through their view models on the stand-in's BLE radio, then the rules they rest on.
/// </summary>
[Collection("BLE radio")]
public sealed class BleExtrasTests
{
    private static string Zip(string name, params (string Entry, byte[] Bytes)[] entries)
    {
        // ZipFile.Open in Create mode fails if the file exists, so any archive left by an earlier
        // run is deleted first.
        var path = Path.Combine(TestApp.Home, name);
        File.Delete(path);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, bytes) in entries)
        {
            // A ZipArchive being created allows one open entry at a time, so each entry stream is
            // disposed before the next is created.
            using var stream = archive.CreateEntry(entry).Open();
            stream.Write(bytes);
        }
        return path;
    }

    /// <summary>Opens the picker with the given add command and picks the named unit.</summary>
    private static async Task Add(BleTelemetryViewModel vm, System.Windows.Input.ICommand open, string name)
    {
        open.Execute(null);
        await Until(() => vm.PickerDevices.Any(d => d.Name == name));
        // The picker must filter by the command used: the ECB driver command lists only ECB_
        // units, the other add commands list none.
        Assert.All(vm.PickerDevices, d => Assert.Equal(open == vm.AddEcbDriverDataCommand, d.Name.StartsWith("ECB_")));
        await Run(vm.PickDeviceCommand, vm.PickerDevices.First(d => d.Name == name));
    }

    /// <summary>
    /// Names app.bin and app.dat as the application image and init packet; the DFU package test
    /// reuses it.
    /// </summary>
    private static readonly byte[] Manifest = """{"manifest":{"application":{"bin_file":"app.bin","dat_file":"app.dat"}}}"""u8.ToArray();

    [AvaloniaFact]
    public async Task J19_catalog_update_downloads_the_package_flashes_it_and_reconnects()
    {
        _ = BleStandIn.World;
        GlobalData.RequireBleSensorPassword = false;
        var port = ComConfiguratorTests.FreePort();
        using var stop = new CancellationTokenSource();
        // The HTTP service announces 1.5.0 as the latest TD firmware, and the catalog URL is
        // redirected to it; the previous URL is saved and restored in finally because it is
        // static.
        _ = new HttpStandIn(BleStandIn.World, StandInOptions.Parse(["--http-port", port.ToString(), "--td-latest", "1.5.0"])).RunAsync(stop.Token);
        var catalog = GlobalData.TdFirmwareBaseUrl;
        GlobalData.TdFirmwareBaseUrl = $"http://127.0.0.1:{port}/firmware/TD/";
        // The path where the download is expected to land, a TD folder beside the settings file;
        // the file-pick handler returns it for the manual path later.
        var package = Path.Combine(Path.GetDirectoryName(Persistence.GetFilePath())!, "TD", "TD_150.zip");
        // The handlers answer the password prompt with 0 and the file prompt with the package
        // path; they are removed in finally so later tests see no handler.
        Func<bool, Task<string?>> password = _ => Task.FromResult<string?>("0");
        Func<Task<string?>> pick = () => Task.FromResult<string?>(package);
        AppBus.BleSensorPasswordRequested += password;
        AppBus.FirmwareFileRequested += pick;
        var host = new BleConfiguratorViewModel();
        try
        {
            await host.OnActivatedAsync();
            await Until(() => host.Devices.Any(d => d.Name == "TD_10231"));
            host.SelectedDevice = host.Devices.First(d => d.Name == "TD_10231");
            Assert.True(await host.ConnectAsync());
            host.OpenFirmwareUpdateCommand.Execute(null);
            var pane = Assert.IsType<BleFirmwareUpdateViewModel>(host.OpenPane);
            // Opening the pane asks for the password (none is set: 0); the catalog offers 1.5.0.
            await Until(() => pane.CanStartAutomatic);
            Assert.Equal("1.5.0", host.FirmwareUpdateStatus.LatestVersion);

            // When the automatic update is done the pane closes on its own, and GA then reports VV
            // 150, the number form of 1.5.0.
            await Run(pane.StartAutomaticCommand);

            // After the reconnect the pane closes itself and the sensor reports the new version.
            Assert.False(host.HasOpenPane);
            await host.RequestGaAsync();
            Assert.Equal(150, host.LastGa?.GetInteger("VV"));

            // The downloaded package can also be picked from disk.
            host.OpenFirmwareUpdateCommand.Execute(null);
            pane = Assert.IsType<BleFirmwareUpdateViewModel>(host.OpenPane);
            await Until(() => pane.IsUnlockedForUpdate);
            // The manual path picks the file downloaded in the first half, so this step depends on
            // it.
            await Run(pane.SelectFileCommand);
            Assert.True(pane.CanStart);
            Assert.Equal("TD_150.zip", pane.FileName);
        }
        finally
        {
            AppBus.BleSensorPasswordRequested -= password;
            AppBus.FirmwareFileRequested -= pick;
            GlobalData.TdFirmwareBaseUrl = catalog;
            host.StopAndDisconnect();
            stop.Cancel();
        }
    }

    [AvaloniaFact]
    public async Task J22_advertising_and_connection_cards_up_to_six_and_reordered()
    {
        _ = BleStandIn.World;
        GlobalData.RequireBleSensorPassword = false;
        // Activate starts the view model's work and Dispose in finally stops it, so no card keeps
        // polling into later tests.
        var vm = new BleTelemetryViewModel(() => { });
        vm.Activate();
        try
        {
            await Add(vm, vm.AddAdvertisingCommand, "TD_10231");
            await Add(vm, vm.AddConnectionCommand, "TH_50012");
            var td = vm.Sensors[0];
            var th = vm.Sensors[1];
            Assert.Equal(BleTelemetrySource.Advertising, td.Source);
            // A connection card has to connect and receive readings, while an advertising card
            // needs neither.
            await Until(() => th.IsConnected && th.Readings.Count > 0);

            // Moving the second card left swaps the two, and the card now first cannot move
            // further left.
            th.MoveLeftCommand.Execute(null);
            Assert.Equal(new object[] { th, td }, vm.TelemetryCards);
            Assert.False(th.CanMoveLeft);

            // Four more cards make six, after which CanAdd is false and opening the picker is
            // refused.
            foreach (var name in new[] { "TD_10232", "TW_20411", "TQ_30555", "DU_40077" })
                await Add(vm, vm.AddAdvertisingCommand, name);
            Assert.False(vm.CanAdd);
            vm.AddAdvertisingCommand.Execute(null);
            Assert.False(vm.IsPickerOpen);
            Assert.Equal(6, vm.TelemetryCards.Count);
        }
        finally
        {
            vm.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task J24_ecb_card_reads_both_configurations_and_polls_axle_loads()
    {
        _ = BleStandIn.World;
        var vm = new BleTelemetryViewModel(() => { });
        vm.Activate();
        try
        {
            await Add(vm, vm.AddAdvertisingCommand, "TD_10232");
            // The driver card is held in EcbDrivers apart from Sensors but shares TelemetryCards,
            // so with a sensor card before it, it can move left.
            await Add(vm, vm.AddEcbDriverDataCommand, "ECB_60001");
            var ecb = Assert.Single(vm.EcbDrivers);
            // The driver card takes its place among the sensor cards.
            Assert.True(ecb.CanMoveLeft);
            ecb.MoveLeftCommand.Execute(null);
            Assert.Same(ecb, vm.TelemetryCards[0]);
            // Six rows are expected: the truck's loads followed by the trailer's in the simulated
            // unit.
            await Until(() => ecb.Axles.Count == 6);

            var sim = BleStandIn.World.BleSensors.OfType<BleEcbSim>().Single();
            var loads = sim.Truck.Loads.Concat(sim.Trailer.Loads).ToArray();
            // Number is 1-based into the joined truck and trailer loads, so row 1 is checked
            // against loads[0] within 100 kg either way.
            Assert.All(ecb.Axles, row => Assert.InRange(row.Weight, loads[row.Number - 1] - 100, loads[row.Number - 1] + 100));
            Assert.Equal(ecb.Axles.Sum(row => row.Weight), ecb.TotalWeight, 3);
            // The total is text with at most one decimal, accepting a dot or comma as the culture
            // gives.
            Assert.Matches(@"^\d+([.,]\d)? kg$", ecb.TotalWeightText);
            Assert.Equal(LanguageManager.GetString("EcbDriverTractor") + " + " + LanguageManager.GetString("EcbDriverSemiTrailer"), ecb.VehicleLabel);
            Assert.True(ecb.HasVehicleImage);

            // The loads are read again every two seconds.
            var first = ecb.Axles[0];
            // The poll builds new row objects, so a reference change shows a fresh read even if
            // the weights are equal.
            await Until(() => !ReferenceEquals(first, ecb.Axles[0]));
        }
        finally
        {
            vm.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task J37_console_filters_the_scan_connects_sends_text_and_monitors_advertising()
    {
        _ = BleStandIn.World;
        GlobalData.Mode = "technician";
        var vm = new BleViewModel();
        try
        {
            vm.ScanCommand.Execute(null);
            // The lowercase name filter still matches the uppercase TD names, and the MAC filter
            // narrows the list to TD_10232 alone.
            vm.NameFilter = "td_1023";
            vm.MacFilter = "00:00:20";
            await Until(() => vm.Devices.Count == 1);
            Assert.Equal("TD_10232", vm.Devices[0].Name);

            var device = vm.SelectedDevice = vm.Devices[0];
            vm.ConnectCommand.Execute(null);
            await Until(() => vm.ShowConsole);
            vm.CommandText = "GA";
            vm.SendCommand.Execute(null);
            // The log must hold the AGA reply and its SE field carrying the serial 10232.
            await Until(() => vm.LogText.Contains("AGA,") && vm.LogText.Contains("SE:1:10232"));

            vm.CheckAdvertisingCommand.Execute(device);
            Assert.True(vm.ShowAdvertising);
            Assert.Equal("TD (01)", vm.AdvSensorType);
            Assert.Contains(vm.AdvertisingFields, field => field.Label == "Level");
            vm.AdvertisingBackCommand.Execute(null);
            Assert.True(vm.ShowConsole);
        }
        finally
        {
            // Disconnecting and stopping the scan in finally leaves the shared transport free for
            // the next test in the collection.
            vm.DisconnectCommand.Execute(null);
            vm.StopScanCommand.Execute(null);
        }
    }

    [Fact]
    public void J40_decoder_asks_for_the_support_password_and_decodes_each_record()
    {
        var password = ConfiguratorDiagnosticLog.SupportPassword;
        var log = $"[12:00:00] BLE TX: {BleLogCodec.Encode("GA\r\n"u8, password)}\n"
                  + $"[12:00:01] RCS RX: *!BLE DATA,HEX,{BleLogCodec.Encode([0x01, 0xFE], password)}\nplain";
        var vm = new BleLogDecoderViewModel { Text = log };

        // A wrong password sets the status text and leaves Text untouched.
        vm.Decode("guess");
        Assert.Equal(LanguageManager.GetString("BleLogDecoderWrongPassword"), vm.StatusText);
        Assert.Equal(log, vm.Text);

        vm.Decode(password);
        Assert.Equal(string.Empty, vm.StatusText);
        // With the right key each record is replaced in place: the text payload loses its trailing
        // CRLF and the binary one is shown as hex 01FE.
        Assert.Equal(["[12:00:00] BLE TX: GA", "[12:00:01] RCS RX: *!BLE DATA,HEX,01FE", "plain"], vm.Text.Split(Environment.NewLine));
    }

    [Fact]
    public void Records_under_another_key_or_damaged_stay_as_they_are_and_are_counted()
    {
        var other = BleLogCodec.Encode("GA"u8, "other");
        // The string holds a record under another key, two damaged ones and one under k.
        var text = $"{other} BLEENC1:@@ BLEENC1:AAAA {BleLogCodec.Encode([0x00, 0x07], "k")}";
        // Only the record under k becomes 0007; everything else is left as written, and the
        // decoder counts one decoded and two failed.
        Assert.Equal($"{other} BLEENC1:@@ BLEENC1:AAAA 0007", BleLogDecoder.Decode(text, "k", out var decoded, out var failed));
        Assert.Equal((1, 2), (decoded, failed));
        // An empty key decodes nothing.
        Assert.False(BleLogCodec.TryDecode(other, string.Empty, out _));
    }

    [Fact]
    public void Firmware_guide_lines_pick_the_range_holding_the_current_version()
    {
        // Each line is range;target. 1.4.7 falls in 1.4.0-1.4.7, so 1.4.9 is offered as
        // TD_149.zip. 1.4.9 sits in a range whose target is itself, which is Recent. 1.4.8 and
        // 1.5.0 are in no range, which is Hidden. The junk line and the reversed 2.0-1.0 range
        // match nothing.
        const string guide = "junk\n1.3.0-1.3.9 ; 1.4.0\n1.4.0-1.4.7;1.4.9\n1.4.9;1.4.9\n2.0-1.0;9.9\n";
        var update = BleFirmwareCatalog.CheckTdGuide(new Version(1, 4, 7), "1.4.7", guide);
        Assert.Equal((BleFirmwareUpdateState.UpdateAvailable, "1.4.9"), (update.State, update.LatestVersion));
        Assert.EndsWith("/TD_149.zip", update.PackageUri!.AbsoluteUri);
        Assert.Equal(BleFirmwareUpdateState.Recent, BleFirmwareCatalog.CheckTdGuide(new Version(1, 4, 9), "1.4.9", guide).State);
        Assert.Equal(BleFirmwareUpdateState.Hidden, BleFirmwareCatalog.CheckTdGuide(new Version(1, 4, 8), "1.4.8", guide).State);
        Assert.Equal(BleFirmwareUpdateState.Hidden, BleFirmwareCatalog.CheckTdGuide(new Version(1, 5, 0), "1.5.0", guide).State);

        // Versions come as "1.4.8", "v148" or "14"; more than three parts or digits is not a version.
        Assert.True(BleFirmwareCatalog.TryNormalizeVersion("v148 beta", out var version, out var text));
        Assert.Equal((new Version(1, 4, 8), "1.4.8"), (version, text));
        Assert.True(BleFirmwareCatalog.TryNormalizeVersion("14", out version, out _));
        Assert.Equal(new Version(1, 4, 0), version);
        Assert.False(BleFirmwareCatalog.TryNormalizeVersion("12345", out _, out _));
        Assert.False(BleFirmwareCatalog.TryNormalizeVersion("1.2.3.4", out _, out _));
    }

    [Fact]
    public void Dfu_packages_say_why_they_cannot_be_flashed()
    {
        var bin = new byte[] { 1, 2, 3 };
        Assert.Equal(DfuLoadError.NotFound, DfuPackage.Load(Path.Combine(TestApp.Home, "none.zip")).Error);
        var notZip = Path.Combine(TestApp.Home, "not.zip");
        File.WriteAllText(notZip, "not a zip");
        Assert.Equal(DfuLoadError.NotAZip, DfuPackage.Load(notZip).Error);
        // Each archive lacks one thing in turn: a manifest, valid JSON, an application entry, the
        // dat file, then a non-empty dat file.
        Assert.Equal(DfuLoadError.NoManifest, DfuPackage.Load(Zip("a.zip", ("app.bin", bin))).Error);
        Assert.Equal(DfuLoadError.Malformed, DfuPackage.Load(Zip("b.zip", ("manifest.json", "{"u8.ToArray()))).Error);
        Assert.Equal(DfuLoadError.NoApplication, DfuPackage.Load(Zip("c.zip", ("manifest.json", """{"manifest":{"bootloader":{}}}"""u8.ToArray()))).Error);
        Assert.Equal(DfuLoadError.MissingFiles, DfuPackage.Load(Zip("d.zip", ("manifest.json", Manifest), ("app.bin", bin))).Error);
        Assert.Equal(DfuLoadError.MissingFiles, DfuPackage.Load(Zip("e.zip", ("manifest.json", Manifest), ("app.bin", bin), ("app.dat", []))).Error);
        // Files in a subfolder are still found, APP.DAT matches app.dat despite case, and
        // FirmwareSize is the 3-byte bin length.
        var nested = DfuPackage.Load(Zip("f.zip", ("manifest.json", Manifest), ("fw/app.bin", bin), ("fw/APP.DAT", [9])));
        Assert.Equal((DfuLoadError.None, 3, "app.bin"), (nested.Error, nested.Package!.FirmwareSize, nested.Package.FirmwareName));
        // The first assert checks the well-known CRC-32 result for the nine digits; the second
        // shows Update continues a running CRC, so a split input gives the same value.
        Assert.Equal(0xCBF43926u, Crc32.Compute("123456789"u8));
        Assert.Equal(Crc32.Compute("123456789"u8), Crc32.Update(Crc32.Compute("1234"u8), "56789"u8));
    }

    [Fact]
    public void Ecb_answers_become_axle_counts_ordered_weights_and_a_picture()
    {
        // The entries AT4:x and ATX do not stop parsing, and the result is the T-2 truck
        // configuration.
        var truck = EcbDriverDataParser.ParseConfiguration(BleGaParser.TryParse("AGCFGO,NM:3:T-2,AT1:1:4,AT2:1:1,AT3:1:0,AT4:1:x,ATX:1:1"));
        Assert.Equal(new EcbVehicleConfiguration("T-2", 1, 1), truck);
        Assert.True(truck.IsTruck);
        var trailer = EcbDriverDataParser.ParseConfiguration(BleGaParser.TryParse("AGCFGO,NM:3:h,AT1:1:2,AT2:1:3"));
        Assert.True(trailer.IsTrailer);
        // A picture path exists only for truck then trailer; the reverse order gives null, and a
        // null message gives an empty configuration.
        Assert.Equal("avares://ValraDor/Res/Images/Ecb/bg_ts_1f_1t_2s.png", EcbDriverDataParser.ImagePath(truck, trailer));
        Assert.Null(EcbDriverDataParser.ImagePath(trailer, truck));
        Assert.Equal(new EcbVehicleConfiguration(string.Empty, 0, 0), EcbDriverDataParser.ParseConfiguration(null));

        // W fields are ordered by their number, so W10 comes after W2; the non-numeric Wx and W3
        // n/a are skipped.
        var weights = BleGaParser.TryParse("AGADO,W10:2:10.5,W2:2:2,Wx:2:7,W3:3:n/a,W1:2:1");
        // The count caps how many values are returned: 5 keeps all three, 2 keeps W1 and W2.
        Assert.Equal([1, 2, 10.5], EcbDriverDataParser.ParseWeights(weights, 5));
        Assert.Equal([1, 2], EcbDriverDataParser.ParseWeights(weights, 2));
    }
}
