/*
 * Holds a configurator card whose title and subtitle are stored as localization keys and
 * translated on every read of Title and Subtitle. Changing a key re-raises the text that depends
 * on it, and RefreshTitle does the same after a language switch. ActionKey falls back to the title
 * key when none is given.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public class ConfiguratorCard : ObservableObject
{
    private string _titleKey;
    private string _subtitleKey;
    public ConfiguratorCard(string titleKey, string subtitleKey,
        string glyph, ICommand command, string? iconKey = null, string? actionKey = null)
    {
        _titleKey = titleKey;
        _subtitleKey = subtitleKey;
        Glyph = glyph;
        IconKey = iconKey;
        Command = command;
        ActionKey = actionKey ?? titleKey;
    }

    public string TitleKey { get => _titleKey; set { if (SetProperty(ref _titleKey, value)) OnPropertyChanged(nameof(Title)); } }
    public string SubtitleKey { get => _subtitleKey; set { if (SetProperty(ref _subtitleKey, value)) { OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(HasSubtitle)); } } }
    public string ActionKey { get; }
    public string Glyph { get; }
    public string? IconKey { get; }
    public bool HasIcon => IconKey != null;
    public ICommand Command { get; }
    public string Title => LanguageManager.GetString(TitleKey);
    /// <summary>
    /// A null subtitle key gives empty text and makes HasSubtitle false, so a view can hide the
    /// line.
    /// </summary>
    public string Subtitle => SubtitleKey is null ? string.Empty : LanguageManager.GetString(SubtitleKey);
    public bool HasSubtitle => SubtitleKey is not null;

    /// <summary>
    /// Raises notifications only; the lookup itself happens in the getters.
    /// </summary>
    public void RefreshTitle()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
    }
}
