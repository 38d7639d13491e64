/*
 * Avalonia user control whose constructor only loads its generated XAML layout.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class TankCalibrationMethodView : UserControl
{
    public TankCalibrationMethodView()
    {
        InitializeComponent();
    }
}
