using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using ValraDor.Modules;

[assembly: AvaloniaTestApplication(typeof(ValraDor.Tests.TestApp))]
// The program keeps one serial port, one BLE radio and one settings state per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValraDor.Tests;

/// <summary>
/// Runs the program's own App (its resources, styles and templates) on the headless platform.
/// Settings and logs go to a private home folder so tests never touch the user's Documents, and every
/// host setting starts on this machine, so no test reaches an outside server or saves one in the settings.
/// </summary>
public static class TestApp
{
    public static readonly string Home = Directory.CreateTempSubdirectory("valrador-tests").FullName;

    [ModuleInitializer]
    internal static void UsePrivateHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        // A port nothing listens on; tests that need a server start a stand-in and set its address.
        // The BLE radio too: a scan started before the tests' radio runs would otherwise stay on
        // whatever listens on the stand-in's default port.
        var port = ComConfiguratorTests.FreePort();
        var local = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("VALRADOR_BLE_STANDIN", $"127.0.0.1:{port}");
        GlobalData.RcsHost = GlobalData.IpHost = "127.0.0.1";
        GlobalData.RcsPort = port;
        GlobalData.AxentaHost = GlobalData.WialonHost = local;
        GlobalData.UpdateBaseUrl = local + "updates/";
        GlobalData.TdFirmwareBaseUrl = local + "firmware/TD/";
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
