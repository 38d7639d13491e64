/*
 * Draws a fixed pixel region of a bundled bitmap, scaled to that region's aspect ratio and
 * centered horizontally at the top of the control. The bitmap is decoded once and shared by all
 * instances.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;

namespace ValraDor.MVVM.Views
{
    public sealed class TdBleSensorImage : Control
    {
        private static readonly Rect SourceCrop = new(400, 248, 404, 1304);
        private static readonly Bitmap SensorBitmap = LoadBitmap();
        /// <summary>
        /// This is 404/1304 ≈ 0.31, and it must be declared after SourceCrop so that the static
        /// initializer reads an already set value.
        /// </summary>
        private static readonly double CropAspect = SourceCrop.Width / SourceCrop.Height;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var containerWidth = Bounds.Width;
            var containerHeight = Bounds.Height;

            if (containerWidth <= 0 || containerHeight <= 0)
            {
                return;
            }

            // The image fits the height first, leaving 22 units below. A 100×400 container gives
            // 378 high and about 117 wide, which overflows, so the width fit below yields 100×323.
            var displayHeight = Math.Max(0, containerHeight - 22);
            var displayWidth = displayHeight * CropAspect;

            if (displayWidth > containerWidth)
            {
                displayWidth = containerWidth;
                displayHeight = displayWidth / CropAspect;
            }

            var left = (containerWidth - displayWidth) / 2;
            var destination = new Rect(left, 0, displayWidth, displayHeight);

            context.DrawImage(SensorBitmap, SourceCrop, destination);
        }

        private static Bitmap LoadBitmap()
        {
            using var stream = AssetLoader.Open(new Uri("avares://ValraDor/Res/Images/Figma/td-ble.png"));
            return new Bitmap(stream);
        }
    }
}
