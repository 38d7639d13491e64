/*
 * Code-behind for a control that loads log text into a BleLogDecoderViewModel and starts decoding.
 * Text comes from one .txt or .log file chosen in the platform file picker, or from the clipboard,
 * and replaces the view model's Text. Copy reads straight from LogTextBox, so it works without the
 * view model. Decode shows a modal password window owned by the hosting window and calls the view
 * model's Decode only when a non-null password comes back. Each handler returns quietly if the
 * DataContext is not that view model or the top level lacks the service it needs.
 */
using System;
using System.IO;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

public partial class BleLogDecoderView : UserControl
{
    public BleLogDecoderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Event handlers must return void, hence async void; the chosen file is read whole into memory
    /// and overwrites any text already loaded.
    /// </summary>
    private async void OpenFile_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BleLogDecoderViewModel vm ||
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var options = new FilePickerOpenOptions
        {
            Title = LanguageManager.GetString("BleLogDecoderOpenFile"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Text")
                {
                    Patterns = ["*.txt", "*.log"]
                }
            ]
        };

        var files = await storageProvider.OpenFilePickerAsync(options);
        // A cancelled picker yields an empty list, which leaves the current text untouched.
        if (files.Count == 0)
        {
            return;
        }

        await using var stream = await files[0].OpenReadAsync();
        using var reader = new StreamReader(stream);
        vm.Text = await reader.ReadToEndAsync();
    }

    private async void Paste_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BleLogDecoderViewModel vm ||
            TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            return;
        }

        // When the clipboard holds no text, the pane is cleared to an empty string rather than set
        // to null.
        vm.Text = await clipboard.TryGetTextAsync() ?? string.Empty;
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e)
    {
        // Copy the selection if there is one, otherwise the whole pane.
        var text = LogTextBox.SelectedText.Length > 0 ? LogTextBox.SelectedText : LogTextBox.Text ?? string.Empty;
        if (string.IsNullOrEmpty(text) || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            return;
        }

        await clipboard.SetTextAsync(text);
    }

    private async void Decode_Click(object? sender, RoutedEventArgs e)
    {
        // ShowDialog needs a Window owner, so if the top level is not a Window, decoding does
        // nothing.
        if (DataContext is not BleLogDecoderViewModel vm ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var password = await RequestPasswordAsync(owner);
        // Null means the dialog was cancelled; an empty string is still a password and is decoded.
        if (password is not null)
        {
            vm.Decode(password);
        }
    }

    /// <summary>
    /// Returns the typed text on OK or Enter, and null on Cancel or Escape; closing the window
    /// without either gives ShowDialog's default, also null.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> RequestPasswordAsync(Window owner)
    {
        var passwordBox = new TextBox
        {
            PasswordChar = '*',
            MinWidth = 280
        };

        var cancelButton = new Button
        {
            Content = LanguageManager.GetString("Cancel"),
            MinWidth = 96
        };
        var okButton = new Button
        {
            Content = LanguageManager.GetString("BleLogDecoderDecode"),
            MinWidth = 96
        };
        okButton.Classes.Add("accent");

        var buttonRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancelButton, okButton }
        };

        var content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = LanguageManager.GetString("BleLogDecoderPassword") },
                passwordBox,
                buttonRow
            }
        };

        var dialog = new Window
        {
            Title = LanguageManager.GetString("BleLogDecoder"),
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Classes = { "card" },
                Padding = new Avalonia.Thickness(8),
                Child = content
            }
        };

        cancelButton.Click += (_, _) => dialog.Close(null);
        // A null Text is turned into an empty string so that OK can never look like a cancel.
        okButton.Click += (_, _) => dialog.Close(passwordBox.Text ?? string.Empty);
        // The handler sits on the window, so Enter or Escape works whatever control has focus.
        dialog.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                dialog.Close(passwordBox.Text ?? string.Empty);
            }
            else if (args.Key == Key.Escape)
            {
                dialog.Close(null);
            }
        };
        // Focus waits until the box is in the visual tree, so typing can start as soon as the
        // dialog shows.
        passwordBox.AttachedToVisualTree += (_, _) => passwordBox.Focus();

        return await dialog.ShowDialog<string?>(owner);
    }
}
