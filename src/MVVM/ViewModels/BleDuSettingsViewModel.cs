/*
 * Backs the DU panes of the BLE configurator: a list of selectable modes and a per-mode
 * configuration form, both seeded from the host's last GA reading. Load copies GA fields into
 * string properties. Mode and RotationFormat then drive a family of Is/Has flags that decide which
 * fields apply, which get validated and which get written. SaveConfigurationAsync validates the
 * applicable fields and asks the host to unlock. It then sends one command per applicable setting
 * in a fixed order, stops at the first failure, and on success re-reads GA and reloads.
 * DuModeOption supplies each mode's number, localized title and picture.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleDuSettingsViewModel : ViewModelBase, ILocalizedPane
{
    private readonly BleDuCommands _commands;
    private readonly BleConfiguratorViewModel _host;
    /// <summary>
    /// Filled once in the constructor, in the order of DuModeOption.All. ModeTitle looks titles up
    /// here, and RefreshTexts relabels these entries.
    /// </summary>
    public ObservableCollection<DuModeOption> Modes { get; } = [];

    public BleDuSettingsViewModel(BleDuCommands commands,BleConfiguratorViewModel host,BleDuPaneMode pane,int? selectedMode=null)
    {
        _commands=commands;_host=host;Pane=pane;
        foreach(var mode in DuModeOption.All)Modes.Add(mode);
        // Each key is the exact text Filter must hold to pass validation, and it is the number
        // SaveConfigurationAsync sends.
        FilteringLevels=[new ComboOption("0",LanguageManager.GetString("DuFilterLow")),new ComboOption("31",LanguageManager.GetString("DuFilterMedium")),new ComboOption("55",LanguageManager.GetString("DuFilterHigh")),new ComboOption("99",LanguageManager.GetString("DuFilterExtraHigh"))];
        SaveConfigurationCommand=new AsyncRelayCommand(SaveConfigurationAsync);
        // From the Configuration pane, Back returns to the host's mode list. From any other pane
        // it closes.
        BackCommand=new RelayCommand(()=>{if(Pane==BleDuPaneMode.Configuration)_host.OpenDuModes(_commands);else _host.ClosePane();});
        SelectModeCommand=new RelayCommand<DuModeOption>(option=>{if(option is not null)_host.OpenDuConfiguration(_commands,option.Value);});
        Load();
        // Load runs first, so a mode passed in overrides the GA's mode while every other field
        // keeps its loaded value.
        if(selectedMode is not null) Mode=selectedMode.Value;
    }
    public BleDuPaneMode Pane { get; }
    public ICommand SaveConfigurationCommand { get; }
    public ICommand SelectModeCommand { get; }
    public ICommand BackCommand { get; }
    public string Title => LanguageManager.GetString(Pane==BleDuPaneMode.Settings ? "Settings" : "DuConfiguration");
    /// <summary>
    /// Falls back to the bare number when Mode is not among the listed options. For example, Mode 3
    /// shows "3".
    /// </summary>
    public string ModeTitle => Modes.FirstOrDefault(x=>x.Value==Mode)?.Title ?? Mode.ToString(CultureInfo.InvariantCulture);
    public bool IsModesPane => Pane==BleDuPaneMode.Modes;
    public bool IsConfigurationPane => Pane==BleDuPaneMode.Configuration;
    /// <summary>
    /// With no GA yet, this counts as 0, so advanced settings stay hidden until a GA with "VV"
    /// above 105 has been read.
    /// </summary>
    public bool SupportsAdvanced => (_host.LastGa?.GetInteger("VV") ?? 0) > 105;
    public bool IsRotationMode => Mode is 4 or 5;
    public bool IsInclinometerMode => Mode is 11 or 12;
    public bool IsTransportMode => Mode==0;
    public bool IsRotationDirectionFormat => IsRotationMode && RotationFormat==0;
    /// <summary>
    /// Worked cases: Mode 4 with RotationFormat 0 gives true here and false for
    /// IsNonRotationEventMode. Mode 4 with RotationFormat 1 gives false. Mode 11 gives false. Mode
    /// 9 gives true here and true for IsNonRotationEventMode.
    /// </summary>
    public bool HasEventValues => !IsInclinometerMode && (!IsRotationMode || IsRotationDirectionFormat);
    public bool IsNonRotationEventMode => HasEventValues && !IsRotationMode;
    public bool HasThresholds => Mode is 6 or 7 or 10;
    public bool IsContainerMode => Mode==7;
    public bool HasDelays => Mode==10;
    public bool HasBucketShutdownDelay => Mode==9;
    public bool HasFiltering => Mode is 6 or 9 or 10 or 11 or 12;
    public bool HasDelta => Mode==9;
    public bool HasMeasurementInterval => Mode==9;
    /// <summary>
    /// Covers the rotation modes 4 and 5 plus 6, 9, 10, 11 and 12. Modes 0 and 7 never show
    /// advanced settings.
    /// </summary>
    public bool HasAdvancedSettings => SupportsAdvanced && (IsRotationMode || Mode is 6 or 9 or 10 or 11 or 12);
    public bool CanWrite => !IsBusy;
    private bool _busy; public bool IsBusy { get=>_busy; private set { if(SetProperty(ref _busy,value)) OnPropertyChanged(nameof(CanWrite)); } }
    private string _status=string.Empty; public string Status { get=>_status; private set=>SetProperty(ref _status,value); }
    private int _mode; public int Mode { get=>_mode; set { if(SetProperty(ref _mode,value)) RefreshModeVisibility(); } }
    /// <summary>
    /// SetValue raises the matching invalid flag only once validation has been switched on, so
    /// untouched fields show no error before the first save.
    /// </summary>
    private string _top=string.Empty; public string Top { get=>_top; set => SetValue(ref _top,value,nameof(IsTopInvalid)); }
    private string _bottom=string.Empty; public string Bottom { get=>_bottom; set => SetValue(ref _bottom,value,nameof(IsBottomInvalid)); }
    private string _delayOn=string.Empty; public string DelayOn { get=>_delayOn; set => SetValue(ref _delayOn,value,nameof(IsDelayOnInvalid)); }
    private string _delayOff=string.Empty; public string DelayOff { get=>_delayOff; set => SetValue(ref _delayOff,value,nameof(IsDelayOffInvalid)); }
    private string _interval=string.Empty; public string Interval { get=>_interval; set => SetValue(ref _interval,value,nameof(IsIntervalInvalid)); }
    /// <summary>
    /// Filter does not use SetValue because it must also raise SelectedFiltering for the combo box.
    /// </summary>
    private string _filter=string.Empty; public string Filter { get=>_filter; set { if(SetProperty(ref _filter,value)) { OnPropertyChanged(nameof(SelectedFiltering)); if(_showValidation)OnPropertyChanged(nameof(IsFilterInvalid)); } } }
    private string _active=string.Empty; public string Active { get=>_active; set => SetValue(ref _active,value,nameof(IsActiveInvalid)); }
    private string _inactive=string.Empty; public string Inactive { get=>_inactive; set => SetValue(ref _inactive,value,nameof(IsInactiveInvalid)); }
    private string _reverse=string.Empty; public string Reverse { get=>_reverse; set => SetValue(ref _reverse,value,nameof(IsReverseInvalid)); }
    private string _delta=string.Empty; public string Delta { get=>_delta; set => SetValue(ref _delta,value,nameof(IsDeltaInvalid)); }
    /// <summary>
    /// The format changes which event fields apply, so this re-raises those flags together with
    /// every validation flag.
    /// </summary>
    private int _rotationFormat; public int RotationFormat { get=>_rotationFormat; set { if(SetProperty(ref _rotationFormat,value)) { OnPropertyChanged(nameof(IsRotationDirectionFormat)); OnPropertyChanged(nameof(HasEventValues)); OnPropertyChanged(nameof(IsNonRotationEventMode)); RefreshValidation(); } } }
    private int _inclinometerRange; public int InclinometerRange { get=>_inclinometerRange; set=>SetProperty(ref _inclinometerRange,value); }
    public IReadOnlyList<ComboOption> FilteringLevels { get; }
    /// <summary>
    /// The getter is null when Filter matches no key, for example "12" read from GA, which leaves
    /// the combo box empty. A null value is ignored, so clearing the selection keeps Filter.
    /// </summary>
    public ComboOption? SelectedFiltering { get=>FilteringLevels.FirstOrDefault(option=>option.Key==Filter); set { if(value is not null) Filter=value.Key; } }

    /// <summary>
    /// Stays false until the first save attempt. Nothing in this class clears it afterwards, so
    /// from then on each edit updates its flag live.
    /// </summary>
    private bool _showValidation;
    /// <summary>
    /// Each flag needs three things: validation is on, the field applies to the current Mode, and
    /// the text is bad. A field that does not apply therefore never blocks saving.
    /// </summary>
    public bool IsTopInvalid => _showValidation && HasThresholds && !IsValidThreshold(Top);
    public bool IsBottomInvalid => _showValidation && HasThresholds && !IsValidThreshold(Bottom);
    public bool IsDelayOnInvalid => _showValidation && HasDelays && !IsInteger(DelayOn);
    public bool IsDelayOffInvalid => _showValidation && (HasDelays || HasBucketShutdownDelay) && !IsInteger(DelayOff);
    public bool IsIntervalInvalid => _showValidation && HasMeasurementInterval && !IsInteger(Interval);
    /// <summary>
    /// This requires an exact key match, so " 31" fails here even though Int would parse it.
    /// </summary>
    public bool IsFilterInvalid => _showValidation && HasFiltering && !FilteringLevels.Any(option=>option.Key==Filter);
    public bool IsDeltaInvalid => _showValidation && HasDelta && !IsInteger(Delta);
    public bool IsActiveInvalid => _showValidation && HasAdvancedSettings && HasEventValues && !IsInteger(Active);
    public bool IsInactiveInvalid => _showValidation && HasAdvancedSettings && !IsRotationMode && HasEventValues && !IsInteger(Inactive);
    public bool IsReverseInvalid => _showValidation && HasAdvancedSettings && IsRotationDirectionFormat && !IsInteger(Reverse);

    private void Load()
    {
        var ga=_host.LastGa;
        string V(string field)=>ga?.GetString(field) ?? string.Empty;
        // Setting Mode first raises the visibility flags before the fields are filled. A missing
        // GA or field yields mode 0 and empty strings.
        Mode=ga?.GetInteger("WM") ?? 0; Top=V("HK");Bottom=V("LK");DelayOn=V("TO");DelayOff=V("TF");Interval=V("TM");Filter=V("FM");
        // Only Interval gets a default. Other blank fields stay empty and fail validation if they
        // apply.
        if(string.IsNullOrWhiteSpace(Interval))Interval="15";
        // Raised explicitly because the Filter setter raises SelectedFiltering only when the value
        // actually changes.
        OnPropertyChanged(nameof(SelectedFiltering));Active=V("XT");Inactive=V("XF");Reverse=V("XL");Delta=V("LK");RotationFormat=ga?.GetInteger("XC") ?? 0;InclinometerRange=ga?.GetInteger("XR") ?? 0;
    }
    private async Task SaveConfigurationAsync()
    {
        // Validation is switched on before the refresh so the flags evaluate with it enabled and
        // the view shows every error at once.
        _showValidation = true;
        RefreshValidation();
        if (!HasValidVisibleValues())
        {
            Status = LanguageManager.GetString("DuValidationRequired");
            return;
        }
        // Unlocking is requested only after validation passes. If it is declined, the method
        // returns without setting IsBusy.
        if(!await _host.EnsureUnlockedAsync(false)) return;
        // The password is read once and used for every command in this save.
        var password=Password();IsBusy=true;
        try
        {
            // Starts as a synthetic success so the chain continues when Mode already equals the
            // GA's "WM" value and no mode command is sent.
            var result=new BleCommandResult{Outcome=BleCommandOutcome.Success};
            if((_host.LastGa?.GetInteger("WM") ?? 0)!=Mode)result=await _commands.SetModeAsync(Mode,password);
            // This step runs only if the mode change succeeded, so a failed mode change is reported.
            if(result.IsSuccess && HasThresholds && Int(Top,out var top) && Int(Bottom,out var bottom))result=await _commands.SetAnglesAsync(top,bottom,password);
            // Mode 9 sends Interval and DelayOff through the same SetDelayAsync that mode 10 uses
            // for DelayOn and DelayOff below. Because Mode holds one value, at most one of the two
            // runs.
            if(result.IsSuccess && HasBucketShutdownDelay && Int(Interval,out var intervalValue) && Int(DelayOff,out var delayOffValue))
                result=await _commands.SetDelayAsync(intervalValue,delayOffValue,password);
            if(result.IsSuccess && HasDelays && Int(DelayOn,out var on) && Int(DelayOff,out var off))result=await _commands.SetDelayAsync(on,off,password);
            if(result.IsSuccess && HasDelta && Int(Delta,out var deltaValue))result=await _commands.SetDeltaAsync(deltaValue,password);
            if(result.IsSuccess && HasFiltering && Int(Filter,out var filter))result=await _commands.SetFilteringAsync(filter,password);
            // The first write inside this block relies only on the block's own success guard. Each
            // later write also requires the write before it to have succeeded.
            if(result.IsSuccess && HasAdvancedSettings)
            {
                if(HasEventValues && Int(Active,out var activeValue))result=await _commands.SetAdvancedAsync("XT",activeValue,password);
                if(result.IsSuccess && !IsRotationMode && HasEventValues && Int(Inactive,out var inactive))result=await _commands.SetAdvancedAsync("XF",inactive,password);
                if(result.IsSuccess && IsRotationDirectionFormat && Int(Reverse,out var reverse))result=await _commands.SetAdvancedAsync("XL",reverse,password);
                // XC is sent for either rotation mode and XR for either inclinometer mode,
                // whatever the text fields hold.
                if(result.IsSuccess && IsRotationMode)result=await _commands.SetAdvancedAsync("XC",RotationFormat,password);
                if (result.IsSuccess && IsInclinometerMode)result=await _commands.SetAdvancedAsync("XR",InclinometerRange,password);
            }
            // Receives the result of the last command attempted. If a command throws, this is
            // skipped, but finally still clears IsBusy.
            await CompleteAsync(result);
        }
        finally{IsBusy=false;}
    }
    /// <summary>
    /// Status tells success, refusal and no answer apart. Only on success does the host fetch a
    /// fresh GA and Load re-seed the fields; on failure the user's edits remain.
    /// </summary>
    private async Task CompleteAsync(BleCommandResult result){Status=LanguageManager.GetString(result.IsSuccess?"BleSettingsSaved":result.IsRefusal?"BleSettingsRefused":"BleSettingsNoAnswer");if(result.IsSuccess){await _host.RequestGaAsync();Load();}}
    private string Password()
    {
        // Falls back to "0" when the host has no Commands or no session password.
        return _host.Commands?.SessionPassword ?? "0";
    }
    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -5 " parses as
    /// -5. The invariant culture keeps parsing independent of the UI language.
    /// </summary>
    private static bool Int(string text,out int value)=>int.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out value);
    private static bool IsInteger(string text) => Int(text,out _);
    /// <summary>
    /// The range is 1 to 179 inclusive, so "0" and "180" are both invalid.
    /// </summary>
    private static bool IsValidThreshold(string text) => Int(text,out var value) && value is >= 1 and <= 179;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so SetProperty raises the right
    /// property while the extra flag name is raised separately.
    /// </summary>
    private void SetValue(ref string field,string value,string invalidProperty,[CallerMemberName] string? propertyName=null)
    {
        if (!SetProperty(ref field, value, propertyName) || !_showValidation) return;
        OnPropertyChanged(invalidProperty);
    }
    /// <summary>
    /// Flags for fields that do not apply are always false, so only applicable fields decide the
    /// result.
    /// </summary>
    private bool HasValidVisibleValues()
    {
        return !IsTopInvalid && !IsBottomInvalid && !IsDelayOnInvalid && !IsDelayOffInvalid && !IsIntervalInvalid &&
               !IsFilterInvalid && !IsDeltaInvalid && !IsActiveInvalid && !IsInactiveInvalid && !IsReverseInvalid;
    }
    private void RefreshValidation()
    {
        OnPropertyChanged(nameof(IsTopInvalid));OnPropertyChanged(nameof(IsBottomInvalid));OnPropertyChanged(nameof(IsDelayOnInvalid));
        OnPropertyChanged(nameof(IsDelayOffInvalid));OnPropertyChanged(nameof(IsIntervalInvalid));OnPropertyChanged(nameof(IsFilterInvalid));
        OnPropertyChanged(nameof(IsDeltaInvalid));OnPropertyChanged(nameof(IsActiveInvalid));OnPropertyChanged(nameof(IsInactiveInvalid));OnPropertyChanged(nameof(IsReverseInvalid));
    }
    private void RefreshModeVisibility()
    {
        OnPropertyChanged(nameof(ModeTitle));
        OnPropertyChanged(nameof(IsRotationMode));OnPropertyChanged(nameof(IsInclinometerMode));OnPropertyChanged(nameof(IsTransportMode));OnPropertyChanged(nameof(IsRotationDirectionFormat));OnPropertyChanged(nameof(HasEventValues));OnPropertyChanged(nameof(IsNonRotationEventMode));OnPropertyChanged(nameof(HasThresholds));
        OnPropertyChanged(nameof(IsContainerMode));OnPropertyChanged(nameof(HasDelays));OnPropertyChanged(nameof(HasBucketShutdownDelay));OnPropertyChanged(nameof(HasFiltering));OnPropertyChanged(nameof(HasDelta));OnPropertyChanged(nameof(HasMeasurementInterval));OnPropertyChanged(nameof(HasAdvancedSettings));
        RefreshValidation();
    }
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        // Maps each key back to its label suffix. Any key other than "0", "31" or "55" becomes
        // "ExtraHigh", which matches the "99" option.
        foreach(var option in FilteringLevels)option.Label=LanguageManager.GetString("DuFilter"+option.Key switch{"0"=>"Low","31"=>"Medium","55"=>"High",_=>"ExtraHigh"});
        foreach(var mode in Modes)mode.RefreshText();
    }
}

/// <summary>
/// Describes one mode for the picker. Each instance carries the mode number written to the device,
/// a localized title and either a still or an animated picture.
/// </summary>
public sealed class DuModeOption(int value,string titleKey,string image) : ObservableObject
{
    public int Value { get; } = value;
    public string Title => LanguageManager.GetString(titleKey);
    /// <summary>
    /// Exactly one of Image and AnimatedImage is set, chosen by the ".gif" extension. Bitmaps are
    /// opened from the asset stream at construction, so building All loads every PNG listed there.
    /// </summary>
    public Bitmap? Image { get; } = image.EndsWith(".gif",StringComparison.OrdinalIgnoreCase) ? null : new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri(image)));
    public Avalonia.Labs.Gif.GifStreamSource? AnimatedImage { get; } = image.EndsWith(".gif",StringComparison.OrdinalIgnoreCase) ? Avalonia.Labs.Gif.GifStreamSource.FromUriString(image) : null;
    public bool HasAnimatedImage => AnimatedImage is not null;
    /// <summary>
    /// The two rotation modes use a smaller frame, 105 by 85 instead of 155 by 115.
    /// </summary>
    public double ImageWidth => Value is 4 or 5 ? 105 : 155;
    public double ImageHeight => Value is 4 or 5 ? 85 : 115;
    public void RefreshText() => OnPropertyChanged(nameof(Title));
    /// <summary>
    /// The order here becomes the display order of the Modes list.
    /// </summary>
    public static IReadOnlyList<DuModeOption> All { get; } =
    [
        new(5,"DuModeHorizontalRotation","avares://ValraDor/Res/Images/Figma/du-horizontal-rotation.gif"),
        new(4,"DuModeVerticalRotation","avares://ValraDor/Res/Images/Figma/du-vertical-rotation.gif"),
        new(11,"DuModeHorizontalInclinometer","avares://ValraDor/Res/Images/Figma/du-horizontal-inclinometer.png"),
        new(12,"DuModeVerticalInclinometer","avares://ValraDor/Res/Images/Figma/du-vertical-inclinometer.png"),
        new(9,"DuModeBucket","avares://ValraDor/Res/Images/Figma/du-bucket.png"),
        new(10,"DuModePlow","avares://ValraDor/Res/Images/Figma/du-plow.png"),
        new(6,"DuModeAngle","avares://ValraDor/Res/Images/Figma/du-angle.png"),
        new(7,"DuModeContainer","avares://ValraDor/Res/Images/Figma/du-container.png"),
        new(0,"DuModeTransport","avares://ValraDor/Res/Images/Figma/du-transport.png")
    ];
}
