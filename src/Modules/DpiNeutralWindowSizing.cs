namespace ValraDor.Modules;

using System;
using Avalonia;

/// <summary>
/// Keeps the main shell on one effective size across Windows display-scaling settings
/// and different displays, including external monitors.
/// </summary>
public static class DpiNeutralWindowSizing
{
    /// <summary>
    /// The shell's design size, in physical pixels.
    /// </summary>
    public const int MainWindowWidth = 1600;
    public const int MainWindowHeight = 920;
    public const int MainWindowMinimumWidth = 1120;
    public const int MainWindowMinimumHeight = 680;

    /// <summary>
    /// Growth starts only when the work area is at least 1.25 times the design size in both
    /// directions.
    /// </summary>
    private const double LargeDisplayThreshold = 1.25;
    private const double LargeDisplayWorkAreaFraction = 0.9;
    /// <summary>
    /// Scaling is compared with a tolerance so tiny floating-point differences do not trigger a
    /// resize.
    /// </summary>
    private const double ScalingTolerance = 0.0001;

    /// <summary>
    /// Determines when the primary screen has changed enough to warrant applying the window sizing again.
    /// </summary>
    /// <param name="sizingApplied">Indicates whether the sizing had already been applied.</param>
    /// <param name="previousScaling">The previously applied DPI scaling factor.</param>
    /// <param name="previousWorkArea">The previously applied work area rectangle.</param>
    /// <param name="currentScaling">The current DPI scaling factor.</param>
    /// <param name="currentWorkArea">The current work area rectangle.</param>
    internal static bool RequiresRefresh(
        bool sizingApplied,
        double previousScaling,
        PixelRect previousWorkArea,
        double currentScaling,
        PixelRect currentWorkArea)
    {
        // Any change in work area, including a move of its origin to another monitor, also counts.
        return !sizingApplied ||
               Math.Abs(previousScaling - currentScaling) >= ScalingTolerance ||
               !previousWorkArea.Equals(currentWorkArea);
    }

    /// <summary>
    /// Calculates the app's DPI-neutral main-window size. Large work areas let the window
    /// grow toward 90% of their size.
    /// </summary>
    /// <param name="scaling">Reports the display's current DPI scaling factor.</param>
    /// <param name="workAreaWidth">Identifies the display's current work area width.</param>
    /// <param name="workAreaHeight">Identifies the display's current work area height.</param>
    public static DpiNeutralWindowMetrics Calculate(double scaling, int workAreaWidth, int workAreaHeight)
    {
        return CalculateFixed(
            scaling,
            workAreaWidth,
            workAreaHeight,
            MainWindowWidth,
            MainWindowHeight,
            MainWindowMinimumWidth,
            MainWindowMinimumHeight,
            true);
    }

    /// <summary>
    /// Calculates a DPI-neutral dialog size within the requested work area without
    /// changing the underlying layout size.
    /// </summary>
    /// <param name="scaling">Reports the display's current DPI scaling factor.</param>
    /// <param name="workAreaWidth">Identifies the display's current work area width.</param>
    /// <param name="workAreaHeight">Identifies the display's current work area height.</param>
    /// <param name="preferredWidth">Identifies the preferred width.</param>
    /// <param name="preferredHeight">Identifies the preferred height.</param>
    /// <param name="minimumWidth">Identifies the minimum allowed width.</param>
    /// <param name="minimumHeight">Identifies the minimum allowed height.</param>
    /// <param name="growForLargeDisplays">Indicates whether the window can grow to fill a larger work area.</param>
    public static DpiNeutralWindowMetrics CalculateFixed(
        double scaling,
        int workAreaWidth,
        int workAreaHeight,
        int preferredWidth,
        int preferredHeight,
        int minimumWidth,
        int minimumHeight,
        bool growForLargeDisplays = false)
    {
        // A zero, negative, NaN or infinite scale falls back to 1, so the divisions below never
        // divide by zero.
        double normalizedScaling = double.IsFinite(scaling) && scaling > 0 ? scaling : 1;
        int workWidth = Math.Max(1, workAreaWidth);
        int workHeight = Math.Max(1, workAreaHeight);
        int designWidth = Math.Max(1, preferredWidth);
        int designHeight = Math.Max(1, preferredHeight);
        int fixedMinimumWidth = Math.Max(1, minimumWidth);
        int fixedMinimumHeight = Math.Max(1, minimumHeight);
        // For example, a 2560 x 1400 work area gives min(1.6, 1.52) = 1.52; at or over 1.25 this
        // grows to 1.52 x 0.9 = 1.37, making the window about 2192 x 1260.
        double fitScale = Math.Min((double)workWidth / designWidth, (double)workHeight / designHeight);
        double targetScale = growForLargeDisplays && fitScale >= LargeDisplayThreshold
            ? fitScale * LargeDisplayWorkAreaFraction
            : 1;
        int targetWidth = (int)Math.Round(designWidth * targetScale);
        int targetHeight = (int)Math.Round(designHeight * targetScale);
        // The window is never larger than the work area, even when growth is off and the design
        // size does not fit.
        int physicalWidth = Math.Min(targetWidth, workWidth);
        int physicalHeight = Math.Min(targetHeight, workHeight);
        // The minimum never exceeds the chosen size, so a small work area cannot yield a minimum
        // bigger than the window.
        int physicalMinimumWidth = Math.Min(fixedMinimumWidth, physicalWidth);
        int physicalMinimumHeight = Math.Min(fixedMinimumHeight, physicalHeight);
        // Content scale shrinks when the window was cut to fit; for example, a 1280-wide work area
        // gives 1280 / 1600 = 0.8.
        double displayedContentScale = Math.Min(
            targetScale,
            Math.Min((double)physicalWidth / designWidth, (double)physicalHeight / designHeight));

        // Physical pixels are divided by the scaling to get Avalonia's device-independent units;
        // at 1.5 scaling a 1600-pixel width becomes 1066.7.
        return new DpiNeutralWindowMetrics(
            physicalWidth / normalizedScaling,
            physicalHeight / normalizedScaling,
            physicalMinimumWidth / normalizedScaling,
            physicalMinimumHeight / normalizedScaling,
            workWidth / normalizedScaling,
            workHeight / normalizedScaling,
            displayedContentScale / normalizedScaling,
            physicalWidth,
            physicalHeight);
    }

    /// <summary>
    /// Keeps the fixed window fully inside a monitor's working area.
    /// </summary>
    /// <param name="x">The current x-coordinate in physical pixels.</param>
    /// <param name="y">The current y-coordinate in physical pixels.</param>
    /// <param name="windowWidth">The window width in physical pixels.</param>
    /// <param name="windowHeight">The window height in physical pixels.</param>
    /// <param name="workAreaX">The x-coordinate of the usable work area.</param>
    /// <param name="workAreaY">The y-coordinate of the usable work area.</param>
    /// <param name="workAreaWidth">The width of the usable work area in physical pixels.</param>
    /// <param name="workAreaHeight">The height of the usable work area in physical pixels.</param>
    public static (int X, int Y) ClampPosition(
        int x, int y, int windowWidth, int windowHeight,
        int workAreaX, int workAreaY, int workAreaWidth, int workAreaHeight)
    {
        // When the window is wider than the work area, the maximum equals the origin, so the
        // window is pinned to the left or top edge.
        int maximumX = workAreaX + Math.Max(0, workAreaWidth - windowWidth);
        int maximumY = workAreaY + Math.Max(0, workAreaHeight - windowHeight);

        return
        (
            Math.Clamp(x, workAreaX, maximumX),
            Math.Clamp(y, workAreaY, maximumY)
        );
    }
}

/// <summary>
/// Stores both the DPI-neutral Avalonia size and the physical window size it represents.
/// </summary>
public readonly record struct DpiNeutralWindowMetrics(
    double Width,
    double Height,
    double MinimumWidth,
    double MinimumHeight,
    double MaximumWidth,
    double MaximumHeight,
    double ContentScale,
    int PhysicalWidth,
    int PhysicalHeight);
