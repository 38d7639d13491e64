/*
 * Flashes a copy confirmation on a button for half a second by toggling its "copied" class and
 * showing its "copyCheck" text blocks.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Linq;

namespace ValraDor.Modules;

public static class CopyFeedback
{
    public static async Task ShowAsync(Button button)
    {
        button.Classes.Remove("copied");
        button.Classes.Add("copied");

        // The query is lazy, so it runs again when hiding and finds the text blocks present at
        // that moment.
        var check = button.GetVisualDescendants()
            .OfType<TextBlock>()
            .Where(text => text.Classes.Contains("copyCheck"));
        foreach (var text in check)
            text.IsVisible = true;

        await Task.Delay(500);
        button.Classes.Remove("copied");

        foreach (var text in check)
            text.IsVisible = false;
    }
}
