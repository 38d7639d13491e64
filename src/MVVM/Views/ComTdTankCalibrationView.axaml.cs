/*
 * Avalonia user control whose constructor populates itself through the XAML runtime, with three
 * static item builders that each just forward to another builder.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class ComTdTankCalibrationView : UserControl
{
    public ComTdTankCalibrationView()
    {
        // Builds the view in code (there is no AXAML).
        InitializeComponent();
    }

    /// <summary>
    /// Creates a root service provider with no parent provider and passes it with this control as
    /// the root to fill.
    /// </summary>
    private void InitializeComponent() =>
        InitializeComponent(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), this);

    private static Control BuildSessionItem() => BuildDisplayNameText();
    private static Control BuildTableRowItem() => BuildCalibrationRow();
    private static Control BuildSensorItem() => BuildSensorTile();
}
