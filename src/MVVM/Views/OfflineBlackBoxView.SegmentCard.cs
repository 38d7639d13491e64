/*
 * Builds the card for one segment in code: a header with the title, show/hide-all buttons and span
 * text, a channel list, a 420-pixel chart, a comparison box, and a Wialon analysis panel. Bindings
 * with no Source or RelativeSource resolve against the card's own DataContext, which is the
 * segment. Bindings that use FindView read "DataContext.X" from the nearest UserControl ancestor,
 * so view-wide settings reach every card. Localized labels come from the "Lang" resource through
 * indexer paths. The chart and the comparison box share the segment's ComparisonText.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views
{
    public partial class OfflineBlackBoxView : UserControl
    {
        private Control BuildSegmentCard()
        {
            // Looked up once per card and used as the Source of every "[Key]" indexer binding
            // below, so labels read from this object rather than from the DataContext.
            object lang = this.FindResource("Lang");

            // Each call creates a new RelativeSource. FindAncestor with AncestorType UserControl
            // resolves to the nearest UserControl above the card, so paths using it must begin
            // with "DataContext." to reach that control's data rather than the control itself.
            RelativeSource FindView() => new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            };

            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 18)
            };
            card.Classes.Add("card");

            // Row 0 is the header, 1 the channels, 2 the chart at a fixed 420 pixels, 3 the
            // comparison box and 4 the analysis panel. The Auto rows collapse when their content
            // is hidden.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,420,Auto,Auto")
            };
            card.Child = layout;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold
            };
            // With no source given, this resolves against the card's DataContext, the segment.
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            header.Children.Add(title);

            var headerActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            Grid.SetColumn(headerActions, 1);
            header.Children.Add(headerActions);

            var selectionButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // This is the same HasChannelSelection flag that drives the channel list's visibility,
            // so the buttons and the list appear and disappear together.
            selectionButtons.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasChannelSelection"));
            headerActions.Children.Add(selectionButtons);

            var showAllButton = new Button();
            showAllButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("[BleBlackBoxShowAll]") { Source = lang });
            showAllButton.Bind(Button.CommandProperty, new ReflectionBinding("ShowAllCommand"));
            selectionButtons.Children.Add(showAllButton);

            var hideAllButton = new Button();
            hideAllButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("[BleBlackBoxHideAll]") { Source = lang });
            hideAllButton.Bind(Button.CommandProperty, new ReflectionBinding("HideAllCommand"));
            selectionButtons.Children.Add(hideAllButton);

            var spanText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            spanText.Bind(TextBlock.TextProperty, new ReflectionBinding("SpanText"));
            spanText.Classes.Add("muted");
            headerActions.Children.Add(spanText);

            // Both templates ignore their arguments. Each generated item gets its item as
            // DataContext, so bindings inside BuildChannelTemplate resolve against a
            // BlackBoxChannelViewModel.
            var channels = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildChannelsPanel),
                ItemTemplate = new FuncDataTemplate<BlackBoxChannelViewModel>((_, _) => BuildChannelTemplate())
            };
            Grid.SetRow(channels, 1);
            channels.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Channels"));
            channels.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasChannelSelection"));
            layout.Children.Add(channels);

            var chart = new BlackBoxChart();
            Grid.SetRow(chart, 2);
            // An empty path hands the whole card DataContext, the segment, to the chart.
            chart.Bind(BlackBoxChart.SegmentProperty, new ReflectionBinding());
            // CompareMode, ZoomRangeMode, ResetZoomToken, WialonEvents and the fill and drain
            // flags come from the view's data, so changing one of them updates the chart in every
            // card at once.
            chart.Bind(BlackBoxChart.CompareModeProperty, new ReflectionBinding("DataContext.CompareMode") { RelativeSource = FindView() });
            chart.Bind(BlackBoxChart.ZoomRangeModeProperty, new ReflectionBinding("DataContext.ZoomRangeMode") { RelativeSource = FindView() });
            chart.Bind(BlackBoxChart.ResetTokenProperty, new ReflectionBinding("DataContext.ResetZoomToken") { RelativeSource = FindView() });
            // Unlike ResetToken, this token comes from the segment itself, so only this card's
            // chart sees a change in SelectionVersion.
            chart.Bind(BlackBoxChart.SelectionTokenProperty, new ReflectionBinding("SelectionVersion"));
            chart.Bind(BlackBoxChart.EventsProperty, new ReflectionBinding("DataContext.WialonEvents") { RelativeSource = FindView() });
            chart.Bind(BlackBoxChart.ShowFillingsProperty, new ReflectionBinding("DataContext.ShowFillings") { RelativeSource = FindView() });
            chart.Bind(BlackBoxChart.ShowDrainsProperty, new ReflectionBinding("DataContext.ShowDrains") { RelativeSource = FindView() });
            // TwoWay lets the chart write ComparisonText back to the segment. The TextBlock at the
            // comparison box reads the same property, so text the chart produces appears there.
            // The box's visibility is governed separately by HasComparison.
            chart.Bind(BlackBoxChart.ComparisonTextProperty, new ReflectionBinding("ComparisonText") { Mode = BindingMode.TwoWay });
            layout.Children.Add(chart);

            // The colours are fixed literal brushes, not theme resources, so they stay the same
            // whatever theme is active.
            var comparisonBox = new Border
            {
                Background = new ImmutableSolidColorBrush(4292277754u),
                BorderBrush = new ImmutableSolidColorBrush(4288406768u),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 12, 0, 0)
            };
            Grid.SetRow(comparisonBox, 3);
            comparisonBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasComparison"));
            layout.Children.Add(comparisonBox);

            var comparisonText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold
            };
            comparisonText.Bind(TextBlock.TextProperty, new ReflectionBinding("ComparisonText"));
            comparisonBox.Child = comparisonText;

            var analysisPanel = new StackPanel
            {
                Margin = new Thickness(0, 16, 0, 0),
                Spacing = 12
            };
            Grid.SetRow(analysisPanel, 4);
            // The whole analysis section, including the toggles and sensor list, exists in every
            // card but is shown only while the view's IsWialonAnalysis is true.
            analysisPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("DataContext.IsWialonAnalysis") { RelativeSource = FindView() });
            layout.Children.Add(analysisPanel);

            var eventToggles = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14
            };
            analysisPanel.Children.Add(eventToggles);

            var showFillings = new CheckBox();
            showFillings.Bind(ContentControl.ContentProperty, new ReflectionBinding("[WialonAnalysisShowFillings]") { Source = lang });
            // In Avalonia, IsChecked binds TwoWay by default. Ticking this box writes ShowFillings
            // on the view's data, which the chart binding above reads, so every card's chart
            // reacts.
            showFillings.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("DataContext.ShowFillings") { RelativeSource = FindView() });
            eventToggles.Children.Add(showFillings);

            var showDrains = new CheckBox();
            showDrains.Bind(ContentControl.ContentProperty, new ReflectionBinding("[WialonAnalysisShowDrains]") { Source = lang });
            // This mirrors the fillings toggle for ShowDrains.
            showDrains.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("DataContext.ShowDrains") { RelativeSource = FindView() });
            eventToggles.Children.Add(showDrains);

            var sensorHeader = new StackPanel
            {
                Spacing = 3
            };
            analysisPanel.Children.Add(sensorHeader);

            var sensorTitle = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold
            };
            sensorTitle.Bind(TextBlock.TextProperty, new ReflectionBinding("[WialonAnalysisSensorSettings]") { Source = lang });
            sensorHeader.Children.Add(sensorTitle);

            // The source is the view-level WialonSensors, so every card lists the same sensor
            // collection. The template is typed as object because the items are not constrained
            // here.
            var sensors = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildSensorsPanel),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSensorTemplate())
            };
            sensors.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("DataContext.WialonSensors") { RelativeSource = FindView() });
            analysisPanel.Children.Add(sensors);

            // Only the root Border is returned. Its bindings take effect once it has a DataContext
            // and sits under a UserControl in the visual tree.
            return card;
        }
    }
}
