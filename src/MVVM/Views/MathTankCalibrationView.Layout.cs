/*
 * Builds the calibration screen in code as a card with a header, a parameters form and a results
 * area, plus a busy overlay. The form and the results share row 1 of the card grid, and
 * ShowParameters and ShowResults decide which one is visible. The busy overlay is added to the
 * root grid last, so it draws above the card. Data bindings look up view-model members by name
 * through reflection, while localized text binds to the "Lang" application resource through the
 * helper factories below.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using System;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValraDor.MVVM.Views;

public partial class MathTankCalibrationView : UserControl
{
    /// <summary>
    /// Every localized string reads from the same lang object, so it is resolved once here and
    /// passed to each helper.
    /// </summary>
    private void InitializeComponent()
    {
        var lang = FindAppResource("Lang");

        var root = new Grid();
        Content = root;

        var card = new Border
        {
            Classes = { "card" },
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(26)
        };
        root.Children.Add(card);

        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        card.Child = cardGrid;

        // Header: back link, title and status line
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 18)
        };
        Grid.SetRow(header, 0);
        cardGrid.Children.Add(header);

        var titlePanel = new StackPanel { Spacing = 5 };
        Grid.SetColumn(titlePanel, 0);
        header.Children.Add(titlePanel);

        var backButton = new Button
        {
            Classes = { "link" },
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        backButton.Bind(Button.CommandProperty, new ReflectionBinding("BackCommand"));
        titlePanel.Children.Add(backButton);

        var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        backButton.Content = backContent;
        backContent.Children.Add(new Image
        {
            Source = FindAppResource("IconChevron") as IImage,
            Width = 15,
            Height = 15,
            RenderTransform = new RotateTransform(90)
        });

        var title = new TextBlock { Classes = { "h2" } };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        backContent.Children.Add(title);

        var status = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new ReflectionBinding("Status"));
        status.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Status") { Converter = StringConverters.IsNotNullOrEmpty });
        titlePanel.Children.Add(status);

        // Parameters
        var parametersScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(parametersScroll, 1);
        parametersScroll.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowParameters"));
        cardGrid.Children.Add(parametersScroll);

        var parameters = new StackPanel
        {
            Spacing = 18,
            Margin = new Thickness(0, 0, 12, 26),
            MaxWidth = 1000,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        parametersScroll.Content = parameters;

        var shapePanel = new StackPanel { Spacing = 7 };
        shapePanel.Children.Add(CreateLabel("[MathTankShape]", lang));
        var shapeBox = new ComboBox { MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Left };
        shapeBox.Bind(SelectingItemsControl.SelectedIndexProperty, new ReflectionBinding("ShapeIndex"));
        shapeBox.Items.Add(CreateLocalizedItem("[MathTankRectangular]", lang));
        shapeBox.Items.Add(CreateLocalizedItem("[MathTankFlatCylinder]", lang));
        shapeBox.Items.Add(CreateLocalizedItem("[MathTankTorispherical]", lang));
        shapePanel.Children.Add(shapeBox);
        parameters.Children.Add(shapePanel);

        var rectangular = new StackPanel { Spacing = 16 };
        rectangular.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsRectangular"));
        rectangular.Children.Add(CreateDimensionRow(
            CreateField("[MathTankWidth]", "WidthCm", "[MathTankExternalDimensionsHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/rectangular-width.png", 215)));
        rectangular.Children.Add(CreateDimensionRow(
            CreateField("[MathTankLength]", "LengthCm", "[MathTankExternalDimensionsHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/rectangular-length.png", 182)));
        rectangular.Children.Add(CreateDimensionRow(
            CreateField("[MathTankHeight]", "HeightCm", "[MathTankExternalDimensionsHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/rectangular-height.png", 157)));
        parameters.Children.Add(rectangular);

        var flatCylinder = new StackPanel { Spacing = 16 };
        flatCylinder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsFlatCylinder"));
        flatCylinder.Children.Add(CreateDimensionRow(
            CreateField("[MathTankLength]", "LengthCm", "[MathTankExternalDimensionsHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/flat-length.png", 180)));
        flatCylinder.Children.Add(CreateDimensionRow(
            CreateField("[MathTankDiameter]", "OuterDiameterCm", "[MathTankExternalDimensionsHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/flat-diameter.png", 246)));
        parameters.Children.Add(flatCylinder);

        var torispherical = new StackPanel { Spacing = 16 };
        torispherical.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsTorispherical"));
        torispherical.Children.Add(CreateDimensionRow(
            CreateField("[MathTankLength]", "LengthCm", "[MathTankTorisphericalLengthHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/torispherical-length.png", 165)));
        torispherical.Children.Add(CreateDimensionRow(
            CreateField("[MathTankDiameter]", "OuterDiameterCm", "[MathTankExternalDimensionsHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/torispherical-diameter.png", 246)));
        parameters.Children.Add(torispherical);

        parameters.Children.Add(CreateDimensionRow(
            CreateField("[MathTankSensorLength]", "SensorLengthCm", "[MathTankSensorLengthHint]", lang),
            CreateDiagram("avares://ValraDor/Res/Images/MathTank/sensor-length.png", 205)));

        var bottomDiagrams = new Grid();
        var rectangularBottom = CreateDiagram("avares://ValraDor/Res/Images/MathTank/rectangular-bottom.png", 165);
        rectangularBottom.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsRectangular"));
        bottomDiagrams.Children.Add(rectangularBottom);
        var flatBottom = CreateDiagram("avares://ValraDor/Res/Images/MathTank/flat-bottom.png", 246);
        flatBottom.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsFlatCylinder"));
        bottomDiagrams.Children.Add(flatBottom);
        var torisphericalBottom = CreateDiagram("avares://ValraDor/Res/Images/MathTank/torispherical-bottom.png", 246);
        torisphericalBottom.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsTorispherical"));
        bottomDiagrams.Children.Add(torisphericalBottom);
        parameters.Children.Add(CreateDimensionRow(
            CreateField("[MathTankBottomDistance]", "DistanceToBottomCm", "[MathTankBottomDistanceHint]", lang),
            bottomDiagrams));

        var wallRangeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 20 };
        parameters.Children.Add(wallRangeGrid);

        var wallPanel = new StackPanel { Spacing = 7 };
        Grid.SetColumn(wallPanel, 0);
        wallPanel.Children.Add(CreateLabel("[MathTankWall]", lang));
        wallPanel.Children.Add(CreateInput("WallThicknessCm"));
        wallPanel.Children.Add(CreateHint("[MathTankWallHint]", lang));
        wallRangeGrid.Children.Add(wallPanel);

        var rangePanel = new StackPanel { Spacing = 7 };
        Grid.SetColumn(rangePanel, 1);
        rangePanel.Children.Add(CreateLabel("[MathTankRange]", lang));
        var rangeBox = new ComboBox();
        rangeBox.Bind(SelectingItemsControl.SelectedIndexProperty, new ReflectionBinding("MeasurementRangeIndex"));
        rangeBox.Items.Add(new ComboBoxItem { Content = "1023" });
        rangeBox.Items.Add(new ComboBoxItem { Content = "4095" });
        rangePanel.Children.Add(rangeBox);
        rangePanel.Children.Add(CreateHint("[MathTankRangeHint]", lang));
        wallRangeGrid.Children.Add(rangePanel);

        var volumeRowsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 20 };
        parameters.Children.Add(volumeRowsGrid);

        var volumePanel = new StackPanel { Spacing = 7 };
        Grid.SetColumn(volumePanel, 0);
        volumePanel.Children.Add(CreateLabel("[MathTankTotalVolume]", lang));
        volumePanel.Children.Add(CreateInput("TotalVolumeLiters"));
        volumeRowsGrid.Children.Add(volumePanel);

        var rowsPanel = new StackPanel { Spacing = 7 };
        Grid.SetColumn(rowsPanel, 1);
        rowsPanel.Children.Add(CreateLabel("[MathTankRows]", lang));
        rowsPanel.Children.Add(CreateInput("RowCount"));
        rowsPanel.Children.Add(CreateHint("[MathTankRowsHint]", lang));
        volumeRowsGrid.Children.Add(rowsPanel);

        var warning = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14)
        };
        warning.Bind(Border.BackgroundProperty, warning.GetResourceObservable("SubtleBrush"));
        warning.Child = CreateHint("[MathTankAccuracyWarning]", lang);
        parameters.Children.Add(warning);

        var generateButton = new Button
        {
            Classes = { "accent" },
            Height = 54,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 300
        };
        generateButton.Bind(ContentControl.ContentProperty, LangBinding("[MathTankGenerate]", lang));
        generateButton.Bind(Button.CommandProperty, new ReflectionBinding("GenerateCommand"));
        parameters.Children.Add(generateButton);

        // Results
        var results = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1,300"), ColumnSpacing = 24 };
        Grid.SetRow(results, 1);
        results.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowResults"));
        cardGrid.Children.Add(results);

        var resultsMain = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(resultsMain, 0);
        results.Children.Add(resultsMain);

        var segmentTrack = new Border
        {
            Classes = { "segmentTrack", "onWhite" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 18)
        };
        resultsMain.Children.Add(segmentTrack);

        var segments = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        segmentTrack.Child = segments;

        var tableTab = new Button { Classes = { "segment" } };
        Grid.SetColumn(tableTab, 0);
        tableTab.BindClass("active", new ReflectionBinding("IsTableTab"), null);
        tableTab.Bind(ContentControl.ContentProperty, LangBinding("[BleTankCalibrationTableTab]", lang));
        tableTab.Bind(Button.CommandProperty, new ReflectionBinding("SelectTableCommand"));
        segments.Children.Add(tableTab);

        var chartTab = new Button { Classes = { "segment" } };
        Grid.SetColumn(chartTab, 1);
        chartTab.BindClass("active", new ReflectionBinding("IsChartTab"), null);
        chartTab.Bind(ContentControl.ContentProperty, LangBinding("[BleTankCalibrationChartTab]", lang));
        chartTab.Bind(Button.CommandProperty, new ReflectionBinding("SelectChartCommand"));
        segments.Children.Add(chartTab);

        var table = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(table, 1);
        table.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsTableTab"));
        resultsMain.Children.Add(table);

        var tableHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,*,*,44"),
            Margin = new Thickness(0, 0, 10, 8)
        };
        Grid.SetRow(tableHeader, 0);
        table.Children.Add(tableHeader);

        var levelHeader = new TextBlock { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(levelHeader, 1);
        levelHeader.Bind(TextBlock.TextProperty, LangBinding("[BleFieldLevel]", lang));
        tableHeader.Children.Add(levelHeader);

        var litersHeader = new TextBlock { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(litersHeader, 2);
        litersHeader.Bind(TextBlock.TextProperty, LangBinding("[BleTankCalibrationLiters]", lang));
        tableHeader.Children.Add(litersHeader);

        var tableScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 10, 0)
        };
        Grid.SetRow(tableScroll, 1);
        table.Children.Add(tableScroll);

        var rowsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TdTankTableRow>((_, _) => BuildTableRow())
        };
        rowsList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Rows"));
        tableScroll.Content = rowsList;

        var chart = new TankCalibrationChart();
        Grid.SetRow(chart, 1);
        chart.Bind(TankCalibrationChart.RowsProperty, new ReflectionBinding("Rows"));
        chart.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsChartTab"));
        resultsMain.Children.Add(chart);

        var divider = new Border { Width = 1 };
        Grid.SetColumn(divider, 1);
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("BorderBrush"));
        results.Children.Add(divider);

        var side = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(side, 2);
        results.Children.Add(side);

        var sidePanel = new StackPanel { Spacing = 12 };
        side.Children.Add(sidePanel);

        var addRowButton = new Button { Height = 46 };
        addRowButton.Bind(ContentControl.ContentProperty, LangBinding("[MathTankAddRow]", lang));
        addRowButton.Bind(Button.CommandProperty, new ReflectionBinding("AddRowCommand"));
        sidePanel.Children.Add(addRowButton);

        var fileCard = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14)
        };
        fileCard.Bind(Border.BackgroundProperty, fileCard.GetResourceObservable("SubtleBrush"));
        fileCard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasFile"));
        sidePanel.Children.Add(fileCard);

        var filePanel = new StackPanel { Spacing = 4 };
        fileCard.Child = filePanel;

        var liveFile = new TextBlock { Classes = { "muted" }, FontSize = 11 };
        liveFile.Bind(TextBlock.TextProperty, LangBinding("[BleTankCalibrationLiveFile]", lang));
        filePanel.Children.Add(liveFile);

        var fileName = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        fileName.Bind(TextBlock.TextProperty, new ReflectionBinding("FileName"));
        filePanel.Children.Add(fileName);

        var fileFolder = new TextBlock { Classes = { "muted" }, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        fileFolder.Bind(TextBlock.TextProperty, new ReflectionBinding("FileFolder"));
        filePanel.Children.Add(fileFolder);

        var sensorLimit = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        sensorLimit.Bind(TextBlock.TextProperty, new ReflectionBinding("SensorLimitText"));
        sensorLimit.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSensorBacked"));
        sidePanel.Children.Add(sensorLimit);

        var finishButton = new Button
        {
            Classes = { "accent" },
            Height = 58,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetRow(finishButton, 1);
        finishButton.Bind(ContentControl.ContentProperty, LangBinding("[BleTankCalibrationFinish]", lang));
        finishButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanFinish"));
        finishButton.Bind(Button.CommandProperty, new ReflectionBinding("FinishCommand"));
        side.Children.Add(finishButton);

        // Busy overlay
        var busy = new Border { Classes = { "busyScrim", "overlayFade" } };
        busy.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
        root.Children.Add(busy);

        var busyPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16
        };
        busy.Child = busyPanel;

        var spinner = new Grid { Classes = { "spinnerRing", "spinner" } };
        busyPanel.Children.Add(spinner);

        spinner.Children.Add(new Ellipse
        {
            Width = 46,
            Height = 46,
            Stroke = new ImmutableSolidColorBrush(0x26DE2A2B),
            StrokeThickness = 4
        });

        var arc = new Path
        {
            StrokeThickness = 4,
            Data = Geometry.Parse("M23,2 A21,21 0 1 1 2,23")
        };
        arc.Bind(Shape.StrokeProperty, arc.GetResourceObservable("AccentBrush"));
        spinner.Children.Add(arc);

        var busyText = new TextBlock { Classes = { "h2" } };
        busyText.Bind(TextBlock.TextProperty, new ReflectionBinding("BusyText"));
        busyPanel.Children.Add(busyText);
    }

    /// <summary>
    /// Returns null when there is no running application or the key is not found, so callers must
    /// accept a null image or language source.
    /// </summary>
    private static object? FindAppResource(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var value) ? value : null;

    /// <summary>
    /// Paths such as "[MathTankShape]" are indexer lookups on the lang object, not on the
    /// DataContext.
    /// </summary>
    private static ReflectionBinding LangBinding(string path, object? lang) =>
        new ReflectionBinding(path) { Source = lang };

    private static ComboBoxItem CreateLocalizedItem(string path, object? lang)
    {
        var item = new ComboBoxItem();
        item.Bind(ContentControl.ContentProperty, LangBinding(path, lang));
        return item;
    }

    private static TextBlock CreateLabel(string path, object? lang)
    {
        var label = new TextBlock { Classes = { "label" } };
        label.Bind(TextBlock.TextProperty, LangBinding(path, lang));
        return label;
    }

    private static TextBlock CreateHint(string path, object? lang)
    {
        var hint = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        hint.Bind(TextBlock.TextProperty, LangBinding(path, lang));
        return hint;
    }

    private static TextBox CreateInput(string path)
    {
        var input = new TextBox { Classes = { "mono" } };
        // PropertyChanged sends every keystroke to the view model immediately instead of waiting
        // for the box to lose focus.
        input.Bind(TextBox.TextProperty, new ReflectionBinding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return input;
    }

    private static StackPanel CreateField(string labelPath, string valuePath, string hintPath, object? lang)
    {
        var field = new StackPanel { Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        field.Children.Add(CreateLabel(labelPath, lang));
        field.Children.Add(CreateInput(valuePath));
        field.Children.Add(CreateHint(hintPath, lang));
        return field;
    }

    private static Grid CreateDimensionRow(Control field, Control diagram)
    {
        // The field takes the remaining width, and the diagram always sits in a fixed 380-wide
        // column on the right.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,380"), ColumnSpacing = 28 };
        row.Children.Add(field);
        Grid.SetColumn(diagram, 1);
        row.Children.Add(diagram);
        return row;
    }

    /// <summary>
    /// Uniform stretch keeps the diagram's aspect ratio, and maxHeight caps how tall it can grow.
    /// </summary>
    private static Image CreateDiagram(string uri, double maxHeight) => new Image
    {
        Source = new Bitmap(AssetLoader.Open(new Uri(uri))),
        Stretch = Stretch.Uniform,
        MaxHeight = maxHeight
    };
}
