using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views
{
    /// <summary>
    /// View only; all data comes through reflection bindings on the inherited DataContext.
    /// </summary>
    public class TankCalibrationSensorPickerView : UserControl
    {
        public TankCalibrationSensorPickerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the XAML, leaving the control empty.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
