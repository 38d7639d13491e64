/*
 * Builds, in code, the Avalonia controls for showing vehicle axles, and the panels that hold them.
 * The two template methods create a fresh control tree for each VehicleLayoutAxle or
 * VehicleArtworkAxle item. Every binding inside those trees names a property path and has no
 * source, so it resolves against the item set as the control's DataContext. The item panels set
 * only layout, either a plain Canvas or a horizontal row.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Http;
using System.Runtime.CompilerServices;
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
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using ValraDor.MVVM.ViewModels;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValraDor.MVVM.Views;

public partial class EcargoConfigurationView : UserControl
{
    /// <summary>
    /// Creates a new TextBlock on each call, so each item gets its own instance bound to its Label.
    /// </summary>
    private static Control BuildLabelText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        return text;
    }

    private static IDataTemplate BuildLayoutAxleTemplate()
    {
        return new FuncDataTemplate<VehicleLayoutAxle>((_, _) => BuildLayoutAxleMarker());
    }

    /// <summary>
    /// Builds a 48-wide column. It holds a round badge with the item's Marker text in bold white,
    /// and the item's Label in small type beneath it.
    /// </summary>
    private static Control BuildLayoutAxleMarker()
    {
        var panel = new StackPanel
        {
            Width = 48d,
            Spacing = 3d,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var marker = new Border
        {
            Width = 30d,
            Height = 30d,
            CornerRadius = new CornerRadius(15d)
        };
        marker.Bind(Border.BackgroundProperty, new Binding("MarkerColor"));
        marker.Bind(ToolTip.TipProperty, new Binding("Description"));

        var markerText = new TextBlock();
        markerText.Bind(TextBlock.TextProperty, new Binding("Marker"));
        markerText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
        markerText.HorizontalAlignment = HorizontalAlignment.Center;
        markerText.VerticalAlignment = VerticalAlignment.Center;
        markerText.FontWeight = FontWeight.Bold;
        marker.Child = markerText;
        panel.Children.Add(marker);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.FontWeight = FontWeight.SemiBold;
        label.FontSize = 11d;
        panel.Children.Add(label);

        return panel;
    }

    private static IDataTemplate BuildArtworkAxleTemplate()
    {
        return new FuncDataTemplate<VehicleArtworkAxle>((_, _) => BuildArtworkAxleArrow());
    }

    private static Control BuildArtworkAxleArrow()
    {
        var canvas = new Canvas
        {
            Width = 12d,
            Height = 34d
        };

        // In the path data, the first segment is a vertical stem from y 0 to 14 at x 6. The second
        // segment, from (2,10) to (6,14) to (10,10), is a head pointing down at the stem's end.
        var arrow = new Path
        {
            Data = Geometry.Parse("M6,0 L6,14 M2,10 L6,14 L10,10"),
            Stroke = new ImmutableSolidColorBrush(0xFF1F2122),
            StrokeThickness = 1.2
        };
        canvas.Children.Add(arrow);

        var number = new TextBlock();
        // Top 18 puts the number below the arrow, which ends at y 14, and leaves the rest of the
        // 34-high canvas for the text.
        Canvas.SetTop(number, 18d);
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        number.Foreground = new ImmutableSolidColorBrush(0xFFDE2A2B);
        number.FontSize = 12d;
        number.FontWeight = FontWeight.SemiBold;
        number.HorizontalAlignment = HorizontalAlignment.Center;
        // Setting the width to 12, the same as the canvas, gives the number a fixed box matching
        // the canvas.
        number.Width = 12d;
        canvas.Children.Add(number);

        return canvas;
    }

    private static Panel BuildCanvasItemsPanel()
    {
        return new Canvas();
    }

    private static Panel BuildHorizontalItemsPanel()
    {
        var panel = new StackPanel();
        // Values set at Template priority rank below local values, so a value set directly on the
        // panel replaces them.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
        return panel;
    }
}
