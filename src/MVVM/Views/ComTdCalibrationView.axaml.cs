/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class ComTdCalibrationView : UserControl
{
    public ComTdCalibrationView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
