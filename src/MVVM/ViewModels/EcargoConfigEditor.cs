/*
 * Wraps an axle model and its sensor blocks and calibration rows in string properties that an
 * editor can bind to. ToModel writes the edited values back into the wrapped axle, and Validate
 * produces localized error messages. The owner passes in a callback. Each edit calls that callback
 * and then raises Changed, and child blocks and calibration rows forward their own edits up
 * through the axle's NotifyChanged. The Type value decides the position, which sections are shown
 * and the labels. RefreshLocalizedText can be called again to rebuild the option lists and labels.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed partial class EditableAxle : ObservableObject
{
    /// <summary>
    /// The owner's callback runs on every edit, before the Changed event.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// ToModel mutates and returns this same instance, so the caller gets back the object it passed
    /// in.
    /// </summary>
    private readonly EcargoAxle _source;

    /// <summary>
    /// Values are held as text for binding and are converted with Parse only when validating or
    /// saving.
    /// </summary>
    [ObservableProperty] private string _position = "Rear";
    [ObservableProperty] private string _type = "2";
    [ObservableProperty] private string _formula = string.Empty;
    [ObservableProperty] private string _lazyThreshold = string.Empty;
    [ObservableProperty] private string _llsMode = "0";
    [ObservableProperty] private string _llsAddress = "0";
    [ObservableProperty] private string _additionalEnabled = "0";
    [ObservableProperty] private string _additionalAddress = "0";

    public ObservableCollection<ComboOption> AxleTypes { get; } = [];
    public ObservableCollection<ComboOption> LlsModes { get; } = [];
    public ObservableCollection<EditableBlock> Blocks { get; } = [];
    public ObservableCollection<EditableTar> Calibration { get; } = [];

    public EditableAxle(EcargoAxle source, Action changed)
    {
        _source = source;
        _changed = changed;
        // These assignments go through the generated setters, so any value that differs from its
        // field default already runs the change handlers and the owner's callback during
        // construction.
        Type = source.Type;
        // Types 4 and 5 map to Front; every other type, including 0 and unknown values, maps to
        // Rear.
        Position = source.Type is "4" or "5"
            ? "Front" : "Rear";
        Formula = source.Formula ?? string.Empty;
        LazyThreshold = source.LazyThreshold ?? string.Empty;
        // The first LLS entry is the main output; if it is absent, the defaults of "0" are kept.
        if (source.Lls.Count > 0)
        {
            LlsMode = source.Lls[0].Type.ToString();
            LlsAddress = source.Lls[0].Address.ToString();
        }

        // The second LLS entry stores the additional output: its Type is the enabled flag and its
        // Address is the address.
        if (source.Lls.Count > 1)
        {
            AdditionalEnabled = source.Lls[1].Type.ToString();
            AdditionalAddress = source.Lls[1].Address.ToString();
        }

        // Existing items go through AddBlock and AddCalibration so that their remove and change
        // events are wired like those of new items.
        foreach (var block in source.Blocks) AddBlock(new EditableBlock(block, changed));
        foreach (var tar in source.Tar) AddCalibration(new EditableTar(tar, changed));

        AddBlockCommand = new RelayCommand(() =>
        {
            // At most two blocks can exist, but the change notification still fires when the limit
            // stops the add.
            if (Blocks.Count < 2) AddBlock(new EditableBlock(new EcargoBlock(), _changed));
            NotifyChanged();
        });
        AddCalibrationCommand = new RelayCommand(() =>
        {
            AddCalibration(new EditableTar(new EcargoTarPoint(), _changed));
            NotifyChanged();
        });
        // The axle does not remove itself; the owner subscribed to RemoveRequested does.
        RemoveCommand = new RelayCommand(() => RemoveRequested?.Invoke(this));
        RefreshLocalizedText();
    }

    public event Action<EditableAxle>? RemoveRequested;
    public event Action? Changed;

    public ICommand AddBlockCommand { get; }
    public ICommand AddCalibrationCommand { get; }
    public ICommand RemoveCommand { get; }

    public bool ShowsSensors => Type is "2" or "3" or "5";
    public bool ShowsCalibration => ShowsSensors;
    public bool ShowsFormula => Type is "1" or "4";
    public bool ShowsFormulaGenerator => Type == "4";
    public bool ShowsLazyThreshold => Type == "3";
    public bool ShowsLls => Type != "0";
    /// <summary>
    /// Only "1" reads as enabled, so any other stored text shows as off. The setter writes only on
    /// a real change, which avoids an extra change notification.
    /// </summary>
    public bool IsAdditionalOutputEnabled
    {
        get => AdditionalEnabled == "1";
        set
        {
            var text = value ? "1" : "0";
            if (AdditionalEnabled != text) AdditionalEnabled = text;
        }
    }
    public bool ShowsAdditionalAddress => IsAdditionalOutputEnabled;
    public string TypeLabel => Type switch
    {
        "0" => T("EcargoTypeUnusedDescription"),
        "1" => T("EcargoTypeRearCalculatedDescription"),
        "2" => T("EcargoTypeRearMeasuredDescription"),
        "3" => T("EcargoTypeRearLiftDescription"),
        "4" => T("EcargoTypeFrontCalculatedDescription"),
        "5" => T("EcargoTypeFrontMeasuredDescription"),
        _ => T("EcargoTypeUnknown")
    };
    public string LocationLabel =>
        Type is "4" or "5" ? T("EcargoLocationFront")
        : Type is "1" or "2" or "3" ? T("EcargoLocationRear")
        : T("EcargoLocationUnused");
    /// <summary>
    /// When the additional output is on, the summary also includes the additional address as a
    /// third format argument.
    /// </summary>
    public string LlsSummary => IsAdditionalOutputEnabled
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, T("EcargoLlsSummaryAdditional"), LlsModeLabel(), LlsAddress, AdditionalAddress)
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, T("EcargoLlsSummary"), LlsModeLabel(), LlsAddress);

    /// <summary>
    /// Whitespace-only formula and threshold text become null. Blocks and calibration rows are
    /// rebuilt from their editors, and LLS is always rewritten as exactly two entries, even when
    /// the additional output is off or the source had fewer. Text that does not parse is stored as
    /// -1.
    /// </summary>
    public EcargoAxle ToModel()
    {
        _source.Type = Type;
        _source.Formula = string.IsNullOrWhiteSpace(Formula) ? null : Formula;
        _source.LazyThreshold = string.IsNullOrWhiteSpace(LazyThreshold) ? null : LazyThreshold;
        _source.Blocks = Blocks.Select(x => x.ToModel()).ToList();
        _source.Tar = Calibration.Select(x => x.ToModel()).ToList();
        _source.Lls = new List<EcargoLls>(2)
        {
            new() { Type = Parse(LlsMode), Address = Parse(LlsAddress) },
            new() { Type = Parse(AdditionalEnabled), Address = Parse(AdditionalAddress) }
        };
        return _source;
    }

    /// <summary>
    /// Checks run lazily as the sequence is enumerated. Number is formatted into every message, and
    /// each invalid block or calibration row yields its own message, so two bad blocks give two
    /// identical entries.
    /// </summary>
    public IEnumerable<string> Validate(int number)
    {
        if (Type is not ("0" or "1" or "2"
            or "3" or "4" or "5"))
            yield return AxleError("EcargoErrorAxleUnsupported", number);
        if (Type is "4" or "5" && Position != "Front")
            yield return AxleError("EcargoErrorSteeringFront", number);
        if (Type is "1" or "2" or "3" && Position != "Rear")
            yield return AxleError("EcargoErrorAxleRear", number);
        if (Type is "2" or "3" or "5")
        {
            if (Blocks.Count == 0) yield return AxleError("EcargoErrorSensorRequired", number);
            foreach (var block in Blocks)
                if (!block.Valid)
                    yield return AxleError("EcargoErrorSensorInvalid", number);
        }
        // Non-integer text such as "1.5" or "abc" parses to -1, so it fails here the same way a
        // negative value does.
        if (!string.IsNullOrWhiteSpace(LazyThreshold) && Parse(LazyThreshold) < 0)
            yield return AxleError("EcargoErrorLazyThreshold", number);
        // The allowed ranges are mode 0–3, both addresses 0–255 and the flag 0–1. Any failure
        // produces a single message.
        if (Parse(LlsMode) is < 0 or > 3
            || Parse(LlsAddress) is < 0 or > 255
            || Parse(AdditionalEnabled) is < 0 or > 1
            || Parse(AdditionalAddress) is < 0 or > 255)
            yield return AxleError("EcargoErrorLls", number);
        foreach (var row in Calibration)
            if (!row.Valid)
                yield return AxleError("EcargoErrorCalibration", number);
    }

    /// <summary>
    /// -1 marks text that is not an integer; it falls outside every range checked above.
    /// </summary>
    private static int Parse(string value) => int.TryParse(value, out var parsed) ? parsed : -1;

    /// <summary>
    /// Both option lists are cleared and refilled with freshly translated labels, and the computed
    /// labels are re-announced because they read translations on every access.
    /// </summary>
    public void RefreshLocalizedText()
    {
        AxleTypes.Clear();
        foreach (var item in new[] {
            new ComboOption("5", T("EcargoAxleFrontMeasured")),
            new ComboOption("4", T("EcargoAxleFrontCalculated")),
            new ComboOption("2", T("EcargoAxleRearMeasured")),
            new ComboOption("3", T("EcargoAxleRearLift")),
            new ComboOption("1", T("EcargoAxleRearCalculated")),
            new ComboOption("0", T("EcargoAxleUnused"))
        })
            AxleTypes.Add(item);

        LlsModes.Clear();
        foreach (var item in new[] {
            new ComboOption("0", T("EcargoLlsDisabled")),
            new ComboOption("1", T("EcargoLlsSystem")),
            new ComboOption("2", T("EcargoLlsAxle")),
            new ComboOption("3", T("EcargoLlsBlock"))
        })
            LlsModes.Add(item);

        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(LocationLabel));
        OnPropertyChanged(nameof(LlsSummary));
    }

    private static string T(string key) => LanguageManager.GetString(key);
    private static string AxleError(string key, int number) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), number);
    /// <summary>
    /// A mode with no matching option, for example "7", shows the unknown label instead of failing.
    /// </summary>
    private string LlsModeLabel() => LlsModes.FirstOrDefault(x => x.Key == LlsMode)?.Label ?? T("EcargoLlsUnknown");

    /// <summary>
    /// Subscribing here is what routes a block's edits and removal requests through this axle.
    /// </summary>
    private void AddBlock(EditableBlock block)
    {
        block.RemoveRequested += RemoveBlock;
        block.Changed += NotifyChanged;
        Blocks.Add(block);
    }
    /// <summary>
    /// Unsubscribing stops a removed block from still calling the owner's callback.
    /// </summary>
    private void RemoveBlock(EditableBlock block)
    {
        block.RemoveRequested -= RemoveBlock;
        block.Changed -= NotifyChanged;
        Blocks.Remove(block);
        NotifyChanged();
    }
    private void AddCalibration(EditableTar row)
    {
        row.RemoveRequested += RemoveCalibration;
        row.Changed += NotifyChanged;
        Calibration.Add(row);
    }
    private void RemoveCalibration(EditableTar row)
    {
        row.RemoveRequested -= RemoveCalibration;
        row.Changed -= NotifyChanged;
        Calibration.Remove(row);
        NotifyChanged();
    }
    /// <summary>
    /// Every edit path ends here, so the owner's callback and the Changed event fire together, in
    /// that order.
    /// </summary>
    private void NotifyChanged()
    {
        _changed();
        Changed?.Invoke();
    }

    partial void OnPositionChanged(string value) => NotifyChanged();
    /// <summary>
    /// Types 0 and unknown leave Position as it is. Setting Position runs OnPositionChanged, so one
    /// type edit can notify twice.
    /// </summary>
    partial void OnTypeChanged(string? oldValue, string newValue)
    {
        // A type combo box writes null and then the same type back while its items arrive; that
        // round trip is no edit.
        if (oldValue is null || newValue is null) return;
        // Keeping Position in step with Type means the position checks in Validate pass for any
        // type chosen here.
        if (newValue is "4" or "5")
            Position = "Front";
        else if (newValue is "1" or "2" or "3")
            Position = "Rear";
        OnPropertyChanged(nameof(ShowsSensors));
        OnPropertyChanged(nameof(ShowsCalibration));
        OnPropertyChanged(nameof(ShowsFormula));
        OnPropertyChanged(nameof(ShowsFormulaGenerator));
        OnPropertyChanged(nameof(ShowsLazyThreshold));
        OnPropertyChanged(nameof(ShowsLls));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(LocationLabel));
        NotifyChanged();
    }
    partial void OnFormulaChanged(string value) => NotifyChanged();
    partial void OnLazyThresholdChanged(string value) => NotifyChanged();
    /// <summary>
    /// The same null guard as for Type applies to the mode combo box.
    /// </summary>
    partial void OnLlsModeChanged(string? oldValue, string newValue)
    {
        if (oldValue is null || newValue is null) return;
        OnPropertyChanged(nameof(LlsSummary));
        NotifyChanged();
    }
    partial void OnLlsAddressChanged(string value)
    {
        OnPropertyChanged(nameof(LlsSummary));
        NotifyChanged();
    }
    /// <summary>
    /// The bool view, the visibility of the address field and the summary all derive from this
    /// text, so each is announced.
    /// </summary>
    partial void OnAdditionalEnabledChanged(string value)
    {
        OnPropertyChanged(nameof(IsAdditionalOutputEnabled));
        OnPropertyChanged(nameof(ShowsAdditionalAddress));
        OnPropertyChanged(nameof(LlsSummary));
        NotifyChanged();
    }
    partial void OnAdditionalAddressChanged(string value)
    {
        OnPropertyChanged(nameof(LlsSummary));
        NotifyChanged();
    }
}

public sealed partial class EditableBlock : ObservableObject
{
    /// <summary>
    /// ToModel builds a new block rather than changing this instance.
    /// </summary>
    private readonly EcargoBlock _source;
    private readonly Action _changed;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _mac = string.Empty;
    [ObservableProperty] private string _index = "0";

    /// <summary>
    /// A null name or MAC becomes empty text, so ToModel later writes an empty string rather than
    /// null.
    /// </summary>
    public EditableBlock(EcargoBlock s, Action changed)
    {
        _source = s;
        _changed = changed;
        Name = s.Name ?? "";
        Mac = s.Mac ?? "";
        Index = s.Index.ToString();
        RemoveCommand = new RelayCommand(() => RemoveRequested?.Invoke(this));
    }

    public ICommand RemoveCommand { get; }
    public event Action<EditableBlock>? RemoveRequested;
    public event Action? Changed;
    private void NotifyChanged()
    {
        _changed();
        Changed?.Invoke();
    }
    /// <summary>
    /// A block is valid only when FieldValidation accepts the MAC and the index is a non-negative
    /// integer; "-1" and "x" both fail.
    /// </summary>
    public bool Valid => FieldValidation.Mac(Mac).IsValid && int.TryParse(Index, out var i) && i >= 0;
    /// <summary>
    /// Colons and hyphens are stripped, so "AA:BB-CC" is saved as "AABBCC". int.Parse throws on a
    /// non-integer Index, so this relies on Valid holding.
    /// </summary>
    public EcargoBlock ToModel() => new() { Name = Name, Mac = Mac.Replace(":", "").Replace("-", ""), Index = int.Parse(Index) };

    /// <summary>
    /// Each field edit goes through NotifyChanged, which lets the parent axle forward it to its
    /// owner.
    /// </summary>
    partial void OnNameChanged(string value) => NotifyChanged();
    partial void OnMacChanged(string value) => NotifyChanged();
    partial void OnIndexChanged(string value) => NotifyChanged();
}
