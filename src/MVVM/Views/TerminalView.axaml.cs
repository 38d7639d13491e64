/*
 * Code-behind for a terminal output panel that moves the output box's caret to the end whenever
 * the view model's OutputText changes and GlobalData._autoScroll is set. It subscribes to
 * PropertyChanged on attach and unsubscribes on detach, so that reaction happens only while the
 * view is in the visual tree.
 */
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views
{
    public partial class TerminalView : UserControl
    {
        public TerminalView()
        {
            InitializeComponent();
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (DataContext is TerminalViewModel vm)
            {
                vm.PropertyChanged += OnViewModelPropertyChanged;
            }
            // Jumps to the end once on attach, so existing output shows its tail before any change
            // arrives.
            ScrollToEnd();
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            if (DataContext is TerminalViewModel vm)
            {
                // Unsubscribing keeps a detached view from reacting to, or being referenced by,
                // the view model's event.
                vm.PropertyChanged -= OnViewModelPropertyChanged;
            }
            base.OnDetachedFromVisualTree(e);
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TerminalViewModel.OutputText) && GlobalData._autoScroll)
            {
                ScrollToEnd();
            }
        }

        private void ScrollToEnd()
        {
            // A caret at the text length brings the last line into view; null Text gives index 0.
            OutputTextBox.CaretIndex = OutputTextBox.Text?.Length ?? 0;
        }

        private void Clear_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is TerminalViewModel vm)
            {
                vm.OutputText = string.Empty;
            }
        }

        private async void Copy_Click(object? sender, RoutedEventArgs e)
        {
            // Uses the selection if there is one, else the whole output; an empty result or a
            // missing clipboard copies nothing.
            var text = !string.IsNullOrEmpty(OutputTextBox.SelectedText)
                ? OutputTextBox.SelectedText
                : OutputTextBox.Text ?? string.Empty;
            if (string.IsNullOrEmpty(text)) return;
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(text);
            }
        }

        private void SaveToFile_Click(object? sender, RoutedEventArgs e)
        {
            LogExport.SaveAsync(TopLevel.GetTopLevel(this), OutputTextBox.Text);
        }

        private void Command_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter runs SendCommand only when CanExecute allows it.
            if (e.Key == Key.Enter && DataContext is TerminalViewModel vm && vm.SendCommand.CanExecute(null))
            {
                vm.SendCommand.Execute(null);
            }
        }
    }
}
