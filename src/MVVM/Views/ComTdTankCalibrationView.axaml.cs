using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class ComTdTankCalibrationView : UserControl
{
    /// <summary>
    /// Code-behind only; calibration logic lives outside this view.
    /// </summary>
    public ComTdTankCalibrationView()
    {
        // Loads the AXAML markup; controls are unusable before this.
        InitializeComponent();
    }
}
