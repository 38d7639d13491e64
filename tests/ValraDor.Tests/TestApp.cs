using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ValraDor.Tests.TestApp))]
// The program keeps one serial port, one BLE radio and one settings state per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValraDor.Tests;

/// <summary>
/// Runs the program's own App (its resources, styles and templates) on the headless platform.
/// Settings and logs go to a private home folder so tests never touch the user's Documents.
/// </summary>
public static class TestApp
{
    public static readonly string Home = Directory.CreateTempSubdirectory("valrador-tests").FullName;

    [ModuleInitializer]
    internal static void UsePrivateHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
