/*
 * Builds the configurator's start screen: three transport tiles (COM, BLE, RCS) that share one
 * command, and two offline tool tiles bound directly to shell methods. The shared command forwards
 * to shell.OpenTransport only for a non-null, enabled choice. When Ble.IsSupported is false, the
 * BLE tile is disabled and shows an unsupported subtitle, so clicking it does nothing. Each tile
 * loads its icon bitmap from an asset URI in its constructor, and RefreshTitles re-raises all
 * localized text after a language change.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public class ConfiguratorHomeViewModel : ViewModelBase
{
    public ObservableCollection<TransportChoice> Choices { get; } = new();
    public ObservableCollection<HomeToolChoice> Tools { get; } = new();

    public ConfiguratorHomeViewModel(ConfiguratorShellViewModel shell)
    {
        var command = new RelayCommand<TransportChoice>(choice =>
        {
            // Checked here too, so a disabled choice never reaches OpenTransport even if the
            // command is executed.
            if (choice is not null && choice.IsEnabled)
                shell.OpenTransport(choice.Transport);
        });

        Choices.Add(new TransportChoice(TransportKind.Com, "ConfiguratorCom",
            "ConfiguratorComSubtitle", true, command, "avares://ValraDor/Res/Images/Figma/Configurator/wired.png"));
        // Both the subtitle key and the enabled flag follow Ble.IsSupported.
        Choices.Add(new TransportChoice(TransportKind.Ble, "ConfiguratorBle",
            Ble.IsSupported ? "ConfiguratorBleSubtitle" : "ConfiguratorBleUnsupported",
            Ble.IsSupported, command, "avares://ValraDor/Res/Images/Figma/Configurator/ble.png"));
        Choices.Add(new TransportChoice(TransportKind.Rcs, "ConfiguratorRcs",
            "ConfiguratorRcsSubtitle", true, command, "avares://ValraDor/Res/Images/Figma/Configurator/rcs.png"));

        // The math tool shows its ∑ glyph because usesGraphIcon is false; the black-box tool uses
        // its graphic and has an empty glyph.
        Tools.Add(new HomeToolChoice("MathTankHomeTitle", "MathTankHomeSubtitle",
            "∑", false, new RelayCommand(shell.OpenOfflineMath),
            "avares://ValraDor/Res/Images/Figma/Configurator/math-tank.png"));
        Tools.Add(new HomeToolChoice("OfflineBlackBoxTitle", "OfflineBlackBoxSubtitle",
            string.Empty, true, new RelayCommand(shell.OpenOfflineBlackBox),
            "avares://ValraDor/Res/Images/Figma/Configurator/black-box.png"));
    }

    public string Title => LanguageManager.GetString("ConfiguratorPickTransport");

    /// <summary>
    /// Raises notifications only; the getters perform the lookups.
    /// </summary>
    public void RefreshTitles()
    {
        OnPropertyChanged(nameof(Title));
        foreach (var c in Choices) c.RefreshTitle();
        foreach (var tool in Tools) tool.RefreshTitle();
    }
}

/// <summary>
/// Tile for an offline tool. UsesGlyph is the inverse of UsesGraphIcon, so a view can show exactly
/// one of the two.
/// </summary>
public sealed class HomeToolChoice : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public HomeToolChoice(
        string titleKey,
        string subtitleKey,
        string glyph,
        bool usesGraphIcon,
        System.Windows.Input.ICommand command,
        string iconUri)
    {
        TitleKey = titleKey;
        SubtitleKey = subtitleKey;
        Glyph = glyph;
        UsesGraphIcon = usesGraphIcon;
        Command = command;
        IconUri = iconUri;
        // The icon is loaded eagerly and nothing is caught, so any exception from parsing the URI
        // or opening the asset propagates out of the constructor.
        Icon = LoadIcon(iconUri);
    }

    public string TitleKey { get; }
    public string SubtitleKey { get; }
    public string Glyph { get; }
    public bool UsesGraphIcon { get; }
    public bool UsesGlyph => !UsesGraphIcon;
    public System.Windows.Input.ICommand Command { get; }
    public string IconUri { get; }
    public Bitmap Icon { get; }
    public string Title => LanguageManager.GetString(TitleKey);
    public string Subtitle => LanguageManager.GetString(SubtitleKey);

    public void RefreshTitle()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
    }

    private static Bitmap LoadIcon(string iconUri)
    {
        var uri = new Uri(iconUri);
        // The using statement disposes the asset stream when the method returns, after the Bitmap
        // has been built from it.
        using var stream = AssetLoader.Open(uri);
        return new Bitmap(stream);
    }
}

/// <summary>
/// Transport tile that follows the same localized-text and icon pattern as HomeToolChoice. It adds
/// the transport kind passed to the shell and the enabled flag checked by the home screen's
/// command.
/// </summary>
public class TransportChoice : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public TransportChoice(TransportKind transport, string titleKey,
        string subtitleKey, bool isEnabled,
        System.Windows.Input.ICommand command, string iconUri)
    {
        Transport = transport;
        TitleKey = titleKey;
        SubtitleKey = subtitleKey;
        IsEnabled = isEnabled;
        Command = command;
        IconUri = iconUri;
        Icon = LoadIcon(iconUri);
    }

    public TransportKind Transport { get; }
    public string TitleKey { get; }
    public string SubtitleKey { get; }
    public bool IsEnabled { get; }
    public System.Windows.Input.ICommand Command { get; }
    public string IconUri { get; }
    public Bitmap Icon { get; }
    public string Title => LanguageManager.GetString(TitleKey);
    public string Subtitle => LanguageManager.GetString(SubtitleKey);

    public void RefreshTitle()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
    }

    private static Bitmap LoadIcon(string iconUri)
    {
        var uri = new Uri(iconUri);
        using var stream = AssetLoader.Open(uri);
        return new Bitmap(stream);
    }
}
