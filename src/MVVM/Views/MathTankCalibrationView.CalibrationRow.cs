/*
 * Builds, in code, one row of the calibration table, repeated for each item that a parent
 * ItemsControl lists. Its text fields bind to the item's Index, Level and Liters. The delete
 * button reaches up to the ItemsControl's DataContext for DeleteRowCommand and passes the row's
 * item to it.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ValraDor.MVVM.Views
{
    public partial class MathTankCalibrationView : UserControl
    {
        /// <summary>
        /// Builds one row of the calibration table: point index, level, liters and a delete button.
        /// </summary>
        private Control BuildCalibrationRow()
        {
            var row = new Border();
            row.Classes.Add("calibRow");

            // Two fixed columns of 34 and 44 pixels, with two star columns sharing the rest
            // equally; at a width of 400 the level and liters cells each get (400 - 34 - 44) / 2 =
            // 161 pixels.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(34, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(44, GridUnitType.Pixel))
                }
            };
            row.Child = grid;

            var indexText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(indexText, 0);
            // The path resolves against the row's DataContext, which is its item.
            indexText.Bind(TextBlock.TextProperty, new Binding("Index"));
            indexText.Classes.Add("muted");
            grid.Children.Add(indexText);

            var levelCell = new Border();
            Grid.SetColumn(levelCell, 1);
            levelCell.Classes.Add("calibCell");
            var levelInput = new TextBox();
            levelInput.Classes.Add("cellInput");
            levelInput.Classes.Add("mono");
            // PropertyChanged writes the text back to Level on each keystroke instead of on focus
            // loss.
            levelInput.Bind(TextBox.TextProperty, new Binding("Level")
            {
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            levelCell.Child = levelInput;
            grid.Children.Add(levelCell);

            var litersCell = new Border();
            Grid.SetColumn(litersCell, 2);
            litersCell.Classes.Add("calibCell");
            // Only the liters cell carries "last", so styles can treat the final input cell apart.
            litersCell.Classes.Add("last");
            var litersInput = new TextBox();
            litersInput.Classes.Add("cellInput");
            litersInput.Classes.Add("mono");
            litersInput.Bind(TextBox.TextProperty, new Binding("Liters")
            {
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            litersCell.Child = litersInput;
            grid.Children.Add(litersCell);

            var deleteButton = new Button();
            Grid.SetColumn(deleteButton, 3);
            deleteButton.Classes.Add("iconLink");
            deleteButton.Classes.Add("rowDelete");
            // The row's DataContext is the item, so the command is looked up on the enclosing
            // ItemsControl's DataContext; outside an ItemsControl it does not resolve.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteRowCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty binding passes the row's own item, telling the command which row to remove.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());

            var trashIcon = new Image
            {
                Width = 16,
                Height = 16
            };
            if (this.TryFindResource("IconTrash", out var icon))
            {
                // If the resource is not an IImage, the cast yields null and the button shows an
                // empty 16 by 16 image.
                trashIcon.Source = icon as IImage;
            }
            deleteButton.Content = trashIcon;
            grid.Children.Add(deleteButton);

            return row;
        }
    }
}
