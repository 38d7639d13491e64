/*
 * Sizes the log window from the current screen's working area and scaling, so it keeps the same
 * apparent size at different DPI settings. Sizing runs once when the window opens and again after
 * each scaling change. A pending flag merges bursts of scaling events into a single deferred pass.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

public partial class LogWindow : Window
{
    public LogWindow()
    {
        InitializeComponent();
        Opened += (_, _) => ApplyDpiNeutralSizing();
        ScalingChanged += (_, _) => ScheduleDpiNeutralSizing();
    }

    private bool _refreshPending;

    private void ScheduleDpiNeutralSizing()
    {
        // Further scaling events within the 75 ms delay are dropped. Clearing the flag inside the
        // callback lets a later change schedule a new pass.
        if (_refreshPending) return;
        _refreshPending = true;
        DispatcherTimer.RunOnce(() =>
        {
            _refreshPending = false;
            ApplyDpiNeutralSizing();
        }, TimeSpan.FromMilliseconds(75));
    }

    private void ApplyDpiNeutralSizing()
    {
        Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null) return;

        // Falls back to the screen's scaling when RenderScaling is not yet positive.
        DpiNeutralWindowMetrics metrics = DpiNeutralWindowSizing.CalculateFixed(
            RenderScaling > 0 ? RenderScaling : screen.Scaling,
            screen.WorkingArea.Width,
            screen.WorkingArea.Height,
            preferredWidth: 1200,
            preferredHeight: 760,
            minimumWidth: 720,
            minimumHeight: 440);

        MinWidth = metrics.MinimumWidth;
        MinHeight = metrics.MinimumHeight;
        MaxWidth = metrics.MaximumWidth;
        MaxHeight = metrics.MaximumHeight;
        Width = metrics.Width;
        Height = metrics.Height;
        // The content is scaled by the computed factor, separately from the window size, and then
        // re-laid out.
        DpiNeutralContent.LayoutTransform = new ScaleTransform(metrics.ContentScale, metrics.ContentScale);
        DpiNeutralContent.InvalidateMeasure();
        DpiNeutralContent.InvalidateArrange();
        DpiNeutralContent.InvalidateVisual();
    }
}
