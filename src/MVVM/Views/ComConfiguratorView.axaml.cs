/*
 * Builds the COM configurator screen entirely in code and binds its values, visibility flags and
 * commands to the data context through reflection bindings. Localized text instead binds to
 * indexer paths on the "Lang" resource. The root grid holds four layers: a port-finder card
 * spanning both columns, a sensor dashboard on the left, and on the right a sensor list with cards
 * and an overlay pane drawn over it. Which layers show depends only on view-model flags such as
 * ShowPortFinder, HasSelection and HasOpenPane. The view itself keeps no state beyond the controls
 * it creates.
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
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views
{
public partial class ComConfiguratorView : UserControl
{
    public ComConfiguratorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs once from the constructor. Children are added in a fixed order, and later children of a
    /// Grid draw above earlier ones in the same cell. That order is what puts the open pane, added
    /// last, on top of the sensor selection when both share column 1 and both are visible.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("548,*") };
        Content = root;

        root.Children.Add(BuildPortFinder());
        root.Children.Add(BuildSensorDashboard());
        root.Children.Add(BuildSensorSelection());
        root.Children.Add(BuildOpenPane());
    }

    /// <summary>
    /// Resolves a resource once, at the moment of the call, and returns a plain value rather than a
    /// live binding. These calls happen during construction, before the control has a parent. That
    /// is why the application-wide lookup is tried when the control's own lookup fails. Returns
    /// null when neither lookup finds the key.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (this.TryFindResource(key, out var value))
            return value;
        return Application.Current?.FindResource(key);
    }

    /// <summary>
    /// The binding's Source is pinned to the "Lang" resource, so the path resolves against that
    /// object rather than the view model in DataContext. The callers pass indexer paths such as
    /// "[FlsScan]", which look up a key on that object.
    /// </summary>
    private ReflectionBinding LangBinding(string path)
    {
        return new ReflectionBinding(path) { Source = FindStaticResource("Lang") };
    }

    /// <summary>
    /// Builds the centered port-finder card. It spans both root columns and shows only while
    /// ShowPortFinder is true.
    /// </summary>
    private Control BuildPortFinder()
    {
        var title = new TextBlock { Classes = { "h1" } };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("TransportTitle"));

        var finderStatus = new TextBlock { Classes = { "muted" }, FontSize = 15 };
        finderStatus.Bind(TextBlock.TextProperty, new ReflectionBinding("PortFinderStatus"));

        var header = new StackPanel { Spacing = 6, Children = { title, finderStatus } };

        // Both item templates ignore the item they receive. The controls they build bind by path,
        // so they resolve against the ComPortOption that the picker sets as their DataContext.
        var portPicker = new ComboBox
        {
            Classes = { "comPortPicker" },
            MinHeight = 62,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "COM",
            SelectionBoxItemTemplate = new FuncDataTemplate<ComPortOption>((_, _) => BuildComPortSelectionBoxItem()),
            ItemTemplate = new FuncDataTemplate<ComPortOption>((_, _) => BuildComPortItem())
        };
        Grid.SetColumn(portPicker, 0);
        portPicker.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ComPorts"));
        portPicker.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedPort"));
        // The picker stays visible but is disabled whenever CanChangePort is false.
        portPicker.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanChangePort"));

        var portAction = new Button { Classes = { "accent" }, Width = 228, MinHeight = 62 };
        Grid.SetColumn(portAction, 1);
        portAction.Bind(ContentControl.ContentProperty, new ReflectionBinding("PortActionText"));
        portAction.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanTogglePort"));
        portAction.Bind(Button.CommandProperty, new ReflectionBinding("TogglePortCommand"));

        // The fixed width 854 equals the two columns plus the spacing: 610 + 16 + 228. The
        // 228-wide action button therefore fills its column exactly.
        var portControls = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("610,228"),
            ColumnSpacing = 16,
            Width = 854,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children = { portPicker, portAction }
        };
        // The help box below uses the same ShowPortControls flag, so the port controls and the
        // help text appear and disappear together.
        portControls.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowPortControls"));

        var noPorts = new TextBlock { Classes = { "muted" } };
        noPorts.Bind(TextBlock.TextProperty, LangBinding("[ComNoPortsDetected]"));
        noPorts.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowNoComPorts"));

        // The icon source is resolved once here, so a resource replaced later is not picked up.
        var helpIcon = new Image
        {
            Source = FindStaticResource("IconComPortInfo") as IImage,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };

        var helpTitle = new TextBlock { Classes = { "comPortHelpTitle" } };
        helpTitle.Bind(TextBlock.TextProperty, LangBinding("[ComPortHelpTitle]"));

        var helpLineM2 = new TextBlock { Classes = { "comPortHelpLine" } };
        helpLineM2.Bind(TextBlock.TextProperty, LangBinding("[ComPortHelpC200M2]"));

        var helpLineM = new TextBlock { Classes = { "comPortHelpLine" } };
        helpLineM.Bind(TextBlock.TextProperty, LangBinding("[ComPortHelpC200M]"));

        var help = new Border
        {
            Classes = { "comPortHelp" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { helpIcon, helpTitle }
                    },
                    helpLineM2,
                    helpLineM
                }
            }
        };
        help.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowPortControls"));

        // CanScanSensors drives both visibility and enablement of this button, so it is never
        // shown in a disabled state.
        var scan = new Button { MinWidth = 150, HorizontalAlignment = HorizontalAlignment.Left };
        scan.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanScanSensors"));
        scan.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanScanSensors"));
        scan.Bind(ContentControl.ContentProperty, LangBinding("[FlsScan]"));
        scan.Bind(Button.CommandProperty, new ReflectionBinding("ScanCommand"));

        // The stop button's visibility comes from IsScanning and is bound separately from the scan
        // button's flag.
        var stop = new Button { MinWidth = 150, HorizontalAlignment = HorizontalAlignment.Left };
        stop.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsScanning"));
        stop.Bind(ContentControl.ContentProperty, LangBinding("[BleStop]"));
        stop.Bind(Button.CommandProperty, new ReflectionBinding("StopScanCommand"));

        var finder = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 956,
            MaxWidth = 956,
            Children =
            {
                new Border
                {
                    Classes = { "card" },
                    Padding = new Thickness(44, 40),
                    Child = new StackPanel
                    {
                        Spacing = 16,
                        Children = { header, portControls, noPorts, help, scan, stop, BuildAddressFallback() }
                    }
                }
            }
        };
        Grid.SetColumnSpan(finder, 2);
        finder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowPortFinder"));
        return finder;
    }

    /// <summary>
    /// The typed address goes to AddressText, and the check button runs InterrogateAddressCommand.
    /// Both the text box and the button are enabled by CanScan. The whole row shows only when
    /// ShowAddressFallback is true, and it is also hidden whenever its containing card is hidden.
    /// </summary>
    private Control BuildAddressFallback()
    {
        var prompt = new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        prompt.Bind(TextBlock.TextProperty, LangBinding("[FlsEnterAddress]"));

        var address = new TextBox { Width = 140 };
        address.Bind(TextBox.TextProperty, new ReflectionBinding("AddressText"));
        address.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanScan"));
        address.Bind(TextBox.PlaceholderTextProperty, LangBinding("[FlsAddressPlaceholder]"));

        var check = new Button();
        check.Bind(ContentControl.ContentProperty, LangBinding("[FlsCheckAddress]"));
        check.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanScan"));
        check.Bind(Button.CommandProperty, new ReflectionBinding("InterrogateAddressCommand"));

        var fallback = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { prompt, address, check }
        };
        fallback.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowAddressFallback"));
        return fallback;
    }

    /// <summary>
    /// Builds the live-reading dashboard in root column 0, shown while HasSelection is true. It is
    /// a three-row grid: the title row, the address and lock row, and the body with the sensor
    /// picture on the left and the readings on the right.
    /// </summary>
    private Control BuildSensorDashboard()
    {
        var boxTitle = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        boxTitle.Bind(TextBlock.TextProperty, LangBinding("[FlsBoxTitle]"));

        var model = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        model.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedModel"));

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { boxTitle, model }
        };
        Grid.SetRow(titleRow, 0);

        var addressLabel = new TextBlock { Classes = { "muted" }, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        addressLabel.Bind(TextBlock.TextProperty, LangBinding("[FlsNetworkAddress]"));

        var address = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        address.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedAddress"));

        var addressRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { addressLabel, address }
        };
        Grid.SetColumn(addressRow, 0);

        // The locked and unlocked icons sit in one Panel and overlap. Which one is drawn is
        // decided only by the IsLocked and IsUnlocked bindings.
        var lockedIcon = new Image
        {
            Width = 30,
            Height = 44,
            Stretch = Stretch.Uniform,
            Source = FindStaticResource("IconLock") as IImage
        };
        lockedIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsLocked"));
        lockedIcon.Bind(ToolTip.TipProperty, LangBinding("[BleSensorLocked]"));

        var unlockedIcon = new Image
        {
            Width = 30,
            Height = 44,
            Stretch = Stretch.Uniform,
            Source = FindStaticResource("IconUnlock") as IImage
        };
        unlockedIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsUnlocked"));
        unlockedIcon.Bind(ToolTip.TipProperty, LangBinding("[BleSensorUnlocked]"));

        var lockButton = new Button
        {
            Classes = { "link" },
            Padding = new Thickness(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Panel { Children = { lockedIcon, unlockedIcon } }
        };
        Grid.SetColumn(lockButton, 2);
        // The whole lock button, with both icons, is hidden unless HasPassword is true.
        lockButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasPassword"));
        lockButton.Bind(Button.CommandProperty, new ReflectionBinding("OpenLockPromptCommand"));

        // The middle star column pushes the lock button in column 2 against the right edge, while
        // the address row keeps its natural width in column 0.
        var infoRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 4, 0, 12),
            Children = { addressRow, lockButton }
        };
        Grid.SetRow(infoRow, 1);

        // The four fractions are fixed constants that the gauge receives as they are, and no
        // binding changes them.
        var gauge = new FuelLevelGauge
        {
            SensorAspect = 0.476,
            ColumnTopFraction = 0.33,
            ColumnBottomFraction = 0.98,
            ColumnCenterFraction = 0.577
        };
        gauge.Bind(FuelLevelGauge.LevelFractionProperty, new ReflectionBinding("FuelLevelFraction"));
        // The "!" prefix negates the bound boolean, so the gauge reports IsChanging exactly when
        // IsStable is false.
        gauge.Bind(FuelLevelGauge.IsChangingProperty, new ReflectionBinding("!IsStable"));
        gauge.Bind(FuelLevelGauge.FullLabelProperty, LangBinding("[Full]"));
        gauge.Bind(FuelLevelGauge.EmptyLabelProperty, LangBinding("[Empty]"));

        // The Viewbox scales the fixed 410 by 720 grid uniformly into the 300-wide body column,
        // keeping its proportions. The negative left margin shifts the picture 52 pixels to the
        // left.
        var sensorView = new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(-52, 0, 0, 0),
            Child = new Grid
            {
                Width = 410,
                Height = 720,
                Children = { new TdWiredSensorImage(), gauge }
            }
        };
        Grid.SetColumn(sensorView, 0);

        var levelLabel = new TextBlock { Classes = { "sensorReadingLabel" } };
        levelLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("LiveLevelLabel"));

        var statusValue = new TextBlock
        {
            Classes = { "sensorReadingValue" },
            FontSize = 20,
            TextWrapping = TextWrapping.Wrap
        };
        statusValue.Bind(TextBlock.TextProperty, new ReflectionBinding("LiveStatus"));
        statusValue.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("StabilityBrush"));

        var status = new StackPanel { Spacing = 4, Children = { BuildReadingLabel(LangBinding("[FlsStatusLabel]")), statusValue } };
        // The status block binds to the negation of the flag that shows the warning below. Exactly
        // one of the two is visible at any time.
        status.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasLevelErrorOrCalibrationWarning"));

        var warningText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFDE2A2B),
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap
        };
        warningText.Bind(TextBlock.TextProperty, new ReflectionBinding("LevelErrorOrCalibrationWarningText"));

        var warning = new Border
        {
            Padding = new Thickness(14, 12),
            CornerRadius = new CornerRadius(14),
            Background = new ImmutableSolidColorBrush(0x18DE2A2B),
            BorderBrush = new ImmutableSolidColorBrush(0xFFDE2A2B),
            BorderThickness = new Thickness(1),
            Child = warningText
        };
        warning.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasLevelErrorOrCalibrationWarning"));

        // This label is a fixed literal and is not bound to the "Lang" resource like the others.
        var cntLabel = new TextBlock { Text = "CNT", Classes = { "sensorReadingLabel" } };

        // Unlike the other readings, the tilt angle row is built first so its visibility can be
        // bound to HasAngle.
        var angle = BuildReading(BuildReadingLabel(LangBinding("[ComTdTiltAngle]")), "LiveAngle");
        angle.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasAngle"));

        var readings = new StackPanel
        {
            Spacing = 20,
            Margin = new Thickness(-8, 10, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                BuildReading(levelLabel, "LiveLevel"),
                status,
                warning,
                BuildReading(BuildReadingLabel(LangBinding("[FlsTemperature]")), "LiveTemperature"),
                BuildReading(cntLabel, "LiveCnt"),
                BuildReading(BuildReadingLabel(LangBinding("[FlsFirmware]")), "SelectedFirmware"),
                BuildReading(BuildReadingLabel(LangBinding("[FlsSerial]")), "SelectedSerial"),
                angle
            }
        };
        Grid.SetColumn(readings, 1);

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("300,*"),
            Children = { sensorView, readings }
        };
        Grid.SetRow(body, 2);

        var dashboard = new Border
        {
            Classes = { "sensorDashboardCard" },
            Padding = new Thickness(26),
            Margin = new Thickness(0, 0, 24, 20),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Children = { titleRow, infoRow, body }
            }
        };
        Grid.SetColumn(dashboard, 0);
        dashboard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasSelection"));
        return dashboard;
    }

    /// <summary>
    /// Takes a binding rather than a string, so callers can supply a "Lang" indexer binding and the
    /// label stays localized.
    /// </summary>
    private static TextBlock BuildReadingLabel(BindingBase text)
    {
        var label = new TextBlock { Classes = { "sensorReadingLabel" } };
        label.Bind(TextBlock.TextProperty, text);
        return label;
    }

    /// <summary>
    /// Pairs a caller-made label with a value text that binds valuePath against the data context.
    /// This lets a reading use a localized label, a bound label such as LiveLevelLabel, or a
    /// literal label such as "CNT".
    /// </summary>
    private static StackPanel BuildReading(TextBlock label, string valuePath)
    {
        var value = new TextBlock { Classes = { "sensorReadingValue" }, FontSize = 20 };
        value.Bind(TextBlock.TextProperty, new ReflectionBinding(valuePath));
        return new StackPanel { Spacing = 4, Children = { label, value } };
    }

    /// <summary>
    /// Builds the right-hand column, shown while HasSelection is true. A header row holds the
    /// sensor picker, the scan and stop buttons, a status line and the address fallback, and the
    /// card grid fills the rest.
    /// </summary>
    private Control BuildSensorSelection()
    {
        var heading = new TextBlock { Classes = { "h2" } };
        heading.Bind(TextBlock.TextProperty, LangBinding("[FlsSelectSensor]"));

        var modelHeader = new TextBlock { Classes = { "muted" }, FontSize = 13 };
        Grid.SetColumn(modelHeader, 0);
        modelHeader.Bind(TextBlock.TextProperty, LangBinding("[FlsModel]"));

        var serialHeader = new TextBlock { Classes = { "muted" }, FontSize = 13 };
        Grid.SetColumn(serialHeader, 1);
        serialHeader.Bind(TextBlock.TextProperty, LangBinding("[FlsSerial]"));

        var addressHeader = new TextBlock { Classes = { "muted" }, FontSize = 13 };
        Grid.SetColumn(addressHeader, 2);
        addressHeader.Bind(TextBlock.TextProperty, LangBinding("[FlsNetworkAddress]"));

        // The 180,180,* columns and the 22-pixel side margins are what line these headers up with
        // the rows BuildSensorItem produces inside the padded card.
        var columnHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,180,*"),
            Margin = new Thickness(22, 0, 22, 0),
            Children = { modelHeader, serialHeader, addressHeader }
        };

        var sensorPicker = new ComboBox
        {
            BorderThickness = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<Sensor>((_, _) => BuildSensorItem())
        };
        sensorPicker.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Sensors"));
        sensorPicker.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedSensor"));
        sensorPicker.Bind(ComboBox.PlaceholderTextProperty, LangBinding("[FlsSelectSensor]"));

        var picker = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                heading,
                columnHeaders,
                new Border
                {
                    Classes = { "card" },
                    CornerRadius = new CornerRadius(18),
                    Padding = new Thickness(8),
                    Child = sensorPicker
                }
            }
        };
        Grid.SetColumn(picker, 0);

        // Scan and stop share grid column 1 and overlap. Scan shows on CanScan and stop on
        // IsScanning, while the finder card uses CanScanSensors for its scan button.
        var scan = new Button
        {
            Classes = { "accent" },
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 44,
            MinWidth = 140
        };
        Grid.SetColumn(scan, 1);
        scan.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanScan"));
        scan.Bind(ContentControl.ContentProperty, LangBinding("[FlsScan]"));
        scan.Bind(Button.CommandProperty, new ReflectionBinding("ScanCommand"));

        var stop = new Button
        {
            Classes = { "accent" },
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 44,
            MinWidth = 140
        };
        Grid.SetColumn(stop, 1);
        stop.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsScanning"));
        stop.Bind(ContentControl.ContentProperty, LangBinding("[BleStop]"));
        stop.Bind(Button.CommandProperty, new ReflectionBinding("StopScanCommand"));

        var statusMessage = new TextBlock
        {
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetColumn(statusMessage, 2);
        statusMessage.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusMessage"));

        var selectionHeader = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("540,Auto,*"),
                    ColumnSpacing = 14,
                    Children = { picker, scan, stop, statusMessage }
                },
                BuildAddressFallback()
            }
        };
        Grid.SetRow(selectionHeader, 0);

        // Each item is a ConfiguratorCard laid out by an EqualHeightWrapPanel. The negative right
        // and bottom margins let the cards extend 20 pixels past the column's edge.
        var cards = new ItemsControl
        {
            Margin = new Thickness(0, 0, -20, -20),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ItemsPanel = new FuncTemplate<Panel>(BuildCardsPanel),
            ItemTemplate = new FuncDataTemplate<ConfiguratorCard>((_, _) => BuildCardItem())
        };
        Grid.SetRow(cards, 1);
        cards.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Cards"));

        var selection = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 26,
            Margin = new Thickness(0, 0, 0, 20),
            Children = { selectionHeader, cards }
        };
        Grid.SetColumn(selection, 1);
        selection.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasSelection"));
        return selection;
    }

    /// <summary>Closed picker: the chosen port's name with the adapter hint beside it.</summary>
    private static Control BuildComPortSelectionBoxItem()
    {
        var name = new TextBlock { FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        // Binds against the ComPortOption set as DataContext by the picker. The hint text, its
        // color and its visibility all come from that option.
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        var hint = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        hint.Bind(TextBlock.TextProperty, new ReflectionBinding("DeviceHint"));
        hint.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("DeviceHintBrush"));
        hint.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasDeviceHint"));
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { name, hint } };
    }

    /// <summary>Drop-down row; recommended adapters get a tinted background.</summary>
    private static Control BuildComPortItem()
    {
        // Reuses the selection-box content inside a padded, rounded border, so the closed picker
        // and the drop-down rows show the same name and hint.
        var row = new Border { Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(8), Child = BuildComPortSelectionBoxItem() };
        row.Bind(Border.BackgroundProperty, new ReflectionBinding("HighlightBackground"));
        return row;
    }

    /// <summary>Sensor row laid out on the same 180,180,* columns as the headers above the picker.</summary>
    private static Control BuildSensorItem()
    {
        var model = new TextBlock { FontWeight = FontWeight.SemiBold };
        model.Bind(TextBlock.TextProperty, new ReflectionBinding("ModelName"));
        var serial = new TextBlock();
        Grid.SetColumn(serial, 1);
        serial.Bind(TextBlock.TextProperty, new ReflectionBinding("SerialText"));
        var address = new TextBlock();
        Grid.SetColumn(address, 2);
        address.Bind(TextBlock.TextProperty, new ReflectionBinding("Address"));
        // The column widths must stay equal to the header grid in BuildSensorSelection, or the
        // model, serial and address values drift out from under their headings.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("180,180,*"), Margin = new Thickness(6, 4), Children = { model, serial, address } };
    }

    /// <summary>
    /// Invoked through the FuncTemplate each time the cards control needs a panel, returning a new
    /// EqualHeightWrapPanel on each call.
    /// </summary>
    private static Panel BuildCardsPanel() => new ValraDor.MVVM.Controls.EqualHeightWrapPanel();

    /// <summary>
    /// Builds each card's content through ViewBuilder.BuildContent, with a root service provider
    /// created without a parent provider. The result is cast directly, so a non-Control result
    /// throws InvalidCastException. The card controls get their bindings from the ConfiguratorCard
    /// item that becomes their DataContext.
    /// </summary>
    private static Control BuildCardItem() =>
        (Control)ViewBuilder.BuildContent(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null));

    /// <summary>
    /// Overlays whatever object OpenPane holds on root column 1. Because it is added last in
    /// InitializeComponent, it covers the sensor selection while HasOpenPane is true.
    /// </summary>
    private Control BuildOpenPane()
    {
        var paneContent = new ContentControl();
        paneContent.Bind(ContentControl.ContentProperty, new ReflectionBinding("OpenPane"));

        var pane = new Border { Child = paneContent };
        Grid.SetColumn(pane, 1);
        // Unlike FindStaticResource, this binds to a resource observable. The background therefore
        // follows later changes to AppBackgroundBrush, and being opaque keeps the selection
        // underneath from showing through.
        pane.Bind(Border.BackgroundProperty, pane.GetResourceObservable("AppBackgroundBrush"));
        pane.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasOpenPane"));
        return pane;
    }
}
}
