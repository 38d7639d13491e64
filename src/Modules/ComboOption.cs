using CommunityToolkit.Mvvm.ComponentModel;

namespace ValraDor.Modules;

/// <summary>
/// Option shown in a ComboBox: a key that never changes with the UI language, and a label that does.
/// Bound on <see cref="Key"/>, so selecting an option cannot fail after a language switch.
/// </summary>
public sealed class ComboOption(string key, string label) : ObservableObject
{
    /// <summary>
    /// This key stays the same across language switches; only Label is raised as changed.
    /// </summary>
    public string Key { get; } = key;

    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    private string _label = label;
}
