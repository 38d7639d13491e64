/*
 * Code-behind for an Avalonia user control whose constructor just builds its markup-defined
 * layout.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class TankCalibrationWorkflowChoiceView : UserControl
{
    public TankCalibrationWorkflowChoiceView()
    {
        // Builds the control tree from the matching .axaml file.
        InitializeComponent();
    }
}
