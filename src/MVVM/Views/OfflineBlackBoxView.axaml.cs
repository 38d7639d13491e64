using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class OfflineBlackBoxView : UserControl
{
    /// <summary>
    /// Code-behind for the offline black-box screen; layout comes from the matching XAML.
    /// </summary>
    public OfflineBlackBoxView()
    {
        // Must run first so named controls exist before any use.
        InitializeComponent();
    }
}
