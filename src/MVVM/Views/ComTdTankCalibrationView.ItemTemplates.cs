/*
 * Builds, in code, the controls that each display one bound item: a name label, an editable
 * calibration row and a clickable sensor tile. Every builder returns a new control tree whose
 * values come from reflection bindings resolved by property name against the item that becomes its
 * data context. The row and the tile bind their command to the DataContext of the nearest
 * enclosing ItemsControl and pass the item itself as the command parameter, so the parent's view
 * model acts on the chosen item. Appearance is left to style classes such as calibRow, calibCell
 * and tile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ValraDor.MVVM.Views;

public partial class ComTdTankCalibrationView : UserControl
{
    /// <summary>
    /// Returns a vertically centred label whose text follows the item's DisplayName.
    /// </summary>
    private static Control BuildDisplayNameText()
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        return text;
    }

    /// <summary>
    /// Builds one table row whose inputs edit the bound item's Level and Liters values.
    /// </summary>
    private static Control BuildCalibrationRow()
    {
        var row = new Border();
        row.Classes.Add("calibRow");
        // The "current" class is present only while IsCurrent is true, so styles can highlight
        // that row.
        row.BindClass("current", new ReflectionBinding("IsCurrent"), null);

        var grid = new Grid();
        var columns = new ColumnDefinitions();
        // There are four columns: 30 px for the index, two equal star columns for level and
        // liters, and 44 px for the delete button. At a 374 px width, each star column gets (374 -
        // 74) / 2 = 150 px.
        columns.Add(new ColumnDefinition(new GridLength(30D, GridUnitType.Pixel)));
        columns.Add(new ColumnDefinition(new GridLength(1D, GridUnitType.Star)));
        columns.Add(new ColumnDefinition(new GridLength(1D, GridUnitType.Star)));
        columns.Add(new ColumnDefinition(new GridLength(44D, GridUnitType.Pixel)));
        grid.ColumnDefinitions = columns;
        row.Child = grid;

        var index = new TextBlock
        {
            FontSize = 12D,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(index, 0);
        index.Bind(TextBlock.TextProperty, new ReflectionBinding("Index"));
        index.Classes.Add("muted");
        grid.Children.Add(index);

        var levelCell = new Border();
        Grid.SetColumn(levelCell, 1);
        levelCell.Classes.Add("calibCell");
        var levelInput = new TextBox();
        levelInput.Classes.Add("cellInput");
        levelInput.Classes.Add("mono");
        // With the PropertyChanged trigger, each keystroke is written to Level at once instead of
        // when focus leaves the box.
        levelInput.Bind(TextBox.TextProperty, new ReflectionBinding("Level")
        {
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        levelCell.Child = levelInput;
        grid.Children.Add(levelCell);

        var litersCell = new Border();
        Grid.SetColumn(litersCell, 2);
        litersCell.Classes.Add("calibCell");
        // The "last" class sets the final data cell apart from the level cell, so styles can treat
        // it differently.
        litersCell.Classes.Add("last");
        var litersInput = new TextBox();
        litersInput.Classes.Add("cellInput");
        litersInput.Classes.Add("mono");
        litersInput.Bind(TextBox.TextProperty, new ReflectionBinding("Liters")
        {
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        litersCell.Child = litersInput;
        grid.Children.Add(litersCell);

        var deleteButton = new Button
        {
            Width = 28D,
            Height = 28D,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(deleteButton, 3);
        deleteButton.Classes.Add("iconLink");
        deleteButton.Classes.Add("rowDelete");
        // The row's own data context is the item, so the command is taken from the nearest
        // ItemsControl ancestor's DataContext through its ActiveSession.
        deleteButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.ActiveSession.DeleteRowCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A binding with no path yields the data context itself, so the command receives this
        // row's item.
        deleteButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());

        var trashIcon = new Image
        {
            Width = 16D,
            Height = 16D
        };
        // Following the resource as an observable updates the icon whenever the IconTrash resource
        // changes.
        trashIcon.Bind(Image.SourceProperty, trashIcon.GetResourceObservable("IconTrash"));
        deleteButton.Content = trashIcon;
        grid.Children.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// The whole tile is a button, and clicking it anywhere runs the connect command for this
    /// sensor item.
    /// </summary>
    private static Control BuildSensorTile()
    {
        var tile = new Button
        {
            Margin = new Thickness(0D, 0D, 0D, 8D),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        tile.Classes.Add("tile");
        // As with the row's delete button, the command is found on the ItemsControl ancestor's
        // DataContext, not on the item.
        tile.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.ConnectPickedSensorCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        tile.Bind(Button.CommandParameterProperty, new ReflectionBinding());

        var grid = new Grid();
        var columns = new ColumnDefinitions();
        columns.Add(new ColumnDefinition(new GridLength(1D, GridUnitType.Star)));
        // The Auto column fits the address text, and the star column takes the remaining width
        // minus the 12 px spacing.
        columns.Add(new ColumnDefinition(new GridLength(0D, GridUnitType.Auto)));
        grid.ColumnDefinitions = columns;
        grid.ColumnSpacing = 12D;
        tile.Content = grid;

        var info = new StackPanel
        {
            Spacing = 2D
        };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var modelName = new TextBlock
        {
            FontSize = 16D,
            FontWeight = FontWeight.SemiBold
        };
        modelName.Bind(TextBlock.TextProperty, new ReflectionBinding("ModelName"));
        info.Children.Add(modelName);

        var serial = new TextBlock
        {
            FontSize = 12D
        };
        serial.Bind(TextBlock.TextProperty, new ReflectionBinding("SerialText"));
        serial.Classes.Add("muted");
        info.Children.Add(serial);

        var address = new TextBlock
        {
            FontSize = 16D,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(address, 1);
        address.Bind(TextBlock.TextProperty, new ReflectionBinding("Address"));
        grid.Children.Add(address);

        return tile;
    }
}
