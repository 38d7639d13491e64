/*
 * Asks the user where to save through the window's storage provider, then writes the given text to
 * the chosen file. It stops without writing when there is no provider, no text, or the picker is
 * cancelled.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

// Shows the OS save-file picker and writes the log text as UTF-8 without a BOM.
internal static class LogExport
{
    public static async Task SaveAsync(TopLevel? top, string text)
    {
        IStorageProvider? storage = top?.StorageProvider;
        // Null or empty text returns before the picker opens, so no dialog appears and no file is
        // created.
        if (storage == null || string.IsNullOrEmpty(text)) return;

        IStorageFile? file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = LanguageManager.GetString("SaveToFile"),
            SuggestedFileName = $"valrador-log-{AppClock.Now:yyyy-MM-dd_HH-mm-ss}.txt",
            DefaultExtension = "txt",
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType("Text") { Patterns = new[] { "*.txt", "*.log" } }
            ]
        });
        // A null file means the dialog was cancelled.
        if (file == null) return;

        await using Stream stream = await file.OpenWriteAsync();
        // The writer is declared after the stream, so it is disposed first and flushes before the
        // stream closes.
        await using StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
        await writer.WriteAsync(text);
    }
}
