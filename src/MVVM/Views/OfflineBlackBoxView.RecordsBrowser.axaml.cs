/*
 * Avalonia user control code-behind; its constructor loads the control's XAML-defined layout.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class OfflineBlackBoxView : UserControl
{
    public OfflineBlackBoxView()
    {
        InitializeComponent();
    }
}
