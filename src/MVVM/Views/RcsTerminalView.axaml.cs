using System.ComponentModel;
using Avalonia.Controls;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

/// <summary>Shown for <see cref="ViewModels.RcsTerminalViewModel"/> (the technician terminal over RCS).</summary>
public partial class RcsTerminalView : UserControl
{
    public RcsTerminalView()
    {
        InitializeComponent();
    }

    // Keeps the output at its last line as TerminalView does, while the view is on screen.
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (DataContext is RcsTerminalViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }
        ScrollToEnd();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is RcsTerminalViewModel vm)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
        }
        base.OnDetachedFromVisualTree(e);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RcsTerminalViewModel.OutputText) && GlobalData._autoScroll)
        {
            ScrollToEnd();
        }
    }

    private void ScrollToEnd() => OutputTextBox.CaretIndex = OutputTextBox.Text?.Length ?? 0;
}
