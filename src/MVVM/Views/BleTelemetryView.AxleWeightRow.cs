/*
 * Builds, in code, a two-column grid row whose label and value texts are bound by property name to
 * Label and Value on the data context it inherits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ValraDor.MVVM.Views;

public partial class BleTelemetryView : UserControl
{
    /// <summary>Builds one telemetry line: a divider above a label and its value.</summary>
    private partial class ViewFactory
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            // The star column gives the label all leftover width, while the auto column fits the
            // value text and pushes it to the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto)
                },
                Margin = new Thickness(0, 12, 0, 0)
            };

            var divider = new Border
            {
                Height = 1,
                Background = new ImmutableSolidColorBrush(0xFFB4B7BA),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Spanning both columns makes the one-pixel divider run the full row width instead of
            // only the label column.
            Grid.SetColumnSpan(divider, 2);
            grid.Children.Add(divider);

            var label = new TextBlock
            {
                Margin = new Thickness(0, 12, 0, 0),
                Classes = { "muted" }
            };
            // ReflectionBinding finds Label by name at runtime, so renaming that property breaks
            // the binding without a compile error.
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            grid.Children.Add(label);

            var value = new TextBlock
            {
                Margin = new Thickness(0, 12, 16, 0),
                FontWeight = FontWeight.Bold,
                FontSize = 16
            };
            // The value goes in the auto column, and its 16-pixel right margin keeps it off the
            // row's edge.
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            grid.Children.Add(value);

            return grid;
        }
    }
}
