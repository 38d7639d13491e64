/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views;

public partial class BleTdSettingsView : UserControl
{
    public BleTdSettingsView()
    {
        // Builds the visual tree from markup; child controls exist only afterwards.
        InitializeComponent();
    }
}
