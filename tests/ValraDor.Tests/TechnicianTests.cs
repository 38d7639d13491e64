/*
 * Runs the technician pages over real sockets. Most tests use Link to open the program's COM on
 * the IP transport to SensorWorld's wired bus, while others start a bare TcpListener that plays
 * the peer and writes or reads raw bytes. Teardown happens in finally or Dispose because COM,
 * GlobalData and AppBus are shared, and the Transport collection runs these tests in sequence. The
 * last group checks the CRC, framing, status-reply and Modbus preset rules directly. They set
 * GlobalData.format to choose between single-CRC-byte frames (0) and Modbus (1).
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using StandIn;
using ValraDor.Modules;
using ValraDor.Modules.Modbus;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using static ValraDor.Tests.ComConfiguratorTests;

namespace ValraDor.Tests;

/// <summary>
/// Technician pages (J23, J34, J35, J38, J39) and connection recovery (J48) over the program's IP
/// transport to the in-process wired bus, then the framing, CRC and parsing rules they rest on.
/// </summary>
[Collection("Transport")]
public sealed class TechnicianTests
{
    /// <summary>The stand-in's wired bus on TCP, the program's COM on the IP transport, technician mode.</summary>
    private sealed class Link : IDisposable
    {
        public readonly SensorWorld World = new();
        /// <summary>
        /// FreePort and Until come from ComConfiguratorTests through the using static directive.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// Bus is the one replaceable token, so J48 can cancel the service to drop the link and
        /// start a new one on the same Port.
        /// </summary>
        public CancellationTokenSource Bus = new();
        public readonly COM Com;

        public Link()
        {
            // The service runs on Bus, not Stop, so cancelling Bus drops the peer without stopping
            // COM or AsyncWorker.
            _ = new WiredTcpService(World, Port).RunAsync(Bus.Token);
            Com = new COM(Stop.Token);
            _ = new AsyncWorker(Stop.Token);
            GlobalData.Transport = TransportKind.Ip;
            GlobalData.Mode = "technician";
            GlobalData.format = 0;
        }

        public void Dispose()
        {
            // Closes the port, cancels the program's token and then stops whichever bus is
            // current, including one started by J48.
            Com.ClosePort();
            Stop.Cancel();
            Bus.Cancel();
        }
    }

    [AvaloniaFact]
    public async Task J34_IpLinkOpensFromTheShellOnlyWithAValidPort()
    {
        using var link = new Link();
        var shell = new ShellViewModel(null!) { SelectedTransportKey = "ip", IpHost = "127.0.0.1", IpPort = "0" };

        // IpPort "0" must be refused: 200 ms later COM is still closed.
        shell.ToggleConnectionCommand.Execute(null);
        await Task.Delay(200);
        Assert.False(COM.IsOpen);

        shell.IpPort = link.Port.ToString();
        shell.ToggleConnectionCommand.Execute(null);
        // The shell disables its connection settings once connected, so IsConfigEnabled dropping
        // marks the open.
        await Until(() => !shell.IsConfigEnabled);
        Assert.True(COM.IsOpen);
        Assert.Equal(link.Port, GlobalData.IpPort);

        shell.SelectedFormatKey = "modbus";
        Assert.Equal(1, GlobalData.format);
    }

    [AvaloniaFact]
    public async Task J35_TerminalAddsCrcChecksRepliesDecodesThemAndRepeatsTimerRows()
    {
        using var link = new Link();
        await link.Com.OpenIpAsync("127.0.0.1", link.Port);
        var terminal = new TerminalViewModel { SendCRC = true, CheckCRC = true, ParseAnswers = true, CheckTime = false };

        terminal.CommandText = "31 01 f0";
        // With SendCRC on, sending rewrites CommandText as uppercase hex with the CRC byte C5
        // appended. The reply is then awaited by its first bytes 3E 01 F0.
        terminal.SendCommand.Execute(null);
        Assert.Equal("31 01 F0 C5", terminal.CommandText);
        await Until(() => terminal.OutputText.Contains("3E 01 F0"));
        Assert.Contains("✔ Sent: 31 01 F0 C5", terminal.OutputText);
        Assert.Contains("TD-500", terminal.OutputText);

        terminal.AddCommandElementCommand.Execute(null);
        var row = terminal.CommandElements.Single();
        row.CommandText = "31 02 06";
        row.TimeText = "100";
        row.IsSendingEnabled = true;
        // The row resends every 100 ms once enabled. Split gives more than three parts only after
        // three replies, and disabling stops the timer.
        await Until(() => terminal.OutputText.Split("3E 02 06").Length > 3);
        row.IsSendingEnabled = false;
    }

    [AvaloniaFact]
    public async Task J35_EmulateFlsAnswersTheMastersRequestWithTheEnteredReading()
    {
        var master = new TcpListener(IPAddress.Loopback, 0);
        master.Start();
        using var stop = new CancellationTokenSource();
        var com = new COM(stop.Token);
        _ = new AsyncWorker(stop.Token);
        GlobalData.Transport = TransportKind.Ip;
        GlobalData.Mode = "technician";
        GlobalData.format = 0;
        try
        {
            var terminal = new TerminalViewModel();
            terminal.AddCommandElementCommand.Execute(null);
            var row = terminal.CommandElements.Single();
            // In emulate_fls mode the row answers requests for its address. The listener takes the
            // program's connection and plays the requesting master.
            row.SelectedSendingMode = "emulate_fls";
            (row.AddressText, row.TempText, row.LevelText, row.CNTText) = ("5", "-2", "300", "1000");
            var accept = master.AcceptTcpClientAsync();
            await com.OpenIpAsync("127.0.0.1", ((IPEndPoint)master.LocalEndpoint).Port);
            using var client = await accept;
            row.IsSendingEnabled = true;
            var stream = client.GetStream();

            // The request asks address 5. The expected reply echoes 3E 05 06, then temperature -2
            // as byte 0xFE, level 300 as 2C 01 and CNT 1000 as E8 03, low byte first.
            await stream.WriteAsync(new byte[] { 0x31, 0x05, 0x06, FormatCRC.CalculateCrc8([0x31, 0x05, 0x06]) });
            var reply = new byte[9];
            // ReadExactly waits for all nine bytes, the last being the CRC, and the 5 s token
            // turns a missing reply into a failure instead of a hang.
            using var timeout = new CancellationTokenSource(5000);
            await stream.ReadExactlyAsync(reply, timeout.Token);

            Assert.Equal(new byte[] { 0x3E, 0x05, 0x06, 0xFE, 0x2C, 0x01, 0xE8, 0x03 }, reply[..8]);
            // Running the CRC over a frame that ends in its correct CRC gives 0, which checks the
            // ninth byte.
            Assert.Equal(0, FormatCRC.CalculateCrc8(reply));
        }
        finally
        {
            com.ClosePort();
            stop.Cancel();
            master.Stop();
        }
    }

    [AvaloniaFact]
    public async Task J23_TelemetryTilesPollTheirAddressesAndAreSaved()
    {
        using var link = new Link();
        await link.Com.OpenIpAsync("127.0.0.1", link.Port);
        var telemetry = new TelemetryViewModel();
        telemetry.AddTelemetryElementCommand.Execute(null);
        telemetry.AddTelemetryElementCommand.Execute(null);
        // The first tile keeps its default address and request; the second is moved to address 3
        // with the F0 request.
        var (level06, statusF0) = (telemetry.TelemetryElements[0], telemetry.TelemetryElements[1]);
        statusF0.AddressText = "3";
        statusF0.SelectedSendingMode = "F0";
        foreach (var tile in telemetry.TelemetryElements)
        {
            tile.TimeText = "100";
            tile.IsSendingEnabled = true;
        }

        // Both tiles poll every 100 ms, and the wait ends only when the first has filled LevelText
        // and the F0 tile has filled CNTText.
        await Until(() => level06.LevelText != null && statusF0.CNTText != null);
        Assert.Equal("1", level06.AddressText);
        Assert.True(uint.Parse(statusF0.CNTText!) > 0);
        telemetry.PauseAllSending();

        // Persistence writes under TestApp.Home's Documents folder, which must exist first. A
        // TelemetryViewModel built after Load takes its tiles from the loaded data, so order,
        // addresses and modes are checked on a fresh one.
        Directory.CreateDirectory(Path.Combine(TestApp.Home, "Documents"));
        Persistence.Save([], telemetry.TelemetryElements);
        Persistence.Load();
        var restored = new TelemetryViewModel().TelemetryElements;
        Assert.Equal(["1", "3"], restored.Select(tile => tile.AddressText));
        Assert.Equal("F0", restored[1].SelectedSendingMode);
    }

    [AvaloniaFact]
    public void LeavingAPageKeepsTheRequestOfTilesAndTheModeOfTerminalRows()
    {
        var telemetry = new TelemetryViewModel();
        telemetry.AddTelemetryElementCommand.Execute(null);
        var tile = telemetry.TelemetryElements.Single();
        tile.SelectedSendingMode = "F0";
        var terminal = new TerminalViewModel();
        terminal.AddCommandElementCommand.Execute(null);
        var row = terminal.CommandElements.Single();
        row.SelectedSendingMode = "send_prompt";
        row.IsSendingEnabled = true;

        // Views are shown and then removed from the window, detaching their bindings, and the view
        // models must still hold the F0 request, the send_prompt mode and the enabled flag.
        var window = new Window { Content = new TelemetryView { DataContext = telemetry } };
        window.Show();
        window.Content = new TerminalView { DataContext = terminal };
        window.UpdateLayout();
        window.Content = null;
        window.UpdateLayout();

        Assert.Equal(("F0", "send_prompt", true), (tile.SelectedSendingMode, row.SelectedSendingMode, row.IsSendingEnabled));
        window.Close();
    }

    [AvaloniaFact]
    public async Task J48_DroppedIpLinkOffersReconnectAndReopensIt()
    {
        using var link = new Link();
        await link.Com.OpenIpAsync("127.0.0.1", link.Port);
        ConnectionFailure? reported = null;
        // The handler keeps the first failure (??=), waits 200 ms, starts a new WiredTcpService on
        // the same port with a fresh Bus token and returns true to reconnect.
        Func<ConnectionFailure, Task<bool>> dialog = async failure =>
        {
            reported ??= failure;
            await Task.Delay(200);
            link.Bus = new CancellationTokenSource();
            _ = new WiredTcpService(link.World, link.Port).RunAsync(link.Bus.Token);
            return true;
        };
        AppBus.ConnectionFailureDialogRequested += dialog;
        try
        {
            // Cancelling Bus drops the TCP peer while COM is open, which raises the failure
            // dialog.
            link.Bus.Cancel();
            await Until(() => reported != null);
            Assert.Equal(($"127.0.0.1:{link.Port}", true), (reported!.ConnectionName, reported.WasConnected));
            await Until(() => COM.IsOpen);
            // A status request to address 1 must be answered over the reopened link.
            Assert.NotNull(await ComTdCommands.RequestStatusAsync(1));
        }
        finally
        {
            AppBus.ConnectionFailureDialogRequested -= dialog;
        }
    }

    [AvaloniaFact]
    public void J38_GenerateBuildsLlsAndModbusRequestsInEachOutputFormat()
    {
        GlobalData.format = 0;
        // With format 0 the address 1 request is 31 01 F0 plus CRC C5, and the umka3xx and
        // navtelecom keys wrap that same hex in different text.
        var generate = new GenerateViewModel { AddressText = "1", SelectedFormatKey = "umka3xx" };
        generate.GenerateCommand.Execute(null);
        Assert.Equal("S485 4:45:1500:19200:3101F0C5", generate.CommandText);

        generate.SelectedFormatKey = "navtelecom";
        generate.GenerateCommand.Execute(null);
        Assert.Equal("*!UC RS485,3101F0C5", generate.CommandText);

        GlobalData.format = 1;
        (generate.StartFrom, generate.NumberOfRegisters, generate.SelectedFormatKey) = ("0", "4", "raw");
        generate.GenerateCommand.Execute(null);
        Assert.Equal("01 03 00 00 00 04 44 09", generate.CommandText);
    }

    [AvaloniaFact]
    public void J39_ParseDecodesLlsAnswersAndModbusAnswersWithEachPreset()
    {
        var parse = new ParseViewModel();
        Assert.Equal(["sokol-m-1", "sokol-a", "sokol-tdv"], parse.ModbusPresets.Select(p => p.Id));

        GlobalData.format = 0;
        parse.AnswerText = "3E 01 FC 69 87 01 00 7D 00 04";
        parse.ParseCommand.Execute(null);
        Assert.Contains("100201", parse.ParsedText);

        GlobalData.format = 1;
        parse.SelectedPreset = parse.ModbusPresets[1];
        // CheckCRCSend appends the Modbus CRC because format is 1. The expected texts match 0xFFFE
        // as signed -2, 0x5804 as 22532, and 0xFFF6 as -10 shown in tenths as -1.0.
        parse.AnswerText = Convert.ToHexString(FormatCRC.CheckCRCSend([0x01, 0x03, 0x0A, 0x00, 0xF4, 0xFF, 0xFE, 0x00, 0x00, 0x58, 0x04, 0xFF, 0xF6]));
        parse.ParseCommand.Execute(null);
        Assert.Contains($"1 {LanguageManager.GetString("FlsTemperature")}: -2 °C", parse.ParsedText);
        Assert.Contains($"2 CNT: 22532", parse.ParsedText);
        Assert.Contains($"4 {LanguageManager.GetString("BleFieldAngle")}: -1.0 °", parse.ParsedText);
    }

    [AvaloniaFact]
    public async Task ReceiveFramingCutsCrcValidFramesAndFlushesATailAfterQuiet()
    {
        var peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        using var stop = new CancellationTokenSource();
        var com = new COM(stop.Token);
        _ = new AsyncWorker(stop.Token);
        GlobalData.Transport = TransportKind.Ip;
        GlobalData.format = 0;
        var frames = new List<string>();
        // Only received frames are kept. The list is locked on write because the handler may run
        // on a thread other than the one polling in Until.
        Action<ComData> received = data => { if (!data.sent) lock (frames) frames.Add(Convert.ToHexString(data.Bytes)); };
        AppBus.FrameReceived += received;
        try
        {
            var accept = peer.AcceptTcpClientAsync();
            await com.OpenIpAsync("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port);
            using var client = await accept;
            byte[] status = FormatCRC.CheckCRCSend([0x3E, 0x01, 0x06, 0x15, 0x2C, 0x01, 0xE8, 0x03]);
            // Two valid status frames and a two-byte tail arrive in one write. The receiver must
            // cut both CRC-valid frames and emit 3E 02 as a third frame once the line goes quiet.
            await client.GetStream().WriteAsync((byte[])[.. status, .. status, 0x3E, 0x02]);

            await Until(() => frames.Count == 3);
            Assert.Equal([Convert.ToHexString(status), Convert.ToHexString(status), "3E02"], frames);
        }
        finally
        {
            AppBus.FrameReceived -= received;
            com.ClosePort();
            stop.Cancel();
            peer.Stop();
        }
    }

    [Fact]
    public void SendCrcIsAddedOnceInTheActiveFormat()
    {
        GlobalData.format = 0;
        Assert.Equal(new byte[] { 0x31, 0x01, 0xF0, 0xC5 }, FormatCRC.CheckCRCSend([0x31, 0x01, 0xF0]));
        // An input that already ends in its valid CRC is returned unchanged, not given a second
        // C5.
        Assert.Equal(new byte[] { 0x31, 0x01, 0xF0, 0xC5 }, FormatCRC.CheckCRCSend([0x31, 0x01, 0xF0, 0xC5]));
        GlobalData.format = 1;
        // Format 1 appends two CRC bytes, the same 44 09 that Generate produced for this request.
        Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x04, 0x44, 0x09 }, FormatCRC.CheckCRCSend([0x01, 0x03, 0x00, 0x00, 0x00, 0x04]));
        // Reset because format is shared static state.
        GlobalData.format = 0;
    }

    [Fact]
    public void StatusRepliesAreReadByTheirLengthAndOthersRejected()
    {
        var frame = new byte[25];
        (frame[0], frame[1], frame[2], frame[20], frame[21], frame[22], frame[23]) = (0x3E, 9, 0xF0, 0x80, 50, 0xC5, 3);
        // Only a 25-byte reply is read with this layout, and EmergencyLampPercent is the 50 placed
        // at offset 21. A 26-byte reply is rejected, and a 24-byte one with no model set parses
        // with ModelName "Unknown".
        var td150 = Parse.TryParseF0(frame);
        Assert.True(td150 is { IsTd150: true, WideRange: true, MedianFiltration: true, FiltrationLevel: 5, ThermalCompensation: false, EmergencyLampPercent: 50 });

        Assert.Null(Parse.TryParseF0(new byte[26]));
        var noModel = new byte[24];
        (noModel[0], noModel[2]) = (0x3E, 0xF0);
        Assert.Equal("Unknown", Parse.TryParseF0(noModel)?.ModelName);
    }

    [Fact]
    public void ModbusPresetFieldsOutsideTheReplyAreLeftOutAndExceptionsRejected()
    {
        var preset = ModbusPresetParser.LoadBuiltInPresets().Single(p => p.Id == "sokol-tdv");
        GlobalData.format = 1;
        // The reply carries only two registers, 0x447A and 0x0000, which together form the
        // single-precision float 1000.0. The preset's temperature field falls outside them and
        // must be left out.
        var text = ModbusPresetParser.FormatModbusResponse(FormatCRC.CheckCRCSend([0x01, 0x03, 0x04, 0x44, 0x7A, 0x00, 0x00]), preset);
        GlobalData.format = 0;
        Assert.Contains("1000.0 mm", text);
        Assert.DoesNotContain(LanguageManager.GetString("FlsTemperature"), text);

        // Function byte 0x83 is 0x03 with the Modbus exception bit set, so parsing must fail.
        Assert.False(ModbusPresetParser.TryParseReadHoldingRegisters([0x01, 0x83, 0x02, 0xC0, 0xF1], out _));
    }

    [Fact]
    public void LevelCodes6500And7000AreSensorErrorsNotReadings()
    {
        Assert.True(FuelLevelStatus.FromLevel(6500, true).IsError);
        Assert.True(FuelLevelStatus.FromLevel(7000, true).IsError);
        Assert.False(FuelLevelStatus.FromLevel(1023, true).IsError);
    }
}
