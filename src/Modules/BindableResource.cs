/*
 * Exposes localized strings through an indexer for data binding. On each language change it tells
 * bindings to re-read, raising the notifications on the UI thread or posting them there.
 */
using System.ComponentModel;
using Avalonia.Threading;

namespace ValraDor.Modules;

public class BindableResource : INotifyPropertyChanged
{
	public BindableResource()
	{
		AppBus.LanguageChanged += OnLanguageChanged;
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public string this[string key]
	{
		get => LanguageManager.GetString(key);
	}

	public void OnLanguageChanged()
	{
		// An empty name means all properties changed, while Item and Item[] cover bindings that
		// watch the indexer by name.
		void Raise()
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
		}

		if (Dispatcher.UIThread.CheckAccess())
			Raise();
		else
			Dispatcher.UIThread.Post(Raise);
	}
}
