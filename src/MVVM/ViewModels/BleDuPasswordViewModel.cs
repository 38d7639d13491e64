/*
 * Backs a pane that changes or deletes the DU password through BleTdCommands after the host has
 * unlocked the device. Two text entries and IsBusy feed the CanChange and CanDelete flags, which
 * Refresh re-announces whenever any of them changes. Both actions share RunAsync, which reports
 * the device's answer in Status.
 */
using System.Windows.Input;
using ValraDor.Modules;
using CommunityToolkit.Mvvm.Input;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleDuPasswordViewModel : ViewModelBase, ILocalizedPane
{
    private readonly BleTdCommands _commands; private readonly BleConfiguratorViewModel _host;
    /// <summary>
    /// The commands have no can-execute predicate of their own. Enabling is exposed separately
    /// through CanChange and CanDelete, and Back just hands control to the host's ClosePane.
    /// </summary>
    public BleDuPasswordViewModel(BleTdCommands commands, BleConfiguratorViewModel host) { _commands=commands;_host=host;ChangeCommand=new AsyncRelayCommand(ChangeAsync);DeleteCommand=new AsyncRelayCommand(DeleteAsync);BackCommand=new RelayCommand(host.ClosePane); }
    public string Title => LanguageManager.GetString("DuPasswordSettings");
    public ICommand ChangeCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand BackCommand { get; }
    private string _newPassword = string.Empty; public string NewPassword { get => _newPassword; set { if (SetProperty(ref _newPassword, value)) Refresh(); } }
    private string _repeatPassword = string.Empty; public string RepeatPassword { get => _repeatPassword; set { if (SetProperty(ref _repeatPassword, value)) Refresh(); } }
    private string _status = string.Empty; public string Status { get => _status; private set => SetProperty(ref _status, value); }
    private bool _busy; public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) Refresh(); } }
    /// <summary>
    /// Change is enabled only when idle, both entries match exactly and the shared parser accepts
    /// the text. For example, "1234" against "1243" disables it.
    /// </summary>
    public bool CanChange => !IsBusy && NewPassword == RepeatPassword && BleTdCommands.TryParsePassword(NewPassword,out _);
    public bool CanDelete => !IsBusy;
    private async Task ChangeAsync() => await RunAsync(NewPassword);
    /// <summary>
    /// Delete sends the literal "0" down the same path and skips the parse check that guards
    /// Change.
    /// </summary>
    private async Task DeleteAsync() => await RunAsync("0");
    private async Task RunAsync(string password)
    {
        // If the host declines to unlock, this returns before IsBusy is touched, so Status keeps
        // its old text.
        if (!await _host.EnsureUnlockedAsync(false)) return;
        IsBusy = true;
        try
        {
            var result=await _commands.ChangePasswordAsync(password);
            Status = LanguageManager.GetString(result.IsSuccess ? "BleSettingsSaved" : result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
            // Clearing goes through the setters, so Refresh runs and CanChange is recomputed for
            // the empty entries.
            if (result.IsSuccess) { NewPassword=string.Empty; RepeatPassword=string.Empty; }
        }
        finally { IsBusy = false; }
    }
    private void Refresh() { OnPropertyChanged(nameof(CanChange));OnPropertyChanged(nameof(CanDelete)); }
    public void RefreshTexts() => OnPropertyChanged(nameof(Title));
}
