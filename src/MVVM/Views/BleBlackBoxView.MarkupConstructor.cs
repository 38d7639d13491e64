/*
 * Constructs the view control and fills it from its associated XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views;

public partial class BleBlackBoxView : UserControl
{
    public BleBlackBoxView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
