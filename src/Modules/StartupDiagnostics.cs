/*
 * Records launch progress and fatal failures for the process. Begin writes an environment header
 * and the first launch line, and StartupStep adds progress lines. The handlers registered for the
 * AppDomain, unobserved tasks and the Avalonia UI dispatcher all pass their failures to
 * HandleFatalException. That method logs every failure, but only its first call writes a crash
 * report with a fresh header and a diagnostics snapshot, and may show a native error box. All
 * output goes through one shared DiagnosticLogWriter created once for the class.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace ValraDor.Modules;

internal static class StartupDiagnostics
{
    private static readonly DiagnosticLogWriter Writer = new(null);
    /// <summary>
    /// Zero until the first fatal failure, then set to 1 by Interlocked.Exchange. Several handlers
    /// may fire on different threads, so this keeps the crash report and dialog to a single time.
    /// </summary>
    private static int _fatalExceptionRecorded;

    internal static string FolderPath => Writer.FolderPath;

    internal static void Begin(string[] args)
    {
        Writer.BeginLaunch(BuildEnvironmentHeader(args));
        Writer.AppendLaunch("Program.Main entered.");
    }

    internal static void RegisterUnhandledExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // ExceptionObject can be any object. A value that is not an Exception gets only a
            // launch-log line, with no crash report or dialog.
            if (eventArgs.ExceptionObject is Exception exception)
                HandleFatalException("AppDomain unhandled exception", exception, showDialog: true);
            else
                Writer.AppendLaunch("AppDomain reported a non-Exception unhandled failure.");
        };

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            HandleFatalException("Unobserved task exception", eventArgs.Exception, showDialog: true);
            eventArgs.SetObserved();
        };
    }

    internal static void RegisterDispatcherHandler()
    {
        Dispatcher.UIThread.UnhandledException += (_, eventArgs) =>
        {
            HandleFatalException("Avalonia dispatcher exception", eventArgs.Exception, showDialog: true);
        };
    }

    internal static void StartupStep(string message)
    {
        Writer.AppendLaunch(message);
    }

    internal static void HandleFatalException(string area, Exception exception, bool showDialog)
    {
        ApplicationDiagnostics.Record(area, "Unhandled application failure.", exception);
        Writer.AppendLaunch($"{area}: {exception.GetType().FullName}: {exception.Message}");

        // Exchange returns the previous value. The first failure sees 0 and goes on to the crash
        // report. A second failure sees 1 and returns here, after it has already been recorded and
        // logged above.
        if (Interlocked.Exchange(ref _fatalExceptionRecorded, 1) != 0)
            return;

        // The crash header is built with an empty argument array, so it always reports 0 launch
        // arguments.
        Writer.WriteCrash(
            BuildEnvironmentHeader(Array.Empty<string>()),
            exception,
            ApplicationDiagnostics.Snapshot());

        if (showDialog)
            ShowCrashDialog();
    }

    private static string BuildEnvironmentHeader(string[] args)
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var processPath = Environment.ProcessPath ?? "(unavailable)";
        // Each listed file is reported as present with its size in bytes, or as missing. The query
        // is lazy, so the files are only checked when string.Join enumerates it below.
        var nativeLibraries = new[] { "av_libglesv2.dll", "libSkiaSharp.dll", "libHarfBuzzSharp.dll" }
            .Select(file =>
            {
                var path = Path.Combine(AppContext.BaseDirectory, file);
                var fileInfo = new FileInfo(path);
                return $"{file}={(fileInfo.Exists ? $"present ({fileInfo.Length} bytes)" : "missing")}";
            });

        return string.Join(Environment.NewLine,
            "Sensor Configurator diagnostics",
            $"Timestamp: {DateTimeOffset.Now:O}",
            $"Application version: {assembly.GetName().Version}",
            $"Process path: {processPath}",
            $"Base directory: {AppContext.BaseDirectory}",
            $"OS: {RuntimeInformation.OSDescription} ({Environment.OSVersion.Version})",
            $"Architecture: OS={RuntimeInformation.OSArchitecture}; process={RuntimeInformation.ProcessArchitecture}; 64-bit={Environment.Is64BitProcess}",
            $"Runtime: {RuntimeInformation.FrameworkDescription}",
            $"Culture: {CultureInfo.CurrentCulture.Name}",
            $"Launch arguments: {args.Length} supplied (values omitted for privacy)",
            "Renderer: Avalonia Win32 ANGLE EGL with software fallback.",
            $"Native dependencies: {string.Join("; ", nativeLibraries)}");
    }

    private static void ShowCrashDialog()
    {
        string folder;
        // If reading the writer's folder path throws, the dialog still shows a fixed folder label
        // instead.
        try
        {
            folder = FolderPath;
        }
        catch
        {
            folder = "Documents\\Sensor Configurator";
        }

        // The Russian message is used only for the two-letter UI language "ru". Every other
        // culture gets English.
        var russian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals("ru", StringComparison.OrdinalIgnoreCase);
        var message = russian
            ? "Конфигуратор датчиков обнаружил ошибку. Подробности сохранены в:\n" + folder
            : "Sensor Configurator encountered an error. Details were saved to:\n" + folder;

        // A zero owner handle means the message box has no parent window. The call blocks this
        // thread until the user dismisses the box, and its return value is ignored.
        _ = MessageBoxW(
            IntPtr.Zero,
            message,
            "Sensor Configurator",
            type: 0x00000010); // MB_ICONERROR
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(
        IntPtr hWnd,
        string text,
        string caption,
        uint type);
}
