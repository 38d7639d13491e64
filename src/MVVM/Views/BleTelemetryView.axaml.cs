using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Code-behind for BleTelemetryView.axaml.
/// </summary>
public partial class BleTelemetryView : UserControl
{
    public BleTelemetryView()
    {
        // The markup holds the driver-data card template; the page itself is built in code.
        InitializeComponent(loadXaml: true);
        InitializeComponent();
        // Axle rows of the driver-data card.
        DataTemplates.Add(new FuncDataTemplate<EcbAxleWeightRow>((_, _) => (Control)ViewFactory.BuildView(null!)));
    }

    private Panel? BuildCardsPanel() => TelemetryItemsPanel.Build();

    private Control BuildEcbDriverDataCard() => ((IDataTemplate)Resources["EcbDriverDataCard"]!).Build(null)!;

    private Control BuildSensorCard() => (Control)TelemetryCardTemplate.Build(null!);

    private Control BuildPickerDeviceItem() => BuildDeviceCard();
}
