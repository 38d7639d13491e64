/*
 * Mirrors lines from ConfiguratorDiagnosticLog into one text block and applies each append on the
 * UI thread. TerminalScrollback.Append keeps the text within MaxLines, and ClearCommand empties
 * it.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class ConfiguratorLogViewModel : ViewModelBase
{
    private const int MaxLines = 4000;
    private string _text = string.Empty;

    public ConfiguratorLogViewModel()
    {
        ClearCommand = new RelayCommand(() => Text = string.Empty);
        ConfiguratorDiagnosticLog.LineRecorded += OnLineRecorded;
    }

    public ICommand ClearCommand { get; }
    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    private void OnLineRecorded(string line)
    {
        // Each append is posted to the UI thread, so the read-append-write of Text and its
        // notification happen there.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => Text = TerminalScrollback.Append(Text, line, MaxLines));
    }
}
