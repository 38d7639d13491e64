/*
 * Builds the view's controls in code: a header with command buttons, a scrolling list of telemetry
 * cards templated by item type, and a sensor picker overlay shown while IsPickerOpen is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public partial class BleTelemetryView : UserControl
{
    private void InitializeComponent()
    {
        var lang = FindLang();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        // Header with title and actions
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 18)
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var titles = new StackPanel { Spacing = 4 };
        header.Children.Add(titles);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, LangBinding(lang, "BleTelemetryTitle"));
        title.Classes.Add("h1");
        titles.Children.Add(title);

        var subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        subtitle.Bind(TextBlock.TextProperty, LangBinding(lang, "BleTelemetrySubtitle"));
        subtitle.Classes.Add("muted");
        titles.Children.Add(subtitle);

        var addAdvertising = new Button { Margin = new Thickness(8, 0, 8, 0) };
        Grid.SetColumn(addAdvertising, 1);
        addAdvertising.Bind(ContentControl.ContentProperty, LangBinding(lang, "BleTelemetryAddAdvertising"));
        addAdvertising.Bind(Button.CommandProperty, new Binding("AddAdvertisingCommand"));
        header.Children.Add(addAdvertising);

        var addConnection = new Button();
        Grid.SetColumn(addConnection, 2);
        addConnection.Classes.Add("accent");
        addConnection.Bind(ContentControl.ContentProperty, LangBinding(lang, "BleTelemetryAddConnection"));
        addConnection.Bind(Button.CommandProperty, new Binding("AddConnectionCommand"));
        header.Children.Add(addConnection);

        var addEcbDriver = new Button { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(addEcbDriver, 3);
        addEcbDriver.Bind(ContentControl.ContentProperty, LangBinding(lang, "EcbDriverOpen"));
        addEcbDriver.Bind(Button.CommandProperty, new Binding("AddEcbDriverDataCommand"));
        header.Children.Add(addEcbDriver);

        // Telemetry cards
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        var cards = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildCardsPanel)
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("TelemetryCards"));
        cards.DataTemplates.Add(new FuncDataTemplate<EcbDriverDataViewModel>((item, _) => BuildEcbDriverDataCard()));
        cards.DataTemplates.Add(new FuncDataTemplate<BleTelemetrySensorViewModel>((item, _) => BuildSensorCard()));
        scroll.Content = cards;

        // Sensor picker overlay
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0xAA000000)
        };
        Grid.SetRowSpan(overlay, 2);
        overlay.Bind(Visual.IsVisibleProperty, new Binding("IsPickerOpen"));
        root.Children.Add(overlay);

        var card = new Border
        {
            Width = 1000,
            Height = 760,
            Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        card.Classes.Add("card");
        overlay.Child = card;

        var picker = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            RowSpacing = 14
        };
        card.Child = picker;

        var pickerTitle = new TextBlock();
        pickerTitle.Bind(TextBlock.TextProperty, LangBinding(lang, "BleTelemetryChooseSensor"));
        pickerTitle.Classes.Add("h2");
        picker.Children.Add(pickerTitle);

        var pickerDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(pickerDescription, 1);
        pickerDescription.Bind(TextBlock.TextProperty, new Binding("PickerDescription"));
        pickerDescription.Classes.Add("muted");
        picker.Children.Add(pickerDescription);

        var filters = new StackPanel { Spacing = 8 };
        Grid.SetRow(filters, 2);
        picker.Children.Add(filters);

        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };
        filters.Children.Add(searchRow);

        var search = new TextBox();
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        search.Bind(TextBox.PlaceholderTextProperty, LangBinding(lang, "BleSearch"));
        searchRow.Children.Add(search);

        var onlyNearby = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(onlyNearby, 1);
        onlyNearby.Bind(ContentControl.ContentProperty, LangBinding(lang, "BleOnlyNearby"));
        onlyNearby.Bind(ToggleButton.IsCheckedProperty, new Binding("OnlyNearby"));
        searchRow.Children.Add(onlyNearby);

        var sortByName = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(sortByName, 2);
        sortByName.Bind(ContentControl.ContentProperty, LangBinding(lang, "BleSortByName"));
        sortByName.Bind(ToggleButton.IsCheckedProperty, new Binding("SortByName"));
        searchRow.Children.Add(sortByName);

        var typeFilters = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 6,
            LineSpacing = 6
        };
        typeFilters.Bind(Visual.IsVisibleProperty, new Binding("!IsEcbPicker"));
        filters.Children.Add(typeFilters);

        var typesLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        typesLabel.Bind(TextBlock.TextProperty, LangBinding(lang, "BleSensorTypesLabel"));
        typesLabel.Classes.Add("muted");
        typeFilters.Children.Add(typesLabel);

        typeFilters.Children.Add(CreateTypeFilter("TD-BLE", "FilterTd"));
        typeFilters.Children.Add(CreateTypeFilter("TD-150 BLE (TW)", "FilterTw"));
        typeFilters.Children.Add(CreateTypeFilter("DU-BLE", "FilterDu"));
        typeFilters.Children.Add(CreateTypeFilter("TH-BLE", "FilterTh"));
        typeFilters.Children.Add(CreateTypeFilter("TDQ", "FilterTq"));

        var scanRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        filters.Children.Add(scanRow);

        var foundCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        foundCount.Bind(TextBlock.TextProperty, new Binding("FoundCountText"));
        foundCount.Classes.Add("muted");
        scanRow.Children.Add(foundCount);

        var scan = new Button();
        Grid.SetColumn(scan, 1);
        scan.Bind(ContentControl.ContentProperty, LangBinding(lang, "BleScan"));
        scan.Bind(Button.CommandProperty, new Binding("ScanCommand"));
        scan.Bind(Visual.IsVisibleProperty, new Binding("!IsScanning"));
        scanRow.Children.Add(scan);

        var stop = new Button();
        Grid.SetColumn(stop, 2);
        stop.Bind(ContentControl.ContentProperty, LangBinding(lang, "BleStop"));
        stop.Bind(Button.CommandProperty, new Binding("StopScanCommand"));
        stop.Bind(Visual.IsVisibleProperty, new Binding("IsScanning"));
        scanRow.Children.Add(stop);

        var devices = new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            ItemTemplate = new FuncDataTemplate<object>((item, _) => BuildPickerDeviceItem())
        };
        Grid.SetRow(devices, 3);
        devices.Bind(ItemsControl.ItemsSourceProperty, new Binding("PickerDevices"));
        picker.Children.Add(devices);

        var cancel = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(cancel, 4);
        cancel.Bind(ContentControl.ContentProperty, LangBinding(lang, "Cancel"));
        cancel.Bind(Button.CommandProperty, new Binding("CancelPickerCommand"));
        picker.Children.Add(cancel);
    }

    private static ToggleButton CreateTypeFilter(string caption, string path)
    {
        var toggle = new ToggleButton { Content = caption };
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
        return toggle;
    }

    private static Binding LangBinding(object? lang, string key) =>
        new Binding($"[{key}]") { Source = lang };

    private object? FindLang()
    {
        // Checks this control's resources first, then the application's, and returns null if
        // neither defines Lang.
        if (this.TryFindResource("Lang", out var lang))
            return lang;

        object? appLang = null;
        Application.Current?.TryFindResource("Lang", out appLang);
        return appLang;
    }
}
