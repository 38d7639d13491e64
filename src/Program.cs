/*
 * Entry point that starts diagnostics, then builds and runs the Avalonia desktop app with App as
 * its application class. Any exception escaping the lifetime reaches a fatal handler that shows a
 * dialog.
 */
using Avalonia;
using ValraDor.Modules;
using System;

namespace ValraDor;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        StartupDiagnostics.Begin(args);
        StartupDiagnostics.RegisterUnhandledExceptionHandlers();
        try
        {
            StartupDiagnostics.StartupStep("Building Avalonia application.");
            // Blocks until the desktop lifetime ends.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            StartupDiagnostics.StartupStep("Avalonia desktop lifetime exited normally.");
        }
        catch (Exception exception)
        {
            StartupDiagnostics.HandleFatalException(
                "Program.Main startup",
                exception,
                showDialog: true);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
