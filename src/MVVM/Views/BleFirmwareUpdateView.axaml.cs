/*
 * Code-behind for a firmware update view that, once loaded, asks its view model to run its
 * unlock-on-open step.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleFirmwareUpdateView : UserControl
{
    public BleFirmwareUpdateView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Skipped silently when DataContext is unset or of another type at load time.
        if (DataContext is BleFirmwareUpdateViewModel vm)
            await vm.EnsureUnlockedOnOpenAsync();
    }
}
