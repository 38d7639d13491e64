using Avalonia.Controls;
using Avalonia.Threading;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

/// <summary>Shown for <see cref="ViewModels.RcsTerminalViewModel"/> (the technician terminal over RCS).</summary>
public partial class RcsTerminalView : UserControl
{
    public RcsTerminalView()
    {
        InitializeComponent();
        // Keeps the output at its last line as TerminalView does: moving the caret to the end of the
        // read-only box is what scrolls it down. The move waits until the box has laid out the new
        // text; made at once, it scrolls to the end of the old layout, one line short.
        OutputTextBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && GlobalData._autoScroll)
                Dispatcher.UIThread.Post(() => OutputTextBox.CaretIndex = OutputTextBox.Text?.Length ?? 0,
                    DispatcherPriority.Background);
        };
    }
}
