/*
 * Builds in code the card that shows one Wialon sensor's analysis: a header, a calculation area
 * with a table beside a chart, a list of calculated pairs, and a row of bounds. Nearly every value
 * is a reflection binding resolved at runtime against the card's inherited DataContext. The card
 * therefore expects that context to expose Name, Id, CalculationTable, LowerBound, UpperBound and
 * ApplyBoundsAfterCalculation. Localized labels bind through an indexer on the "Lang" resource,
 * which is looked up once and passed to each helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Black box session view with inline Wialon sensor analysis.
/// </summary>
public partial class OfflineBlackBoxView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Builds the analysis card of one Wialon sensor: header, calculation table
    /// with chart, calculated pairs and the bounds.
    /// </summary>
    private Control BuildWialonSensorCard()
    {
        // Looked up once here and used as the explicit Source of every indexer binding below, so
        // labels come from this object rather than from the sensor DataContext.
        var lang = this.FindResource("Lang");

        var card = new Border
        {
            Width = 620,
            MaxWidth = 620,
            Background = new ImmutableSolidColorBrush(0xFFFCFDFE),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 14, 14)
        };
        // Binding to the resource observable instead of assigning a brush once lets the border
        // follow later changes to the "BorderBrush" resource.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderBrush"));

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 14
        };
        // The four Auto rows hold, in order, the header, the calculation area, the calculated
        // pairs and the bounds.
        card.Child = layout;

        // Header: sensor name and id
        var header = new StackPanel { Spacing = 2 };
        // BoundText resolves "Name" against the card's DataContext, so the title is the sensor's
        // own Name value.
        var name = BoundText("Name");
        name.FontSize = 16;
        name.FontWeight = FontWeight.SemiBold;
        name.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(name);

        var idRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var idLabel = LocalizedText("WialonAnalysisSensorId", lang);
        idLabel.Classes.Add("muted");
        idRow.Children.Add(idLabel);
        var id = BoundText("Id");
        id.Classes.Add("muted");
        idRow.Children.Add(id);
        header.Children.Add(idRow);
        layout.Children.Add(header);

        // Calculation table and chart
        var calculation = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 18
        };
        // The table sits in column 0 and the chart in column 1. With a 620 px card, 1 px borders,
        // 16 px padding on each side and 18 px spacing, each column gets (620 - 2 - 32 - 18) / 2 =
        // 284 px, which is above the chart's 260 px minimum.
        Grid.SetRow(calculation, 1);

        var tablePanel = new StackPanel { Spacing = 6 };
        var tableTitle = LocalizedText("WialonAnalysisCalculationTable", lang);
        tableTitle.FontWeight = FontWeight.SemiBold;
        tablePanel.Children.Add(tableTitle);

        var tableHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Margin = new Thickness(4, 0, 4, 0)
        };
        // Without a Grid.SetColumn call this header stays in column 0. The X, a and b headers are
        // literal text and are not localized.
        tableHeader.Children.Add(new TextBlock { Text = "X", FontWeight = FontWeight.SemiBold });
        var headerA = new TextBlock { Text = "a", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(headerA, 1);
        tableHeader.Children.Add(headerA);
        var headerB = new TextBlock { Text = "b", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(headerB, 2);
        tableHeader.Children.Add(headerB);
        tablePanel.Children.Add(tableHeader);

        tablePanel.Children.Add(Separator());

        var tableItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCalculationTableRow())
        };
        tableItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("CalculationTable"));
        tablePanel.Children.Add(tableItems);
        calculation.Children.Add(tablePanel);

        var chart = new WialonCalculationChart
        {
            Height = 210,
            MinWidth = 260
        };
        Grid.SetColumn(chart, 1);
        // A ReflectionBinding with no path binds to the DataContext itself, so the chart receives
        // the whole sensor object rather than one of its properties.
        chart.Bind(WialonCalculationChart.SensorProperty, new ReflectionBinding());
        calculation.Children.Add(chart);
        layout.Children.Add(calculation);

        // Calculated pairs
        var pairsBorder = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFD8DEE6),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(pairsBorder, 2);

        var pairsPanel = new StackPanel { Spacing = 7 };
        var pairsTitle = LocalizedText("WialonAnalysisCalculatedPairs", lang);
        pairsTitle.FontWeight = FontWeight.SemiBold;
        pairsPanel.Children.Add(pairsTitle);

        var pairsHint = LocalizedText("WialonAnalysisCalculatedPairsHint", lang);
        pairsHint.Classes.Add("muted");
        pairsHint.TextWrapping = TextWrapping.Wrap;
        pairsPanel.Children.Add(pairsHint);

        var pairsHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(4, 0, 4, 0)
        };
        pairsHeader.Children.Add(new TextBlock { Text = "X", FontWeight = FontWeight.SemiBold });
        var headerY = LocalizedText("WialonAnalysisCalculatedY", lang);
        headerY.FontWeight = FontWeight.SemiBold;
        Grid.SetColumn(headerY, 1);
        pairsHeader.Children.Add(headerY);
        pairsPanel.Children.Add(pairsHeader);

        pairsPanel.Children.Add(Separator());

        var pairItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCalculatedPairRow())
        };
        // Uses the same CalculationTable source as the table above, so there is one pair row per
        // table row, rendered by a different template.
        pairItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("CalculationTable"));
        pairsPanel.Children.Add(pairItems);

        // This notice is shown only while the calculation table is empty (a negated Count binding).
        var pairsUnavailable = LocalizedText("WialonAnalysisPairsUnavailable", lang);
        // Count 0 turns into false and is negated to true, so the notice is visible; with Count 3
        // it becomes true, then false, and the notice is hidden.
        pairsUnavailable.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!CalculationTable.Count"));
        pairsUnavailable.Classes.Add("muted");
        pairsUnavailable.TextWrapping = TextWrapping.Wrap;
        pairsPanel.Children.Add(pairsUnavailable);

        pairsBorder.Child = pairsPanel;
        layout.Children.Add(pairsBorder);

        // Bounds
        var bounds = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 18,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Three equal columns hold the lower bound, the upper bound and the apply checkbox.
        Grid.SetRow(bounds, 3);

        var lowerPanel = new StackPanel { Spacing = 2 };
        var lowerLabel = LocalizedText("WialonAnalysisLowerBound", lang);
        lowerLabel.Classes.Add("muted");
        lowerPanel.Children.Add(lowerLabel);
        lowerPanel.Children.Add(BoundText("LowerBound"));
        bounds.Children.Add(lowerPanel);

        var upperPanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(upperPanel, 1);
        var upperLabel = LocalizedText("WialonAnalysisUpperBound", lang);
        upperLabel.Classes.Add("muted");
        upperPanel.Children.Add(upperLabel);
        upperPanel.Children.Add(BoundText("UpperBound"));
        bounds.Children.Add(upperPanel);

        // Because the checkbox is disabled, it only displays ApplyBoundsAfterCalculation; the user
        // cannot toggle it from this card.
        var applyBounds = new CheckBox
        {
            IsEnabled = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(applyBounds, 2);
        // CheckBox content is not a TextBlock, so the indexer binding used by LocalizedText is
        // repeated here with the same lang source.
        applyBounds.Bind(ContentControl.ContentProperty,
            new ReflectionBinding("[WialonAnalysisApplyAfterCalculation]") { Source = lang });
        applyBounds.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("ApplyBoundsAfterCalculation"));
        bounds.Children.Add(applyBounds);
        layout.Children.Add(bounds);

        return card;
    }

    /// <summary>
    /// Wraps the key in an indexer path; for example, "WialonAnalysisLowerBound" becomes
    /// "[WialonAnalysisLowerBound]" and is evaluated on lang instead of on the DataContext.
    /// </summary>
    private static TextBlock LocalizedText(string key, object? lang)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new ReflectionBinding($"[{key}]") { Source = lang });
        return text;
    }

    /// <summary>
    /// The path is resolved against whatever DataContext the TextBlock inherits at runtime, so it
    /// only shows a value once it is placed inside the card.
    /// </summary>
    private static TextBlock BoundText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }

    /// <summary>
    /// A 1 px filled Border that stretches to its parent's width and serves as the rule under the
    /// table and pair headers.
    /// </summary>
    private static Border Separator()
    {
        return new Border
        {
            Height = 1,
            Background = new ImmutableSolidColorBrush(0xFFC9CFD7)
        };
    }
}
