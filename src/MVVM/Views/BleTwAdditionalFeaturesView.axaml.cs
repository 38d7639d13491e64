/*
 * Avalonia user control code-behind whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class BleTwAdditionalFeaturesView : UserControl
{
    public BleTwAdditionalFeaturesView()
    {
        // Builds the controls declared in the matching XAML file.
        InitializeComponent();
    }
}
