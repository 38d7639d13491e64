using System.Globalization;
using System.IO.Compression;
using System.Text;
using StandIn;
using StandIn.Ble;
using ValraDor.Modules;
using Xunit;

namespace ValraDor.Tests;

/// <summary>
/// One stand-in BLE radio for the whole run, started in-process: the program's BLE transport is
/// process-wide and finds the radio through VALRADOR_BLE_STANDIN.
/// </summary>
internal static class BleStandIn
{
    private static readonly Lazy<SensorWorld> Shared = new(() =>
    {
        var port = ComConfiguratorTests.FreePort();
        Environment.SetEnvironmentVariable("VALRADOR_BLE_STANDIN", $"127.0.0.1:{port}");
        var world = new SensorWorld();
        // Listens before it returns, as the other stand-ins do, so the first availability check finds the radio.
        _ = new BleRadioService(world, port).RunAsync(CancellationToken.None);
        return world;
    });

    public static SensorWorld World => Shared.Value;

    /// <summary>Scans with the program's transport until the named unit is heard (and passes the check).</summary>
    public static async Task<BleDeviceInfo> FindAsync(string name, Func<BleDeviceInfo, bool>? check = null)
    {
        _ = World;
        Ble.Instance.StartScan();
        for (var i = 0; i < 100; i++)
        {
            if (Ble.Instance.GetDevices().FirstOrDefault(d => d.Name == name && (check == null || check(d))) is { } device)
                return device;
            await Task.Delay(100);
        }
        throw new TimeoutException(name + " was not heard.");
    }
}

/// <summary>Tests that drive the process-wide BLE transport share this collection, so they never run at once.</summary>
[Collection("BLE radio")]
public sealed class BleLinkTests
{
    private static string? Field(BleDeviceInfo device, string label)
        => device.Advertising?.Fields.FirstOrDefault(field => field.Label == label)?.Value;

    [Fact]
    public async Task ScanConnectAndGaThroughTheProgramsTransportWithPasswordChecks()
    {
        _ = BleStandIn.World;
        Assert.Equal(BleAvailability.Available, (await Ble.GetAvailabilityAsync()).Status);
        var td = await BleStandIn.FindAsync("TD_10232");
        var th = await BleStandIn.FindAsync("TH_50012");
        Assert.Equal(("TD", "767", "148"), (td.Advertising!.SensorTypeName, Field(td, "Level"), Field(td, "FW")));
        Assert.True(BleDeviceFilter.MatchesType(th, ["TH"]));
        Assert.Equal("453", Field(th, "Humidity"));

        Assert.True(await Ble.Instance.ConnectAsync(td.DeviceId));
        using var channel = new BleCommandChannel(Ble.Instance, TimeSpan.FromSeconds(5));
        var commands = new BleTdCommands(channel);
        var ga = await commands.RequestGaAsync();
        Assert.Equal(BleCommandOutcome.Success, ga.Outcome);
        Assert.Equal(10232, ga.Message!.GetInteger("SE"));

        // The sensor has a password: probing and a wrong one fail, a command with a wrong PW is refused.
        Assert.False(await commands.ProbeUnlockedAsync());
        Assert.False(await commands.TryPasswordAsync("1"));
        Assert.Equal(BleCommandOutcome.Unauthorized,
            (await channel.SendAsync("SL", [BleGaArgument.Integer("PW", 1)], ["ASL"])).Outcome);
        Assert.True(await commands.TryPasswordAsync("1234"));
        Assert.True((await commands.CalibrateEmptyAsync()).IsSuccess);

        // A second link from the same radio runs beside the first (telemetry cards, ECB units).
        using var link = Ble.CreateLink();
        Assert.True(await link.ConnectAsync(th.DeviceId));
        using var thChannel = new BleCommandChannel(link, TimeSpan.FromSeconds(5));
        Assert.Equal(453, (await new BleTdCommands(thChannel).RequestGaAsync()).Message?.GetInteger("UH"));
        Assert.True(Ble.Instance.IsConnected);
        Ble.Instance.Disconnect();
    }

    [Fact]
    public async Task FirmwareUpdateRebootsIntoTheBootloaderAndTheSensorReturnsWithTheNewVersion()
    {
        // A unit no other test flashes or connects to, so the run's order does not matter.
        var device = await BleStandIn.FindAsync("TD_10233");
        Assert.True(await Ble.Instance.ConnectAsync(device.DeviceId));
        using var channel = new BleCommandChannel(Ble.Instance, TimeSpan.FromSeconds(5));
        var commands = new BleTdCommands(channel);
        Assert.True(await commands.ProbeUnlockedAsync());
        var dropped = new TaskCompletionSource();
        Action<string> onStatus = status => { if (status == "Disconnected") dropped.TrySetResult(); };
        Ble.Instance.StatusChanged += onStatus;
        try
        {
            Assert.True((await commands.RebootToDfuAsync()).IsSuccess);
            // The sensor ends the link itself as it restarts.
            await dropped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            Ble.Instance.StatusChanged -= onStatus;
        }
        Assert.False(Ble.Instance.IsConnected);

        using var session = Dfu.CreateSession();
        var address = ulong.Parse(device.DeviceId, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var bootloader = await session.WaitForBootloaderAsync(address + 1, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal((address + 1).ToString("X"), bootloader);
        var image = new byte[9000];
        new Random(7).NextBytes(image);
        var zip = Path.Combine(TestApp.Home, "TD_149.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] bytes) { using var stream = archive.CreateEntry(name).Open(); stream.Write(bytes); }
            Add("manifest.json", Encoding.UTF8.GetBytes("""{"manifest":{"application":{"bin_file":"app.bin","dat_file":"app.dat"}}}"""));
            Add("app.bin", image);
            Add("app.dat", BleDfuTarget.BuildInitPacket(149, image.Length));
        }
        Assert.True(await session.UpdateAsync(bootloader!, DfuPackage.Load(zip).Package!, null, CancellationToken.None));

        await BleStandIn.FindAsync("TD_10233", d => Field(d, "FW") == "149");
        Assert.True(await Ble.Instance.ConnectAsync(device.DeviceId));
        Assert.Equal(149, (await commands.RequestGaAsync()).Message?.GetInteger("VV"));
        Ble.Instance.Disconnect();
    }

    [Fact]
    public async Task LinkReportsWhyAConnectFailed()
    {
        await BleStandIn.FindAsync("TW_20411");
        using var link = Ble.CreateLink();
        var statuses = new List<string>();
        link.StatusChanged += statuses.Add;
        Assert.False(await link.ConnectAsync("not an address"));
        Assert.False(await link.ConnectAsync("C3A1B2000099"));
        Assert.Equal(["Connecting", "Device not found", "Connecting", "Connect timed out"], statuses);
        Assert.False(link.IsConnected);
    }

    [Fact]
    public void AdvertisingParserReadsOnlyTheSensorsCompanyAndSaysWhyAPacketIsUnread()
    {
        Assert.Null(BleAdvertisingParser.ParseManufacturerData(0x004C, [1, 147, 36]));
        Assert.Null(BleAdvertisingParser.ParseAdvertisementSection([0xFF]));
        var truncated = BleAdvertisingParser.ParseManufacturerData(BleAdvertisingParser.CompanyId, [1, 147, 36, 0x10]);
        Assert.Equal((false, true, "TD", "Short packet"), (truncated!.IsRecognized, truncated.IsTordarixPacket, truncated.SensorTypeName, truncated.Status));
        var unknown = BleAdvertisingParser.ParseManufacturerData(BleAdvertisingParser.CompanyId, [0x33, 1, 1]);
        Assert.Equal(((byte?)0x33, "33", "Unknown sensor type"), (unknown!.HardwareId, unknown.SensorTypeCode, unknown.Status));

        // A raw section carries the company id itself; signed readings keep their sign.
        var du = BleAdvertisingParser.ParseAdvertisementSection([0xFF, 0xFF, 4, 110, 36, 5, 0, 0xF6, 0xFF, 0x9C, 0xFF, 0xFE, 3, 0, 0]);
        var fields = du!.Fields.ToDictionary(field => field.Label, field => field.Value);
        Assert.Equal(("DU", "-10", "-100", "-2", "110"), (du.SensorTypeName, fields["Angle"], fields["RPM"], fields["Roll"], fields["FW"]));
        // TW joins its two mode bytes into the WM word.
        var tw = BleAdvertisingParser.ParseManufacturerData(BleAdvertisingParser.CompanyId, [8, 131, 36, 0, 2, 21, 0x81, 0x05, 0x1A, 0x04]);
        Assert.Equal("33029", tw!.Fields.Single(field => field.Label == "WM").Value);
    }
}
