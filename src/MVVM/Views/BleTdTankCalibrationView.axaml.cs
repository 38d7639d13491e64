/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML layout.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views
{
    public partial class BleTdTankCalibrationView : UserControl
    {
        public BleTdTankCalibrationView()
        {
            InitializeComponent();
        }
    }
}
