/*
 * Avalonia user control whose content is built from its paired XAML markup.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class ComTdTankTableView : UserControl
{
    public ComTdTankTableView()
    {
        // Builds the markup-defined controls; they must exist before anything uses them.
        InitializeComponent();
    }
}
