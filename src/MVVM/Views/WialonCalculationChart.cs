/*
 * Draws a piecewise-linear calibration from a sensor's calculation table, where each row supplies
 * a breakpoint X and coefficients A and B. The value at x is A*x+B of the last row whose X does
 * not exceed x, and left of all breakpoints the lowest row is used. Render pads the X range by 10%
 * on each side and evaluates the function at the padded ends and at every breakpoint to find the Y
 * range. It pads that range too, then draws a labelled 6x6 grid, the axes and the polyline through
 * those points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ValraDor.Modules;
using static ValraDor.MVVM.ViewModels.BlackBoxAnalysisData;

namespace ValraDor.MVVM.Views;

public sealed class WialonCalculationChart : Control
{
    public static readonly StyledProperty<WialonSensor?> SensorProperty =
        AvaloniaProperty.Register<WialonCalculationChart, WialonSensor?>(nameof(Sensor));

    /// <summary>
    /// Any property change redraws the control, including assigning Sensor or a change of bounds.
    /// </summary>
    public WialonCalculationChart() => PropertyChanged += (_, _) => InvalidateVisual();

    public WialonSensor? Sensor
    {
        get => GetValue(SensorProperty);
        set => SetValue(SensorProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var bounds = Bounds;
        // Margins are 48 px left for Y labels, 14 top, 18 right and 36 bottom for X labels; the
        // size is clamped to at least 1.
        var plot = new Rect(48, 14, Math.Max(1, bounds.Width - 48 - 18), Math.Max(1, bounds.Height - 14 - 36));
        var axisBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x6C, 0x7A));
        var gridPen = new Pen(new SolidColorBrush(Color.FromRgb(0xE7, 0xEA, 0xEF)));
        var axisPen = new Pen(new SolidColorBrush(Color.FromRgb(0xB2, 0xB8, 0xC2)));
        IReadOnlyList<WialonCalculationRow> rows = Sensor?.CalculationTable ?? Array.Empty<WialonCalculationRow>();
        if (rows.Count == 0)
        {
            Draw(context, LanguageManager.GetString("WialonAnalysisNoCalculationRows"), axisBrush, 12,
                new Point(plot.Left + 8, plot.Top + 10));
            return;
        }

        double minXValue = rows.Min(row => row.X);
        double maxXValue = rows.Max(row => row.X);
        // X values 10..50 give a padding of 4 and a range of 6..54, while a single X of 0 gives a
        // padding of 1, so the range never has zero width.
        double xPadding = minXValue == maxXValue
            ? Math.Max(Math.Abs(minXValue) * 0.1, 1)
            : (maxXValue - minXValue) * 0.1;
        double minX = minXValue - xPadding;
        double maxX = maxXValue + xPadding;
        double minY = ValueAt(minX);
        double ValueAt(double x)
        {
            // Rows are sorted on every call. Given rows (X=0,A=2,B=1) and (X=10,A=1,B=11),
            // ValueAt(5)=11 and ValueAt(15)=26, and ValueAt(-1)=-1 because the first segment is
            // extrapolated.
            WialonCalculationRow segment = rows.OrderBy(row => row.X).LastOrDefault(row => row.X <= x)
                ?? rows.OrderBy(row => row.X).First();
            return segment.A * x + segment.B;
        }
        double maxY = ValueAt(maxX);
        // These breakpoints plus the padded ends are exactly the vertices of the drawn polyline,
        // so their values bound everything the line shows.
        foreach (WialonCalculationRow row in rows)
        {
            double yValue = ValueAt(row.X);
            minY = Math.Min(minY, yValue);
            maxY = Math.Max(maxY, yValue);
        }

        double yPadding = minY == maxY ? Math.Max(Math.Abs(minY) * 0.1, 1) : (maxY - minY) * 0.1;
        minY -= yPadding;
        maxY += yPadding;

        // Y is inverted, so larger values sit nearer plot.Top.
        Point Map(double x, double y) => new(
            plot.Left + ((x - minX) / (maxX - minX)) * plot.Width,
            plot.Bottom - ((y - minY) / (maxY - minY)) * plot.Height);

        // Loop runs for t = 0, 0.2, …, 1, giving six grid lines and labels per axis.
        for (int i = 0; i <= 5; i++)
        {
            double t = i / 5.0;
            var x = Map(minX + (maxX - minX) * t, minY);
            var y = Map(minX, minY + (maxY - minY) * t);
            context.DrawLine(gridPen, new Point(x.X, plot.Top), new Point(x.X, plot.Bottom));
            context.DrawLine(gridPen, new Point(plot.Left, y.Y), new Point(plot.Right, y.Y));
            Draw(context, (minX + (maxX - minX) * t).ToString("0.##", CultureInfo.CurrentCulture), axisBrush, 9,
                new Point(x.X - 10, plot.Bottom + 6));
            Draw(context, (minY + (maxY - minY) * t).ToString("0.##", CultureInfo.CurrentCulture), axisBrush, 9,
                new Point(2, y.Y - 6));
        }

        context.DrawLine(axisPen, new Point(plot.Left, plot.Top), new Point(plot.Left, plot.Bottom));
        context.DrawLine(axisPen, new Point(plot.Left, plot.Bottom), new Point(plot.Right, plot.Bottom));

        // The line only connects values at the padded ends and the sorted breakpoints, so a change
        // between adjacent segments appears as a slope running from the previous breakpoint.
        var points = new List<double> { minX };
        points.AddRange(rows.Select(row => row.X).OrderBy(x => x));
        points.Add(maxX);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is opened unfilled and drawn with a null fill brush, so only the stroke
            // appears.
            ctx.BeginFigure(Map(points[0], ValueAt(points[0])), false);
            foreach (double x in points.Skip(1)) ctx.LineTo(Map(x, ValueAt(x)));
        }

        var lineBrush = new SolidColorBrush(Color.FromRgb(0x16, 0x87, 0xF9));
        context.DrawGeometry(null, new Pen(lineBrush, 2.5), geometry);
        Draw(context, "X", axisBrush, 11, new Point(plot.Left + plot.Width / 2, plot.Bottom + 21));
        Draw(context, "Y", axisBrush, 11, new Point(18, plot.Top + plot.Height / 2));
    }

    private static void Draw(DrawingContext context, string text, IBrush brush, double size, Point point)
    {
        // Text always uses the Inter typeface, left-to-right flow and the current culture, and the
        // point gives the text's top-left corner.
        context.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Inter"), size, brush), point);
    }
}
