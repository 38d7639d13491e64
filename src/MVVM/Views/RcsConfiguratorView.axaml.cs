/*
 * Code-behind for the configurator control that routes user input to the RcsConfiguratorViewModel
 * held in DataContext. Key and click handlers call the view model's command or properties. The
 * paste and copy handlers read and write the system clipboard through the window that hosts the
 * control. The host combo boxes open their drop-down on pointer release. Each handler returns
 * quietly when DataContext is not that view model or no clipboard is available.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class RcsConfiguratorView : UserControl
{
    public RcsConfiguratorView()
    {
        InitializeComponent();
    }

    private void BleMac_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter is acted on; other keys, or a different DataContext, leave the event
        // unhandled.
        if (e.Key != Key.Enter || DataContext is not RcsConfiguratorViewModel viewModel)
        {
            return;
        }

        if (viewModel.CanConnectBle)
        {
            viewModel.ConnectBleCommand.Execute(null);
            // The key is marked handled only when the command actually ran, so Enter still
            // propagates when connecting is not allowed.
            e.Handled = true;
        }
    }

    private void CopySessionId_Click(object? sender, RoutedEventArgs e)
    {
        // The task is discarded, so exceptions from the copy are not observed here.
        _ = CopyAsync((DataContext as RcsConfiguratorViewModel)?.SessionId);
    }

    private void CopyConnectionCommand_Click(object? sender, RoutedEventArgs e)
    {
        _ = CopyAsync((DataContext as RcsConfiguratorViewModel)?.ConnectionCommand);
    }

    private async void PasteWialonUrl_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RcsConfiguratorViewModel vm)
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // The clipboard text, possibly null, is passed as-is for the view model to accept or
        // reject.
        vm.AcceptPastedWialonUrl(await clipboard.TryGetTextAsync());
    }

    private async void PasteAxentaUrl_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RcsConfiguratorViewModel vm)
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // Null clipboard text becomes an empty host rather than null.
        vm.AxentaHost = await clipboard.TryGetTextAsync() ?? string.Empty;
    }

    private static void AxentaHost_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not ComboBox comboBox || !comboBox.IsEnabled)
        {
            return;
        }

        // Posting defers opening the drop-down until the current pointer event has been processed.
        Dispatcher.UIThread.Post(() => comboBox.IsDropDownOpen = true);
    }

    private static void WialonHost_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not ComboBox comboBox || !comboBox.IsEnabled)
        {
            return;
        }

        Dispatcher.UIThread.Post(() => comboBox.IsDropDownOpen = true);
    }

    private async Task CopyAsync(string? text)
    {
        // Null, empty or whitespace-only text leaves the clipboard unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
