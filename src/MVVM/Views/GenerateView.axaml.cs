/*
 * Avalonia user control whose code-behind only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views
{
    public partial class GenerateView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the controls declared in the paired AXAML file.
        /// </summary>
        public GenerateView() => InitializeComponent();
    }
}
