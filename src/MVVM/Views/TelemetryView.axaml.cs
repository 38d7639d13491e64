using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace ValraDor.MVVM.Views;

public partial class TelemetryView : UserControl
{
    /// <summary>
    /// Layout and bindings live in TelemetryView.axaml; DataContext is TelemetryViewModel.
    /// </summary>
    public TelemetryView()
    {
        // Loads the XAML; named controls are null before this runs.
        InitializeComponent();
    }
}
