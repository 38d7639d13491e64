/*
 * Builds the row templates for the view's item lists: each FuncDataTemplate creates a fresh Grid
 * per item. Inside that Grid, the text boxes and the remove button bind to the item's own
 * properties, while placeholders and tooltips bind to the "Strings" resource. Each row builder
 * looks that resource up once and passes it to the shared helpers as the binding source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views
{
    public partial class EcargoConfigurationView : UserControl
    {
        /// <summary>
        /// Returns a new instance on every call, so callers never share one object.
        /// </summary>
        private static EcargoStrings CreateStrings()
        {
            return new EcargoStrings();
        }

        private IDataTemplate CreateBlockTemplate()
        {
            // The template ignores both the data item and its argument, so the row's value
            // bindings rely on the DataContext it inherits from the item.
            return new FuncDataTemplate<EditableBlock>((_, _) => BuildBlockRow());
        }

        private IDataTemplate CreateTarTemplate()
        {
            return new FuncDataTemplate<EditableTar>((_, _) => BuildTarRow());
        }

        private IDataTemplate CreateAxleTemplate()
        {
            return new FuncDataTemplate<EditableAxle>((_, _) => BuildAxleRow());
        }

        private Control BuildBlockRow()
        {
            // FindResource searches upward from this view through its resource scopes. The result
            // is the Source for placeholder and tooltip bindings only.
            object strings = this.FindResource("Strings");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,2*,Auto,Auto"),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 2, 0, 2)
            };

            grid.Children.Add(CreateRowTextBox(0, "[EcargoSensorName]", "Name", strings));
            grid.Children.Add(CreateRowTextBox(1, "[EcargoMacAddress]", "Mac", strings));

            var indexBox = CreateRowTextBox(2, "[EcargoSensorIndex]", "Index", strings);
            // The fixed width keeps the Auto index column narrow whatever text it holds.
            indexBox.Width = 64;
            grid.Children.Add(indexBox);

            grid.Children.Add(CreateRemoveButton(3, "[EcargoRemoveSensor]", strings));

            return grid;
        }

        private Control BuildTarRow()
        {
            object strings = this.FindResource("Strings");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 2, 0, 2)
            };

            grid.Children.Add(CreateRowTextBox(0, "[EcargoPressure]", "Pressure", strings));
            grid.Children.Add(CreateRowTextBox(1, "[EcargoMass]", "Mass", strings));
            grid.Children.Add(CreateRemoveButton(2, "[EcargoRemoveCalibration]", strings));

            return grid;
        }

        private static TextBox CreateRowTextBox(int column, string placeholderKey, string valuePath, object strings)
        {
            var textBox = new TextBox();
            Grid.SetColumn(textBox, column);
            // The key is a bracketed indexer path, so the binding reads the text through the
            // strings object's indexer rather than through a named property.
            textBox.Bind(TextBox.PlaceholderTextProperty, new ReflectionBinding(placeholderKey) { Source = strings });
            // With no Source, the path resolves against the row's DataContext, which is the item.
            // Text binds two-way by default, so edits write back to the item.
            textBox.Bind(TextBox.TextProperty, new ReflectionBinding(valuePath));
            return textBox;
        }

        private static Button CreateRemoveButton(int column, string toolTipKey, object strings)
        {
            var button = new Button();
            Grid.SetColumn(button, column);
            button.Content = "×";
            button.Bind(ToolTip.TipProperty, new ReflectionBinding(toolTipKey) { Source = strings });
            // RemoveCommand is resolved on each row's own item, so every button acts on its own
            // row.
            button.Bind(Button.CommandProperty, new ReflectionBinding("RemoveCommand"));
            return button;
        }
    }
}
