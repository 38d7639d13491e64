using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Code-behind for the sensor settings screen; all behaviour comes through bindings in the XAML.
/// </summary>
public class ComTdSettingsView : UserControl
{
    public ComTdSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML, leaving the control without its content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
