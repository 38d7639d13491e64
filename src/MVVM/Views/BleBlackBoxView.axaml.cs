using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class BleBlackBoxView : UserControl
{
    /// <summary>
    /// There is no markup: BuildLayout builds the whole view when it is constructed.
    /// </summary>
    public BleBlackBoxView()
    { BuildLayout(); }
}
