/*
 * Holds small view-model pieces for the cargo module. EditableTar keeps a pressure and mass pair
 * as editable text and reports every edit to a callback and to its Changed event. ToModel builds a
 * new point from that text. VehicleLayoutAxle turns an axle's type code into a marker glyph, a
 * colour and a localized description. EcargoStrings is an indexer over localized strings that
 * refreshes its bindings when the language changes.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using System;
using System.Globalization;
using System.Windows.Input;

namespace ValraDor.MVVM.ViewModels;

public sealed partial class EditableTar : ObservableObject
{
    private readonly EcargoTarPoint _source;
    private readonly Action _changed;

    [ObservableProperty] private string _pressure = string.Empty;
    [ObservableProperty] private string _mass = string.Empty;

    public EditableTar(EcargoTarPoint s, Action changed)
    {
        // The callback is stored before Pressure and Mass are set, because those setters fire
        // OnPressureChanged and OnMassChanged, which call it; construction therefore invokes it
        // once for each setter that changes the value.
        _source = s; _changed = changed;
        Pressure = s.Pressure;
        Mass = s.Mass;
        RemoveCommand = new RelayCommand(() => RemoveRequested?.Invoke(this));
    }
    public ICommand RemoveCommand { get; }
    public event Action<EditableTar>? RemoveRequested;
    public event Action? Changed;
    private void NotifyChanged() { _changed(); Changed?.Invoke(); }

    /// <summary>
    /// Both texts must parse as floating-point numbers once commas are turned into dots, using the
    /// invariant culture; for example "1,5" becomes "1.5" and passes, while empty text fails.
    /// </summary>
    public bool Valid =>
        double.TryParse(Pressure.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _) &&
        double.TryParse(Mass.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Copies the raw text, not parsed numbers, so the result does not depend on Valid.
    /// </summary>
    public EcargoTarPoint ToModel() => new() { Pressure = Pressure, Mass = Mass };

    partial void OnPressureChanged(string value) => NotifyChanged();
    partial void OnMassChanged(string value) => NotifyChanged();
}
public sealed record VehicleLayoutAxle(int Number, string Position, string Type)
{
    public string Label => $"{(Position == "Front" ? T("EcargoFrontShort") : T("EcargoRearShort"))}{Number}";
    public bool IsSteering => Type == "4" || Type == "5";
    /// <summary>
    /// Type codes 4 and 5 share the markers of 1 and 2, so a steering axle looks like its
    /// non-steering counterpart; any other code gets a dash in grey.
    /// </summary>
    public string Marker => Type switch { "2" or "5" => "●", "3" => "↥", "1" or "4" => "∑", _ => "–" };
    public string MarkerColor => Type switch { "2" or "5" => "#DE2A2B", "3" => "#D9822B", "1" or "4" => "#3977C8", _ => "#6B7280" };
    public string Description => Type switch { "2" or "5" => T("EcargoMarkerMeasured"), "3" => T("EcargoMarkerLift"), "1" or "4" => T("EcargoMarkerCalculated"), _ => T("EcargoMarkerUnused") };

    private static string T(string key) => LanguageManager.GetString(key);
}
public sealed record VehicleArtworkAxle(int Number, double Left);
public sealed class EcargoStrings : ObservableObject
{
    /// <summary>
    /// "Item[]" is the property name bindings watch for an indexer, so raising it refreshes every
    /// bound key after a language switch.
    /// </summary>
    public EcargoStrings() => AppBus.LanguageChanged += () => OnPropertyChanged("Item[]");
    public string this[string key] => LanguageManager.GetString(key);
}
