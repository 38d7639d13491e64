/*
 * Holds a shared items-panel template for the telemetry view that builds TelemetryGridPanel
 * instances on demand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace ValraDor.MVVM.Views;

public partial class BleTelemetryView : UserControl
{
    /// <summary>
    /// FuncTemplate runs the lambda on each build, so every items control gets its own new panel.
    /// </summary>
    private static readonly ITemplate<Panel> TelemetryItemsPanel = new FuncTemplate<Panel>(() => new TelemetryGridPanel());
}
