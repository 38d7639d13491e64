/*
 * Builds, in code, a clickable card tile for one item and returns it as an object. Most bindings
 * read the item's own properties: title, subtitle, command and icon. The enabled state is the
 * exception and comes from the nearest UserControl ancestor. Inside the tile, a three-row grid
 * holds the title, an optional subtitle and a bottom-right badge that shows either an image or a
 * text glyph.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
namespace ValraDor.MVVM.Views {
    public partial class ComConfiguratorView : UserControl {
        private partial class ViewBuilder {
            public static object BuildContent(IServiceProvider serviceProvider) {
                Button tile = new Button {
                    Margin = new Thickness(0.0, 0.0, 20.0, 20.0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                tile.Classes.Add("tile");
                // This binding looks up to the nearest UserControl's DataContext rather than the
                // item's, so CanConfigure there turns all tiles on or off together.
                tile.Bind(Button.IsEnabledProperty, new Binding("DataContext.CanConfigure") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                        AncestorType = typeof(UserControl)
                    }
                });
                tile.Bind(Button.CommandProperty, new Binding("Command"));
                // When the tile is clicked, the command receives the item's TitleKey.
                tile.Bind(Button.CommandParameterProperty, new Binding("TitleKey"));

                // The first two rows size to the title and subtitle, and the third takes the
                // remaining height, which lets the bottom-aligned badge sit in the tile's corner.
                Grid cardGrid = new Grid {
                    RowDefinitions = new RowDefinitions("Auto,Auto,*")
                };
                tile.Content = cardGrid;

                TextBlock titleText = new TextBlock {
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetRow(titleText, 0);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.Classes.Add("h2");
                cardGrid.Children.Add(titleText);

                TextBlock subtitleText = new TextBlock {
                    Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetRow(subtitleText, 1);
                subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                subtitleText.Classes.Add("muted");
                // When HasSubtitle is false the subtitle is hidden and its 8-unit top margin takes
                // no space either.
                subtitleText.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
                cardGrid.Children.Add(subtitleText);

                Border iconBadge = new Border {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                Grid.SetRow(iconBadge, 2);
                iconBadge.Classes.Add("badge");
                cardGrid.Children.Add(iconBadge);

                Panel badgePanel = new Panel();
                iconBadge.Child = badgePanel;

                Image icon = new Image {
                    Width = 22.0,
                    Height = 22.0,
                    Stretch = Stretch.Uniform
                };
                icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
                // The "ResKey" resource is looked up once, at build time, through serviceProvider
                // and cast to IValueConverter, which turns IconKey into the image source.
                Binding iconBinding = new Binding("IconKey") {
                    Converter = (IValueConverter)new StaticResourceExtension("ResKey").ProvideValue(serviceProvider)
                };
                icon.Bind(Image.SourceProperty, iconBinding);
                badgePanel.Children.Add(icon);

                TextBlock glyphText = new TextBlock();
                glyphText.Bind(TextBlock.TextProperty, new Binding("Glyph"));
                // "!HasIcon" negates HasIcon, so the glyph appears in the badge's Panel only when
                // the image is hidden.
                glyphText.Bind(Visual.IsVisibleProperty, new Binding("!HasIcon"));
                badgePanel.Children.Add(glyphText);

                return tile;
            }
        }
    }
}
