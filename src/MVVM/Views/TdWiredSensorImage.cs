/*
 * Draws a bundled bitmap whole, scaled to its own pixel aspect ratio and centered horizontally at
 * the top of the control. The bitmap is decoded once and shared by all instances.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;

namespace ValraDor.MVVM.Views
{
    public sealed class TdWiredSensorImage : Control
    {
        private static readonly Bitmap SensorBitmap = LoadBitmap();
        /// <summary>
        /// This is declared after SensorBitmap so the static initializer can read it, and the cast
        /// avoids integer division of the pixel sizes.
        /// </summary>
        private static readonly double Aspect = SensorBitmap.PixelSize.Width / (double)SensorBitmap.PixelSize.Height;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var containerWidth = Bounds.Width;
            var containerHeight = Bounds.Height;

            if (containerWidth <= 0 || containerHeight <= 0)
            {
                return;
            }

            // The height fits first, minus a 22-unit bottom margin and clamped at zero. If the
            // resulting width overflows, the width fit below shrinks the height instead.
            var displayHeight = Math.Max(0, containerHeight - 22);
            var displayWidth = displayHeight * Aspect;

            if (displayWidth > containerWidth)
            {
                displayWidth = containerWidth;
                displayHeight = displayWidth / Aspect;
            }

            var left = (containerWidth - displayWidth) / 2;
            var destination = new Rect(left, 0, displayWidth, displayHeight);

            context.DrawImage(SensorBitmap, destination);
        }

        private static Bitmap LoadBitmap()
        {
            using var stream = AssetLoader.Open(new Uri("avares://ValraDor/Res/Images/Figma/td-wired.png"));
            return new Bitmap(stream);
        }
    }
}
