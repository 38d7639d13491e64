/*
 * Builds the desktop application once the framework is ready. Settings and language load first,
 * then one cancellation source is created and passed to the firmware preload, the update check and
 * the two background services. The main window's Opened handler starts the update check and, when
 * the command line holds a valrador analyze link with an https url, switches the root view model
 * to configurator mode and imports that export. Startup tasks run through one observer that
 * ignores cancellation and records other failures. On exit, cancellation comes first, then
 * transports, the COM port and the Ble instance are shut down.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValraDor;

public class App : Application
{
    /// <summary>
    /// Set only inside the classic desktop branch, so it stays null under any other lifetime.
    /// </summary>
    private CancellationTokenSource? _cts;

    public override void Initialize()
    {
        StartupDiagnostics.StartupStep("Loading application XAML.");
        AvaloniaXamlLoader.Load(this);
        StartupDiagnostics.StartupStep("Application XAML loaded.");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            StartupDiagnostics.RegisterDispatcherHandler();
            StartupDiagnostics.StartupStep("Loading persisted settings.");
            Persistence.Load();
            LanguageManager.ChangeLanguage(
                LanguageManager.GetCultureCode(GlobalData.LanguageIndex));
            StartupDiagnostics.StartupStep("Settings and language initialized.");

            _cts = new CancellationTokenSource();
            AppClock.Initialize();
            // Not awaited: the preload runs alongside window creation, and the observer absorbs
            // its failure.
            ObserveStartupTaskAsync(
                BleFirmwareCatalog.PreloadTdGuideAsync(_cts.Token),
                "Firmware");

            var root = new RootViewModel();
            var mainWindow = new MainWindow
            {
                DataContext = root
            };

            // The update check and the link import start only after the window has opened, not
            // during framework initialization.
            mainWindow.Opened += (_, _) =>
            {
                StartupDiagnostics.StartupStep("Main window opened.");
                ObserveStartupTaskAsync(
                    CheckForUpdatesAsync(desktop, _cts.Token),
                    "Updater");

                if (TryGetConfiguratorExportUrl(desktop.Args, out var exportUrl))
                {
                    root.Mode = "configurator";
                    ObserveStartupTaskAsync(
                        root.Configurator.OpenImportedWialonAnalysisAsync(exportUrl),
                        "Configurator import");
                }
            };

            desktop.MainWindow = mainWindow;
            StartupDiagnostics.StartupStep("Main window assigned to desktop lifetime.");

            // Created for their side effects and then discarded; each receives the shared token.
            _ = new COM(_cts.Token);
            _ = new AsyncWorker(_cts.Token);
            StartupDiagnostics.StartupStep("Background services started.");

            // Cancellation is signalled before transports close. Each teardown call has its own
            // catch, so one that throws does not skip the rest. The source is disposed last.
            desktop.Exit += (_, _) =>
            {
                _cts?.Cancel();
                try { root.DisposeTransports(); } catch { }
                try { COM.Instance?.ClosePort(); } catch { }
                try { Ble.Instance?.Dispose(); } catch { }
                _cts?.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task CheckForUpdatesAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        CancellationToken cancellationToken)
    {
        var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Without an assembly version there is nothing to compare, so the check ends silently.
        if (currentVersion is null)
            return;

        var updater = new AppUpdateService(null);
        // The confirmation prompt appears only when an update exists. A "no" at either step
        // returns before any download event is raised.
        if (!await updater.IsUpdateAvailableAsync(currentVersion, cancellationToken)
            || !await AppBus.RequestUpdateConfirmationAsync())
        {
            return;
        }

        AppBus.RaiseUpdateDownloadStarted();
        try
        {
            var progress = new Progress<double>(AppBus.RaiseUpdateDownloadProgressChanged);
            var installerPath = await updater.DownloadSetupAsync(progress, cancellationToken);
            // Shutdown happens only when a path came back and the installer launched.
            if (installerPath is not null && AppUpdateService.TryLaunchInstaller(installerPath))
                desktop.Shutdown();
        }
        finally
        {
            // Raised in finally, so listeners also see the end of a failed, cancelled or
            // installer-less download.
            AppBus.RaiseUpdateDownloadFinished();
        }
    }

    private static async Task ObserveStartupTaskAsync(Task task, string area)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
            // Application shutdown cancels background startup work.
        }
        catch (Exception exception)
        {
            ApplicationDiagnostics.Record(area, "Background startup task failed.", exception);
        }
    }

    private static bool TryGetConfiguratorExportUrl(string[]? args, out Uri exportUrl)
    {
        // Out parameters must be assigned on every path, so false results leave this null despite
        // the non-nullable type.
        exportUrl = null!;
        // Takes the first argument starting with valrador: in any case. Host and path combined,
        // with slashes trimmed, must equal analyze.
        if (!Uri.TryCreate(
                args?.FirstOrDefault(
                    value => value.StartsWith(
                        "valrador:",
                        StringComparison.OrdinalIgnoreCase)),
                UriKind.Absolute,
                out var protocolUri)
            || !string.Equals(
                protocolUri.GetComponents(UriComponents.Host | UriComponents.Path, UriFormat.Unescaped).Trim('/'),
                "analyze",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The query is parsed by hand. The first url pair wins, and it is split at its first '='
        // only, so the value may itself contain '='.
        var query = protocolUri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .FirstOrDefault(pair => pair.Length == 2
                                    && string.Equals(
                                        pair[0],
                                        "url",
                                        StringComparison.OrdinalIgnoreCase));
        // A missing pair gives an empty string, which then fails as an absolute URI.
        var value = query?.ElementAtOrDefault(1) ?? string.Empty;
        // The value is unescaped once before parsing, and only an https result counts as success.
        return Uri.TryCreate(
                   Uri.UnescapeDataString(value),
                   UriKind.Absolute,
                   out exportUrl)
               && exportUrl.Scheme == Uri.UriSchemeHttps;
    }
}
