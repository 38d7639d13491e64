/*
 * Avalonia user control code-behind whose constructor only loads the layout from its paired XAML
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views;

public partial class BleTdAdvancedThermalCompensationView : UserControl
{
    public BleTdAdvancedThermalCompensationView()
    {
        InitializeComponent();
    }
}
