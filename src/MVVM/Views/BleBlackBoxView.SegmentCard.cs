/*
 * Builds in code the card shown for each chart segment: a bordered four-row grid with a header, a
 * channel list, a chart and a comparison summary. Build_1 wraps Build_2 in a data template for
 * BlackBoxChartSegmentViewModel items, and Build_2 builds the card and binds it by reflection to
 * the segment that becomes its data context. The channel list takes its panel from Build_3 and its
 * item controls from Build_4. The provider handed to Build_2 is captured by those templates and
 * also resolves the Lang resource. Compare mode, zoom mode and the reset token come from the
 * enclosing UserControl's data context, not from the segment.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleBlackBoxView : UserControl
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// The deferred segment template. The deferred factory gets no service provider, so each
        /// card resolves Lang and HexBrush through the application's root provider.
        /// </summary>
        public static object Build_1(IServiceProvider? _) =>
            new FuncDataTemplate<BlackBoxChartSegmentViewModel>((_, _) =>
                (Control)Build_2(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null)));

        /// <summary>
        /// Called by the channel list's ItemsPanel template with the provider Build_2 received.
        /// </summary>
        public static object Build_3(IServiceProvider a) => XamlRootBuilder.BuildWrapPanelRoot(a);

        /// <summary>
        /// Called once per channel item by the channel list's item template.
        /// </summary>
        public static object Build_4(IServiceProvider a) => XamlRootBuilder.BuildStatusCheckBox(a);

        /// <summary>
        /// Returns a new card on each call, so every segment gets its own control tree. Its
        /// bindings take effect only once the card's DataContext is set to a segment.
        /// </summary>
        public static object Build_2(IServiceProvider a)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 18)
            };
            // The "card" class lets styles defined elsewhere apply to this border, on top of the
            // corner radius and padding set here.
            card.Classes.Add("card");

            // All four rows size to their content, so the card's height is the sum of the visible
            // rows, with the chart fixed at 420.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };
            card.Child = layout;

            // Header: title on the left, channel buttons and time span on the right
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            header.Children.Add(title);

            var headerRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            Grid.SetColumn(headerRight, 1);
            header.Children.Add(headerRight);

            var channelButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // One HasChannelSelection flag hides both the show/hide buttons and the channel list,
            // so they always appear together.
            channelButtons.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasChannelSelection"));
            headerRight.Children.Add(channelButtons);

            var showAllButton = new Button();
            // The bracketed path is an indexer lookup on the Lang resource, which is resolved once
            // through provider a when the card is built.
            showAllButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("[BleBlackBoxShowAll]")
            {
                Source = new StaticResourceExtension("Lang").ProvideValue(a)
            });
            showAllButton.Bind(Button.CommandProperty, new ReflectionBinding("ShowAllCommand"));
            channelButtons.Children.Add(showAllButton);

            var hideAllButton = new Button();
            hideAllButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("[BleBlackBoxHideAll]")
            {
                Source = new StaticResourceExtension("Lang").ProvideValue(a)
            });
            hideAllButton.Bind(Button.CommandProperty, new ReflectionBinding("HideAllCommand"));
            channelButtons.Children.Add(hideAllButton);

            var span = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            span.Bind(TextBlock.TextProperty, new ReflectionBinding("SpanText"));
            span.Classes.Add("muted");
            headerRight.Children.Add(span);

            // Channel list
            var channels = new ItemsControl();
            Grid.SetRow(channels, 1);
            channels.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Channels"));
            channels.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasChannelSelection"));
            // The template lambda runs whenever the list needs a panel and reuses the provider
            // captured from Build_2.
            channels.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_3(a));
            // The item and scope arguments are ignored; each channel control gets its channel
            // through the DataContext the ItemsControl assigns.
            channels.ItemTemplate = new FuncDataTemplate<BlackBoxChannelViewModel>((item, scope) => (Control)Build_4(a));
            layout.Children.Add(channels);

            // Chart
            var chart = new BlackBoxChart
            {
                Height = 420
            };
            Grid.SetRow(chart, 2);
            // A binding with no path passes the whole segment view model to the chart.
            chart.Bind(BlackBoxChart.SegmentProperty, new ReflectionBinding());
            // FindAncestor with AncestorType UserControl finds the nearest UserControl above the
            // chart, so the path begins with DataContext to reach that control's view model.
            chart.Bind(BlackBoxChart.CompareModeProperty, new ReflectionBinding("DataContext.CompareMode")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            chart.Bind(BlackBoxChart.ZoomRangeModeProperty, new ReflectionBinding("DataContext.ZoomRangeMode")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // A new ResetZoomToken value on the view-level model reaches every segment's chart at
            // once.
            chart.Bind(BlackBoxChart.ResetTokenProperty, new ReflectionBinding("DataContext.ResetZoomToken")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // SelectionVersion is per segment, so a channel toggle reaches only this card's chart.
            chart.Bind(BlackBoxChart.SelectionTokenProperty, new ReflectionBinding("SelectionVersion"));
            // TwoWay lets the chart write ComparisonText back to the segment, and the summary
            // below shows that same property.
            chart.Bind(BlackBoxChart.ComparisonTextProperty, new ReflectionBinding("ComparisonText")
            {
                Mode = BindingMode.TwoWay
            });
            layout.Children.Add(chart);

            // Comparison summary
            var comparison = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFD6F5FAu),
                BorderBrush = new ImmutableSolidColorBrush(0xFF9BE4F0u),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 12, 0, 0)
            };
            Grid.SetRow(comparison, 3);
            // The border's visibility depends on HasComparison, not on whether ComparisonText is
            // empty.
            comparison.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasComparison"));
            layout.Children.Add(comparison);

            var comparisonText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold
            };
            comparisonText.Bind(TextBlock.TextProperty, new ReflectionBinding("ComparisonText"));
            comparison.Child = comparisonText;

            // The same Border is the template root and is cast to Control by the factory in
            // Build_1.
            return card;
        }
    }
}
