using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class BleTelemetryView : UserControl
{
}
