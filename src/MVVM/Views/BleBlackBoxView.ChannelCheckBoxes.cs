/*
 * Builds Avalonia controls in code: a horizontal WrapPanel and a CheckBox whose content is a
 * colored dot beside a text label, all bound by property name to the current data context. Each
 * method is a standalone static factory, and the service provider is used only to resolve the
 * converter resource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleBlackBoxView : UserControl
{
    internal class XamlRootBuilder
    {
        public static object BuildWrapPanelRoot(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority ranks below a local value, so a local value set on this panel wins
            // over this orientation.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildStatusCheckBox(IServiceProvider serviceProvider)
        {
            var colorBinding = new ReflectionBinding("ColorHex")
            {
                Converter = (IValueConverter)new StaticResourceExtension("HexBrush").ProvideValue(serviceProvider)
            };

            var swatch = new Ellipse
            {
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.Bind(Shape.FillProperty, colorBinding);

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            content.Children.Add(swatch);
            content.Children.Add(label);

            var checkBox = new CheckBox
            {
                Margin = new Thickness(4, 4, 14, 6),
                Content = content
            };
            // IsChecked binds two-way by default, so toggling the box writes the new state back to
            // IsVisible.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsVisible"));

            return checkBox;
        }
    }
}
