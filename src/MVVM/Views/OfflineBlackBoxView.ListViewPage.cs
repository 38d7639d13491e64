using System;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.VisualTree;
using ValraDor.MVVM.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Offline black-box data viewer. Registers the chart's label, graph and zoom
/// controls with the viewmodel.
/// </summary>
public partial class OfflineBlackBoxView : UserControl
{
    public OfflineBlackBoxView()
    {
        InitializeComponent();

        // DataContext is usually still null inside the constructor, so this registration only runs
        // when a viewmodel was assigned before InitializeComponent finished; a later DataContext
        // change does not register the controls.
        if (DataContext is BlackBoxOfflineViewModel vm)
        {
            vm.RegisterChartControls(
                parentLabel1, parentLabel2, parentLabel3, parentLabel4, parentLabel5,
                graphOne, graphTwo, graphThree, graphFour, graphFive,
                graphSeconds, graphZoomInPercent, graphZoomInSeconds);
        }
    }

    /// <summary>
    /// Template used to display a chart segment.
    /// </summary>
    private static DataTemplate CreateChartSegmentTemplate()
    {
        return new DataTemplate
        {
            DataType = typeof(BlackBoxChartSegmentViewModel)
        };
    }

    private void ListView_Loaded(object sender, RoutedEventArgs e)
    {
        HideListScrollBar(sender as ListView);
    }

    /// <summary>
    /// Disables the list's horizontal scrollbar and removes the bottom margin
    /// of the items host.
    /// </summary>
    private void HideListScrollBar(ListView? lv)
    {
        if (lv is null) return;

        // FindDescendantOfType searches the visual tree, which exists only after the template is
        // applied, so this must run from Loaded rather than the constructor.
        var scroller = lv.FindDescendantOfType<ScrollViewer>();
        if (scroller is not null) scroller.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;

        var panel = lv.FindDescendantOfType<Avalonia.Controls.Presenters.ItemsPresenter>();
        var itemsHost = panel?.FindDescendantOfType<WrapPanel>();
        // A null host or a zero bottom margin leaves the layout untouched; only the bottom edge is
        // reset, the other three sides are kept.
        if (itemsHost?.Margin.Bottom > 0)
            itemsHost.Margin = new Avalonia.Thickness(itemsHost.Margin.Left, itemsHost.Margin.Top, itemsHost.Margin.Right, 0);
    }

    private void Minus10Click(object? sender, RoutedEventArgs e)
    {
        // Negative steps zoom out; the viewmodel decides how the step is bounded.
        if (DataContext is BlackBoxOfflineViewModel vm) vm.ApplyZoomStep(-10);
    }

    private void Minus1Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BlackBoxOfflineViewModel vm) vm.ApplyZoomStep(-1);
    }
}

/// <summary>
/// Converter: file path -> Bool, true when the file is currently selected.
/// One-way only; ConvertBack never pushes a value back.
/// </summary>
public class FilePathIsSelectedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-string and empty values count as not selected, so the static set is never
        // queried with them.
        if (value is not string s || string.IsNullOrEmpty(s)) return false;
        return BlackBoxOfflineViewModel.SelectedFilePaths.Contains(s);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}
