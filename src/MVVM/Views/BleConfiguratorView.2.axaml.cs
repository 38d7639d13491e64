using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleConfiguratorView : UserControl
{
    public BleConfiguratorView()
    {
        InitializeComponent();
    }

    private static BleConfiguratorViewModel? Vm(object? sender) =>
        (sender as Control)?.DataContext as BleConfiguratorViewModel;

    private void DeviceCard_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Uses this, not sender: the card's DataContext is its row view model, so casting sender
        // would give null. The card's single tap has already selected the device.
        if (Vm(this) is { } vm && vm.ScanEnded && !vm.IsConnecting && vm.HasConnectSelection)
            vm.ConnectSelectedCommand.Execute(null);
    }

    private void CopyDeviceMac_Click(object? sender, RoutedEventArgs e)
    {
        // Passes the button so the view model can show its check mark. The task is discarded, so
        // the handler returns at once.
        if (Vm(this) is { } vm && sender is Button btn)
            _ = vm.CopyDeviceMacWithCheckAsync(btn, e);
    }
}
