using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class MathTankCalibrationView : UserControl
{
    public MathTankCalibrationView()
    {
        // Builds the visual tree from the matching XAML; controls are unavailable before this
        // call.
        InitializeComponent();
    }

    /// <summary>
    /// AvaloniaXamlLoader populates this instance from its compiled XAML markup.
    /// </summary>
    void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
