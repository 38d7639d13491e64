/*
 * Finds the configurator view model through the data context of the control passed in as sender.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleConfiguratorView : UserControl
{
    /// <summary>
    /// Returns null when sender is not a Control, or when its DataContext is null or of a different
    /// type.
    /// </summary>
    private static BleConfiguratorViewModel? Vm(object? sender) =>
        (sender as Control)?.DataContext as BleConfiguratorViewModel;
}
