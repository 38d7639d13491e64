using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class MathTankCalibrationView : UserControl
{
    public MathTankCalibrationView()
    {
        // Builds the visual tree in code; controls are unavailable before this call.
        InitializeComponent();
    }

    /// <summary>
    /// Row template of the results table; the row itself is built by BuildCalibrationRow.
    /// </summary>
    private Control BuildTableRow() => BuildCalibrationRow();
}
