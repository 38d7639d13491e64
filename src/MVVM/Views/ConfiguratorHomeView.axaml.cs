using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class ConfiguratorHomeView : UserControl
{
    /// <summary>
    /// Initializes the ConfiguratorHomeView component and its child controls.
    /// </summary>
    public ConfiguratorHomeView()
    {
        // Loads the paired AXAML markup; without this call the view stays empty.
        InitializeComponent();
    }
}
