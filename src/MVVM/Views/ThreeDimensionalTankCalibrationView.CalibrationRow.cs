/*
 * Builds, in code rather than markup, the visual for one calibration table row as a four-column
 * grid. The index and two numeric cells bind by reflection to the row item's Index, Level and
 * Liters members. Both inputs come from one shared helper, so they get the same styling and
 * binding. The delete button looks up its command on the enclosing ItemsControl's data context and
 * passes the row item itself as the parameter.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

public partial class ThreeDimensionalTankCalibrationView : UserControl
{
    /// <summary>
    /// Builds one calibration table row: index, level input, liters input and a delete button
    /// bound to the owning list's delete command.
    /// </summary>
    internal Control BuildCalibrationRow()
    {
        var row = new Border();
        row.Classes.Add("calibRow");

        // The index column is a fixed 34 px and the button column a fixed 44 px, and the two input
        // columns split the remaining width evenly.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*,*,44") };
        row.Child = grid;

        var index = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        index.Bind(TextBlock.TextProperty, new ReflectionBinding("Index"));
        index.Classes.Add("muted");
        grid.Children.Add(index);

        grid.Children.Add(CreateInputCell("Level", 1, false));
        grid.Children.Add(CreateInputCell("Liters", 2, true));

        var deleteButton = new Button();
        Grid.SetColumn(deleteButton, 3);
        deleteButton.Classes.Add("iconLink");
        deleteButton.Classes.Add("rowDelete");
        // The row's own data context is the row item, so the command is resolved on the
        // DataContext of the nearest ItemsControl ancestor; a row not hosted inside an
        // ItemsControl gets no command.
        deleteButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.DeleteRowCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A binding with no path yields the row's DataContext, so the row item itself becomes the
        // command parameter.
        deleteButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());

        var trashIcon = new Image { Width = 16, Height = 16 };
        // If the resource is not found or is not an IImage, the button keeps an empty 16x16 image.
        if (this.TryFindResource("IconTrash", out object? icon))
        {
            trashIcon.Source = icon as IImage;
        }
        deleteButton.Content = trashIcon;
        grid.Children.Add(deleteButton);

        return row;
    }

    private static Border CreateInputCell(string path, int column, bool isLast)
    {
        var cell = new Border();
        Grid.SetColumn(cell, column);
        cell.Classes.Add("calibCell");
        // Only the Liters cell in column 2 gets the extra "last" class, so styles can treat the
        // right-most input differently.
        if (isLast) cell.Classes.Add("last");

        var input = new TextBox();
        input.Classes.Add("cellInput");
        input.Classes.Add("mono");
        // The PropertyChanged trigger pushes each keystroke to the source instead of waiting for
        // the box to lose focus.
        input.Bind(TextBox.TextProperty, new ReflectionBinding(path)
        {
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        cell.Child = input;

        return cell;
    }
}
