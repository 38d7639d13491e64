/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class BleTdTankTableView : UserControl
{
    public BleTdTankTableView()
    {
        // Without this call the control shows none of its XAML content.
        InitializeComponent();
    }
}
