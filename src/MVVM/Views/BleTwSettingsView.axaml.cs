/*
 * Loads the view's markup, then gives each of five selection boxes its own item template,
 * LabelTemplate1 through LabelTemplate5, in turn.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using ValraDor.MVVM.ViewModels;
using Avalonia.Threading;

namespace ValraDor.MVVM.Views
{
    public partial class BleTwSettingsView : UserControl
    {
        public BleTwSettingsView()
        {
            // This must run before the template assignments, because the named boxes are only set
            // once the markup loads.
            InitializeComponent();
            RangeBox.ItemTemplate = LabelTemplate1;
            Rs485ModeBox.ItemTemplate = LabelTemplate2;
            FiltrationTypeBox.ItemTemplate = LabelTemplate3;
            FiltrationLevelBox.ItemTemplate = LabelTemplate4;
            TdQModeBox.ItemTemplate = LabelTemplate5;
        }
    }
}
