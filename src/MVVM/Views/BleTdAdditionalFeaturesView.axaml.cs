  /*
   * Avalonia user control whose code-behind only loads the layout declared in its XAML markup.
   */
  using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class BleTdAdditionalFeaturesView : UserControl
{
    public BleTdAdditionalFeaturesView() => InitializeComponent();
}
