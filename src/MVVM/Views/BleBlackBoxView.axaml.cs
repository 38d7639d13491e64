using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class BleBlackBoxView : UserControl
{
    /// <summary>
    /// Passing true loads the markup layout when the view is constructed.
    /// </summary>
    public BleBlackBoxView()
    { InitializeComponent(true); }
}
