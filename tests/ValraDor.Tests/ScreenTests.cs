/*
 * Drives the real main window headlessly through the program's navigation commands and checks
 * after each step that the expected view is visible. It then calls three converters kept in the
 * application resources. The walk visits every configurator card and tool and returns home with
 * BackCommand, then switches to technician mode and steps through the navigation items and
 * transport keys. Shown flushes pending dispatcher work and layout before it searches the visual
 * tree, so each check sees the page the last command swapped in.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.MVVM.Views;

namespace ValraDor.Tests;

/// <summary>Each screen family opens in the main window through the program's own navigation.</summary>
public sealed class ScreenTests
{
    [AvaloniaFact]
    public void Every_screen_opens_from_its_card_or_nav_item()
    {
        // Set before RootViewModel is built; the first Shown check expects ConfiguratorHomeView.
        // The value stays set after the test.
        ApplicationSettingsState.Mode = "configurator";
        var root = new RootViewModel();
        var window = new MainWindow { DataContext = root, Width = 1400, Height = 900 };
        window.Show();
        var configurator = root.Configurator;
        try
        {
            // The home cards' titles come from Lang keys bound in XAML.
            Shown<ConfiguratorHomeView>(window);
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(),
                text => text.Text == LanguageManager.GetString("ConfiguratorOfflineTools"));

            // Each transport card must open its own configurator view, and BackCommand must return
            // home before the next card is tried.
            foreach (var (transport, page) in new[] { (TransportKind.Com, typeof(ComConfiguratorView)),
                         (TransportKind.Ble, typeof(BleConfiguratorView)), (TransportKind.Rcs, typeof(RcsConfiguratorView)) })
            {
                var card = configurator.Home.Choices.Single(choice => choice.Transport == transport);
                card.Command.Execute(card);
                Shown(window, page);
                // On the BLE page, Back from telemetry lands on the BLE configurator, so the Back
                // below is still needed to reach home.
                if (transport == TransportKind.Ble)
                {
                    configurator.ShowTelemetryCommand.Execute(null);
                    Shown<BleTelemetryView>(window);
                    configurator.BackCommand.Execute(null);
                    Shown<BleConfiguratorView>(window);
                }
                configurator.BackCommand.Execute(null);
                Shown<ConfiguratorHomeView>(window);
            }

            // Tools are picked by index: 0 must open the tank calibration choice and 1 the offline
            // black box.
            configurator.Home.Tools[0].Command.Execute(null);
            var choice = (TankCalibrationWorkflowChoiceViewModel)Shown<TankCalibrationWorkflowChoiceView>(window).DataContext!;
            choice.MathematicalCommand.Execute(null);
            Shown<MathTankCalibrationView>(window);
            // OpenOfflineMath makes the workflow choice CurrentPage again, so the cast on the next
            // line depends on it.
            configurator.OpenOfflineMath();
            ((TankCalibrationWorkflowChoiceViewModel)configurator.CurrentPage).ThreeDimensionalCommand.Execute(null);
            Shown<ThreeDimensionalTankCalibrationView>(window);
            configurator.Home.Tools[1].Command.Execute(null);
            Shown<OfflineBlackBoxView>(window);
            configurator.BackCommand.Execute(null);
            Shown<ConfiguratorHomeView>(window);

            root.ShowTechnicianCommand.Execute(null);
            Assert.True(root.IsTechnician);
            var technician = root.Technician;
            technician.SelectedTransportKey = "com";
            // Zip pairs nav items with expected views by position and stops at the shorter list,
            // so only the first six items are checked, in this order.
            foreach (var (item, page) in technician.NavItems.ToList().Zip(new[] { typeof(TerminalView), typeof(TelemetryView),
                         typeof(GenerateView), typeof(ParseView), typeof(BleLogDecoderView), typeof(EcargoConfigurationView) }))
            {
                technician.SelectedNav = item;
                Shown(window, page);
            }
            // Changing the key alone switches the page for BLE, while RCS also needs the first nav
            // item to reach its terminal.
            technician.SelectedTransportKey = "ble";
            Shown<BleView>(window);
            technician.SelectedTransportKey = "rcs";
            technician.SelectedNav = technician.NavItems[0];
            Shown<RcsTerminalView>(window);
            Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text?.StartsWith("Not Found") == true);
        }
        finally
        {
            // Restores the shared transport key even when an assertion fails, so later tests start
            // from COM.
            root.Technician.SelectedTransportKey = "com";
            window.Close();
        }
    }

    [AvaloniaFact]
    public void App_converters_paint_hex_colours_show_visible_text_and_look_up_resource_keys()
    {
        var resources = Application.Current!.Resources;
        object? Convert(string key, object? value) =>
            ((IValueConverter)resources[key]!).Convert(value, typeof(object), null, CultureInfo.InvariantCulture);

        Assert.Equal(Color.Parse("#DE2A2B"), ((ISolidColorBrush)Convert("HexBrush", "#DE2A2B")!).Color);
        // Text that cannot be parsed gives a transparent brush, not an exception.
        Assert.Equal(Colors.Transparent, ((ISolidColorBrush)Convert("HexBrush", "not a colour")!).Color);
        Assert.Equal(true, Convert("VisStr", "Visible"));
        Assert.Equal(false, Convert("VisStr", "Collapsed"));
        Assert.Same(Application.Current.FindResource("AccentBrush"), Convert("ResKey", "AccentBrush"));
        Assert.Null(Convert("ResKey", "NoSuchResource"));
    }

    private static T Shown<T>(Window window) where T : Control => (T)Shown(window, typeof(T));

    private static Control Shown(Window window, Type page)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // Matches the exact runtime type, not subclasses, and only effectively visible controls;
        // First throws when nothing matches, which fails the caller.
        return window.GetVisualDescendants().OfType<Control>().First(control => control.GetType() == page && control.IsEffectivelyVisible);
    }
}
