/*
 * Window chrome for a borderless window: its buttons minimize, toggle maximize or close the
 * hosting Window, open support links, copy a support email with feedback, and pass a chosen
 * language to the root view model. Host is looked up from the visual tree on each click, so window
 * buttons do nothing until attached to a Window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input.Platform;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

public partial class AppChrome : UserControl
{
    public AppChrome()
    {
        InitializeComponent();

        // Without a flyout the chevron keeps its markup angle.
        if (LanguageButton.Flyout is not null)
        {
            LanguageButton.Flyout.Opened += (_, _) => SetChevronAngle(0);
            LanguageButton.Flyout.Closed += (_, _) => SetChevronAngle(180);
        }
    }

    private void SetChevronAngle(double angle)
    {
        // Only a RotateTransform from markup is updated; any other transform is left unchanged.
        if (LanguageChevron.RenderTransform is RotateTransform rotate)
            rotate.Angle = angle;
    }

    private Window? Host => TopLevel.GetTopLevel(this) as Window;

    private void Minimize_Click(object? sender, RoutedEventArgs e)
    {
        if (Host is Window host)
            host.WindowState = WindowState.Minimized;
    }

    private void Maximize_Click(object? sender, RoutedEventArgs e)
    {
        // Minimized or Normal becomes Maximized; only Maximized returns to Normal.
        if (Host is Window host)
            host.WindowState = host.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Host?.Close();
    }

    private void SupportLink_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url })
            SupportLinks.TryOpen(url);
    }

    private async void CopySupportEmail_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string email)
            return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Unattached controls have no clipboard, so nothing is copied and no feedback shows.
        if (clipboard is null)
            return;

        await clipboard.SetTextAsync(email);
        // Feedback runs only after the copy completes.
        await CopyFeedback.ShowAsync(button);
    }

    private void Language_Click(object? sender, RoutedEventArgs e)
    {
        // The control's DataContext is the root view model, while each language button carries its
        // own LanguageOption.
        if (DataContext is RootViewModel vm &&
            sender is Button { DataContext: LanguageOption option })
        {
            vm.SelectLanguage(option);
        }
    }
}
