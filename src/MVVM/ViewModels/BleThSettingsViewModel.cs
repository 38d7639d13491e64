/*
 * Lets the user switch the TH sensor's data format on or off for digital inputs, mirroring the AM
 * field of the host's last cached GA frame. The switch starts from that cached frame. SaveAsync
 * unlocks through the host, sends the chosen format through the host's commands and shows a
 * localized status. On success it re-requests GA, so the switch shows what the sensor actually
 * stored.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// "Settings" panel of the TH (temperature / humidity) sensors: the data-format switch GA.AM.
/// </summary>
public sealed class BleThSettingsViewModel : ViewModelBase, ILocalizedPane
{
    private readonly BleConfiguratorViewModel _host;
    private bool _includeDigitalInputs;
    private bool _busy;
    private string _status;

    public BleThSettingsViewModel(BleConfiguratorViewModel host)
    {
        _host = host;
        _status = string.Empty;
        // An AM value of 1 turns the switch on; with no cached frame the comparison is null == 1,
        // which is false, so the switch starts off.
        _includeDigitalInputs = host.LastGa?.GetInteger("AM") == 1;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        BackCommand = new RelayCommand(host.ClosePane);
    }

    public string Title => LanguageManager.GetString("BleThSettingsTitle");

    /// <summary>The setting is offered only when the GA frame carries the AM field.</summary>
    public bool HasDataFormatSetting => _host.LastGa?.TryGetField("AM", out _) ?? false;

    public bool IncludeDigitalInputs
    {
        get => _includeDigitalInputs;
        set => SetProperty(ref _includeDigitalInputs, value);
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // CanSave depends on IsBusy, so the binding is told to re-read it only when the flag
            // really changed.
            if (SetProperty(ref _busy, value)) OnPropertyChanged(nameof(CanSave));
        }
    }
    public bool CanSave => !IsBusy && HasDataFormatSetting;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand BackCommand { get; }

    private async Task SaveAsync()
    {
        // Unlocking is checked before the busy flag is set, so a false unlock result leaves the
        // panel idle and the status text unchanged.
        if (!HasDataFormatSetting || !await _host.EnsureUnlockedAsync(false))
            return;
        IsBusy = true;
        try
        {
            BleCommandResult result = await _host.Commands.SetThDataFormatAsync(IncludeDigitalInputs);
            // A success shows the saved text. A refusal is told apart from a missing answer, so
            // the user sees whether the sensor rejected the write or never replied.
            Status = LanguageManager.GetString(result.IsSuccess
                ? "BleSettingsSaved"
                : result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
            // On failure the switch keeps the user's choice, and the finally block still clears
            // IsBusy.
            if (!result.IsSuccess)
                return;
            await _host.RequestGaAsync(); // refresh the bit so the switch shows the stored mode
            // The backing field is written directly and the change raised by hand. A refreshed
            // frame whose AM is not 1 turns the switch back off.
            _includeDigitalInputs = _host.LastGa?.GetInteger("AM") == 1;
            OnPropertyChanged(nameof(IncludeDigitalInputs));
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void RefreshTexts() => OnPropertyChanged(nameof(Title));
}
