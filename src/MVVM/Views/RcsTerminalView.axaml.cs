using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

/// <summary>Shown for <see cref="ViewModels.RcsTerminalViewModel"/> (the technician terminal over RCS).</summary>
public partial class RcsTerminalView : UserControl
{
    public RcsTerminalView()
    {
        InitializeComponent();
    }
}
