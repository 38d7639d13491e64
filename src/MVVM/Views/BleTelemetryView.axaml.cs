using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Code-behind for BleTelemetryView.axaml.
/// </summary>
public partial class BleTelemetryView : UserControl
{
    public BleTelemetryView()
    {
        // Loads the layout from the markup; named controls are unavailable before this.
        InitializeComponent();
    }
}
