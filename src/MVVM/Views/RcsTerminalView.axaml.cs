using Avalonia.Controls;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

/// <summary>Shown for <see cref="ViewModels.RcsTerminalViewModel"/> (the technician terminal over RCS).</summary>
public partial class RcsTerminalView : UserControl
{
    public RcsTerminalView()
    {
        InitializeComponent();
        // Keeps the output at its last line as TerminalView does: moving the caret to the end of the
        // read-only box is what scrolls it down.
        OutputTextBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && GlobalData._autoScroll)
                OutputTextBox.CaretIndex = OutputTextBox.Text?.Length ?? 0;
        };
    }
}
