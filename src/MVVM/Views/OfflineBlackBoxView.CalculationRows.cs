/*
 * Builds item rows in code rather than XAML. Each of the two static data templates creates a new
 * Grid every time it is applied: one with three equal-width columns, one with two. Each column
 * holds a TextBlock bound by property name. The template lambdas ignore their arguments, so every
 * item gets the same layout, and the values come from whatever object becomes the row's
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace ValraDor.MVVM.Views
{
    public partial class OfflineBlackBoxView : UserControl
    {
        private static readonly IDataTemplate PointRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildPointRow());

        private static readonly IDataTemplate CalculatedRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildCalculatedRow());

        private static Grid BuildPointRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                Margin = new Thickness(4, 2, 4, 2)
            };
            grid.Children.Add(CreateCell("X", 0));
            grid.Children.Add(CreateCell("A", 1));
            grid.Children.Add(CreateCell("B", 2));
            return grid;
        }

        private static Grid BuildCalculatedRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                Margin = new Thickness(4, 2, 4, 2)
            };
            grid.Children.Add(CreateCell("CalculatedXText", 0));
            grid.Children.Add(CreateCell("CalculatedYText", 1));
            return grid;
        }

        private static TextBlock CreateCell(string path, int column)
        {
            var textBlock = new TextBlock();
            Grid.SetColumn(textBlock, column);
            // The Binding has only a path and no Source, so it resolves against the DataContext
            // the TextBlock inherits from the row.
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            return textBlock;
        }
    }
}
