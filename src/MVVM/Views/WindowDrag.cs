using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace ValraDor.MVVM.Views;

/// <summary>
/// Drags the host window from a region that should behave like a title bar, unless the
/// press lands on an interactive control (button, input, slider, …).
/// </summary>
internal static class WindowDrag
{
    public static void TryBeginDrag(Visual source, PointerPressedEventArgs e)
    {
        // Only windows can be moved; other top levels are ignored.
        if (TopLevel.GetTopLevel(source) is not Window window) return;

        var point = e.GetCurrentPoint(window);
        if (!point.Properties.IsLeftButtonPressed) return;
        // The walk starts at the original event source, not the handler's element, so presses
        // inside nested controls are caught.
        if (e.Source is Visual originVisual && IsOnInteractiveControl(originVisual)) return;

        window.BeginMoveDrag(e);
    }

    private static bool IsOnInteractiveControl(Visual origin)
    {
        for (Visual? current = origin; current is not null; current = current.GetVisualParent())
        {
            // ToggleButton also covers derived toggles such as CheckBox and RadioButton.
            if (current is ComboBox or TextBox or ButtonSpinner or CheckBox or Slider or ListBox
                or Avalonia.Controls.Primitives.ToggleButton or Button)
            {
                return true;
            }
            // Reaching the border named TopBar stops the walk: controls above it don't block
            // dragging.
            if (current is Border { Name: "TopBar" }) return false;
        }
        return false;
    }
}
