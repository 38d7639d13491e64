/*
 * Builds the card that shows one device in a picker list: a stretched button whose content is a
 * two-by-two grid with the name, a signal icon and RSSI, the type and the MAC. All texts and the
 * icon bind by reflection to the card's own data context. The button's command is found on the
 * data context of the nearest ancestor UserControl and receives that item as its parameter.
 * Foregrounds come from resource observables rather than fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Text.Json;

namespace ValraDor.MVVM.Views;

public partial class BleTelemetryView : UserControl
{
    private Control BuildDeviceCard()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF8FAFC)),
            BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFDDE3EC)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The card's own DataContext is the device item, so the command is reached through the
        // ancestor UserControl, and the "DataContext." prefix steps from that control to its view
        // model.
        button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.PickDeviceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A binding with no path resolves to the whole data context, so the pressed device item
        // itself is what the command receives.
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12
        };
        button.Content = grid;

        var nameText = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("CardName"));
        // Binding to the resource observable lets the foreground update whenever the "TextBrush"
        // resource it resolves to changes.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextBrush"));
        grid.Children.Add(nameText);

        var signalPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(signalPanel, 1);
        grid.Children.Add(signalPanel);

        var signalIcon = new Image
        {
            Width = 24,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The converter found under "ResKey" turns the icon key into an image source; if that
        // resource is not an IValueConverter, the as cast yields null and no converter is set.
        signalIcon.Bind(Image.SourceProperty, new ReflectionBinding("SignalIconKey")
        {
            Converter = this.FindResource("ResKey") as IValueConverter
        });
        signalPanel.Children.Add(signalIcon);

        var rssiText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        rssiText.Bind(TextBlock.TextProperty, new ReflectionBinding("CardRssi"));
        rssiText.Bind(TextBlock.ForegroundProperty, rssiText.GetResourceObservable("TextBrush"));
        signalPanel.Children.Add(rssiText);

        var typeText = new TextBlock
        {
            FontSize = 12
        };
        Grid.SetRow(typeText, 1);
        typeText.Bind(TextBlock.TextProperty, new ReflectionBinding("CardType"));
        typeText.Bind(TextBlock.ForegroundProperty, typeText.GetResourceObservable("MutedTextBrush"));
        grid.Children.Add(typeText);

        var macText = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(macText, 1);
        Grid.SetColumn(macText, 1);
        macText.Bind(TextBlock.TextProperty, new ReflectionBinding("CardMac"));
        macText.Bind(TextBlock.ForegroundProperty, macText.GetResourceObservable("MutedTextBrush"));
        // The "mono" class lets a style selector target the MAC text separately.
        macText.Classes.Add("mono");
        grid.Children.Add(macText);

        return button;
    }
}
