/*
 * Draws a small measurement diagram for one input field of a
 * ThreeDimensionalTankCalibrationViewModel, chosen by the Field name and the integer Shape. For
 * some Field and Shape pairs it draws a bitmap loaded from the app's assets and cached in a static
 * dictionary. Other fields are drawn as vector sketches in a fixed design space that is scaled to
 * fit Bounds. While the control is in the visual tree, it listens to PropertyChanged on a
 * DataContext of that view model type and redraws when relevant flags change. The Path, Text and
 * Dimension helpers draw SVG path data, labels and arrowed dimension lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views;

public sealed class Tank3dMeasurementGuide : Control
{
    public static readonly StyledProperty<string> FieldProperty = AvaloniaProperty.Register<Tank3dMeasurementGuide, string>(nameof(Field), "LengthCm");
    public static readonly StyledProperty<int> ShapeProperty = AvaloniaProperty.Register<Tank3dMeasurementGuide, int>(nameof(Shape));
    /// <summary>
    /// Bitmap cache shared by all instances and keyed by image name. Each asset is decoded once and
    /// then reused; nothing in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Images = new();
    private ThreeDimensionalTankCalibrationViewModel? _model;

    public string Field { get => GetValue(FieldProperty); set => SetValue(FieldProperty, value); }
    public int Shape { get => GetValue(ShapeProperty); set => SetValue(ShapeProperty, value); }

    public Tank3dMeasurementGuide()
    {
        // ConnectModel first detaches from any previous model, so firing it on both attach and
        // DataContext change never leaves two handlers on the same model.
        AttachedToVisualTree += (_, _) => ConnectModel();
        DetachedFromVisualTree += (_, _) => DisconnectModel();
        DataContextChanged += (_, _) => ConnectModel();
    }

    private void ConnectModel()
    {
        DisconnectModel();
        _model = DataContext as ThreeDimensionalTankCalibrationViewModel;
        if (_model is not null) _model.PropertyChanged += ModelChanged;
    }

    private void DisconnectModel()
    {
        if (_model is not null) _model.PropertyChanged -= ModelChanged;
        _model = null;
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A field whose name contains "RadiusCm" maps to the view model's chamfer flag for that
        // edge (e.g. "XRadiusCm" becomes "XIsChamfer"), so toggling chamfer or round repaints the
        // edge sketch. Other model changes are ignored.
        if (e.PropertyName == Field.Replace("RadiusCm", "IsChamfer") || e.PropertyName == nameof(ThreeDimensionalTankCalibrationViewModel.HasEllipticalCrossSection))
            InvalidateVisual();
    }

    static Tank3dMeasurementGuide()
    {
        // Changes to Field and Shape trigger a redraw through AffectsRender, while view model
        // changes are handled separately by ModelChanged.
        AffectsRender<Tank3dMeasurementGuide>(FieldProperty, ShapeProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // An empty or collapsed control skips drawing; the scale divisions below would otherwise
        // yield zero or negative sizes.
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;

        // Shape 0 selects the "rectangular-" images, 1 the "flat-" images and 2 the
        // "torispherical-" images. Unmatched pairs give null and fall through to the vector
        // sketches.
        var image = Field switch
        {
            "SensorLengthCm" => "sensor-length",
            "LengthCm" when Shape == 0 => "rectangular-length",
            "WidthCm" when Shape == 0 => "rectangular-width",
            "HeightCm" when Shape == 0 => "rectangular-height",
            "OuterDiameterCm" when Shape == 1 => "flat-diameter",
            "LengthCm" when Shape == 1 => "flat-length",
            "LengthCm" when Shape == 2 => "torispherical-length",
            "OuterDiameterCm" when Shape == 2 => "torispherical-diameter",
            _ => null
        };
        // Rounded white background drawn first, so every branch below paints on top of it.
        context.DrawRectangle(Brushes.White, null, new Rect(Bounds.Size), 8, 8);
        if (Field == "EdgeSetbacksHelp")
        {
            DrawEdgeExamples(context);
            return;
        }
        if (image is not null)
        {
            if (!Images.TryGetValue(image, out var bitmap))
            {
                using var stream = AssetLoader.Open(new Uri($"avares://ValraDor/Res/Images/MathTank/{image}.png"));
                Images[image] = bitmap = new Bitmap(stream);
            }
            // For "sensor-length" only a sub-rectangle of the bitmap is drawn; every other image
            // is used whole.
            var source = image == "sensor-length" ? new Rect(0, 63, 738, 297) : new Rect(bitmap.Size);
            // Uniform fit that keeps the aspect ratio inside a 20-unit horizontal and 8-unit
            // vertical margin. Example: bounds 400x200 with a 738x297 source give min(380/738,
            // 192/297) ≈ 0.515, a 380x153 image placed at about (10, 23.5).
            var zoom = Math.Min((Bounds.Width - 20) / source.Width, (Bounds.Height - 8) / source.Height);
            var size = new Size(source.Width * zoom, source.Height * zoom);
            context.DrawImage(bitmap, source, new Rect((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2, size.Width, size.Height));
            return;
        }
        // Vector sketches use a 320x110 design space. Scale applies first, then the offset, which
        // centres horizontally only, so spare height stays below the drawing. Example: bounds
        // 640x110 give scale 1 and x offset 160.
        var scale = Math.Min(Bounds.Width / 320, Bounds.Height / 110);
        using var state = context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation((Bounds.Width - 320 * scale) / 2, 0));
        var pen = new Pen(Brushes.SlateGray, 1.6);
        var auxiliary = new Pen(Brushes.Gray, 1.0, dashStyle: new DashStyle(new[] { 4.0, 3.0 }, 0));
        var accent = new Pen(Brushes.Crimson, 1.6);
        // Shapes 1 and 2 with a width or height field get an elliptical cross-section with centre
        // lines and a w or h dimension. The pattern tests Field against either string.
        if ((Shape is 1 or 2) && Field is "WidthCm" or "HeightCm")
        {
            var (left, top, right, bottom) = (76, 18, 244, 82);
            context.DrawEllipse(new SolidColorBrush(Color.Parse("#F7F9FB")), pen, new Rect(left, top, right - left, bottom - top));
            Path(context, $"M{left},50 L{right},50 M160,{top} L160,{bottom}", auxiliary);
            if (Field == "WidthCm")
            {
                Path(context, $"M{left},{bottom} L{left},96 M{right},{bottom} L{right},96", new Pen(Brushes.Gray, 0.8));
                Dimension(context, new Point(left, 98), new Point(right, 98), "w", new Point(156, 84));
            }
            else
            {
                Path(context, $"M{right},{top} L266,{top} M{right},{bottom} L266,{bottom}", new Pen(Brushes.Gray, 0.8));
                Dimension(context, new Point(268, top), new Point(268, bottom), "h", new Point(276, 43));
            }
            return;
        }
        if (Field.Contains("EdgeRadius"))
        {
            // Reads the chamfer flag by reflection from the property named as in ModelChanged. A
            // missing property or a value other than true draws the rounded arc.
            var chamfer = DataContext is ThreeDimensionalTankCalibrationViewModel model && model.GetType().GetProperty(Field.Replace("RadiusCm", "IsChamfer"))?.GetValue(model) is true;
            Path(context, "M100,12 L100,42 M158,90 L260,90", pen);
            Path(context, "M100,42 L100,90 L158,90", auxiliary);
            // The accent joins (100,42) and (158,90), which are the endpoints of dimensions b and
            // a. Chamfer draws a straight cut and radius draws an elliptical arc.
            Path(context, chamfer ? "M100,42 L158,90" : "M100,42 A58,48 0 0 0 158,90", accent);
            Dimension(context, new Point(82, 42), new Point(82, 90), "b");
            Dimension(context, new Point(100, 101), new Point(158, 101), "a");
            Text(context, chamfer ? "C" : "R", new Point(185, 40));
            return;
        }
        if (Field == "WallThicknessCm")
        {
            var wall = Geometry.Parse("M55,26 L255,26 L255,46 L75,46 L75,96 L55,96 Z");
            context.DrawGeometry(new SolidColorBrush(Color.Parse("#E8EEF2")), pen, wall);
            // Hatch lines are clipped to the wall outline. The start at -30 and the 12-unit steps
            // up to 300 make the diagonal lines cover the whole shape.
            using (context.PushGeometryClip(wall)) for (var x = -30; x < 300; x += 12) context.DrawLine(new Pen(Brushes.LightSlateGray, 0.7), new Point(x, 100), new Point(x + 80, 20));
            Path(context, "M258,26 L280,26 M258,46 L280,46", new Pen(Brushes.Gray, 0.8));
            Dimension(context, new Point(273, 26), new Point(273, 46), "t", new Point(283, 27));
            return;
        }
        if (Field.StartsWith("SensorNeck"))
        {
            var brush = new SolidColorBrush(Color.Parse("#E8EEF2"));
            // Neck diameter is drawn as a ring seen from above. Any other SensorNeck field is
            // drawn as a side section with a height dimension between the two flanges.
            if (Field.Contains("Diameter"))
            {
                context.DrawEllipse(brush, pen, new Rect(122, 32, 76, 76));
                context.DrawEllipse(Brushes.White, pen, new Rect(131, 41, 58, 58));
                Path(context, "M122,15 L122,69 M198,15 L198,69", new Pen(Brushes.Gray, 0.8));
                Dimension(context, new Point(122, 19), new Point(198, 19), "Ø", new Point(155, 1));
            }
            else
            {
                context.DrawRectangle(brush, pen, new Rect(55, 84, 75, 10));
                context.DrawRectangle(brush, pen, new Rect(190, 84, 75, 10));
                context.DrawRectangle(brush, pen, new Rect(120, 30, 10, 54));
                context.DrawRectangle(brush, pen, new Rect(190, 30, 10, 54));
                context.DrawRectangle(brush, pen, new Rect(110, 22, 20, 8));
                context.DrawRectangle(brush, pen, new Rect(190, 22, 20, 8));
                Path(context, "M130,30 L190,30 M130,94 L190,94", auxiliary);
                Dimension(context, new Point(160, 30), new Point(160, 94), "h", new Point(171, 53));
            }
            return;
        }
        if (Field == "TorisphericalEndDepthCm")
        {
            Path(context, "M85,25 L210,25 C275,25 275,85 210,85 L85,85 Z", pen);
            Path(context, "M210,25 L210,85", auxiliary);
            Dimension(context, new Point(210, 98), new Point(259, 98), "d");
            return;
        }
        if (Field.Contains("Inclination"))
        {
            // Bearing fields show an angle β in plan, with 0° to the right and 90° at the top.
            // Other inclination fields show a tilted plate with angle α against a dashed
            // horizontal.
            if (Field.Contains("Bearing"))
            {
                context.DrawRectangle(null, pen, new Rect(95, 22, 130, 65), 8, 8);
                Path(context, "M95,55 L225,55 M160,22 L160,87", auxiliary);
                Dimension(context, new Point(160, 55), new Point(205, 27), "β");
                Text(context, "0°", new Point(238, 55));
                Text(context, "90°", new Point(148, 5));
            }
            else
            {
                Path(context, "M60,82 L260,82", auxiliary);
                Path(context, "M80,78 L235,45 L230,20 L75,53 Z", pen);
                Path(context, "M145,82 A60,40 0 0 0 143,65", accent);
                Text(context, "α", new Point(150, 70));
            }
            return;
        }
        if (Field.Contains("Position"))
        {
            context.DrawRectangle(null, pen, new Rect(90, 12, 140, 78), 8, 8);
            context.DrawEllipse(Brushes.Crimson, null, new Point(185, 40), 5, 5);
            // An "XCm" field measures horizontally from the left edge to the red point. Any other
            // Position field measures vertically from the bottom edge.
            Dimension(context, Field.Contains("XCm") ? new Point(90, 40) : new Point(185, 90), new Point(185, 40), Field.Contains("XCm") ? "x" : "y");
            return;
        }
        // Fallback for any field not matched above: a cylinder with an h dimension for HeightCm,
        // otherwise a diameter dimension.
        Path(context, "M120,25 L120,85 C120,104 200,104 200,85 L200,25", pen);
        context.DrawEllipse(null, pen, new Rect(120, 12, 80, 26));
        if (Field == "HeightCm") Dimension(context, new Point(220, 25), new Point(220, 95), "h");
        else Dimension(context, new Point(120, 55), new Point(200, 55), "Ø");
    }

    private void DrawEdgeExamples(DrawingContext context)
    {
        // Two 190-unit panels share a 380x100 design space, which is scaled uniformly and centred
        // in both directions.
        const double width = 380, height = 100;
        var scale = Math.Min(Bounds.Width / width, Bounds.Height / height);
        using var state = context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation((Bounds.Width - width * scale) / 2, (Bounds.Height - height * scale) / 2));
        var drawing = new Pen(new SolidColorBrush(Color.Parse("#455A64")), 1.8);
        var auxiliary = new Pen(Brushes.SlateGray, 0.9, dashStyle: new DashStyle(new[] { 3.0, 2.0 }, 0));
        var blue = new SolidColorBrush(Color.Parse("#1F82C0"));
        var dimension = new Pen(blue);
        var accent = new Pen(new SolidColorBrush(Color.Parse("#E67E22")), 2.4);
        // Sample 0 shows a rounded edge and sample 1 a chamfer. Each panel is shifted 190 units
        // right, and a divider line at x=190 is drawn after the loop.
        for (var sample = 0; sample < 2; sample++)
        {
            using var offset = context.PushTransform(Matrix.CreateTranslation(sample * 190, 0));
            var chamfer = sample == 1;
            var outer = chamfer ? "L120,68" : "A60,36 0 0 0 120,68";
            // The fill outline runs back from (120,68) to (60,32), so the arc uses the opposite
            // sweep flag from the outer accent path that runs forward.
            var inner = chamfer ? "L60,32" : "A60,36 0 0 1 60,32";
            context.DrawGeometry(new SolidColorBrush(Color.Parse("#E8EEF2")), null, Geometry.Parse($"M60,14 L178,14 L178,68 L120,68 {inner} Z"));
            Path(context, "M60,14 L60,32 M120,68 L178,68", drawing);
            Path(context, "M60,32 L60,68 L120,68", auxiliary);
            Path(context, $"M60,32 {outer}", accent);
            Path(context, "M60,61 L67,61 L67,68", new Pen(Brushes.SlateGray, 0.8));
            Path(context, "M39,32 L55,32 M39,68 L55,68 M60,73 L60,88 M120,73 L120,88", dimension);
            // Both examples pass the blue pen and brush, so their dimensions and labels are blue
            // instead of the default crimson.
            Dimension(context, new Point(43, 32), new Point(43, 68), "b", new Point(28, 43), dimension, blue);
            Dimension(context, new Point(60, 84), new Point(120, 84), "a", new Point(87, 87), dimension, blue);
            Text(context, chamfer ? "C" : "R", new Point(57, 0), accent.Brush);
            context.DrawText(new FormattedText("90°", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 8, Brushes.SlateGray), new Point(70, 70));
            context.DrawEllipse(blue, null, new Point(60, 32), 2.2, 2.2);
            context.DrawEllipse(blue, null, new Point(120, 68), 2.2, 2.2);
        }
        context.DrawLine(new Pen(Brushes.LightGray, 0.8), new Point(190, 9), new Point(190, 94));
    }

    private static void Path(DrawingContext context, string data, Pen pen) => context.DrawGeometry(null, pen, Geometry.Parse(data));
    /// <summary>
    /// Labels use size 12 in the current culture and default to crimson when no brush is given.
    /// </summary>
    private static void Text(DrawingContext context, string text, Point position, IBrush? brush = null) => context.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 12, brush ?? Brushes.Crimson), position);
    private static void Dimension(DrawingContext context, Point start, Point end, string text, Point? labelPosition = null, Pen? dimensionPen = null, IBrush? textBrush = null)
    {
        // Default dimension styling is a crimson pen of width 1.4.
        var pen = dimensionPen ?? new Pen(Brushes.Crimson, 1.4);
        context.DrawLine(pen, start, end);
        var direction = (Vector)(end - start);
        // A zero-length dimension skips the arrowheads, which would divide by zero, but still
        // draws its label.
        if (direction.Length > 0)
        {
            var unit = direction / direction.Length;
            var normal = new Vector(-unit.Y, unit.X);
            // Each arrowhead is two strokes from the endpoint, 4 units along the line and 3 units
            // to each side. Along a horizontal line from (0,0) to (10,0), the start strokes end at
            // (4,3) and (4,-3).
            context.DrawLine(pen, start, start + unit * 4 + normal * 3);
            context.DrawLine(pen, start, start + unit * 4 - normal * 3);
            context.DrawLine(pen, end, end - unit * 4 + normal * 3);
            context.DrawLine(pen, end, end - unit * 4 - normal * 3);
        }
        // Without an explicit position, the label sits 5 units right of and 14 units above the
        // midpoint.
        Text(context, text, labelPosition ?? new Point((start.X + end.X) / 2 + 5, (start.Y + end.Y) / 2 - 14), textBrush);
    }
}
