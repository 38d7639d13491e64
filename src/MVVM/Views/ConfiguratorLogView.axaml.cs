/*
 * Keeps a log text box scrolled to its end: while attached to the visual tree, the view listens to
 * its view model's property changes and moves the caret to the end whenever Text changes. The
 * click handlers copy the selection, or the whole text when nothing is selected, to the clipboard,
 * or pass the text to LogExport.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ValraDor.MVVM.ViewModels;

namespace ValraDor.MVVM.Views
{
    public partial class ConfiguratorLogView : UserControl
    {
        public ConfiguratorLogView() => InitializeComponent();

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Subscribes only if the DataContext is this view model when attached; the matching
            // check on detach removes the handler so the view model's event stops referencing this
            // view.
            if (DataContext is ConfiguratorLogViewModel viewModel)
                viewModel.PropertyChanged += OnPropertyChanged;

            ScrollToEnd();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (DataContext is ConfiguratorLogViewModel viewModel)
                viewModel.PropertyChanged -= OnPropertyChanged;
            
            base.OnDetachedFromVisualTree(e);
        }

        private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConfiguratorLogViewModel.Text))
                ScrollToEnd();
        }

        /// <summary>
        /// Placing the caret at the text length brings the last line into view; null text gives 0.
        /// </summary>
        private void ScrollToEnd() => OutputTextBox.CaretIndex = OutputTextBox.Text?.Length ?? 0;

        private async void Copy_Click(object? sender, RoutedEventArgs e)
        {
            // With no selection in "abc", all of "abc" is copied.
            var text = string.IsNullOrEmpty(OutputTextBox.SelectedText)
                ? OutputTextBox.Text ?? string.Empty
                : OutputTextBox.SelectedText;

            if (string.IsNullOrEmpty(text)) return;
            // Without a top level or clipboard, nothing is copied.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null) await clipboard.SetTextAsync(text);
        }

        private void SaveToFile_Click(object? sender, RoutedEventArgs e)
        {
            LogExport.SaveAsync(TopLevel.GetTopLevel(this), OutputTextBox.Text);
        }
    }
}
