using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Custom image control that renders the td-wired.png sensor image, scaled to fit the
/// control and centred horizontally.
/// </summary>
public sealed class TwBleSensorImage : Control
{
    // Source rect: 494 x 1038 at origin (0, 0).
    private static readonly Rect SourceCrop = new Rect(0, 0, 494, 1038);
    /// <summary>
    /// Loaded once per type and shared by every instance; a missing asset fails on first use of the
    /// type.
    /// </summary>
    private static readonly Bitmap SensorBitmap = LoadBitmap();
    private static readonly double CropAspect = SourceCrop.Width / SourceCrop.Height;

    private static Bitmap LoadBitmap()
    {
        using Stream stream = AssetLoader.Open(new Uri("avares://ValraDor/Res/Images/Figma/td-wired.png"));
        return new Bitmap(stream);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        double controlW = Bounds.Width;
        double controlH = Bounds.Height;
        // A zero-size control has nothing to draw and would yield a zero-size destination.
        if (controlW <= 0 || controlH <= 0) return;

        // Leave 22 px free at the bottom. Scale by height first, then clamp to width.
        double drawH = Math.Max(0, controlH - 22);
        double drawW = drawH * CropAspect;

        if (drawW > controlW)
        {
            drawW = controlW;
            // Example: in a 100 x 400 control, height gives 378 and width about 180, so width
            // clamps to 100 and height becomes about 210.
            drawH = drawW / CropAspect;
        }

        // Centres horizontally only; the image stays pinned to the top edge.
        double dx = (controlW - drawW) / 2;
        Rect dest = new Rect(dx, 0, drawW, drawH);

        context.DrawImage(SensorBitmap, SourceCrop, dest);
    }
}
