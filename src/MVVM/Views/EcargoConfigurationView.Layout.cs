/*
 * Builds the page's control tree in code: InitializeComponent registers lazily built resources (a
 * localized strings object and several data templates), then stacks a toolbar card, a vehicle card
 * and a scrolling axle list in a three-row grid. Most controls bind by path to the inherited
 * DataContext, while labels bind by indexer key against the shared strings object. The card
 * builders look templates up by key, so registration has to happen first. Open, New and Export use
 * click handlers; adding an axle goes through a bound command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace ValraDor.MVVM.Views;

public partial class EcargoConfigurationView : UserControl
{
    /// <summary>
    /// Order matters: every key is registered before anything reads it, and reading "Strings" here
    /// runs its factory so one instance is handed to every Localized binding.
    /// </summary>
    private void InitializeComponent()
    {
        Classes.Add("page");

        var resources = (ResourceDictionary)Resources;
        resources.AddDeferred("Strings", _ => CreateStrings());
        resources.AddDeferred("BlockTemplate", _ => CreateBlockTemplate());
        resources.AddDeferred("TarTemplate", _ => CreateTarTemplate());
        resources.AddDeferred("AxleTemplate", _ => CreateAxleTemplate());
        resources.AddDeferred("VehicleLayoutTemplate", _ => CreateVehicleLayoutTemplate());
        resources.AddDeferred("VehicleArtworkAxleTemplate", _ => CreateVehicleArtworkAxleTemplate());

        var strings = resources["Strings"];

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            RowSpacing = 12
        };
        Content = root;

        root.Children.Add(CreateToolbarCard(strings));
        root.Children.Add(CreateVehicleCard(resources, strings));
        root.Children.Add(CreateAxleList(resources));
    }

    /// <summary>
    /// The key is an indexer path such as "[EcargoOpen]", so the binding reads
    /// strings["EcargoOpen"] instead of a named property on the DataContext.
    /// </summary>
    private static Binding Localized(string key, object? strings)
    {
        return new Binding(key) { Source = strings };
    }

    private Border CreateToolbarCard(object? strings)
    {
        var card = new Border { Padding = new Thickness(16) };
        card.Classes.Add("card");

        // Seven columns: three buttons on the left, a star column where the status text takes the
        // leftover width and wraps, then the type picker, name box and add-axle button on the
        // right.
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 10
        };
        card.Child = toolbar;

        var openButton = new Button();
        Grid.SetColumn(openButton, 0);
        openButton.Classes.Add("accent");
        openButton.Bind(ContentControl.ContentProperty, Localized("[EcargoOpen]", strings));
        openButton.Click += Open_Click;
        toolbar.Children.Add(openButton);

        var newButton = new Button();
        Grid.SetColumn(newButton, 1);
        newButton.Bind(ContentControl.ContentProperty, Localized("[EcargoNew]", strings));
        newButton.Click += New_Click;
        toolbar.Children.Add(newButton);

        var exportButton = new Button();
        Grid.SetColumn(exportButton, 2);
        exportButton.Classes.Add("accent");
        exportButton.Bind(ContentControl.ContentProperty, Localized("[EcargoExport]", strings));
        exportButton.Click += Export_Click;
        toolbar.Children.Add(exportButton);

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(status, 3);
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        toolbar.Children.Add(status);

        // The item template renders each entry, while SelectedValueBinding maps the chosen item to
        // its Key, so VehicleType holds the key rather than the item object.
        var vehicleTypes = new ComboBox
        {
            Width = 130,
            SelectedValueBinding = new Binding("Key"),
            ItemTemplate = CreateVehicleTypeItemTemplate()
        };
        Grid.SetColumn(vehicleTypes, 4);
        vehicleTypes.Bind(ItemsControl.ItemsSourceProperty, new Binding("VehicleTypes"));
        vehicleTypes.Bind(ComboBox.SelectedValueProperty, new Binding("VehicleType"));
        toolbar.Children.Add(vehicleTypes);

        var name = new TextBox { Width = 180 };
        Grid.SetColumn(name, 5);
        name.Bind(TextBox.PlaceholderTextProperty, Localized("[EcargoConfigurationName]", strings));
        name.Bind(TextBox.TextProperty, new Binding("Name"));
        toolbar.Children.Add(name);

        var addAxleButton = new Button();
        Grid.SetColumn(addAxleButton, 6);
        addAxleButton.Bind(ContentControl.ContentProperty, Localized("[EcargoAddAxle]", strings));
        addAxleButton.Bind(Button.CommandProperty, new Binding("AddAxleCommand"));
        toolbar.Children.Add(addAxleButton);

        return card;
    }

    private Border CreateVehicleCard(ResourceDictionary resources, object? strings)
    {
        var card = new Border { Padding = new Thickness(14) };
        Grid.SetRow(card, 1);
        card.Classes.Add("card");

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 16
        };
        card.Child = content;

        var badge = new Border
        {
            Width = 70,
            Height = 46,
            CornerRadius = new CornerRadius(12),
            Background = new ImmutableSolidColorBrush(0xFFDE2A2B),
            VerticalAlignment = VerticalAlignment.Center
        };
        var badgeText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge shows the same VehicleType value the picker writes.
        badgeText.Bind(TextBlock.TextProperty, new Binding("VehicleType"));
        badge.Child = badgeText;
        content.Children.Add(badge);

        // The image fills the star row and the fixed 36-pixel bottom row holds axle markers;
        // ClipToBounds stops markers placed past the 240-pixel width from drawing outside the
        // grid.
        var artwork = new Grid
        {
            Width = 240,
            Height = 116,
            ClipToBounds = true,
            RowDefinitions = new RowDefinitions("*,36")
        };
        Grid.SetColumn(artwork, 1);

        var image = new Image { Stretch = Stretch.Uniform };
        Grid.SetRow(image, 0);
        image.Bind(Image.SourceProperty, new Binding("VehicleArtwork"));
        // With HasVehicleArtwork false the image collapses, leaving only the marker row.
        image.Bind(Visual.IsVisibleProperty, new Binding("HasVehicleArtwork"));
        image.Bind(ToolTip.TipProperty, Localized("[EcargoArtworkTooltip]", strings));
        artwork.Children.Add(image);

        var artworkAxles = new ItemsControl
        {
            ItemTemplate = (IDataTemplate?)resources["VehicleArtworkAxleTemplate"],
            ItemsPanel = new FuncTemplate<Panel?>(CreateVehicleArtworkAxlesPanel)
        };
        Grid.SetRow(artworkAxles, 1);
        artworkAxles.Bind(ItemsControl.ItemsSourceProperty, new Binding("VehicleArtworkAxles"));
        // Items are wrapped in ContentPresenter containers, so Canvas.Left must go on the
        // container and comes from each item's Left; it only positions anything when the items
        // panel is a Canvas.
        artworkAxles.Styles.Add(new Style(x => x.OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Canvas.LeftProperty, new Binding("Left"))
            }
        });
        artwork.Children.Add(artworkAxles);
        content.Children.Add(artwork);

        var layout = new StackPanel { Spacing = 4 };
        Grid.SetColumn(layout, 2);

        var layoutTitle = new TextBlock();
        layoutTitle.Classes.Add("label");
        layoutTitle.Bind(TextBlock.TextProperty, Localized("[EcargoVehicleLayout]", strings));
        layout.Children.Add(layoutTitle);

        var layoutLegend = new TextBlock();
        layoutLegend.Classes.Add("muted");
        layoutLegend.Bind(TextBlock.TextProperty, Localized("[EcargoLayoutLegend]", strings));
        layout.Children.Add(layoutLegend);

        // Items use the VehicleLayoutTemplate resource, laid out by the panel from
        // CreateVehicleLayoutPanel.
        var vehicleLayout = new ItemsControl
        {
            ItemTemplate = (IDataTemplate?)resources["VehicleLayoutTemplate"],
            ItemsPanel = new FuncTemplate<Panel?>(CreateVehicleLayoutPanel)
        };
        vehicleLayout.Bind(ItemsControl.ItemsSourceProperty, new Binding("VehicleLayout"));
        layout.Children.Add(vehicleLayout);

        content.Children.Add(layout);

        return card;
    }

    /// <summary>
    /// Static because it needs only the resource dictionary. Being in the star row, the scroller
    /// gets the remaining height, and the StackPanel measures the ItemsControl with unbounded
    /// height, so the whole axle list scrolls instead of being cut off.
    /// </summary>
    private static ScrollViewer CreateAxleList(ResourceDictionary resources)
    {
        var scroller = new ScrollViewer();
        Grid.SetRow(scroller, 2);

        var list = new StackPanel { Spacing = 2 };
        scroller.Content = list;

        var axles = new ItemsControl
        {
            ItemTemplate = (IDataTemplate?)resources["AxleTemplate"]
        };
        axles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Axles"));
        list.Children.Add(axles);

        return scroller;
    }
}
