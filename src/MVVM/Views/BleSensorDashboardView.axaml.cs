/*
 * Code-behind that builds this user control from its XAML markup.
 */
namespace ValraDor.MVVM.Views;

using Avalonia.Controls;

public partial class BleSensorDashboardView : UserControl
{
    public BleSensorDashboardView()
    {
        // Passing true makes the generated initializer load the markup.
        InitializeComponent(true);
    }

}
