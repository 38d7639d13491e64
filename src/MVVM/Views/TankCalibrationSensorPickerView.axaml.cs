/*
 * Avalonia user control code-behind whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views
{
    public partial class TankCalibrationSensorPickerView : UserControl
    {
        public TankCalibrationSensorPickerView()
        {
            InitializeComponent();
        }
    }
}
