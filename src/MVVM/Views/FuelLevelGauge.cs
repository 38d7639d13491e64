using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ValraDor.MVVM.Views
{
    /// <summary>
    /// Fuel column drawn over a sensor picture. The picture is fitted the way the sensor image
    /// controls fit theirs (height less 22, centred), so SensorAspect and the column fractions
    /// put the column on the probe tube of that picture.
    /// </summary>
    public sealed class FuelLevelGauge : Control
    {
        public static readonly StyledProperty<double> LevelFractionProperty =
            AvaloniaProperty.Register<FuelLevelGauge, double>(nameof(LevelFraction));
        public static readonly StyledProperty<bool> IsChangingProperty =
            AvaloniaProperty.Register<FuelLevelGauge, bool>(nameof(IsChanging));
        public static readonly StyledProperty<string?> FullLabelProperty =
            AvaloniaProperty.Register<FuelLevelGauge, string?>(nameof(FullLabel));
        public static readonly StyledProperty<string?> EmptyLabelProperty =
            AvaloniaProperty.Register<FuelLevelGauge, string?>(nameof(EmptyLabel));

        private static readonly IBrush TubeBrush = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x90));
        private static readonly IBrush StableBrush = new SolidColorBrush(Color.FromRgb(29, 168, 55));
        private static readonly IBrush ChangingBrush = new SolidColorBrush(Color.FromRgb(245, 166, 35));
        private static readonly IBrush LabelBrush = new SolidColorBrush(Color.FromRgb(138, 138, 150));

        static FuelLevelGauge()
        {
            // Only these four properties trigger a redraw. SensorAspect and the column fractions
            // are plain properties, so changing them after the first render shows nothing until
            // one of these changes or layout changes.
            AffectsRender<FuelLevelGauge>(LevelFractionProperty, IsChangingProperty, FullLabelProperty, EmptyLabelProperty);
        }

        public double LevelFraction
        {
            get => GetValue(LevelFractionProperty);
            set => SetValue(LevelFractionProperty, value);
        }

        public bool IsChanging
        {
            get => GetValue(IsChangingProperty);
            set => SetValue(IsChangingProperty, value);
        }

        public string? FullLabel
        {
            get => GetValue(FullLabelProperty);
            set => SetValue(FullLabelProperty, value);
        }

        public string? EmptyLabel
        {
            get => GetValue(EmptyLabelProperty);
            set => SetValue(EmptyLabelProperty, value);
        }

        /// <summary>Width over height of the picture under the gauge.</summary>
        public double SensorAspect { get; set; } = 404.0 / 1304.0;

        /// <summary>Top and bottom of the probe tube as fractions of the picture height.</summary>
        public double ColumnTopFraction { get; set; } = 0.3;
        public double ColumnBottomFraction { get; set; } = 0.97;

        /// <summary>Tube centre as a fraction of the picture width.</summary>
        public double ColumnCenterFraction { get; set; } = 0.5;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            // 22 px below the picture stays clear, matching the sensor image controls. Max(0)
            // stops a control shorter than 22 px from producing a negative height.
            var height = Math.Max(0, Bounds.Height - 22);
            var width = height * SensorAspect;
            // Fitting by height would spill sideways, so fit by width instead. Example: bounds
            // 100×400 gives height 378, width ≈117 > 100, so width 100 and height ≈323.
            if (width > Bounds.Width)
            {
                width = Bounds.Width;
                height = width / SensorAspect;
            }
            // A zero-size or collapsed control draws nothing at all, not even labels.
            if (width <= 0 || height <= 0)
                return;

            // The picture is centred horizontally and top-aligned, so top and bottom are measured
            // from y = 0.
            var left = (Bounds.Width - width) / 2;
            var top = height * ColumnTopFraction;
            var bottom = height * ColumnBottomFraction;
            // The tube is 12% of the picture width. A corner radius of half that width rounds its
            // ends into caps.
            var tubeWidth = width * 0.12;
            var tubeLeft = left + width * ColumnCenterFraction - tubeWidth / 2;
            var tube = new Rect(tubeLeft, top, tubeWidth, bottom - top);
            context.DrawRectangle(TubeBrush, null, tube, tubeWidth / 2, tubeWidth / 2);

            // NaN counts as empty and the value is clamped to 0..1, so the fill never leaves the
            // tube. Example: top 30, bottom 97, fraction 0.5 gives levelY 63.5.
            var fraction = Math.Clamp(double.IsNaN(LevelFraction) ? 0 : LevelFraction, 0, 1);
            var levelY = bottom - (bottom - top) * fraction;
            var fill = IsChanging ? ChangingBrush : StableBrush;
            context.DrawRectangle(fill, null, new Rect(tubeLeft, levelY, tubeWidth, bottom - levelY), tubeWidth / 2, tubeWidth / 2);
            // The marker runs half a tube width past each side, from tubeLeft − w/2 to tubeLeft +
            // 1.5w.
            context.DrawLine(new Pen(fill, 2), new Point(tubeLeft - tubeWidth / 2, levelY), new Point(tubeLeft + tubeWidth * 1.5, levelY));

            DrawLabel(context, FullLabel, new Point(tube.Right + 6, top));
            // This label is lifted 16 px so its 14-size text sits above the tube bottom rather
            // than below it.
            DrawLabel(context, EmptyLabel, new Point(tube.Right + 6, bottom - 16));
        }

        private static void DrawLabel(DrawingContext context, string? text, Point origin)
        {
            // A null or empty label is skipped without measuring text.
            if (string.IsNullOrEmpty(text))
                return;
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 14, LabelBrush);
            context.DrawText(formatted, origin);
        }
    }
}
