using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

/// <summary>The DU password pane: change or remove the device password (BleDuPasswordViewModel).</summary>
public partial class BleDuPasswordView : UserControl
{
    public BleDuPasswordView()
        => InitializeComponent();
}
