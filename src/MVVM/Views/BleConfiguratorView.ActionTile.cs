/*
 * Builds in code a clickable tile button whose parts are bound by name to its DataContext: a
 * command, a title, an optional subtitle, and a bottom-right badge showing either an image or a
 * text glyph. ReflectionBinding resolves these names at runtime against whatever object the tile's
 * DataContext is.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ValraDor.MVVM.Views
{
    public partial class BleConfiguratorView : UserControl
    {
        private Button BuildActionTile()
        {
            var tile = new Button
            {
                Height = 220,
                MaxWidth = 360,
                Margin = new Thickness(0, 0, 20, 20),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            tile.Classes.Add("tile");
            // A click runs the context's Command with its ActionKey as the parameter.
            tile.Bind(Button.CommandProperty, new ReflectionBinding("Command"));
            tile.Bind(Button.CommandParameterProperty, new ReflectionBinding("ActionKey"));

            // The title and subtitle rows take only their own height, and the star row fills the
            // rest of the 220 height, which keeps the badge at the bottom.
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            tile.Content = grid;

            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            grid.Children.Add(title);
            Grid.SetRow(title, 0);
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            title.Classes.Add("h2");

            var subtitle = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            grid.Children.Add(subtitle);
            Grid.SetRow(subtitle, 1);
            subtitle.Bind(TextBlock.TextProperty, new ReflectionBinding("Subtitle"));
            subtitle.Classes.Add("muted");
            // When HasSubtitle is false the subtitle is hidden and its Auto row collapses.
            subtitle.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasSubtitle"));

            var badge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            grid.Children.Add(badge);
            Grid.SetRow(badge, 2);
            badge.Classes.Add("badge");

            // Panel overlays its children, so the icon and the glyph share one spot; their HasIcon
            // and !HasIcon bindings show only one of them.
            var badgeContent = new Panel();
            badge.Child = badgeContent;

            var icon = new Image
            {
                Width = 22,
                Height = 22,
                Stretch = Stretch.Uniform
            };
            badgeContent.Children.Add(icon);
            icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasIcon"));
            // If "ResKey" is not found or is not an IValueConverter, the converter is null and
            // IconKey reaches Source unconverted.
            icon.Bind(Image.SourceProperty, new ReflectionBinding("IconKey")
            {
                Converter = this.FindResource("ResKey") as IValueConverter
            });

            var glyph = new TextBlock();
            badgeContent.Children.Add(glyph);
            glyph.Bind(TextBlock.TextProperty, new ReflectionBinding("Glyph"));
            glyph.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasIcon"));

            return tile;
        }
    }
}
