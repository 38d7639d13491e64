using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class OfflineBlackBoxView : UserControl
{
    /// <summary>
    /// Code-behind for the offline black-box screen; layout comes from the matching XAML.
    /// </summary>
    public OfflineBlackBoxView()
    {
        // Must run first so named controls exist before any use.
        InitializeComponent();
        // The markup's segment template is a placeholder; the card is built in code.
        Resources["OfflineBlackBoxSegmentTemplate"] =
            new FuncDataTemplate<BlackBoxChartSegmentViewModel>((_, _) => BuildSegmentCard());
    }

    /// <summary>Channel chips and sensor cards wrap like the BLE black box chips.</summary>
    private static Panel BuildChannelsPanel() => (Panel)BleBlackBoxView.XamlRootBuilder.BuildWrapPanelRoot(null!);

    private static Panel BuildSensorsPanel() => BuildChannelsPanel();

    /// <summary>The channel chip: check box, colour dot through HexBrush, and label.</summary>
    private static Control BuildChannelTemplate() =>
        (Control)BleBlackBoxView.XamlRootBuilder.BuildStatusCheckBox(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null));

    private Control BuildSensorTemplate() => BuildWialonSensorCard();

    private static Control BuildCalculationTableRow() => BuildPointRow();

    private static Control BuildCalculatedPairRow() => BuildCalculatedRow();
}
