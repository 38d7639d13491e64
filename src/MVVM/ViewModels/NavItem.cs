/*
 * Pairs a view key and its view model with a title looked up by resource key. RefreshTitle
 * re-announces Title so bound text follows a language switch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    public class NavItem : ObservableObject
    {
        public NavItem(string viewKey, string resourceKey, ViewModelBase viewModel)
        {
            ViewKey = viewKey;
            ResourceKey = resourceKey;
            ViewModel = viewModel;
        }

        public string ViewKey { get; }
        public string ResourceKey { get; }
        public ViewModelBase ViewModel { get; }

        public string Title => LanguageManager.GetString(ResourceKey);

        public void RefreshTitle()
        {
            OnPropertyChanged(nameof(Title));
        }
    }
}
