/*
 * A plan-view Avalonia control that draws the tank outline scaled to fit, then the sensor marker
 * with dimension lines to the left and bottom edges. Pointer drags and arrow keys change the
 * sensor position on the view model taken from DataContext. Render computes _tankBounds, and Place
 * reads it to turn a pointer point into percentages of the tank's length and width. A press before
 * the first render with dimensions is therefore ignored. Sensor positions are percentages, with Y
 * measured up from the bottom edge, and any change to Scene triggers a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;
using System.Globalization;
using System;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Plan view: drag (or arrow keys) to set the sensor's position in the tank's
/// length/width plane.
/// </summary>
public sealed class Tank3dSensorPlacement : Control
{
    public static readonly StyledProperty<Tank3dPreviewState?> SceneProperty =
        AvaloniaProperty.Register<Tank3dSensorPlacement, Tank3dPreviewState?>(nameof(Scene));

    /// <summary>
    /// Screen rectangle of the tank outline from the last Render; it stays zero-sized until
    /// dimensions are drawn, and while it does Place does nothing.
    /// </summary>
    private Rect _tankBounds;
    private bool _dragging;

    public Tank3dPreviewState? Scene
    {
        get => GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public Tank3dSensorPlacement()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        PropertyChanged += (_, e) =>
        {
            if (e.Property == SceneProperty)
                InvalidateVisual();
        };
        PointerPressed += (_, e) =>
        {
            // Only a left press on a scene that has a sensor starts a drag; capturing the pointer
            // keeps move events arriving after the pointer leaves the control.
            if (Scene is not { HasSensor: true } || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            Focus();
            _dragging = true;
            Place(e.GetPosition(this));
            e.Pointer.Capture(this);
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            if (!_dragging)
                return;
            Place(e.GetPosition(this));
            e.Handled = true;
        };
        PointerReleased += (_, e) =>
        {
            _dragging = false;
            e.Pointer.Capture(null);
        };
        // Ending the drag when capture is lost stops later moves from repositioning the sensor.
        PointerCaptureLost += (_, _) => _dragging = false;
        KeyDown += (_, e) =>
        {
            if (DataContext is not ThreeDimensionalTankCalibrationViewModel vm || Scene is not { HasSensor: true })
                return;
            // One press moves 1 cm, or 10 cm with Shift; Up adds to Y because Y grows from the
            // bottom edge of the plan.
            var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10d : 1d;
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-step, 0d),
                Key.Right => (step, 0d),
                Key.Up => (0d, step),
                Key.Down => (0d, -step),
                _ => (0d, 0d)
            };
            // Any other key maps to (0, 0) and is left unhandled.
            if (dx == 0 && dy == 0)
                return;
            vm.MoveSensorByCentimeters(dx, dy);
            e.Handled = true;
        };
    }

    private void Place(Point point)
    {
        if (_tankBounds.Width <= 0 || _tankBounds.Height <= 0 || DataContext is not ThreeDimensionalTankCalibrationViewModel vm)
            return;
        // Y is flipped by subtracting from Bottom. With Left 65, Width 200 and X 115 this gives
        // 25%; with Top 25, Height 100 and Y 50 it gives (125 − 50) / 100 = 75%. Points outside
        // the outline give values below 0 or above 100 as passed.
        vm.SetSensorPositionFromDiagram(
            100 * (point.X - _tankBounds.Left) / _tankBounds.Width,
            100 * (_tankBounds.Bottom - point.Y) / _tankBounds.Height);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (DataContext is not ThreeDimensionalTankCalibrationViewModel vm || Bounds.Width < 60)
            return;
        var length = vm.PlacementLengthCm;
        var width = vm.PlacementWidthCm;
        if (length <= 0 || width <= 0)
        {
            Label(context, LanguageManager.GetString("Tank3dAwaitingDimensions"), new Point(Bounds.Width / 2, Bounds.Height / 2));
            return;
        }

        // Leaves 130 px horizontally and 50 px vertically for labels. For a 400×200 control,
        // length 300 and width 100 give min(270/300, 150/100) = 0.9, so the tank is 270×90 at (65,
        // 55).
        var scale = Math.Min((Bounds.Width - 130) / length, (Bounds.Height - 50) / width);
        _tankBounds = new Rect((Bounds.Width - length * scale) / 2, (Bounds.Height - width * scale) / 2, length * scale, width * scale);
        var brush = ResourceBrush("BorderBrush", Brushes.Gray);
        var subtle = ResourceBrush("SubtleBrush", Brushes.WhiteSmoke);
        var accent = ResourceBrush("AccentBrush", Brushes.Crimson);
        var pen = new Pen(brush, 1.8);
        var dashed = new Pen(brush, 1, new DashStyle(new double[] { 4, 4 }, 0));
        if (vm.IsBarrel)
            context.DrawEllipse(subtle, pen, _tankBounds);
        else
        {
            // Torispherical tanks round their corners by half the height, capped at 25 px; other
            // non-barrel shapes use 10 px.
            var radius = vm.IsTorispherical ? Math.Min(_tankBounds.Height / 2, 25) : 10;
            context.DrawRectangle(subtle, pen, _tankBounds, radius, radius);
        }
        context.DrawLine(dashed, new Point(_tankBounds.Center.X, _tankBounds.Top), new Point(_tankBounds.Center.X, _tankBounds.Bottom));
        context.DrawLine(dashed, new Point(_tankBounds.Left, _tankBounds.Center.Y), new Point(_tankBounds.Right, _tankBounds.Center.Y));
        var unit = LanguageManager.GetString("Tank3dUnitCm");
        Label(context, $"{length:0.##} {unit}", new Point(_tankBounds.Center.X, _tankBounds.Bottom + 17));
        // Rotating −90° about an origin 25 px left of the tank draws the width label vertically,
        // centred there.
        using (context.PushTransform(Matrix.CreateRotation(-Math.PI / 2) * Matrix.CreateTranslation(_tankBounds.Left - 25, _tankBounds.Center.Y)))
            Label(context, $"{width:0.##} {unit}", new Point(0, 0));

        if (Scene is not { HasSensor: true })
            return;
        // Inverse of Place: percentages back to pixels, with Y measured up from Bottom.
        var sensor = new Point(_tankBounds.Left + vm.SensorPositionX / 100 * _tankBounds.Width, _tankBounds.Bottom - vm.SensorPositionY / 100 * _tankBounds.Height);
        var measure = new Pen(accent, 1.4, new DashStyle(new double[] { 4, 3 }, 0));
        var fromLeft = new Point(_tankBounds.Left, sensor.Y);
        var fromBottom = new Point(sensor.X, _tankBounds.Bottom);
        context.DrawLine(measure, fromLeft, sensor);
        context.DrawLine(measure, fromBottom, sensor);
        Arrow(context, fromLeft, sensor, accent);
        Arrow(context, fromBottom, sensor, accent);
        // Converts percentages to centimetres, so 25% of a 300 cm length shows "75 cm".
        Label(context, $"{vm.SensorPositionX * length / 100:0.#} {unit}", new Point((fromLeft.X + sensor.X) / 2, sensor.Y - 14));
        Label(context, $"{vm.SensorPositionY * width / 100:0.#} {unit}", new Point(sensor.X + 34, (sensor.Y + fromBottom.Y) / 2));
        // Focus thickens the ring from 3 to 4 px so keyboard control is visible.
        context.DrawEllipse(
            ResourceBrush("CardBrush", Brushes.White),
            new Pen(accent, IsFocused ? 4 : 3), sensor, 10, 10);
        context.DrawEllipse(accent, null, sensor, 3.5, 3.5);
    }

    /// <summary>
    /// Falls back when the key is missing for the current theme variant or the resource is not a
    /// brush.
    /// </summary>
    private IBrush ResourceBrush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : fallback;

    private void Label(DrawingContext context, string text, Point center)
    {
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            11,
            ResourceBrush("MutedTextBrush", Brushes.Gray));
        // Shifting by half the measured size centres the text on the given point.
        context.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
    }

    private static void Arrow(DrawingContext context, Point start, Point end, IBrush brush)
    {
        var delta = (Vector)(end - start);
        // Segments shorter than 8 px get no heads; otherwise a 5 px head, 3 px to each side, is
        // drawn at both ends.
        if (delta.Length < 8)
            return;
        var axis = delta / delta.Length;
        var side = new Vector(-axis.Y, axis.X);
        var pen = new Pen(brush, 1.3);
        context.DrawLine(pen, start, start + axis * 5 + side * 3);
        context.DrawLine(pen, start, start + axis * 5 - side * 3);
        context.DrawLine(pen, end, end - axis * 5 + side * 3);
        context.DrawLine(pen, end, end - axis * 5 - side * 3);
    }
}
