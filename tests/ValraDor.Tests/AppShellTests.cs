/*
 * Runs app-level behaviour end to end through the root view model and the static settings,
 * persistence, update, log, diagnostics and support-link helpers. Settings and mode live in static
 * state (ApplicationSettingsState, GlobalData), so each test first sets the values it depends on
 * and only then builds view models or calls Load. Tests that build view models run as AvaloniaFact
 * so a headless UI dispatcher exists.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using StandIn;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.Tests;

/// <summary>App-level jobs: mode switch, settings file, update check, log window, diagnostics, support links.</summary>
public sealed class AppShellTests
{
    [AvaloniaFact]
    public void J42_ModeSwitchShowsTheOtherShellIsSavedAndIsRefusedWhileLinked()
    {
        // Mode is set before RootViewModel is built because the constructor picks the starting
        // shell from it.
        ApplicationSettingsState.Mode = "configurator";
        var root = new RootViewModel();
        Assert.Same(root.Configurator, root.CurrentShell);

        root.ShowTechnicianCommand.Execute(null);
        Assert.Same(root.Technician, root.CurrentShell);
        // Saving and then loading proves the switch reached the settings file, not just memory.
        root.SaveSettings();
        Persistence.Load();
        Assert.Equal("technician", ApplicationSettingsState.Mode);
        root.ShowConfiguratorCommand.Execute(null);
        Assert.True(root.IsConfigurator);

        // Each call sets exactly one blocking condition: an open port, a live BLE link, or the
        // configurator not on its home view.
        Assert.False(RootViewModel.IsTechnicianViewSwitchAllowed(true, false, isPortOpen: true, false));
        Assert.False(RootViewModel.IsTechnicianViewSwitchAllowed(true, false, false, isBleConnected: true));
        Assert.False(RootViewModel.IsTechnicianViewSwitchAllowed(isConfiguratorHome: false, false, false, false));
    }

    [Fact]
    public void J44_SettingsRoundTripThroughTheFileAndAnUnreadableFileIsSetAside()
    {
        ApplicationSettingsState.RcsHost = "127.0.0.1";
        ApplicationSettingsState.LanguageIndex = 3;
        ApplicationSettingsState.Mode = "configurator";
        Persistence.Save([], []);
        ApplicationSettingsState.RcsHost = "elsewhere";
        Persistence.Load();
        Assert.Equal("127.0.0.1", ApplicationSettingsState.RcsHost);
        Assert.Equal(3, ApplicationSettingsState.LanguageIndex);
        var folder = Persistence.GetFolderPath();
        // A finished save must leave no temporary file in the settings folder.
        Assert.Empty(Directory.GetFiles(folder, "*.tmp"));

        // An unparseable file makes Load fall back to the technician mode, rename the file to a
        // SettingsV3.*.corrupt.xml copy and leave no settings file at the usual path.
        File.WriteAllText(Persistence.GetFilePath(), "<Settings><broken");
        Persistence.Load();
        Assert.Equal("technician", ApplicationSettingsState.Mode);
        Assert.NotEmpty(Directory.GetFiles(folder, "SettingsV3.*.corrupt.xml"));
        Assert.False(File.Exists(Persistence.GetFilePath()));
    }

    [Fact]
    public async Task J45_UpdateCheckFindsTheNewerVersionAndDownloadsTheSetupWithProgress()
    {
        // A local HTTP service on a free port serves the update files, and UpdateBaseUrl points
        // the updater at it.
        var port = ComConfiguratorTests.FreePort();
        using var stop = new CancellationTokenSource();
        _ = new HttpStandIn(new SensorWorld(), StandInOptions.Parse(["--http-port", port.ToString()])).RunAsync(stop.Token);
        GlobalData.UpdateBaseUrl = $"http://127.0.0.1:{port}/updates/";

        var updater = new AppUpdateService();
        // Version 1.0.0 is older than what is served and 99.0.0 newer, so the same check answers
        // true and then false.
        Assert.True(await updater.IsUpdateAvailableAsync(new Version(1, 0, 0)));
        Assert.False(await updater.IsUpdateAvailableAsync(new Version(99, 0, 0)));
        var reports = new List<double>();
        // SyncProgress records each report at once, so the last entry can be read right after the
        // await; it must be 100 when the download completes.
        var setup = await updater.DownloadSetupAsync(new SyncProgress(reports.Add));
        Assert.True(File.Exists(setup));
        Assert.Equal(100, reports[^1]);
        stop.Cancel();
    }

    [AvaloniaFact]
    public void J46_LogWindowShowsConfiguratorTrafficAndClears()
    {
        GlobalData.Mode = "configurator";
        var log = new ConfiguratorLogViewModel();
        // Bytes are logged as uppercase hex pairs with the source and direction in front, which is
        // the text asserted below.
        ConfiguratorDiagnosticLog.RecordCom([0x31, 0x01, 0x06, 0x8C], sent: true, DateTimeOffset.Now, "COM");
        // RunJobs drains the UI dispatcher so the log view model has taken the new line before
        // Text is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("COM TX: 31 01 06 8C", log.Text);

        log.ClearCommand.Execute(null);
        Assert.Empty(log.Text);
    }

    [Fact]
    public void J47_CrashReportIsWrittenWithSecretsRedacted()
    {
        // Begin runs first: it sets FolderPath and writes LastLaunch.log, which the last assert
        // checks; showDialog false keeps the fatal handler from opening UI.
        StartupDiagnostics.Begin([]);
        StartupDiagnostics.HandleFatalException("Test", new InvalidOperationException("login failed: password=hunter2"), showDialog: false);

        var crash = File.ReadAllText(Path.Combine(StartupDiagnostics.FolderPath, "LastCrash.log"));
        Assert.Contains("InvalidOperationException", crash);
        Assert.DoesNotContain("hunter2", crash);
        Assert.True(File.Exists(Path.Combine(StartupDiagnostics.FolderPath, "LastLaunch.log")));
    }

    [AvaloniaFact]
    public void J49_KnowledgeBaseLinkFollowsTheLanguage()
    {
        var root = new RootViewModel();
        root.SelectLanguage(root.Languages.Single(language => language.Key == "fr-FR"));
        Assert.Equal(SupportLinks.GetKnowledgeBaseUrl("fr-FR"), root.KnowledgeBaseUrl);
        Assert.NotEqual(SupportLinks.GetKnowledgeBaseUrl("en-US"), root.KnowledgeBaseUrl);
        // A language without its own page, German here, gets the English link.
        Assert.Equal(SupportLinks.GetKnowledgeBaseUrl("en-US"), SupportLinks.GetKnowledgeBaseUrl("de-DE"));
        // The language is process-wide, so it is reset to English for later tests.
        root.SelectLanguage(root.Languages.Single(language => language.Key == "en-US"));
    }

    /// <summary>
    /// Calls the action on the reporting thread; Progress&lt;T&gt; would post to the captured
    /// synchronization context and could deliver late.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
