/*
 * Avalonia user control whose code-behind only builds its XAML-declared layout on construction.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleDuSettingsView : UserControl
{
    public BleDuSettingsView()
    {
        InitializeComponent();
    }
}
