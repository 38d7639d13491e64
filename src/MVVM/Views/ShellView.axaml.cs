/*
 * Avalonia user control that passes pointer presses on its top bar, with itself and the event, to
 * WindowDrag.TryBeginDrag.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ValraDor.MVVM.Views;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();
    }

    private void TopBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        WindowDrag.TryBeginDrag(this, e);
    }
}
