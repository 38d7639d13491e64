/*
 * Exercises the black-box feature from start to finish. It downloads from a connected TD sensor,
 * saves the result as CSV, opens saved or exported files offline and takes analysis links, then
 * checks the parsing, transfer and comparison rules underneath. The live tests answer file pickers
 * by hooking static AppBus events with fixed paths, and they unhook them in finally blocks because
 * a handler left attached would answer for later tests. Offline tests read sample files from the
 * Data folder beside the test binaries. The rule tests build log lines by hand, so every expected
 * count and timestamp can be traced from the strings.
 */
using System.Net;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using Xunit;

namespace ValraDor.Tests;

/// <summary>
/// Shares the xUnit collection with the configurator tests, so tests that drive the radio from
/// BleStandIn.World never run in parallel with one another.
/// </summary>
[Collection("BLE radio")]
public class BlackBoxTests
{
    /// <summary>
    /// Resolves a sample file in the Data folder beside the test binaries, so the result doesn't
    /// depend on the working directory.
    /// </summary>
    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>J18 on the stand-in's TD: a three-hour download is saved as CSV and analysed; "all" can be cancelled.</summary>
    [AvaloniaFact]
    public async Task J18_ble_black_box_downloads_hours_saves_csv_and_cancels()
    {
        // Reads BleStandIn.World and discards it, so its getter runs before the view model starts
        // scanning.
        _ = BleStandIn.World;
        GlobalData.RequireBleSensorPassword = false;
        var host = new BleConfiguratorViewModel();
        await host.OnActivatedAsync();
        // Polls up to 100 times at 100 ms, about ten seconds, for the scan to list the sensor; if
        // it never appears, First on the next line throws.
        for (var i = 0; i < 100 && !host.Devices.Any(d => d.Name == "TD_10231"); i++)
            await Task.Delay(100);
        host.SelectedDevice = host.Devices.First(d => d.Name == "TD_10231");
        Assert.True(await host.ConnectAsync());
        var csv = Path.Combine(TestApp.Home, "black box.csv");
        // Answers the save dialog with a fixed path under TestApp.Home, so the download is written
        // without any user input.
        Func<string, Task<string?>> save = _ => Task.FromResult<string?>(csv);
        AppBus.BlackBoxSaveFileRequested += save;
        try
        {
            host.Cards.Single(card => card.ActionKey == "CardBlackBox").Command.Execute("CardBlackBox");
            var vm = Assert.IsType<BleBlackBoxViewModel>(host.OpenPane);
            // Zero days plus three hours asks for only the last three hours.
            vm.DownloadDays = 0;
            vm.DownloadHours = 3;
            await ((IAsyncRelayCommand)vm.DownloadCommand).ExecuteAsync(null);

            Assert.Equal(LanguageManager.GetString("BleBlackBoxSaved"), vm.Status);
            Assert.True(vm.IsAnalyzeMode);
            Assert.True(BlackBoxLog.TryParseCsv(File.ReadAllText(csv), out var saved, out _));
            // Bounds the parsed record count; the next assertion checks that the analysis segments
            // together hold as many records as the saved file.
            Assert.InRange(saved.Count, 91, 120);
            Assert.Equal(saved.Count, vm.Segments.Sum(segment => segment.Segment.Count));

            // Cancelled once the stream reports progress (GS stops it); no retry, nothing to save.
            vm.PropertyChanged += (_, e) =>
            {
                // Any BusyText other than the downloading and stopping texts counts as progress;
                // the handler stays attached, so each later progress text cancels again.
                if (e.PropertyName == nameof(vm.BusyText) && vm.BusyText != LanguageManager.GetString("BleBlackBoxStopping")
                    && vm.BusyText != LanguageManager.GetString("BleBlackBoxDownloading"))
                    vm.CancelDownloadCommand.Execute(null);
            };
            await ((IAsyncRelayCommand)vm.DownloadAllCommand).ExecuteAsync(null);
            Assert.Equal(LanguageManager.GetString("BleBlackBoxCancelled"), vm.Status);
            // After a cancel, neither a retry nor a save is offered.
            Assert.False(vm.CanRetryDownload || vm.CanSaveDownload);
        }
        finally
        {
            // Unhooked in finally so that a failing assertion can't leave this handler answering
            // save requests in other tests.
            AppBus.BlackBoxSaveFileRequested -= save;
            host.StopAndDisconnect();
        }
    }

    /// <summary>
    /// Each row gives the file, the expected segment count, the channels in the first segment, how
    /// many of those start visible, and whether the file opens as a Wialon analysis.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("blackbox-analysis.csv", 1, 3, 2, true)]
    [InlineData("blackbox.wln", 1, 3, 0, false)]
    [InlineData("blackbox-plain.csv", 2, 1, 1, false)]
    [InlineData("blackbox-download.txt", 1, 7, 7, false)]
    public async Task J27_offline_analysis_opens_each_file_kind(string file, int segments, int channels, int shown, bool wialon)
    {
        Func<Task<string?>> pick = () => Task.FromResult<string?>(Data(file));
        AppBus.BlackBoxOpenFileRequested += pick;
        var vm = new OfflineBlackBoxViewModel(() => { });
        try { await ((IAsyncRelayCommand)vm.OpenFileCommand).ExecuteAsync(null); }
        finally { AppBus.BlackBoxOpenFileRequested -= pick; }

        Assert.Equal(LanguageManager.GetString("BleBlackBoxLoaded"), vm.Status);
        Assert.Equal(segments, vm.Segments.Count);
        Assert.Equal(channels, vm.Segments[0].Channels.Count);
        Assert.Equal(shown, vm.Segments[0].Channels.Count(channel => channel.IsVisible));
        Assert.Equal(wialon, vm.IsWialonAnalysis);
        // Lays the view out at a fixed size on the headless platform; counting the effectively
        // visible BlackBoxChart descendants checks that one chart is drawn per segment.
        var window = new Window { Content = new OfflineBlackBoxView { DataContext = vm }, Width = 1200, Height = 900 };
        window.Show();
        window.UpdateLayout();
        Assert.Equal(segments, window.GetVisualDescendants().OfType<BlackBoxChart>().Count(chart => chart.IsEffectivelyVisible));
        window.Close();
    }

    [AvaloniaFact]
    public async Task J28_link_handler_takes_https_links_only_and_analyses_the_download()
    {
        // Reaches the private static parser through reflection; Invoke writes the out Uri back
        // into slot 1 of the argument array.
        var parse = typeof(App).GetMethod("TryGetConfiguratorExportUrl", BindingFlags.NonPublic | BindingFlags.Static)!;
        object?[] https = [new[] { "valrador:analyze?url=https%3A%2F%2Fexample.org%2Fa%20b.csv" }, null];
        object?[] http = [new[] { "valrador://analyze?url=http%3A%2F%2F127.0.0.1%2Fa.csv" }, null];
        Assert.True((bool)parse.Invoke(null, https)!);
        // The url query value is percent-decoded, so %3A and %2F become ':' and '/', while the
        // space stays encoded as %20 in AbsoluteUri.
        Assert.Equal("https://example.org/a%20b.csv", ((Uri)https[1]!).AbsoluteUri);
        // A link naming an http URL is refused.
        Assert.False((bool)parse.Invoke(null, http)!);

        // No https server runs here: the same download path is served over http on this machine.
        var port = Random.Shared.Next(20000, 40000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves one request with the sample CSV and then closes the response; the task is not
        // awaited, and the download below is what waits on it.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(Data("blackbox-analysis.csv")));
            context.Response.Close();
        });
        var root = new RootViewModel();
        // Calls the download path directly with an http Uri, so the https-only check of the link
        // parser above is not involved.
        await root.Configurator.OpenImportedWialonAnalysisAsync(new Uri($"http://127.0.0.1:{port}/export.csv"));

        var analysis = Assert.IsType<OfflineBlackBoxViewModel>(root.Configurator.CurrentPage);
        Assert.True(analysis.IsWialonAnalysis);
        Assert.Equal(12, analysis.Segments[0].Segment.Count);
    }

    [Fact]
    public void Wialon_events_are_fillings_or_drains_with_their_end_times()
    {
        Assert.True(BlackBoxAnalysisData.TryParse(File.ReadAllText(Data("blackbox-analysis.csv")), ".csv", out var parsed, out _));
        var events = parsed.Wialon!.Events;
        // IsFilling gives true for a filling and false for a drain; any other kind, such as
        // "Speeding" below, gives null. The with expression copies the event with only Kind
        // changed.
        Assert.Equal(new bool?[] { true, false }, events.Select(BlackBoxChart.IsFilling));
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 8, 45, 0, TimeSpan.Zero), events[0].EndTimestamp);
        Assert.Null(BlackBoxChart.IsFilling(events[0] with { Kind = "Speeding" }));
        var sensor = Assert.Single(parsed.Wialon.Sensors);
        // The sensor's calculation table has rows at X 0 and 1600, and the second row's
        // CalculatedY is 200.
        Assert.Equal(new[] { 0d, 1600d }, sensor.CalculationTable.Select(row => row.X));
        Assert.Equal(200, sensor.CalculationTable[1].CalculatedY);
    }

    [Fact]
    public void Parsing_rules_of_logs_and_downloads()
    {
        // A .wln file goes to the native parser only, whatever it holds.
        Assert.False(BlackBoxAnalysisData.TryParse(File.ReadAllText(Data("blackbox-plain.csv")), ".wln", out _, out var key));
        Assert.Equal("BleBlackBoxInvalidFile", key);
        // Analysis rows of another schema version are skipped, so nothing is left to show.
        Assert.False(BlackBoxAnalysisData.TryParse(
            File.ReadAllText(Data("blackbox-analysis.csv")).Replace("wialon-analysis/v1", "wialon-analysis/v2"), ".csv", out _, out _));
        // A transfer must hold as many blocks as it declares sent.
        var block = "L:1:1:1714557600," + string.Join(',', Enumerable.Range(100, 30));
        // TR and SR both declare two blocks sent, but only one arrives, so the parse fails.
        Assert.False(BlackBoxLog.TryParseDownload(["TR:1:2,SR:1:2", block], out _, out _));
        // The block time stamps its last record; records lie two minutes apart.
        Assert.True(BlackBoxLog.TryParseDownload(["TR:1:1,SR:1:1", block], out var download, out _));
        // The last record sits at 1714557600, so the first of the 30 records lies 29 steps of 120
        // s earlier; the last level is 129, the end of the range.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1714557600 - 29 * 120), download.Entries[0].Timestamp);
        Assert.Equal(129, download.Entries[^1].Level);
        // Only a gap longer than 30 minutes starts a segment; the newest segment is number 1.
        var t = DateTimeOffset.FromUnixTimeSeconds(1714557600);
        // The gaps are 30 minutes, which keeps one segment, then 31 minutes, which starts a new
        // one; the newest segment, holding only the t+61 record, comes first with count 1.
        var segments = BlackBoxLog.SplitSegments([new(t, 1), new(t.AddMinutes(30), 2), new(t.AddMinutes(61), 3)]);
        Assert.Equal(new[] { 1, 2 }, segments.Select(segment => segment.Count));
        // A saved CSV with channels loads back with the same channels, also beside a level-only
        // record, whose cells are empty.
        Assert.True(BlackBoxLog.TryParseCsv(BlackBoxLog.ToCsv(download.Entries.Take(1)
            .Select(entry => entry with { Channels = new Dictionary<string, double?> { ["Temperature"] = 21.5, ["DIN 2"] = 1 } })
            .Append(download.Entries[1])),
            out var again, out _));
        // The channel values survive the ToCsv and TryParseCsv round trip, and the level-only
        // second record comes back as well.
        Assert.Equal(21.5, again[0].ValueFor("Temperature"));
        Assert.Equal(1, again[0].ValueFor("DIN 2"));
        Assert.Equal(2, again.Count);
    }

    [Fact]
    public async Task Transfer_retries_and_merges_blocks_from_earlier_attempts()
    {
        // Each block's header counts 2 and its timestamp steps back one hour per index; it holds
        // 30 copies of 1000 + index.
        string Block(int index) => $"L:{index}:2:{1714557600 - index * 3600}," + string.Join(',', Enumerable.Repeat(1000 + index, 30));
        var attempts = 0;
        var transfer = new BlackBoxTransferCoordinator(
            (attempt, _) =>
            {
                attempts++;
                // SR must be the smaller of TR and the request; any other stats line is not this reply.
                Assert.False(attempt.Receive("TR:1:2,SR:1:1"));
                attempt.Receive("TR:1:2,SR:1:2");
                // Each attempt gets one block further; the second one completes the log.
                for (var index = 1; index <= attempts; index++)
                    attempt.Receive(Block(index));
                // The first attempt ends in Timeout after one block, so the coordinator retries;
                // the second attempt delivers both blocks and succeeds.
                return Task.FromResult(new BleCommandResult { Outcome = attempts == 1 ? BleCommandOutcome.Timeout : BleCommandOutcome.Success });
            },
            _ => Task.FromResult(true), () => true, (_, _) => Task.CompletedTask);

        // Asks for 5 blocks; TR caps the reply at 2.
        var result = await transfer.RunAsync(5, false, _ => { }, CancellationToken.None);

        Assert.Equal(BlackBoxTransferOutcome.Complete, result.Outcome);
        Assert.True(result.Recovered);
        // 60 entries are two blocks of 30 each; block 1 arrives in both attempts but is counted
        // once.
        Assert.Equal(60, result.Download!.Entries.Count);
        // Blocks of one attempt must keep one header format (archive total or blocks remaining).
        var mixed = new BlackBoxTransferAttempt(3, false);
        mixed.Receive("TR:1:3,SR:1:3");
        mixed.Receive("L:1:3:1714557600," + string.Join(',', Enumerable.Repeat(1, 30)));
        mixed.Receive("L:2:1:1714554000," + string.Join(',', Enumerable.Repeat(1, 30)));
        // Block 1 carries 3 in the count field and block 2 carries 1, so the two don't share one
        // format and the attempt reports Conflict.
        Assert.True(mixed.Conflict);
    }

    [Fact]
    public void Compare_gives_each_visible_channel_change_between_two_times()
    {
        var t = DateTimeOffset.FromUnixTimeSeconds(1714557600);
        // Three records: 1500 at t, 1490 at t+2 min and 1485 at t+4 min.
        var segment = new BlackBoxChartSegmentViewModel(new BlackBoxLogSegment(1, [new(t, 1500), new(t.AddMinutes(2), 1490), new(t.AddMinutes(4), 1485)]));
        // Comparing t+1 with t+5, which lies past the last record, reports 1500 and 1485, a change
        // of -15; EndsWith ignores any text before the channel line.
        Assert.EndsWith($"{segment.Channels[0].Label}: 1500 → 1485 (-15)", BlackBoxChart.Compare(segment, t.AddMinutes(1), t.AddMinutes(5)));
        segment.HideAllCommand.Execute(null);
        // With every channel hidden, nothing is compared and the result is empty.
        Assert.Empty(BlackBoxChart.Compare(segment, t, t.AddMinutes(4)));
    }
}
