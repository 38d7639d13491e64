/*
 * Avalonia user control with no state or logic here; its layout is defined in paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;

namespace ValraDor.MVVM.Views
{
    public partial class ComTdDiagnosticsView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads that markup; without this call the control shows nothing.
        /// </summary>
        public ComTdDiagnosticsView() => InitializeComponent();
    }
}
