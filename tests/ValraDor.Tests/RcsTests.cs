using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using StandIn;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using Xunit;

namespace ValraDor.Tests;

/// <summary>
/// The RCS page (session, Axenta, Wialon, wired and BLE configuration through the tracker) and the
/// RCS terminal, as the program joins them, against the in-process relay, tracker and HTTP stand-ins.
/// They share the program's one COM instance and settings, so they run apart from other collections.
/// </summary>
[CollectionDefinition(nameof(RcsTests), DisableParallelization = true)]
[Collection(nameof(RcsTests))]
public sealed class RcsTests
{
    /// <summary>
    /// Looks up a localised string, so expectations follow the current language.
    /// </summary>
    private static string T(string key) => LanguageManager.GetString(key);

    private static int FreePort() => ComConfiguratorTests.FreePort();

    /// <summary>
    /// Unlike ComConfiguratorTests.Until, this runs pending UI-thread jobs before each delay and
    /// once more before the final check, so work posted to the dispatcher completes during the
    /// wait.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var i = 0; i < seconds * 20 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }

    /// <summary>Relay, tracker and HTTP stand-ins, the program's COM, and the RCS page with an open session.</summary>
    private sealed class Stand : IDisposable
    {
        public readonly SensorWorld World = new();
        public readonly int HttpPort = FreePort();
        public readonly RcsConfiguratorViewModel Rcs;
        private readonly CancellationTokenSource _stop = new();
        private readonly COM _com;

        public Stand()
        {
            var rcsPort = FreePort();
            // autoAttach is false, so the tracker joins only when AttachTrackerAsync hands the
            // world the session's connect command.
            _ = new RcsRelayServer(World, rcsPort, autoAttach: false).RunAsync(_stop.Token);
            _ = new HttpStandIn(World, StandInOptions.Parse(["--http-port", HttpPort.ToString()])).RunAsync(_stop.Token);
            _com = new COM(_stop.Token);
            _ = new AsyncWorker(_stop.Token);
            // Host and port are set before the RootViewModel opens the Rcs transport, and Rcs is
            // taken from the configurator only after opening.
            GlobalData.RcsHost = "127.0.0.1";
            GlobalData.RcsPort = rcsPort;
            var root = new RootViewModel();
            root.Configurator.OpenTransport(TransportKind.Rcs);
            Rcs = root.Configurator.Rcs;
        }

        public string Host => $"http://127.0.0.1:{HttpPort}/";

        public async Task AttachTrackerAsync()
        {
            // The wait ends when the page shows the bus picker and has tracker info.
            World.ConnectTrackerToRcs(Rcs.ConnectionCommand);
            await Until(() => Rcs.ShowBusPicker && Rcs.HasTrackerInfo);
        }

        public void Dispose()
        {
            _com.ClosePort();
            _stop.Cancel();
        }
    }

    [AvaloniaFact]
    public async Task J29_session_gives_the_connect_command_then_the_tracker_identity_and_closes()
    {
        using var stand = new Stand();
        var rcs = stand.Rcs;
        await Until(() => rcs.HasSession && rcs.ShowSessionDialog);
        // The command is *!CNCT_RCS host,port,sessionId, built from GlobalData and the new
        // session. The window check then requires that text to appear in a visible selectable text
        // block.
        Assert.Equal($"*!CNCT_RCS 127.0.0.1,{GlobalData.RcsPort},{rcs.SessionId}", rcs.ConnectionCommand);
        var window = new Window { Content = new RcsConfiguratorView { DataContext = rcs }, Width = 1000, Height = 800 };
        window.Show();
        Assert.Contains(window.GetVisualDescendants().OfType<SelectableTextBlock>(),
            text => text.Text == rcs.ConnectionCommand && text.IsEffectivelyVisible);
        window.Close();

        await stand.AttachTrackerAsync();
        // The tracker's model must be reported as supported, and its firmware status must use
        // SuccessBrush.
        Assert.Equal(string.Format(T("RcsTrackerModelSupported"), stand.World.Tracker.Model), rcs.TrackerModelStatusText);
        Assert.Equal("SuccessBrush", rcs.TrackerFirmwareStatusBrushKey);

        // After closing, the page must offer the closed-session prompt and hold no session.
        await rcs.CloseSessionAsync();
        Assert.True(rcs.ShowClosedSessionPrompt);
        Assert.False(rcs.HasSession);
    }

    [AvaloniaFact]
    public async Task J30_axenta_checks_the_password_lists_objects_and_sends_the_connect_command()
    {
        using var stand = new Stand();
        var rcs = stand.Rcs;
        await Until(() => rcs.HasSession);
        rcs.AxentaHost = stand.Host;
        rcs.AxentaLoginName = "demo";
        // A wrong password must end on the rejected status without signing in.
        rcs.AxentaPassword = "wrong";
        rcs.SignInAxentaCommand.Execute(null);
        await Until(() => rcs.AxentaStatus == T("AxentaCredentialsRejected"));
        Assert.False(rcs.IsAxentaLoggedIn);

        rcs.AxentaPassword = "demo-pass";
        rcs.SignInAxentaCommand.Execute(null);
        await Until(() => rcs.IsAxentaLoggedIn && !rcs.IsAxentaBusy);
        // Once signed in, the default listing must hold objects 1 and 3. With the All status
        // filter, the search "truck" must leave only Truck 17.
        Assert.Equal([1, 3], rcs.AxentaObjects.Select(item => item.Id));
        rcs.AxentaStatusFilter = T("AxentaStatusAll");
        rcs.AxentaSearch = "truck";
        Assert.Equal("Truck 17", Assert.Single(rcs.AxentaObjects).Name);

        // The search is cleared before sending, and sending for object 1 must reach the bus picker
        // and mark the command as sent.
        rcs.AxentaSearch = "";
        rcs.SendAxentaConnectCommand.Execute(rcs.AxentaObjects.First(item => item.Id == 1));
        await Until(() => rcs.ShowBusPicker && rcs.AxentaCommandSent);
    }

    [AvaloniaFact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task J31_wialon_browser_sign_in_lists_units_queues_the_command_and_logs_out()
    {
        using var stand = new Stand();
        var rcs = stand.Rcs;
        // The program opens the login page with xdg-open; this one hands the address to the test,
        // which then plays the browser: submits the stand-in's form and follows its redirect.
        var bin = Directory.CreateTempSubdirectory("valrador-browser").FullName;
        var opened = Path.Combine(bin, "opened-url");
        // The fake xdg-open writes its first argument, the login address, to opened-url; its
        // directory goes first on PATH so that this script is found first.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            await Until(() => rcs.HasSession);
            rcs.WialonHost = stand.Host;
            rcs.WialonLoginName = "demo";
            rcs.SignInWialonCommand.Execute(null);
            // echo ends its output with a newline, so a trailing newline shows the address was
            // fully written.
            await Until(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith('\n'));
        }
        finally
        {
            // PATH is restored once the address is captured, even if the wait failed.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        using var browser = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = "demo", ["passw"] = "demo-pass" });
        (await browser.PostAsync(File.ReadAllText(opened).Trim(), form)).EnsureSuccessStatusCode();
        await Until(() => rcs.IsWialonLoggedIn && !rcs.IsWialonBusy);
        // Online Navtelecom units only, by default.
        var unit = Assert.Single(rcs.WialonUnits);
        Assert.StartsWith("Navtelecom", unit.DeviceType);

        rcs.SendWialonConnectCommand.Execute(unit);
        await Until(() => rcs.ShowBusPicker && rcs.WialonCommandSent);
        rcs.DisconnectWialonCommand.Execute(null);
        await Until(() => rcs.WialonStatus == T("WialonDisconnected"));
        Assert.False(rcs.IsWialonLoggedIn);
    }

    [AvaloniaFact]
    public async Task J32_wired_page_through_the_tracker_finds_the_bus_sensors()
    {
        using var stand = new Stand();
        await Until(() => stand.Rcs.HasSession);
        await stand.AttachTrackerAsync();

        stand.Rcs.OpenWiredCommand.Execute(null);
        // OpenWired must make the wired configurator the current page, and its scan must find as
        // many sensors as the simulated bus holds.
        var wired = Assert.IsType<ComConfiguratorViewModel>(stand.Rcs.CurrentPage);
        wired.ScanCommand.Execute(null);
        await Until(() => !wired.IsScanning && wired.Sensors.Count == stand.World.WiredBus.Sensors.Count);
    }

    [AvaloniaFact]
    public async Task J33_ble_sensor_from_the_trackers_list_is_configured_through_the_tracker()
    {
        using var stand = new Stand();
        var rcs = stand.Rcs;
        await Until(() => rcs.HasSession);
        await stand.AttachTrackerAsync();

        rcs.OpenBleCommand.Execute(null);
        // The BLE page lists the sensors configured on the tracker. Connecting to the first must
        // open a BLE configurator whose GA answer carries that sensor's serial under SE.
        await Until(() => rcs.HasConfiguredBleSensors);
        var sensor = rcs.ConfiguredBleSensors[0];
        rcs.SelectConfiguredBleSensorCommand.Execute(sensor);
        rcs.ConnectBleCommand.Execute(null);
        await Until(() => rcs.CurrentPage is BleConfiguratorViewModel { LastGa: not null });
        var ble = (BleConfiguratorViewModel)rcs.CurrentPage!;
        Assert.Equal(stand.World.BleSensors.Single(unit => unit.Mac == sensor.Mac).Serial, ble.LastGa!.GetInteger("SE"));

        var window = new Window { Content = new RcsConfiguratorView { DataContext = rcs }, Width = 1000, Height = 800 };
        window.Show();
        // After disconnecting, the window must show the connect button again and hide the BLE
        // configurator view.
        ble.DisconnectCommand.Execute(null);
        await Until(() => rcs.ShowBleConnect);
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), button => button.Command == rcs.ConnectBleCommand && button.IsEffectivelyVisible);
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<BleConfiguratorView>(), view => view.IsEffectivelyVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task J36_rcs_terminal_sends_rs485_frames_and_ble_text_and_shows_the_answers()
    {
        using var stand = new Stand();
        await Until(() => stand.Rcs.HasSession);
        await stand.AttachTrackerAsync();
        // Technician mode is set before the terminal view model is created.
        GlobalData.Mode = "technician";
        var terminal = new RcsTerminalViewModel { SelectedSendModeKey = "rs485", CommandText = "3101066C" };

        terminal.SendCommand.Execute(null);
        // In rs485 mode the text must go out as a *@UC RS485, command, and an RS-485 answer line
        // must appear in the output.
        await Until(() => terminal.OutputText.Contains("*@UC RS485,") && terminal.OutputText.Contains("RS-485: "));

        var mac = stand.World.BleSensors[0].Mac;
        terminal.SelectedSendModeKey = "ble";
        // The MAC is typed without colons; the status must show it with colons after the connected
        // text.
        terminal.BleSensorMac = mac.Replace(":", "");
        terminal.ConnectBleSensorCommand.Execute(null);
        await Until(() => terminal.BleSensorStatus == T("BleCnctConnected") + " " + mac);
        // GA sent in ble mode must bring back a line starting BLE: AGA,.
        terminal.CommandText = "GA";
        terminal.SendCommand.Execute(null);
        await Until(() => terminal.OutputText.Contains("BLE: AGA,"));
    }

    [AvaloniaFact]
    public void J36_rcs_terminal_keeps_its_last_line_in_view()
    {
        var terminal = new RcsTerminalViewModel();
        var window = new Window { Content = new RcsTerminalView { DataContext = terminal }, Width = 800, Height = 400 };
        window.Show();
        // Forty appends of two lines each overflow the 400-pixel window; jobs and layout run after
        // each append so the view can follow the text.
        for (var line = 0; line < 40; line++)
        {
            terminal.OutputText += $"Sent: *?V\n*#V:{line}\n";
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
        }
        var output = window.GetVisualDescendants().OfType<ScrollViewer>().First();
        // The output must have scrolled, and its visible bottom must be within one pixel of the
        // extent's end.
        Assert.True(output.Offset.Y > 0 && output.Offset.Y + output.Viewport.Height >= output.Extent.Height - 1);
        window.Close();
    }

    [Fact]
    public void Tracker_identity_model_and_firmware_date_rules()
    {
        // The first sample parses with a supported model but firmware that is not current; the
        // second sample's firmware counts as current.
        Assert.True(RcsTrackerInfo.TryParse("*#V:S-2651:01.00.72:13.05.20:RU\r\n", out var info));
        Assert.True(RcsTrackerCompatibility.IsSupportedModel(info.Model));
        Assert.False(info.IsFirmwareCurrent);
        Assert.True(RcsTrackerInfo.TryParse("*#V:2015:3.0:06.08.26:x", out var current) && current.IsFirmwareCurrent);
        // 2019X is not a supported model, four fields or a date with dashes fail to parse, and a
        // blank session id yields an empty connect command.
        Assert.False(RcsTrackerCompatibility.IsSupportedModel("2019X"));
        Assert.False(RcsTrackerInfo.TryParse("*#V:2437:1.0:06.08.26", out _));
        Assert.False(RcsTrackerInfo.TryParse("*#V:2437:1.0:2026-08-06:x", out _));
        Assert.Equal("", RcsProtocol.FormatConnectCommand("rcs.example", 8100, " "));
    }

    [Fact]
    public void Ntcb_stream_skips_noise_and_drops_frames_with_a_bad_checksum()
    {
        // One byte of the bad frame is inverted so its checksum fails. The buffer holds two noise
        // bytes, the bad frame and the first ten bytes of the good frame.
        var good = new NtcbPacket(0, 1, "*#RCSCAB12CD34"u8.ToArray()).ToBytes();
        var bad = new NtcbPacket(0, 1, "*?V"u8.ToArray()).ToBytes();
        bad[14] ^= 0xFF;
        byte[] buffer = [0x00, 0x40, .. bad, .. good[..10]];

        // The first read skips the noise and drops the bad frame, returning true with a null
        // packet; the next returns false because the good frame is still incomplete.
        Assert.True(NtcbPacket.TryRead(ref buffer, out var dropped));
        Assert.Null(dropped);
        Assert.False(NtcbPacket.TryRead(ref buffer, out _));
        // Once the rest arrives, the good frame must be read whole and the buffer left empty.
        buffer = [.. buffer, .. good[10..]];
        Assert.True(NtcbPacket.TryRead(ref buffer, out var packet));
        Assert.Equal("*#RCSCAB12CD34"u8.ToArray(), packet!.Body);
        Assert.Empty(buffer);
    }

    [Fact]
    public void Configured_sensor_answer_skips_empty_slots_and_names_unnamed_ones_by_slot()
    {
        // SENS2 has an empty MAC and is skipped, and FS1 yields no sensor. SENS1 keeps its name,
        // and its MAC gains colons. SENS3, type 3 with no name, shows the tilt type and the name
        // Sensor 3.
        var sensors = RcsBluetoothConfigurationReader.Parse(
            "*@READ BLUETOOTH:GLOBAL=1;SENS1=1,C3A1B2000010,Tank;FS1=5;SENS2=0,,;SENS3=3,c3a1b2-000020").ToList();

        Assert.Equal([1, 3], sensors.Select(sensor => sensor.Slot));
        Assert.Equal(("Tank", "C3:A1:B2:00:00:10"), (sensors[0].DisplayName, sensors[0].Mac));
        Assert.Equal(T("RcsBleTypeTilt"), sensors[1].DisplayType);
        Assert.Equal("Sensor 3", sensors[1].DisplayName);
    }

    [Fact]
    public void Session_screen_rules_and_wialon_hosts()
    {
        // The open prompt shows at the Session stage without a session but not at PickBus; tracker
        // waiting is hidden once the tracker is ready.
        Assert.True(RcsSessionPresentation.ShowsOpenPrompt(RcsStage.Session, sessionOpen: false));
        Assert.False(RcsSessionPresentation.ShowsOpenPrompt(RcsStage.PickBus, sessionOpen: false));
        Assert.False(RcsSessionPresentation.ShowsTrackerWaiting(RcsStage.Session, sessionOpen: true, trackerReady: true));

        // The default hosting host is recognised in any letter case and with a path, a loopback
        // host is not, and an ftp site is refused.
        Assert.True(WialonClient.IsDefaultHostingHost("HOSTING.wialon.com/login.html"));
        Assert.False(WialonClient.IsDefaultHostingHost("http://127.0.0.1:47180/"));
        Assert.Throws<ArgumentException>(() => WialonClient.NormalizeSite("ftp://host"));
        // A bare host gets https. The login address must escape the user name and pass a loopback
        // callback on the given port as redirect_uri.
        var login = new WialonClient("127.0.0.1:47180").LoginUri(5000, "a b").AbsoluteUri;
        Assert.StartsWith("https://127.0.0.1:47180/login.html?", login);
        Assert.Contains("user=a%20b&redirect_uri=http%3A%2F%2F127.0.0.1%3A5000%2Fwialon-callback%2F", login);
    }
}
