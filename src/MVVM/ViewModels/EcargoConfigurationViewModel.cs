/*
 * Backs an editor for one vehicle configuration, made of a vehicle type code, a name, a list of
 * axles and a dictionary of named front values. New or Load fills the state and then clears the
 * dirty flag. After that, every edit goes through Touch, which marks the configuration dirty,
 * clears the status and re-raises every derived property. Export runs Validate, writes the edited
 * values back into the source model and serializes it with EcargoSerializer. Vehicle artwork is
 * picked from the type and axle counts, rasterized from SVG assets and cached. A language change
 * rebuilds the type options and the labels.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using System;
using ValraDor.Modules;
using SkiaSharp;
using Svg.Skia;

namespace ValraDor.MVVM.ViewModels;

public sealed class EcargoConfigurationViewModel : ViewModelBase
{
    /// <summary>
    /// Keyed by VehicleArtworkSpec.Key; a failed load stores null, so a broken asset is not opened
    /// again.
    /// </summary>
    private readonly Dictionary<string, IImage?> _artworkCache = new();
    private bool _isDirty;
    /// <summary>
    /// Front values are kept only in this model's FrontData, so replacing _source also replaces
    /// every L1…D value.
    /// </summary>
    private EcargoConfiguration _source = new();
    private string _vehicleType = "T";
    private string _name = string.Empty;
    private string _status = string.Empty;

    public ObservableCollection<ComboOption> VehicleTypes { get; } = new();
    public ObservableCollection<EditableAxle> Axles { get; } = new();
    /// <summary>
    /// Options are filled before any binding reads VehicleTypes, and they are filled again whenever
    /// AppBus reports a language change.
    /// </summary>
    public EcargoConfigurationViewModel()
    {
        AddAxleCommand = new RelayCommand(AddAxle);
        NewCommand = new RelayCommand(New);
        RefreshLocalizedOptions();
        AppBus.LanguageChanged += RefreshLocalizedText;
    }
    public ICommand AddAxleCommand { get; }
    public ICommand NewCommand { get; }
    public bool IsDirty { get => _isDirty; private set => SetProperty(ref _isDirty, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string VehicleType
    {
        get => _vehicleType;
        set
        {
            // Null comes from the type combo box while its item list is not there yet or is being
            // rebuilt; the chosen type stays and the configuration stays clean.
            if (value is null) return;
            // SetProperty returns true only when the value really differs, so artwork
            // notifications and Touch are skipped for repeats.
            if (SetProperty(ref _vehicleType, value))
            {
                OnPropertyChanged(nameof(VehicleArtwork));
                OnPropertyChanged(nameof(HasVehicleArtwork));
                Touch();
            }
        }
    }
    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value)) Touch();
        }
    }
    public bool HasCalculatedSteering => Axles.Any(x => x.Type == "4");
    public bool HasTwoFrontAxles => Axles.Count(x => x.Position == "Front") > 1;
    /// <summary>
    /// Counts axles whose type is not "0": three such axles show M2, four add M3, five add M4.
    /// </summary>
    public bool ShowsM2 => Axles.Count(x => x.Type != "0") >= 3;
    public bool ShowsM3 => Axles.Count(x => x.Type != "0") >= 4;
    public bool ShowsM4 => Axles.Count(x => x.Type != "0") >= 5;
    /// <summary>
    /// Axles are numbered from 1 in collection order.
    /// </summary>
    public IReadOnlyList<VehicleLayoutAxle> VehicleLayout =>
        Axles.Select((axle, index) => new VehicleLayoutAxle(index + 1, axle.Position, axle.Type)).ToArray();
    /// <summary>
    /// Artwork centres are paired with axles by index, so the first centres (the front ones for
    /// trucks) go to the first axles. Axles past the end of the centre list get 0 from
    /// ElementAtOrDefault. For example, one front and five rear axles give four centres, so axles 5
    /// and 6 get 0.
    /// </summary>
    public IReadOnlyList<VehicleArtworkAxle> VehicleArtworkAxles
    {
        get
        {
            var front = Axles.Count(x => x.Position == "Front");
            var rear = Axles.Count(x => x.Position == "Rear");
            var centres = VehicleType is "T" or "G"
                ? TruckAxleCentres(front, rear)
                : TrailerAxleCentres(rear);
            return Axles.Select((_, index) => new VehicleArtworkAxle(index + 1, centres.ElementAtOrDefault(index))).ToArray();
        }
    }
    public IImage? VehicleArtwork
    {
        get
        {
            var spec = GetVehicleArtworkSpec();
            if (spec is null) return null;
            if (!_artworkCache.TryGetValue(spec.Value.Key, out var image))
            {
                image = LoadArtwork(spec.Value);
                _artworkCache[spec.Value.Key] = image;
            }
            return image;
        }
    }
    public bool HasVehicleArtwork => VehicleArtwork is not null;

    /// <summary>
    /// Stamps Date with the current Unix seconds as an invariant string. VehicleType, Name and
    /// AddAxle each call Touch, so IsDirty and Status are reset only after them.
    /// </summary>
    public void New()
    {
        _source = new EcargoConfiguration { Type = "T", Date = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) };
        VehicleType = "T"; Name = string.Empty; Axles.Clear(); AddAxle(); IsDirty = false; Status = string.Empty;
        // FrontData was replaced without notifications, so the bound front fields must be
        // refreshed by hand.
        RaiseFrontValues();
    }

    /// <summary>
    /// Only the first configuration of the file is edited; an empty configuration list makes the
    /// indexer throw. A null Type is ignored by the VehicleType setter, so the previous type stays.
    /// </summary>
    public void Load(string json)
    {
        var file = EcargoSerializer.Read(json);
        _source = file.Configurations[0];
        VehicleType = _source.Type;
        Name = _source.Name;
        Axles.Clear();
        foreach (var axle in _source.Axes)
            AddAxle(new EditableAxle(axle, Touch));
        // Each AddAxle above calls Touch, so the clean state has to be set after the loop.
        IsDirty = false;
        Status = string.Empty;
        OnPropertyChanged(nameof(HasCalculatedSteering));
        RaiseFrontValues();
    }

    /// <summary>
    /// The front properties read FrontData directly, so every one of them is re-raised at once.
    /// </summary>
    private void RaiseFrontValues()
    {
        foreach (var p in new[] { nameof(L1), nameof(L2), nameof(L3), nameof(TotalMass), nameof(M0), nameof(M1), nameof(M2), nameof(M3), nameof(M4), nameof(A), nameof(B), nameof(C), nameof(D) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Errors are thrown as a single FormatException, one message per line, before anything is
    /// written. An existing Date is kept and only a missing one is stamped. Steering axles (type
    /// "4") with a blank formula get a generated one before serialization. The status set by
    /// Validate is replaced with the exported message.
    /// </summary>
    public string Export()
    {
        var errors = Validate();
        if (errors.Count > 0) throw new FormatException(string.Join("\n", errors));

        _source.Type = VehicleType;
        _source.Name = Name.Trim();
        _source.Date ??= DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        foreach (var steering in Axles.Where(a => a.Type == "4" && string.IsNullOrWhiteSpace(a.Formula)))
            steering.Formula = GeneratedFormula(steering);
        _source.Axes = Axles.Select(x => x.ToModel()).ToList();
        IsDirty = false;
        Status = T("EcargoStatusExported");
        return EcargoSerializer.Write(new EcargoFile { Configurations = new List<EcargoConfiguration> { _source }, SchemaVersion = 1 });
    }

    /// <summary>
    /// Rules: the type must be T, G, H or P and the name must not be blank. T and G need 1–2 front
    /// and 1–7 rear axles. H and P need no front and 1–8 rear axles. Each axle then checks itself
    /// with its 1-based number. Any steering axle requires numeric L2, L3, m, M0, M1 and M2. For
    /// example, T with a single front axle fails on the rear count.
    /// </summary>
    public List<string> Validate()
    {
        var errors = new List<string>();
        if (VehicleType is not ("T" or "G" or "H" or "P")) errors.Add(T("EcargoErrorVehicleType"));
        if (string.IsNullOrWhiteSpace(Name)) errors.Add(T("EcargoErrorNameRequired"));
        var front = Axles.Count(a => a.Position == "Front");
        // Here any axle not marked Front counts as rear, whereas other members count "Rear"
        // explicitly.
        var rear = Axles.Count - front;
        if (VehicleType is "T" or "G")
        {
            if (front is < 1 or > 2) errors.Add(T("EcargoErrorTruckFrontAxles"));
            if (rear is < 1 or > 7) errors.Add(T("EcargoErrorTruckRearAxles"));
        }
        else
        {
            if (front != 0 || rear is < 1 or > 8) errors.Add(T("EcargoErrorTrailerAxles"));
        }
        for (var i = 0; i < Axles.Count; i++) errors.AddRange(Axles[i].Validate(i + 1));
        if (Axles.Any(a => a.Type == "4"))
            foreach (var key in new[] { "L2", "L3", "m", "M0", "M1", "M2" })
                if (!_source.FrontData.TryGetValue(key, out var v) || !TryNumber(v))
                    errors.Add(string.Format(CultureInfo.CurrentCulture, T("EcargoErrorSteeringValue"), key));
        Status = errors.Count == 0 ? T("EcargoStatusReady") : string.Join(" ", errors);
        return errors;
    }
    private void AddAxle() => AddAxle(new EditableAxle(new EcargoAxle(), Touch));
    /// <summary>
    /// Axle events are hooked here and unhooked in RemoveAxle, so a removed axle no longer triggers
    /// Touch or removal.
    /// </summary>
    private void AddAxle(EditableAxle axle) { axle.RemoveRequested += RemoveAxle; axle.Changed += Touch; Axles.Add(axle); Touch(); }
    private void RemoveAxle(EditableAxle axle) { axle.RemoveRequested -= RemoveAxle; axle.Changed -= Touch; Axles.Remove(axle); Touch(); }
    /// <summary>
    /// Central change point: marks the configuration dirty, clears the status and re-raises every
    /// value derived from axles or type.
    /// </summary>
    private void Touch()
    {
        IsDirty = true; Status = string.Empty; OnPropertyChanged(nameof(HasCalculatedSteering));
        OnPropertyChanged(nameof(HasTwoFrontAxles)); OnPropertyChanged(nameof(ShowsM2)); OnPropertyChanged(nameof(ShowsM3)); OnPropertyChanged(nameof(ShowsM4));
        OnPropertyChanged(nameof(M0Label)); OnPropertyChanged(nameof(M1Label)); OnPropertyChanged(nameof(M2Label)); OnPropertyChanged(nameof(M3Label)); OnPropertyChanged(nameof(M4Label));
        OnPropertyChanged(nameof(VehicleLayout));
        OnPropertyChanged(nameof(VehicleArtworkAxles));
        OnPropertyChanged(nameof(VehicleArtwork));
        OnPropertyChanged(nameof(HasVehicleArtwork));
    }
    /// <summary>
    /// A missing key reads as an empty string.
    /// </summary>
    public string FrontValue(string key) => _source.FrontData.TryGetValue(key, out var v) ? v : string.Empty;
    public void SetFrontValue(string key, string value) { _source.FrontData[key] = value; Touch(); }
    public string L1 { get => FrontValue("L1"); set => SetFrontValue("L1", value); }
    public string L2 { get => FrontValue("L2"); set => SetFrontValue("L2", value); }
    public string L3 { get => FrontValue("L3"); set => SetFrontValue("L3", value); }
    /// <summary>
    /// TotalMass is stored under the key "m".
    /// </summary>
    public string TotalMass { get => FrontValue("m"); set => SetFrontValue("m", value); }
    public string M0 { get => FrontValue("M0"); set => SetFrontValue("M0", value); }
    public string M1 { get => FrontValue("M1"); set => SetFrontValue("M1", value); }
    public string M2 { get => FrontValue("M2"); set => SetFrontValue("M2", value); }
    public string M3 { get => FrontValue("M3"); set => SetFrontValue("M3", value); }
    public string M4 { get => FrontValue("M4"); set => SetFrontValue("M4", value); }
    public string A { get => FrontValue("a"); set => SetFrontValue("a", value); }
    public string B { get => FrontValue("b"); set => SetFrontValue("b", value); }
    public string C { get => FrontValue("c"); set => SetFrontValue("c", value); }
    public string D { get => FrontValue("d"); set => SetFrontValue("d", value); }
    public string M0Label => MassLabel(0); public string M1Label => MassLabel(1);
    public string M2Label => MassLabel(2); public string M3Label => MassLabel(3); public string M4Label => MassLabel(4);

    /// <summary>
    /// frontIndex is the axle's position among the front axles, or -1 when the axle is not a front
    /// axle.
    /// </summary>
    public string GeneratedFormula(EditableAxle axle) =>
        GeneratedFormula(axle, Axles.Count(a => a.Position == "Front"), Axles.Count(a => a.Position == "Rear"),
            Axles.Where(a => a.Position == "Front").ToList().IndexOf(axle));

    /// <summary>
    /// Keeps the current formula unless the axle is a front steering axle and there are 1–3 rear
    /// axles. Group writes one term bare and a range in parentheses: Group("MW",2,3) gives
    /// "(MW2+MW3)". With one front axle and two rear axles the result is
    /// "m-MW1-MW2+((MW1+MW2)-(M1+M2))*L3/L2".
    /// </summary>
    private string GeneratedFormula(EditableAxle axle, int frontCount, int rearCount, int frontIndex)
    {
        if (axle.Type != "4" || axle.Position != "Front" || rearCount is < 1 or > 3) return axle.Formula;
        string Group(string prefix, int start, int end) => start == end
            ? $"{prefix}{start}" : "(" + string.Join("+", Enumerable.Range(start, end - start + 1).Select(x => prefix + x)) + ")";
        if (frontCount == 1)
        {
            var mw = Group("MW", 1, rearCount); var m = Group("M", 1, rearCount);
            return $"m{string.Concat(Enumerable.Range(1, rearCount).Select(i => $"-MW{i}"))}+({mw}-{m})*L3/L2";
        }
        // With two front axles the rear terms are numbered from 2. The first front axle gets the
        // c/d form and the other gets a/b; for example, one rear axle gives "c*MW2-d*M2+m/2".
        const int firstRear = 2;
        var lastRear = rearCount + 1;
        return frontIndex != 0
            ? $"a*{Group("MW", firstRear, lastRear)}+b*{Group("M", firstRear, lastRear)}+m/2"
            : $"c*{Group("MW", firstRear, lastRear)}-d*{Group("M", firstRear, lastRear)}+m/2";
    }

    public void GenerateFormula(EditableAxle axle)
    {
        axle.Formula = GeneratedFormula(axle);
        Touch();
    }

    /// <summary>
    /// One or two front centres come first, then the rear centres. Any rear count other than 1 or
    /// 2, including 0, gets three rear centres.
    /// </summary>
    private static IReadOnlyList<double> TruckAxleCentres(int front, int rear)
    {
        var centres = new List<double>(front > 1 ? new double[] { 55, 73 } : new double[] { 73 });
        centres.AddRange(rear switch { 1 => new double[] { 167 }, 2 => new double[] { 143, 167 }, _ => new double[] { 120, 143, 167 } });
        return centres.ToArray();
    }
    /// <summary>
    /// Rear counts of 0 or above 3 get four centres.
    /// </summary>
    private static IReadOnlyList<double> TrailerAxleCentres(int rear) => rear switch { 1 => [177], 2 => [154, 177], 3 => [130, 153, 176], _ => [107, 130, 153, 176] };
    /// <summary>
    /// Commas are turned into dots, so "1,5" parses as 1.5 in any culture; null fails.
    /// </summary>
    private static bool TryNumber(string? s) => double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    private VehicleArtworkSpec? GetVehicleArtworkSpec()
    {
        // The front count is clamped to 1–2 even for trailers, and the truck rear count to 1–3.
        // For H and P the key keeps up to 8 rear axles while the file path stops at 4, so "semi-6"
        // and "semi-8" are separate cache entries for the same image.
        var front = Math.Clamp(Axles.Count(a => a.Position == "Front"), 1, 2);
        var rear = Axles.Count(a => a.Position == "Rear");
        return VehicleType switch
        {
            "T" or "G" => new VehicleArtworkSpec($"truck-{front}-{Math.Clamp(rear, 1, 3)}", $"avares://ValraDor/Res/Images/Ecargo/Android/bg_tractor_{front}f_{Math.Clamp(rear, 1, 3)}r.svg", VehicleArtworkPart.Standalone),
            "H" => new VehicleArtworkSpec($"semi-{Math.Clamp(rear, 1, 8)}", $"avares://ValraDor/Res/Images/Ecargo/Android/bg_semi_trailer_{Math.Clamp(rear, 1, 4)}r.svg", VehicleArtworkPart.Standalone),
            "P" => new VehicleArtworkSpec($"trailer-{Math.Clamp(rear, 1, 8)}", $"avares://ValraDor/Res/Images/Ecargo/Android/bg_semi_trailer_{Math.Clamp(rear, 1, 4)}r.svg", VehicleArtworkPart.Standalone),
            _ => null
        };
    }
    /// <summary>
    /// Non-SVG assets become a Bitmap directly. SVGs are drawn with Skia at their cull-rect size,
    /// shifted so the rect starts at the origin, encoded to PNG and read back as an Avalonia
    /// Bitmap. Any exception yields null.
    /// </summary>
    private static IImage? LoadArtwork(VehicleArtworkSpec spec)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(spec.Path));
            if (!spec.Path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) return new Bitmap(stream);
            var svg = new SKSvg();
            svg.Load(stream);
            var picture = svg.Picture;
            if (picture is null) return null;
            var bounds = picture.CullRect;
            // Ceiling keeps fractional edges, and the minimum of 1 stops an empty picture from
            // giving a zero-sized bitmap.
            var width = Math.Max(1, (int)Math.Ceiling(bounds.Width));
            var height = Math.Max(1, (int)Math.Ceiling(bounds.Height));
            using var bitmap = new SKBitmap(width, height, isOpaque: false);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.DrawPicture(picture, SKMatrix.CreateTranslation(-bounds.Left, -bounds.Top));
            }
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
            using var pngStream = new MemoryStream(encoded.ToArray());
            return new Bitmap(pngStream);
        }
        catch { return null; }
    }

    /// <summary>
    /// Indices below the front count are labeled as steering axles numbered index+1; the rest are
    /// rear axles numbered from 1. For example, with two fronts index 3 becomes rear axle 2. Both
    /// formats also receive the raw index.
    /// </summary>
    private string MassLabel(int index)
    {
        var front = Axles.Count(x => x.Position == "Front");
        return index >= front ? string.Format(CultureInfo.CurrentCulture, T("EcargoRearAxleMass"), index - front + 1, index)
            : string.Format(CultureInfo.CurrentCulture, T("EcargoSteeringAxleMass"), index + 1, index);
    }
    /// <summary>
    /// Texts that depend on the language are rebuilt: type options, per-axle text and the mass
    /// labels.
    /// </summary>
    private void RefreshLocalizedText()
    {
        RefreshLocalizedOptions();
        foreach (var axle in Axles) axle.RefreshLocalizedText();
        OnPropertyChanged(nameof(M0Label));
        OnPropertyChanged(nameof(M1Label));
        OnPropertyChanged(nameof(M2Label));
        OnPropertyChanged(nameof(M3Label));
        OnPropertyChanged(nameof(M4Label));
    }
    /// <summary>
    /// The options are rebuilt with the same codes, so the stored VehicleType still matches one of
    /// them afterwards.
    /// </summary>
    private void RefreshLocalizedOptions()
    {
        VehicleTypes.Clear();
        VehicleTypes.Add(new ComboOption("T", T("EcargoVehicleTractor")));
        VehicleTypes.Add(new ComboOption("G", T("EcargoVehicleTruck")));
        VehicleTypes.Add(new ComboOption("H", T("EcargoVehicleSemiTrailer")));
        VehicleTypes.Add(new ComboOption("P", T("EcargoVehicleTrailer")));
    }
    private static string T(string key) => LanguageManager.GetString(key);

    public void SetStatus(string status) => Status = status;

    private enum VehicleArtworkPart { Standalone }
    /// <summary>
    /// Key identifies a cache entry, Path is an avares asset URI, and Part has a single value.
    /// </summary>
    private readonly record struct VehicleArtworkSpec(string Key, string Path, VehicleArtworkPart Part);
}
