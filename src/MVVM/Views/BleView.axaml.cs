/*
 * Code-behind for a view that loads its markup and lets the Enter key run the view model's send
 * command.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleView : UserControl
{
    public BleView()
    {
        InitializeComponent();
    }

    private void Command_KeyDown(object? sender, KeyEventArgs e)
    {
        // Any other key, or a non-BleViewModel DataContext, does nothing, and CanExecute is
        // checked so Enter cannot run a disabled command.
        if (e.Key == Key.Enter &&
            DataContext is BleViewModel vm &&
            vm.SendCommand.CanExecute(null))
        {
            vm.SendCommand.Execute(null);
        }
    }
}
