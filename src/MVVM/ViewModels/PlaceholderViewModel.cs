/*
 * Backs screens without content: Title and Message are looked up through LanguageManager on every
 * read. RefreshTitle re-raises both so bindings fetch fresh strings, for example after a language
 * switch.
 */
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    public class PlaceholderViewModel : ViewModelBase
    {
        private string _titleKey = string.Empty;

        public PlaceholderViewModel() { }

        public string TitleKey {
            get => _titleKey;
            // Title is re-announced only when the key actually changes.
            set { if (SetProperty(ref _titleKey, value)) OnPropertyChanged(nameof(Title)); }
        }
        public string Title    => string.IsNullOrEmpty(_titleKey) ? string.Empty : LanguageManager.GetString(_titleKey);
        public string Message  => LanguageManager.GetString("PlaceholderComingSoon");

        public void RefreshTitle()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Message));
        }
    }
}
