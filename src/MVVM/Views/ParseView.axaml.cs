/*
 * Backs an Avalonia user control whose key handler runs the ParseViewModel's parse command when
 * Enter is pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class ParseView : UserControl
{
    public ParseView()
    {
        InitializeComponent();
    }

    private void Answer_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter is ignored unless the DataContext is a ParseViewModel whose command currently
        // allows execution.
        if (e.Key == Key.Enter && DataContext is ParseViewModel vm && vm.ParseCommand.CanExecute(null))
            vm.ParseCommand.Execute(null);
    }
}
