/*
 * Avalonia user control whose code-behind only builds its markup-defined layout when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace ValraDor.MVVM.Views;

public partial class ComTdSettingsView : UserControl
{
    public ComTdSettingsView()
    {
        // Named child controls from the markup exist only after this call returns.
        InitializeComponent();
    }
}
