/*
 * Drives a three-step editor (tank, sensor, table) that gathers tank geometry and sensor settings
 * as text and turns them into a calibration input. It then shows a 3D preview and produces an
 * editable table of sensor levels against liters. Every editable value lives in the shared
 * GlobalData.ThreeDimensionalTankCalibration preferences object, which this class reads and writes
 * directly. Each edit runs through a setter that stores the text, clears the exported-table flag
 * and re-raises the validation flags. The setter then calls RefreshPreview, which rebuilds the
 * input with TryBuildInput, asks Tank3dCalibrationCalculator for a model, replaces Scene and lets
 * RefreshWorkflow re-raise step, tab and badge state. Generation awaits the injected calculation,
 * discards the result if the inputs changed meanwhile, fills Rows and writes a CSV; later row
 * edits go through a coalescing write queue until Dispose unhooks the handlers.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class ThreeDimensionalTankCalibrationViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    /// <summary>
    /// Convenience constructor: the table calculation runs Tank3dCalibrationCalculator.Calculate on
    /// the thread pool through Task.Run, so GenerateAsync awaits it without blocking the UI thread.
    /// </summary>
    public ThreeDimensionalTankCalibrationViewModel(Action close, Action back)
        : this(close, back, input => Task.Run(() => Tank3dCalibrationCalculator.Calculate(input)))
    {
    }

    /// <summary>
    /// Core constructor; the calculateTable delegate is the only path GenerateAsync uses to produce
    /// table rows, so a caller can supply any calculation with the same input and result types.
    /// </summary>
    internal ThreeDimensionalTankCalibrationViewModel(
        Action close,
        Action back,
        Func<MathTankCalibrationInput, Task<MathTankCalibrationResult>> calculateTable)
    {
        _close = close;
        _back = back;
        _calculateTable = calculateTable;
        _stage = ThreeDimensionalTankCalibrationStage.Design;
        // The ten commands declared above are created first; InitializeWorkflow then assigns the
        // step and tab commands, which stay null until it runs.
        GenerateCommand = new AsyncRelayCommand(GenerateAsync);
        BackCommand = new RelayCommand(Back);
        FinishCommand = new AsyncRelayCommand(FinishAsync);
        ShareTableCommand = new AsyncRelayCommand(ShareTableAsync);
        AddRowCommand = new RelayCommand(AddRow);
        DeleteRowCommand = new RelayCommand<TdTankTableRow?>(DeleteRow);
        ResetViewCommand = new RelayCommand(ResetView);
        ResetAllValuesCommand = new AsyncRelayCommand(ResetAllValuesAsync);
        SelectTableCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Table);
        SelectChartCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Chart);
        InitializeWorkflow();
        // The handler is attached to an event reached through the AppBus type name, so the
        // subscription keeps this instance reachable until Dispose removes it.
        AppBus.LanguageChanged += RefreshTexts;
        // Runs last so Scene, _profile and _tankProfile already reflect the stored preferences
        // when the view first reads them.
        RefreshPreview();
    }

    private readonly Action _close;
    private readonly Action _back;
    private readonly Func<MathTankCalibrationInput, Task<MathTankCalibrationResult>> _calculateTable;
    /// <summary>
    /// Design or Results; only GenerateAsync moves to Results and only Back returns to Design.
    /// </summary>
    private ThreeDimensionalTankCalibrationStage _stage;
    private TankCalibrationTab _selectedTab;
    /// <summary>
    /// Backing field for Scene, the immutable preview state that is replaced whole by
    /// RefreshPreview and patched with "with" copies by UpdateScene and RefreshFillPreview.
    /// </summary>
    private Tank3dPreviewState? _scene;
    /// <summary>
    /// Model that includes the sensor (scaled to the total volume when one is entered); it is null
    /// whenever RefreshPreview could not build a sensor model, which turns most fill and clearance
    /// values into "—" or zero.
    /// </summary>
    private Tank3dVolumeModel? _profile;
    /// <summary>
    /// Model of the empty tank, or the unscaled sensor model when that exists; TankComplete and
    /// CapacityText rely on it being non-null whenever the tank geometry alone is valid.
    /// </summary>
    private Tank3dVolumeModel? _tankProfile;
    /// <summary>
    /// Table file chosen at the first generation and reused by later generations and by every row
    /// write; while it is blank WriteFileAsync writes nothing.
    /// </summary>
    private string? _filePath;
    /// <summary>
    /// Set only while ReplaceRows rebuilds Rows, so the row handler does not queue a file write for
    /// each copied row.
    /// </summary>
    private bool _suppressRowWrites;
    /// <summary>
    /// Together with _writePending, lets QueueFileWriteAsync run at most one write loop at a time
    /// and fold further requests into one more pass.
    /// </summary>
    private bool _writeInFlight;
    private bool _writePending;
    /// <summary>
    /// Set once by Dispose; pending dispatcher callbacks and GenerationInputsMatch check it so
    /// nothing acts after disposal.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Read fresh on every access, so when ResetAllValuesAsync replaces the global preferences
    /// object every property here follows the new instance at once.
    /// </summary>
    private ThreeDimensionalTankCalibrationPreferences Preferences => GlobalData.ThreeDimensionalTankCalibration;

    public ObservableCollection<TdTankTableRow> Rows { get; } = [];
    public ICommand GenerateCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand FinishCommand { get; }
    public ICommand ShareTableCommand { get; }
    public ICommand AddRowCommand { get; }
    public ICommand DeleteRowCommand { get; }
    public ICommand ResetViewCommand { get; }
    public ICommand ResetAllValuesCommand { get; }
    public ICommand SelectTableCommand { get; }
    public ICommand SelectChartCommand { get; }
    public string Title => LanguageManager.GetString("Tank3dTitle");
    private string _status = string.Empty;
    private string _statusKey = string.Empty;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// Only these two status keys count as success; any other non-empty key is an error, and the
    /// empty key set at start makes both flags false.
    /// </summary>
    public bool IsSuccessStatus => _statusKey is "Tank3dGenerated" or "BleTankTableExported";

    public bool IsErrorStatus => !string.IsNullOrEmpty(_statusKey) && !IsSuccessStatus;

    public Tank3dPreviewState? Scene { get => _scene; private set => SetProperty(ref _scene, value); }
    public bool HasValidPreview => Scene is not null;
    /// <summary>
    /// A scene alone is not enough: the sensor model in _profile must exist too, because the
    /// clearance and fill values read it.
    /// </summary>
    public bool HasValidSensor => Scene is { HasSensor: true } && _profile is not null;
    public bool ShowDesign => Stage == ThreeDimensionalTankCalibrationStage.Design;
    public bool ShowResults => Stage == ThreeDimensionalTankCalibrationStage.Results;
    public bool IsTableTab => SelectedTab == TankCalibrationTab.Table;
    public bool IsChartTab => SelectedTab == TankCalibrationTab.Chart;
    /// <summary>
    /// TdTankTable.AllRowsValidForSession decides whether the current rows may be finished or
    /// shared.
    /// </summary>
    public bool CanFinish => TdTankTable.AllRowsValidForSession(Rows);
    public bool HasFile => !string.IsNullOrWhiteSpace(_filePath);
    public string FileName => HasFile ? Path.GetFileName(_filePath!) ?? string.Empty : string.Empty;
    public string FileFolder => HasFile ? Path.GetDirectoryName(_filePath!) ?? string.Empty : string.Empty;

    /// <summary>
    /// Raises ShowDesign and ShowResults only when the stage really changes, because both are
    /// computed from it.
    /// </summary>
    public ThreeDimensionalTankCalibrationStage Stage
    {
        get => _stage;
        private set
        {
            if (SetProperty(ref _stage, value))
            {
                OnPropertyChanged(nameof(ShowDesign));
                OnPropertyChanged(nameof(ShowResults));
            }
        }
    }

    /// <summary>
    /// Table and chart views of the results; switching tabs touches no preference and causes no
    /// preview rebuild.
    /// </summary>
    public TankCalibrationTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(IsTableTab));
                OnPropertyChanged(nameof(IsChartTab));
            }
        }
    }

    /// <summary>
    /// The stored shape is clamped to 0–3 on read and write: 0 rectangular, 1 flat cylinder, 2
    /// torispherical, 3 barrel, cast straight to TankShape; a stored 7 reads as 3 and setting -1
    /// stores 0.
    /// </summary>
    public int ShapeIndex
    {
        get => Math.Clamp(Preferences.Shape, 0, 3);
        set
        {
            int clamped = Math.Clamp(value, 0, 3);
            // Comparing with the clamped value means re-selecting the current shape raises nothing
            // and does not rebuild the preview.
            if (Preferences.Shape == clamped)
                return;
            Preferences.Shape = clamped;
            OnPropertyChanged(nameof(ShapeIndex));
            OnPropertyChanged(nameof(IsRectangular));
            OnPropertyChanged(nameof(IsCylinder));
            OnPropertyChanged(nameof(IsTorispherical));
            OnPropertyChanged(nameof(IsBarrel));
            RefreshValidation();
            RefreshPreview();
        }
    }

    public bool IsRectangular => ShapeIndex == 0;
    public bool IsCylinder => !IsRectangular;
    public bool IsTorispherical => ShapeIndex == 2;
    public bool IsBarrel => ShapeIndex == 3;
    /// <summary>
    /// Separate width and height are offered only for the two non-barrel round shapes; for example
    /// shape 1 with the option on shows width and height and hides the diameter, and a barrel
    /// always shows height and diameter.
    /// </summary>
    public bool CanUseSeparateWidthAndHeight => IsCylinder && !IsBarrel;
    public bool HasEllipticalCrossSection => CanUseSeparateWidthAndHeight && UseSeparateWidthAndHeight;
    public bool ShowWidth => IsRectangular || HasEllipticalCrossSection;
    public bool ShowHeight => IsRectangular || IsBarrel || HasEllipticalCrossSection;
    public bool ShowDiameter => IsCylinder && !HasEllipticalCrossSection;
    /// <summary>
    /// Width text used for round-shape limits: the width field for an elliptical section, otherwise
    /// the outer diameter.
    /// </summary>
    private string CylinderWidthText => HasEllipticalCrossSection ? WidthCm : OuterDiameterCm;
    /// <summary>
    /// Outer cross-section size from Tank3dCrossSection, fed with parsed text; unparseable fields
    /// count as 0, so an empty field gives a zero width rather than an exception.
    /// </summary>
    private double OuterWidth => Tank3dCrossSection.Width((TankShape)ShapeIndex, UseSeparateWidthAndHeight,
        ParseOrZero(WidthCm), ParseOrZero(OuterDiameterCm));
    private double OuterHeight => Tank3dCrossSection.Height((TankShape)ShapeIndex, UseSeparateWidthAndHeight,
        ParseOrZero(HeightCm), ParseOrZero(OuterDiameterCm));

    public bool UseSeparateWidthAndHeight
    {
        get => Preferences.UseSeparateWidthAndHeight;
        set
        {
            if (Preferences.UseSeparateWidthAndHeight == value)
                return;
            Preferences.UseSeparateWidthAndHeight = value;
            // The seeding happens only when switching on; switching off keeps the width and height
            // text so turning the option back on restores the ellipse.
            if (value)
            {
                // Same value, different meaning: seed only an empty face with
                // the diameter the user already entered. Editing either field
                // afterwards makes an intentional ellipse.
                if (string.IsNullOrWhiteSpace(WidthCm))
                    Preferences.WidthCm = OuterDiameterCm;
                if (string.IsNullOrWhiteSpace(HeightCm))
                    Preferences.HeightCm = OuterDiameterCm;
            }
            // PlacementWidthCm is OuterWidth, which depends on this option, so the centimetre edit
            // texts would no longer match the stored percentages.
            _positionXEdit = _positionYEdit = null;
            InvalidateTableExport();
            // ShowWidth, ShowHeight and ShowDiameter are not raised here; RefreshPreview ends in
            // RefreshWorkflow, which raises them.
            OnPropertyChanged(nameof(UseSeparateWidthAndHeight));
            OnPropertyChanged(nameof(WidthCm));
            OnPropertyChanged(nameof(HeightCm));
            RefreshValidation();
            RefreshPreview();
        }
    }

    /// <summary>
    /// Every dimension is kept as raw text so the user can type partial numbers; parsing happens on
    /// each read through TryDouble, ParseOrZero or TryBuildInput.
    /// </summary>
    public string WidthCm
    {
        get => Preferences.WidthCm;
        set => SetTextPreference(Preferences.WidthCm, value, next => Preferences.WidthCm = next);
    }

    public string LengthCm
    {
        get => Preferences.LengthCm;
        set => SetTextPreference(Preferences.LengthCm, value, next => Preferences.LengthCm = next);
    }

    public string HeightCm
    {
        get => Preferences.HeightCm;
        set => SetTextPreference(Preferences.HeightCm, value, next => Preferences.HeightCm = next);
    }

    public string OuterDiameterCm
    {
        get => Preferences.OuterDiameterCm;
        set => SetTextPreference(Preferences.OuterDiameterCm, value, next => Preferences.OuterDiameterCm = next);
    }

    public string SensorLengthCm
    {
        get => Preferences.SensorLengthCm;
        set => SetTextPreference(Preferences.SensorLengthCm, value, next => Preferences.SensorLengthCm = next);
    }

    public string DistanceToBottomCm
    {
        get => Preferences.DistanceToBottomCm;
        set => SetTextPreference(Preferences.DistanceToBottomCm, value, next => Preferences.DistanceToBottomCm = next);
    }

    public string WallThicknessCm
    {
        get => Preferences.WallThicknessCm;
        set => SetTextPreference(Preferences.WallThicknessCm, value, next => Preferences.WallThicknessCm = next);
    }

    public string RectangularCornerRadiusCm
    {
        get => Preferences.RectangularCornerRadiusCm;
        set => SetTextPreference(Preferences.RectangularCornerRadiusCm, value, next => Preferences.RectangularCornerRadiusCm = next);
    }

    /// <summary>
    /// Corner radii are stored under the same property names on the preferences type and reached by
    /// reflection, so renaming a property here without renaming it there makes the value read as
    /// the shared fallback and writes silently vanish.
    /// </summary>
    public string TopFrontLeftCornerRadiusCm
    {
        get => CornerPreference(nameof(TopFrontLeftCornerRadiusCm));
        set => SetCornerPreference(nameof(TopFrontLeftCornerRadiusCm), value);
    }

    public string TopFrontRightCornerRadiusCm
    {
        get => CornerPreference(nameof(TopFrontRightCornerRadiusCm));
        set => SetCornerPreference(nameof(TopFrontRightCornerRadiusCm), value);
    }

    public string TopRearLeftCornerRadiusCm
    {
        get => CornerPreference(nameof(TopRearLeftCornerRadiusCm));
        set => SetCornerPreference(nameof(TopRearLeftCornerRadiusCm), value);
    }

    public string TopRearRightCornerRadiusCm
    {
        get => CornerPreference(nameof(TopRearRightCornerRadiusCm));
        set => SetCornerPreference(nameof(TopRearRightCornerRadiusCm), value);
    }

    public string BottomFrontLeftCornerRadiusCm
    {
        get => CornerPreference(nameof(BottomFrontLeftCornerRadiusCm));
        set => SetCornerPreference(nameof(BottomFrontLeftCornerRadiusCm), value);
    }

    public string BottomFrontRightCornerRadiusCm
    {
        get => CornerPreference(nameof(BottomFrontRightCornerRadiusCm));
        set => SetCornerPreference(nameof(BottomFrontRightCornerRadiusCm), value);
    }

    public string BottomRearLeftCornerRadiusCm
    {
        get => CornerPreference(nameof(BottomRearLeftCornerRadiusCm));
        set => SetCornerPreference(nameof(BottomRearLeftCornerRadiusCm), value);
    }

    public string BottomRearRightCornerRadiusCm
    {
        get => CornerPreference(nameof(BottomRearRightCornerRadiusCm));
        set => SetCornerPreference(nameof(BottomRearRightCornerRadiusCm), value);
    }

    /// <summary>
    /// Edge values are parsed by Tank3dFillet.TryParse, so they may hold a single radius or a
    /// backslash-separated pair; the IsChamfer flag for each edge is a separate preference.
    /// </summary>
    public string TopFrontEdgeRadiusCm
    {
        get => EdgePreference(nameof(TopFrontEdgeRadiusCm));
        set => SetEdgePreference(nameof(TopFrontEdgeRadiusCm), value);
    }

    public string TopRearEdgeRadiusCm
    {
        get => EdgePreference(nameof(TopRearEdgeRadiusCm));
        set => SetEdgePreference(nameof(TopRearEdgeRadiusCm), value);
    }

    public string TopLeftEdgeRadiusCm
    {
        get => EdgePreference(nameof(TopLeftEdgeRadiusCm));
        set => SetEdgePreference(nameof(TopLeftEdgeRadiusCm), value);
    }

    public string TopRightEdgeRadiusCm
    {
        get => EdgePreference(nameof(TopRightEdgeRadiusCm));
        set => SetEdgePreference(nameof(TopRightEdgeRadiusCm), value);
    }

    public string BottomFrontEdgeRadiusCm
    {
        get => EdgePreference(nameof(BottomFrontEdgeRadiusCm));
        set => SetEdgePreference(nameof(BottomFrontEdgeRadiusCm), value);
    }

    public string BottomRearEdgeRadiusCm
    {
        get => EdgePreference(nameof(BottomRearEdgeRadiusCm));
        set => SetEdgePreference(nameof(BottomRearEdgeRadiusCm), value);
    }

    public string BottomLeftEdgeRadiusCm
    {
        get => EdgePreference(nameof(BottomLeftEdgeRadiusCm));
        set => SetEdgePreference(nameof(BottomLeftEdgeRadiusCm), value);
    }

    public string BottomRightEdgeRadiusCm
    {
        get => EdgePreference(nameof(BottomRightEdgeRadiusCm));
        set => SetEdgePreference(nameof(BottomRightEdgeRadiusCm), value);
    }

    public string FrontLeftVerticalEdgeRadiusCm
    {
        get => EdgePreference(nameof(FrontLeftVerticalEdgeRadiusCm));
        set => SetEdgePreference(nameof(FrontLeftVerticalEdgeRadiusCm), value);
    }

    public string FrontRightVerticalEdgeRadiusCm
    {
        get => EdgePreference(nameof(FrontRightVerticalEdgeRadiusCm));
        set => SetEdgePreference(nameof(FrontRightVerticalEdgeRadiusCm), value);
    }

    public string RearLeftVerticalEdgeRadiusCm
    {
        get => EdgePreference(nameof(RearLeftVerticalEdgeRadiusCm));
        set => SetEdgePreference(nameof(RearLeftVerticalEdgeRadiusCm), value);
    }

    public string RearRightVerticalEdgeRadiusCm
    {
        get => EdgePreference(nameof(RearRightVerticalEdgeRadiusCm));
        set => SetEdgePreference(nameof(RearRightVerticalEdgeRadiusCm), value);
    }

    /// <summary>
    /// The scene's corner handles follow the current tab, not this preference; RefreshWorkflow
    /// re-syncs the scene after the change.
    /// </summary>
    public bool EditRoundedCornersInPreview
    {
        get => Preferences.EditRoundedCornersInPreview;
        set
        {
            if (Preferences.EditRoundedCornersInPreview != value)
            {
                Preferences.EditRoundedCornersInPreview = value;
                OnPropertyChanged(nameof(EditRoundedCornersInPreview));
                RefreshWorkflow();
            }
        }
    }

    public string TorisphericalEndDepthCm
    {
        get => Preferences.TorisphericalEndDepthCm;
        set => SetTorisphericalEndDepth(value);
    }

    public bool HasSensorNeck
    {
        get => Preferences.HasSensorNeck;
        set
        {
            if (Preferences.HasSensorNeck == value)
                return;
            Preferences.HasSensorNeck = value;
            // Blank neck dimensions are seeded with "15" on every toggle, on or off, so the neck
            // fields are never blank when the neck is enabled.
            if (string.IsNullOrWhiteSpace(Preferences.SensorNeckOuterDiameterCm))
                Preferences.SensorNeckOuterDiameterCm = "15";
            if (string.IsNullOrWhiteSpace(Preferences.SensorNeckHeightCm))
                Preferences.SensorNeckHeightCm = "15";
            OnPropertyChanged(nameof(HasSensorNeck));
            OnPropertyChanged(nameof(SensorNeckOuterDiameterCm));
            OnPropertyChanged(nameof(SensorNeckHeightCm));
            RefreshValidation();
            RefreshPreview();
        }
    }

    public string SensorNeckOuterDiameterCm
    {
        get => Preferences.SensorNeckOuterDiameterCm;
        set => SetTextPreference(Preferences.SensorNeckOuterDiameterCm, value, next => Preferences.SensorNeckOuterDiameterCm = next);
    }

    public string SensorNeckHeightCm
    {
        get => Preferences.SensorNeckHeightCm;
        set => SetTextPreference(Preferences.SensorNeckHeightCm, value, next => Preferences.SensorNeckHeightCm = next);
    }

    public string InclinationAngleDegrees
    {
        get => Preferences.InclinationAngleDegrees;
        set => SetTextPreference(Preferences.InclinationAngleDegrees, value, next => Preferences.InclinationAngleDegrees = next);
    }

    public string InclinationBearingDegrees
    {
        get => Preferences.InclinationBearingDegrees;
        set => SetTextPreference(Preferences.InclinationBearingDegrees, value, next => Preferences.InclinationBearingDegrees = next);
    }

    public string TotalVolumeLiters
    {
        get => Preferences.TotalVolumeLiters;
        set => SetTextPreference(Preferences.TotalVolumeLiters, value, next => Preferences.TotalVolumeLiters = next);
    }

    public string RowCount
    {
        get => Preferences.RowCount;
        set
        {
            // Passes refreshPreview false; the preview is refreshed below only in custom-range
            // mode, where the custom maximum may change with the row count.
            SetTextPreference(Preferences.RowCount, value, next => Preferences.RowCount = next, false);
            if (IsCustomSensorRange)
            {
                // In custom mode the minimum maximum follows the row count: with a custom range of
                // "100", typing 200 rows makes MinimumSensorMaximum 200 and so raises the stored
                // range to 200.
                Preferences.SensorMeasurementRange = CustomSensorMaximum;
                OnPropertyChanged(nameof(SensorMeasurementRange));
                OnPropertyChanged(nameof(FillLevel));
                OnPropertyChanged(nameof(FillLevelText));
                RefreshPreview();
            }
        }
    }

    public string SensorPositionXPercent
    {
        get => Preferences.SensorPositionXPercent;
        // positionChanged clears this axis's centimetre edit text and raises SensorPositionX and
        // SensorPositionY.
        set => SetTextPreference(Preferences.SensorPositionXPercent, value, next => Preferences.SensorPositionXPercent = next, true, true);
    }

    public string SensorPositionYPercent
    {
        get => Preferences.SensorPositionYPercent;
        set => SetSensorPositionY(value);
    }

    public bool IsWidthInvalid => ShowWidth && !PositiveText(WidthCm);
    public bool IsLengthInvalid => !IsBarrel && !PositiveText(LengthCm);
    public bool IsHeightInvalid => ShowHeight && !PositiveText(HeightCm);
    public bool IsDiameterInvalid => ShowDiameter && !PositiveText(OuterDiameterCm);
    /// <summary>
    /// Fails both on unparseable or negative text and when the wall leaves no cavity on some axis,
    /// as HasSafeWall checks.
    /// </summary>
    public bool IsWallInvalid => !NonNegativeText(WallThicknessCm) || !HasSafeWall();
    /// <summary>
    /// A blank end depth is valid because the preview then uses the length-based preset; an entered
    /// value must lie between the width-derived minimum and maximum.
    /// </summary>
    public bool IsEndDepthInvalid => IsTorispherical && !string.IsNullOrWhiteSpace(TorisphericalEndDepthCm) && (!TryDouble(TorisphericalEndDepthCm, out double depth) || depth < TorisphericalDepthMinimum || depth > TorisphericalDepthMaximum);
    /// <summary>
    /// Positive text alone is not enough; HasSafeSensorLength also checks that the sensor does not
    /// reach past the tank floor.
    /// </summary>
    public bool IsSensorLengthInvalid => !PositiveText(SensorLengthCm) || !HasSafeSensorLength();
    /// <summary>
    /// Placement flags also fail whenever a full sensor model cannot be built, so a geometry
    /// problem elsewhere can mark both position fields invalid.
    /// </summary>
    public bool IsSensorPositionXInvalid => !PercentText(SensorPositionXPercent) || !HasSafePlacement();
    public bool IsSensorPositionYInvalid => !PercentText(SensorPositionYPercent) || !HasSafePlacement();
    public bool IsNeckDiameterInvalid => HasSensorNeck && (!PositiveText(SensorNeckOuterDiameterCm) || !HasSafeNeckDiameter());
    public bool IsNeckHeightInvalid => HasSensorNeck && (!PositiveText(SensorNeckHeightCm) || !HasSafeNeckHeight());
    /// <summary>
    /// The angle must be 0–45 degrees inclusive, the bearing 0–360; unparseable text is invalid.
    /// </summary>
    public bool IsInclinationInvalid => !TryDouble(InclinationAngleDegrees, out double angle) || angle is < 0 or > 45;
    public bool IsBearingInvalid => !TryDouble(InclinationBearingDegrees, out double bearing) || bearing is < 0 or > 360;
    /// <summary>
    /// A blank total volume is valid and means no scaling; a value must be above 0 and no greater
    /// than int.MaxValue.
    /// </summary>
    public bool IsTotalVolumeInvalid => !string.IsNullOrWhiteSpace(TotalVolumeLiters) && (!TryDouble(TotalVolumeLiters, out double volume) || volume is <= 0 or > int.MaxValue);
    /// <summary>
    /// Rows must be 2 up to the current sensor maximum; with the 1023 range, 1024 rows is invalid.
    /// </summary>
    public bool IsRowCountInvalid => !int.TryParse(RowCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rows) || rows < 2 || rows > SensorMeasurementRange;
    /// <summary>
    /// Only checked in custom mode; the bounds are the row-derived minimum and 4095.
    /// </summary>
    public bool IsCustomRangeInvalid => IsCustomSensorRange && (!int.TryParse(CustomSensorMeasurementRange, NumberStyles.Integer, CultureInfo.InvariantCulture, out int range) || range < MinimumSensorMaximum || range > 4095);
    public bool IsTopFrontEdgeInvalid => IsEdgeInvalid(TopFrontEdgeRadiusCm);
    public bool IsTopRearEdgeInvalid => IsEdgeInvalid(TopRearEdgeRadiusCm);
    public bool IsTopLeftEdgeInvalid => IsEdgeInvalid(TopLeftEdgeRadiusCm);
    public bool IsTopRightEdgeInvalid => IsEdgeInvalid(TopRightEdgeRadiusCm);
    public bool IsBottomFrontEdgeInvalid => IsEdgeInvalid(BottomFrontEdgeRadiusCm);
    public bool IsBottomRearEdgeInvalid => IsEdgeInvalid(BottomRearEdgeRadiusCm);
    public bool IsBottomLeftEdgeInvalid => IsEdgeInvalid(BottomLeftEdgeRadiusCm);
    public bool IsBottomRightEdgeInvalid => IsEdgeInvalid(BottomRightEdgeRadiusCm);
    public bool IsFrontLeftVerticalEdgeInvalid => IsEdgeInvalid(FrontLeftVerticalEdgeRadiusCm);
    public bool IsFrontRightVerticalEdgeInvalid => IsEdgeInvalid(FrontRightVerticalEdgeRadiusCm);
    public bool IsRearLeftVerticalEdgeInvalid => IsEdgeInvalid(RearLeftVerticalEdgeRadiusCm);
    public bool IsRearRightVerticalEdgeInvalid => IsEdgeInvalid(RearRightVerticalEdgeRadiusCm);
    /// <summary>
    /// Two fixed ranges: index 0 stores 1023 and any other index stores 4095; any stored range
    /// other than 1023, including a custom one, reads as index 1.
    /// </summary>
    public int MeasurementRangeIndex
    {
        get => Preferences.SensorMeasurementRange == 1023 ? 0 : 1;
        set
        {
            int next = value == 0 ? 1023 : 4095;
            if (Preferences.SensorMeasurementRange == next)
                return;
            Preferences.SensorMeasurementRange = next;
            OnPropertyChanged(nameof(MeasurementRangeIndex));
            OnPropertyChanged(nameof(SensorMeasurementRange));
            OnPropertyChanged(nameof(FillLevel));
            OnPropertyChanged(nameof(FillLevelText));
            OnPropertyChanged(nameof(FillPercent));
            RefreshPreview();
        }
    }

    public int SensorRangeModeIndex
    {
        // A negative stored mode means no explicit mode was chosen, so the mode is inferred from
        // the stored range: 1023 gives 0, anything else 1.
        get => Preferences.SensorRangeMode >= 0
            ? Math.Clamp(Preferences.SensorRangeMode, 0, 2)
            : Preferences.SensorMeasurementRange == 1023 ? 0 : 1;
        set
        {
            int clamped = Math.Clamp(value, 0, 2);
            if (Preferences.SensorRangeMode == clamped)
                return;
            Preferences.SensorRangeMode = clamped;
            // Modes 0 and 1 store their fixed range; mode 2 stores the clamped custom maximum, so
            // SensorMeasurementRange stays in step with the stored value.
            if (clamped < 2)
                Preferences.SensorMeasurementRange = clamped == 0 ? 1023 : 4095;
            else
                Preferences.SensorMeasurementRange = CustomSensorMaximum;
            OnPropertyChanged(nameof(SensorRangeModeIndex));
            OnPropertyChanged(nameof(IsCustomSensorRange));
            OnPropertyChanged(nameof(MeasurementRangeIndex));
            OnPropertyChanged(nameof(SensorMeasurementRange));
            OnPropertyChanged(nameof(FillLevel));
            OnPropertyChanged(nameof(FillLevelText));
            RefreshPreview();
        }
    }

    public bool IsCustomSensorRange => SensorRangeModeIndex == 2;

    public string CustomSensorMeasurementRange
    {
        get => Preferences.CustomSensorMeasurementRange;
        set
        {
            string next = value ?? string.Empty;
            // The equality check compares the raw typed text; normalization comes after, so the
            // stored value may differ from what was typed.
            if (string.Equals(Preferences.CustomSensorMeasurementRange, next, StringComparison.Ordinal))
                return;
            // Normalize inside the setter so the stored value stays within the
            // allowed range; raising the change afterwards lets the editor pull
            // the normalized value back.
            if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out int requested))
                next = Math.Clamp(requested, MinimumSensorMaximum, 4095).ToString(CultureInfo.InvariantCulture);
            Preferences.CustomSensorMeasurementRange = next;
            if (Preferences.SensorRangeMode == 2)
            {
                Preferences.SensorMeasurementRange = CustomSensorMaximum;
                OnPropertyChanged(nameof(SensorMeasurementRange));
                OnPropertyChanged(nameof(FillLevel));
                OnPropertyChanged(nameof(FillLevelText));
            }
            OnPropertyChanged(nameof(CustomSensorMeasurementRange));
            RefreshPreview();
        }
    }

    /// <summary>
    /// Lower bound for a custom maximum: the parsed row count clamped to 2–4095, or 2 when the row
    /// text does not parse.
    /// </summary>
    private int MinimumSensorMaximum =>
        int.TryParse(Preferences.RowCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rows)
            ? Math.Clamp(rows, 2, 4095)
            : 2;

    /// <summary>
    /// Unparseable custom text falls back to 4095, the largest range, rather than failing.
    /// </summary>
    private int CustomSensorMaximum =>
        int.TryParse(Preferences.CustomSensorMeasurementRange, NumberStyles.Integer, CultureInfo.InvariantCulture, out int range)
            ? Math.Clamp(range, MinimumSensorMaximum, 4095)
            : 4095;

    /// <summary>
    /// In custom mode the value is recomputed from text each time instead of trusting the stored
    /// range.
    /// </summary>
    public int SensorMeasurementRange =>
        SensorRangeModeIndex == 2 ? CustomSensorMaximum : Preferences.SensorMeasurementRange;

    public double FillLevel
    {
        // A stored preview level wins and is clamped to 1..range; without one the level comes from
        // the fill percent (default 50), e.g. range 1023 gives 1 + round(50 × 1022 / 100) = 512.
        get => int.TryParse(Preferences.SensorPreviewLevel, NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
            ? Math.Clamp(level, 1, SensorMeasurementRange)
            : Math.Clamp(1 + Math.Round(ParseOrDefault(Preferences.FillPercent, 50) * (SensorMeasurementRange - 1) / 100), 1, SensorMeasurementRange);
        // The plain setter refreshes the fill at once; the slider setter below defers it through
        // the dispatcher so fast drags cost one refresh per render pass.
        set => SetFillLevel(value, false);
    }

    public double FillLevelSliderValue
    {
        get => FillLevel;
        set => SetFillLevel(value, true);
    }

    public bool FillByTankVolume
    {
        get => Preferences.FillByTankVolume;
        set
        {
            if (Preferences.FillByTankVolume == value)
                return;
            Preferences.FillByTankVolume = value;
            OnPropertyChanged(nameof(FillByTankVolume));
            OnPropertyChanged(nameof(FillVolume));
            OnPropertyChanged(nameof(FillLevel));
            OnPropertyChanged(nameof(FillLevelText));
            RefreshFillPreview();
        }
    }

    public double FillVolume
    {
        get
        {
            // No sensor model means no volume can be derived, so 0 is returned whichever fill mode
            // is active.
            if (_profile is null)
                return 0;
            // A stored liters value takes precedence in both modes and is clamped to the model's
            // full volume.
            if (double.TryParse(Preferences.FillVolumeLiters, NumberStyles.Float, CultureInfo.InvariantCulture, out double stored))
                return Math.Clamp(stored, 0, _profile.FullVolumeLiters);
            // In level mode the scene's volume is reused when it was computed for the same level
            // and range, avoiding a second VolumeAtSensorCode lookup.
            if (!FillByTankVolume && Scene is { FillByTankVolume: false } scene
                && scene.FillLevel == (int)FillLevel && scene.SensorMeasurementRange == SensorMeasurementRange)
                return scene.FillVolumeLiters;
            // Fallbacks: by volume, the percent (clamped 0–100, default 50) of full capacity, e.g.
            // 50 % of 800 L is 400 L; by level, the model's volume at the integer sensor code.
            return FillByTankVolume
                ? Math.Clamp(ParseOrDefault(Preferences.FillPercent, 50), 0, 100) * _profile.FullVolumeLiters / 100
                : _profile.VolumeAtSensorCode((int)FillLevel);
        }
        set => SetFillVolume(value, false);
    }

    public double FillVolumeSliderValue
    {
        get => FillVolume;
        set => SetFillVolume(value, true);
    }

    /// <summary>
    /// Falls back to 1 when no sensor model exists.
    /// </summary>
    public double FillMaximum => _profile?.FullVolumeLiters ?? 1;
    /// <summary>
    /// Level mode maps the code linearly: range 1023 and level 512 give 511 × 100 / 1022 = 50 %;
    /// volume mode divides by full capacity when that is positive.
    /// </summary>
    public double FillPercent => !FillByTankVolume || _profile is null || _profile.FullVolumeLiters <= 0
        ? (FillLevel - 1) * 100 / (SensorMeasurementRange - 1) : FillVolume * 100 / _profile.FullVolumeLiters;

    /// <summary>
    /// Numbers use the current culture; the volume form shows up to two decimals, e.g. "400 L / 800
    /// L".
    /// </summary>
    public string FillLevelText => FillByTankVolume
        ? FillVolume.ToString("0.##", CultureInfo.CurrentCulture) + " L / " + FillMaximum.ToString("0.##", CultureInfo.CurrentCulture) + " L"
        : FillLevel.ToString("0", CultureInfo.CurrentCulture) + " / " + SensorMeasurementRange;

    public bool ShowVolumeAbove
    {
        get => Preferences.ShowVolumeAbove;
        set
        {
            if (Preferences.ShowVolumeAbove != value)
            {
                Preferences.ShowVolumeAbove = value;
                OnPropertyChanged(nameof(ShowVolumeAbove));
                OnPropertyChanged(nameof(FillVolumeText));
                // Only the flag in the existing scene changes; no model is rebuilt.
                UpdateScene(scene => scene with { ShowVolumeAbove = value });
            }
        }
    }
    /// <summary>
    /// 0 means the fill volume is shown, 1 the volume above the fill.
    /// </summary>
    public int FillVolumeModeIndex { get => ShowVolumeAbove ? 1 : 0; set => ShowVolumeAbove = value == 1; }
    /// <summary>
    /// Unparseable text reads as 50 %, and the result is clamped to 0–100, so the preview always
    /// has a position.
    /// </summary>
    public double SensorPositionX => ClampPercent(ParseOrDefault(SensorPositionXPercent, 50));
    public double SensorPositionY => ClampPercent(ParseOrDefault(SensorPositionYPercent, 50));
    public bool IsCutaway
    {
        get => Preferences.IsCutaway;
        set
        {
            if (Preferences.IsCutaway != value)
            {
                Preferences.IsCutaway = value;
                OnPropertyChanged(nameof(IsCutaway));
                UpdateScene(scene => scene with { IsCutaway = value });
            }
        }
    }

    public string CapacityText
    {
        // The scaled sensor model is preferred, so an entered total volume is what capacity shows;
        // "—" appears until the tank alone is valid.
        get => _tankProfile is null ? "—" : FormatLiters((_profile ?? _tankProfile).FullVolumeLiters);
    }

    public string FillVolumeText
    {
        get
        {
            if (_profile is null)
                return "—";
            // Same choice as FillVolume in level mode (matching scene value, else the model
            // lookup), but in volume mode FillVolume itself is used; NaN or infinite values show
            // as "—".
            double liters = FillByTankVolume
                ? FillVolume
                : Scene is { FillByTankVolume: false } scene
                    && scene.FillLevel == (int)FillLevel && scene.SensorMeasurementRange == SensorMeasurementRange
                    ? scene.FillVolumeLiters
                    : _profile.VolumeAtSensorCode((int)FillLevel);
            return double.IsFinite(liters) ? FormatLiters(liters) : "—";
        }
    }

    // These are derived from the already-normalized geometry, not from a second
    // independent formula in the view. The request builder remains the single
    // source of truth for validity; the formatters merely display its resolved
    // tank height and the shared sensor-range mapping.
    public string UsableHeightText
    {
        get
        {
            // The sensor length reported back is the one TryBuildInput placed into the input,
            // shown with up to two decimals in the current culture.
            return _profile is not null && TryBuildInput(out var input, tankOnly: false, includeTable: true)
                ? input.SensorLengthCm.ToString("0.##", CultureInfo.CurrentCulture) + " " + LanguageManager.GetString("Tank3dUnitCm")
                : "—";
        }
    }

    public string BottomClearanceText
    {
        get
        {
            // Built without the total volume; DistanceToBottomCm is the sensor mount height minus
            // the sensor length, as computed in TryBuildInput.
            return _profile is not null && TryBuildInput(out var input, tankOnly: false, includeTable: false)
                ? input.DistanceToBottomCm.ToString("0.##", CultureInfo.CurrentCulture) + " " + LanguageManager.GetString("Tank3dUnitCm")
                : "—";
        }
    }

    public string SensorRangeText
    {
        get
        {
            // Shown only when a full input with the table fields builds; the upper bound is the
            // stored range from the preferences.
            return _profile is not null && TryBuildInput(out _, tankOnly: false, includeTable: true)
                ? $"1–{Preferences.SensorMeasurementRange}"
                : "—";
        }
    }

    private void SetTextPreference(
        string current,
        string value,
        Action<string> setter,
        bool refreshPreview = true,
        bool positionChanged = false,
        [CallerMemberName] string? propertyName = null)
    {
        // Null becomes empty, and an ordinal compare of the same text returns early, so re-typing
        // an unchanged value triggers no refresh.
        string normalized = value ?? string.Empty;
        if (string.Equals(current, normalized, StringComparison.Ordinal))
            return;
        setter(normalized);
        InvalidateTableExport();
        // The centimetre projections of the sensor position depend on these
        // outer dimensions, so any pending edit text is dropped.
        if (propertyName is nameof(LengthCm) or nameof(WidthCm) or nameof(OuterDiameterCm))
            _positionXEdit = _positionYEdit = null;
        // propertyName comes from CallerMemberName, i.e. the calling property; methods that call
        // this on a property's behalf must pass the property name explicitly, as
        // SetTorisphericalEndDepth and SetSensorPositionY do.
        OnPropertyChanged(propertyName);
        if (positionChanged)
        {
            if (propertyName == nameof(SensorPositionXPercent))
                _positionXEdit = null;
            if (propertyName == nameof(SensorPositionYPercent))
                _positionYEdit = null;
            OnPropertyChanged(nameof(SensorPositionX));
            OnPropertyChanged(nameof(SensorPositionY));
        }
        // Validation flags are raised before the preview rebuild, because several of them (such as
        // HasSafePlacement) build models themselves.
        RefreshValidation();
        if (refreshPreview)
            RefreshPreview();
    }

    /// <summary>
    /// A blank per-corner or per-edge value reads as the shared RectangularCornerRadiusCm, then
    /// "0"; the getter therefore never returns blank even when blank is stored.
    /// </summary>
    private string CornerPreference(string propertyName) => typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(propertyName)?.GetValue(Preferences) is string value && !string.IsNullOrWhiteSpace(value) ? value : !string.IsNullOrWhiteSpace(Preferences.RectangularCornerRadiusCm) ? Preferences.RectangularCornerRadiusCm : "0";
    private string EdgePreference(string propertyName) => typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(propertyName)?.GetValue(Preferences) is string value && !string.IsNullOrWhiteSpace(value) ? value : !string.IsNullOrWhiteSpace(Preferences.RectangularCornerRadiusCm) ? Preferences.RectangularCornerRadiusCm : "0";
    /// <summary>
    /// Unlike SetTextPreference there is no equality check, so every write raises the property,
    /// re-validates and rebuilds the preview.
    /// </summary>
    private void SetEdgePreference(string propertyName, string value)
    {
        string normalized = value ?? string.Empty;
        typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(propertyName)?.SetValue(Preferences, normalized);
        InvalidateTableExport();
        OnPropertyChanged(propertyName);
        RefreshValidation();
        RefreshPreview();
    }

    /// <summary>
    /// Only the rectangular shape passes width and height; a non-finite or non-positive limit
    /// becomes 0, which makes any positive edge value invalid through IsEdgeInvalid.
    /// </summary>
    private double MaximumSafeEdgeRadius()
    {
        double length = ParseOrZero(LengthCm);
        double width = IsRectangular ? ParseOrZero(WidthCm) : 0;
        double height = IsRectangular ? ParseOrZero(HeightCm) : 0;
        double limit = Tank3dFillet.MaximumSafeSetback(length, width, height);
        return double.IsFinite(limit) && limit > 0 ? limit : 0;
    }

    /// <summary>
    /// The exported-table flag is not cleared here directly, but RefreshPreview clears it on its
    /// first line.
    /// </summary>
    private void SetCornerPreference(string propertyName, string value)
    {
        string normalized = value ?? string.Empty;
        typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(propertyName)?.SetValue(Preferences, normalized);
        OnPropertyChanged(propertyName);
        RefreshValidation();
        RefreshPreview();
    }

    public bool SetSensorPositionFromPreview(double xPercent, double yPercent)
    {
        if (!double.IsFinite(xPercent) || !double.IsFinite(yPercent))
            return false;
        // Invariant culture with up to eight decimals keeps the dragged position precise and makes
        // it parse back through TryDouble regardless of the user's culture.
        string x = xPercent.ToString("0.########", CultureInfo.InvariantCulture);
        string y = yPercent.ToString("0.########", CultureInfo.InvariantCulture);
        // Raw previous strings are kept so a rejected drag restores exactly what was stored,
        // including blank text.
        string previousX = Preferences.SensorPositionXPercent;
        string previousY = Preferences.SensorPositionYPercent;
        bool accepted = TryApplyPreviewMutation(
            () =>
            {
                Preferences.SensorPositionXPercent = x;
                Preferences.SensorPositionYPercent = y;
            },
            () =>
            {
                Preferences.SensorPositionXPercent = previousX;
                Preferences.SensorPositionYPercent = previousY;
            },
            nameof(SensorPositionXPercent), nameof(SensorPositionYPercent), nameof(SensorPositionX), nameof(SensorPositionY));
        if (accepted)
        {
            // After an accepted drag the centimetre fields must show the new projection rather
            // than stale typed text.
            _positionXEdit = _positionYEdit = null;
            RefreshWorkflow();
        }
        return accepted;
    }

    public bool SetGeometryFromPreview(double? cornerRadiusCm, double? endDepthCm)
    {
        // A null argument leaves that value untouched; a negative or non-finite value rejects the
        // whole call before anything is stored.
        if (cornerRadiusCm is { } cornerValue && (!double.IsFinite(cornerValue) || cornerValue < 0)
            || endDepthCm is { } depthValue && (!double.IsFinite(depthValue) || depthValue < 0))
            return false;
        string previousCorner = Preferences.RectangularCornerRadiusCm;
        string previousDepth = Preferences.TorisphericalEndDepthCm;
        // Two decimals in invariant culture, e.g. 3.14159 is stored as "3.14".
        string? corner = cornerRadiusCm is { } c ? c.ToString("0.##", CultureInfo.InvariantCulture) : null;
        string? endDepth = endDepthCm is { } d ? d.ToString("0.##", CultureInfo.InvariantCulture) : null;
        return TryApplyPreviewMutation(
            () =>
            {
                if (corner is not null)
                    Preferences.RectangularCornerRadiusCm = corner;
                if (endDepth is not null)
                    Preferences.TorisphericalEndDepthCm = endDepth;
            },
            () =>
            {
                Preferences.RectangularCornerRadiusCm = previousCorner;
                Preferences.TorisphericalEndDepthCm = previousDepth;
            },
            nameof(RectangularCornerRadiusCm), nameof(TorisphericalEndDepthCm));
    }

    public bool SetCornerRadiusFromPreview(int cornerIndex, double radius)
    {
        // Index order 0–7 is top front left, top front right, top rear left, top rear right, then
        // the same four at the bottom.
        string[] properties =
        {
            nameof(TopFrontLeftCornerRadiusCm), nameof(TopFrontRightCornerRadiusCm),
            nameof(TopRearLeftCornerRadiusCm), nameof(TopRearRightCornerRadiusCm),
            nameof(BottomFrontLeftCornerRadiusCm), nameof(BottomFrontRightCornerRadiusCm),
            nameof(BottomRearLeftCornerRadiusCm), nameof(BottomRearRightCornerRadiusCm)
        };
        if (cornerIndex is < 0 or >= 8 || !double.IsFinite(radius) || radius < 0)
            return false;
        string property = properties[cornerIndex];
        // The raw stored value is captured, not the fallback-filled getter, so rollback restores a
        // blank corner rather than pinning it to the shared radius.
        string previous = PreferenceValue(property);
        string next = radius.ToString("0.##", CultureInfo.InvariantCulture);
        return TryApplyPreviewMutation(
            () => typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(property)?.SetValue(Preferences, next),
            () => typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(property)?.SetValue(Preferences, previous),
            property);
    }

    public bool TopFrontEdgeIsChamfer { get => ChamferPreference(nameof(TopFrontEdgeIsChamfer)); set => SetChamferPreference(nameof(TopFrontEdgeIsChamfer), value); }
    public bool TopRearEdgeIsChamfer { get => ChamferPreference(nameof(TopRearEdgeIsChamfer)); set => SetChamferPreference(nameof(TopRearEdgeIsChamfer), value); }
    public bool TopLeftEdgeIsChamfer { get => ChamferPreference(nameof(TopLeftEdgeIsChamfer)); set => SetChamferPreference(nameof(TopLeftEdgeIsChamfer), value); }
    public bool TopRightEdgeIsChamfer { get => ChamferPreference(nameof(TopRightEdgeIsChamfer)); set => SetChamferPreference(nameof(TopRightEdgeIsChamfer), value); }
    public bool BottomFrontEdgeIsChamfer { get => ChamferPreference(nameof(BottomFrontEdgeIsChamfer)); set => SetChamferPreference(nameof(BottomFrontEdgeIsChamfer), value); }
    public bool BottomRearEdgeIsChamfer { get => ChamferPreference(nameof(BottomRearEdgeIsChamfer)); set => SetChamferPreference(nameof(BottomRearEdgeIsChamfer), value); }
    public bool BottomLeftEdgeIsChamfer { get => ChamferPreference(nameof(BottomLeftEdgeIsChamfer)); set => SetChamferPreference(nameof(BottomLeftEdgeIsChamfer), value); }
    public bool BottomRightEdgeIsChamfer { get => ChamferPreference(nameof(BottomRightEdgeIsChamfer)); set => SetChamferPreference(nameof(BottomRightEdgeIsChamfer), value); }
    public bool FrontLeftVerticalEdgeIsChamfer { get => ChamferPreference(nameof(FrontLeftVerticalEdgeIsChamfer)); set => SetChamferPreference(nameof(FrontLeftVerticalEdgeIsChamfer), value); }
    public bool FrontRightVerticalEdgeIsChamfer { get => ChamferPreference(nameof(FrontRightVerticalEdgeIsChamfer)); set => SetChamferPreference(nameof(FrontRightVerticalEdgeIsChamfer), value); }
    public bool RearLeftVerticalEdgeIsChamfer { get => ChamferPreference(nameof(RearLeftVerticalEdgeIsChamfer)); set => SetChamferPreference(nameof(RearLeftVerticalEdgeIsChamfer), value); }
    public bool RearRightVerticalEdgeIsChamfer { get => ChamferPreference(nameof(RearRightVerticalEdgeIsChamfer)); set => SetChamferPreference(nameof(RearRightVerticalEdgeIsChamfer), value); }

    public bool SetEdgeRadiusFromPreview(int edgeIndex, double radius)
    {
        // Same order as EdgeProperties, so an edge index from the preview names the same edge
        // everywhere in this class.
        string[] properties =
        {
            nameof(TopFrontEdgeRadiusCm), nameof(TopRearEdgeRadiusCm), nameof(TopLeftEdgeRadiusCm), nameof(TopRightEdgeRadiusCm),
            nameof(BottomFrontEdgeRadiusCm), nameof(BottomRearEdgeRadiusCm), nameof(BottomLeftEdgeRadiusCm), nameof(BottomRightEdgeRadiusCm),
            nameof(FrontLeftVerticalEdgeRadiusCm), nameof(FrontRightVerticalEdgeRadiusCm), nameof(RearLeftVerticalEdgeRadiusCm), nameof(RearRightVerticalEdgeRadiusCm)
        };
        if (edgeIndex is < 0 or >= 12 || !double.IsFinite(radius))
            return false;
        string property = properties[edgeIndex];
        string previous = PreferenceValue(property);
        // Each edge's chamfer flag is found by replacing "RadiusCm" with "IsChamfer" in the
        // property name.
        string modeProperty = property.Replace("RadiusCm", "IsChamfer");
        bool previousMode = ChamferPreference(modeProperty);
        // The sign carries the profile: a negative radius selects chamfer, a positive one
        // rounding, and zero keeps the previous profile; the magnitude is used from here on.
        bool nextMode = radius == 0 ? previousMode : radius < 0;
        radius = Math.Abs(radius);
        string current = EdgePreference(property);
        string next;
        // A backslash-separated pair keeps its proportion while dragged: its last non-zero form is
        // remembered per edge in _edgeDragRatios, so dragging to zero and back restores it, with
        // 1\1 as the fallback.
        if (current.Contains('\\') && Tank3dFillet.TryParse(current, out var fillet))
        {
            if (fillet.First > 0)
                _edgeDragRatios[edgeIndex] = fillet;
            else
                fillet = _edgeDragRatios.GetValueOrDefault(edgeIndex, new Tank3dFillet(1, 1, false));
            // The factor is radius / First: a remembered First of 2 dragged to 3 scales by 1.5;
            // the pair is written with G12 so the ratio survives round trips.
            Tank3dFillet scaled = fillet.Scale(radius / fillet.First);
            next = scaled.First.ToString("G12", CultureInfo.InvariantCulture) + "\\" + scaled.Second.ToString("G12", CultureInfo.InvariantCulture);
        }
        else
            next = radius.ToString("0.##", CultureInfo.InvariantCulture);
        return TryApplyPreviewMutation(
            () =>
            {
                typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(property)?.SetValue(Preferences, next);
                typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(modeProperty)?.SetValue(Preferences, nextMode);
            },
            () =>
            {
                typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(property)?.SetValue(Preferences, previous);
                typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(modeProperty)?.SetValue(Preferences, previousMode);
            },
            property, modeProperty);
    }

    // Applies a change made in the preview and rolls it back when the
    // resulting geometry no longer builds a valid model.
    private bool TryApplyPreviewMutation(Action apply, Action rollback, params string[] changedProperties)
    {
        // The new values are written first because TryBuildInput reads them from the preferences.
        apply();
        // A scene without a sensor is checked as an empty tank only; with a sensor, or with no
        // scene at all, the full input, the placement and a sensor model must all succeed.
        if (Scene is { HasSensor: false }
            ? (!TryBuildInput(out var tankInput, tankOnly: true, includeTable: true)
                || !Tank3dCalibrationCalculator.TryCreateTankModel(tankInput, out _, out _))
            : (!TryBuildInput(out var visualInput, tankOnly: false, includeTable: false)
                || !TryCreateValidPlacement(out _, out _)
                || !Tank3dCalibrationCalculator.TryCreateModel(visualInput, out _, out _)))
        {
            rollback();
            return false;
        }
        // Notifications are raised only for an accepted change; a rejected one leaves no visible
        // trace.
        foreach (string property in changedProperties)
            OnPropertyChanged(property);
        RefreshValidation();
        RefreshPreview();
        return true;
    }

    /// <summary>
    /// Relies on the named property existing on the preferences type and holding a bool; a
    /// misspelled name throws rather than returning a default.
    /// </summary>
    private bool ChamferPreference(string property) => (bool)typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(property)!.GetValue(Preferences)!;
    private void SetChamferPreference(string property, bool value)
    {
        if (ChamferPreference(property) == value) return;
        typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(property)!.SetValue(Preferences, value);
        OnPropertyChanged(property);
        RefreshValidation();
        RefreshPreview();
    }
    private string PreferenceValue(string propertyName) => typeof(ThreeDimensionalTankCalibrationPreferences).GetProperty(propertyName)?.GetValue(Preferences) as string ?? string.Empty;

    public void SetCameraFromPreview(double yaw, double pitch, double zoom)
    {
        Preferences.CameraYaw = yaw;
        // Yaw is stored unbounded; pitch is kept within ±75 degrees and zoom within 0.55–6, and
        // the same clamped values are written into the scene.
        Preferences.CameraPitch = Math.Clamp(pitch, -75, 75);
        Preferences.CameraZoom = Math.Clamp(zoom, 0.55, 6);
        UpdateScene(scene => scene with
        {
            CameraYaw = Preferences.CameraYaw,
            CameraPitch = Preferences.CameraPitch,
            CameraZoom = Preferences.CameraZoom
        });
    }

    private void ResetView()
    {
        // Resets the camera to the fixed defaults used here (yaw -35, pitch 24, zoom 1) without
        // touching any tank value.
        Preferences.CameraYaw = -35;
        Preferences.CameraPitch = 24;
        Preferences.CameraZoom = 1;
        UpdateScene(scene => scene with
        {
            CameraYaw = -35,
            CameraPitch = 24,
            CameraZoom = 1
        });
    }

    // Returns the calculator to its blank reference state after the user
    // confirms, then refreshes every bound property.
    private async Task ResetAllValuesAsync()
    {
        // Nothing changes unless the confirmation request resolves to true.
        if (!await AppBus.RequestTank3dResetConfirmationAsync())
            return;
        // A fresh preferences object replaces the global one; the Preferences property reads it on
        // every access, so no rebinding is needed.
        GlobalData.ThreeDimensionalTankCalibration = new ThreeDimensionalTankCalibrationPreferences();
        ResetWorkflow();
        // Every readable non-indexed public property is re-raised so each bound control reloads
        // from the new defaults.
        foreach (string property in typeof(ThreeDimensionalTankCalibrationViewModel)
                     .GetProperties()
                     .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
                     .Select(property => property.Name))
            OnPropertyChanged(property);
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        // Any preview rebuild clears the exported-table state, so the table step reads as
        // incomplete after any geometry or sensor change.
        InvalidateTableExport();
        _tankProfile = null;
        // tankOnly input: no sensor length, neck or total volume, so the empty tank can be valid
        // before the sensor is described.
        bool hasTank = TryBuildInput(out MathTankCalibrationInput tankOnly, true, true);
        Tank3dVolumeModel? visual = null;
        // The sensor model is first built without the total volume; its short-circuit skips the
        // calculator if the input or the typed placement is invalid.
        bool hasSensor = TryBuildInput(out MathTankCalibrationInput visualInput, false, false)
            && TryCreateValidPlacement(out _, out _)
            && Tank3dCalibrationCalculator.TryCreateModel(visualInput, out visual, out _);
        // TryCreateTankModel runs only when no sensor model was built; otherwise _tankProfile is
        // taken from the unscaled sensor model below.
        bool valid = hasTank && (hasSensor || Tank3dCalibrationCalculator.TryCreateTankModel(tankOnly, out _tankProfile, out _));
        if (hasSensor)
        {
            _tankProfile = visual;
            // With a valid total volume entered, the model is rebuilt with it and used for display
            // and _profile, while _tankProfile keeps the unscaled one.
            if (!string.IsNullOrWhiteSpace(TotalVolumeLiters)
                && !IsTotalVolumeInvalid
                && TryBuildInput(out MathTankCalibrationInput scaled, false, true)
                && Tank3dCalibrationCalculator.TryCreateModel(scaled, out Tank3dVolumeModel scaledVisual, out _))
            {
                visualInput = scaled;
                visual = scaledVisual;
            }
        }
        // Invalid input clears the model and the scene, then raises every derived value so the
        // view shows "—" or zero instead of stale numbers.
        if (!valid)
        {
            _profile = null;
            Scene = null;
            OnPropertyChanged(nameof(HasValidPreview));
            OnPropertyChanged(nameof(CapacityText));
            OnPropertyChanged(nameof(FillVolumeText));
            OnPropertyChanged(nameof(FillVolume));
            OnPropertyChanged(nameof(FillMaximum));
            OnPropertyChanged(nameof(FillLevelText));
            OnPropertyChanged(nameof(FillPercent));
            OnPropertyChanged(nameof(UsableHeightText));
            OnPropertyChanged(nameof(SensorRangeText));
            OnPropertyChanged(nameof(BottomClearanceText));
            RefreshWorkflow();
            return;
        }
        _profile = visual;
        if (!hasSensor)
            visualInput = tankOnly;
        // Without a sensor the scene gets a centred position and zero fill height and volume, and
        // HasSensor and HasFill are false.
        double visualX = hasSensor ? SensorPositionX : 50;
        double visualY = hasSensor ? SensorPositionY : 50;
        double fillVolume = hasSensor
            ? FillByTankVolume ? FillVolume : visual!.VolumeAtSensorCode((int)FillLevel)
            : 0;
        // The scene carries every geometric value from the input actually used, so the preview
        // matches what the calculator accepted; fill height comes from the volume or from the
        // sensor code, depending on the fill mode.
        Scene = new(
            visualInput.Shape, visualInput.WidthCm, visualInput.LengthCm, visualInput.HeightCm,
            visualInput.OuterDiameterCm, visualInput.WallThicknessCm, visualInput.SensorLengthCm,
            visualInput.DistanceToBottomCm, visualInput.RectangularCornerRadiusCm, visualInput.TopFrontLeftCornerRadiusCm,
            visualInput.TopFrontRightCornerRadiusCm, visualInput.TopRearLeftCornerRadiusCm, visualInput.TopRearRightCornerRadiusCm,
            visualInput.BottomFrontLeftCornerRadiusCm, visualInput.BottomFrontRightCornerRadiusCm, visualInput.BottomRearLeftCornerRadiusCm,
            visualInput.BottomRearRightCornerRadiusCm, EdgeRadii(visualInput), visualInput.TorisphericalEndDepthCm, visualX, visualY, FillPercent,
            SensorMeasurementRange, (int)FillLevel, FillByTankVolume, fillVolume,
            hasSensor ? FillByTankVolume ? visual!.HeightAtVolumeLiters(FillVolume) : visual!.SensorHeightAtCode((int)FillLevel) : 0,
            false, IsCutaway, IsTankStep && IsEdgesTab, visualInput.HasSensorNeck,
            visualInput.SensorNeckOuterDiameterCm, visualInput.SensorNeckHeightCm, visualInput.InclinationAngleDegrees,
            visualInput.InclinationBearingDegrees, Preferences.CameraYaw, Preferences.CameraPitch, Preferences.CameraZoom)
        {
            // The end-depth handle is shown only on the tank step's depth tab, just as corner
            // editing is tied to the edges tab.
            UseSeparateWidthAndHeight = visualInput.UseSeparateWidthAndHeight, EdgeFilletsCm = visualInput.EdgeFilletsCm,
            HasSensor = hasSensor, HasFill = hasSensor, ShowEndDepthHandle = IsTankStep && IsDepthTab
        };
        OnPropertyChanged(nameof(HasValidPreview));
        OnPropertyChanged(nameof(CapacityText));
        OnPropertyChanged(nameof(FillVolumeText));
        OnPropertyChanged(nameof(FillVolume));
        OnPropertyChanged(nameof(FillMaximum));
        OnPropertyChanged(nameof(FillLevelText));
        OnPropertyChanged(nameof(FillPercent));
        OnPropertyChanged(nameof(UsableHeightText));
        OnPropertyChanged(nameof(SensorRangeText));
        OnPropertyChanged(nameof(BottomClearanceText));
        RefreshWorkflow();
    }

    /// <summary>
    /// True while a fill refresh is queued on the dispatcher, so repeated slider changes add no
    /// more callbacks.
    /// </summary>
    private bool _fillPreviewRefreshPending;
    private void ScheduleFillPreviewRefresh()
    {
        if (_fillPreviewRefreshPending)
            return;
        _fillPreviewRefreshPending = true;
        // Render priority lets a burst of slider updates collapse into one refresh; the callback
        // clears the flag first and skips the refresh after disposal.
        Dispatcher.UIThread.Post(() =>
        {
            _fillPreviewRefreshPending = false;
            if (!_disposed)
                RefreshFillPreview();
        }, DispatcherPriority.Render);
    }

    private void SetFillLevel(double value, bool coalesce)
    {
        // Rounded away from zero and clamped to 1..range, e.g. 511.5 becomes 512 and 0 becomes 1;
        // identical text means no change and no notification.
        int level = Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 1, SensorMeasurementRange);
        string next = level.ToString(CultureInfo.InvariantCulture);
        if (string.Equals(Preferences.SensorPreviewLevel, next, StringComparison.Ordinal))
            return;
        Preferences.SensorPreviewLevel = next;
        OnPropertyChanged(nameof(FillLevel));
        OnPropertyChanged(nameof(FillLevelSliderValue));
        OnPropertyChanged(nameof(FillLevelText));
        OnPropertyChanged(nameof(FillPercent));
        if (coalesce)
            ScheduleFillPreviewRefresh();
        else
            RefreshFillPreview();
    }

    private void SetFillVolume(double value, bool coalesce)
    {
        // Without a model the only bound is double.MaxValue; otherwise the volume is clamped to
        // capacity and stored with two decimals, e.g. 12.3456 as "12.35".
        double maximum = _profile?.FullVolumeLiters ?? double.MaxValue;
        double clamped = Math.Clamp(value, 0, maximum);
        string next = clamped.ToString("0.##", CultureInfo.InvariantCulture);
        if (string.Equals(Preferences.FillVolumeLiters, next, StringComparison.Ordinal))
            return;
        Preferences.FillVolumeLiters = next;
        OnPropertyChanged(nameof(FillVolume));
        OnPropertyChanged(nameof(FillVolumeSliderValue));
        OnPropertyChanged(nameof(FillLevelText));
        OnPropertyChanged(nameof(FillPercent));
        if (coalesce)
            ScheduleFillPreviewRefresh();
        else
            RefreshFillPreview();
    }

    /// <summary>
    /// Patches only the fill fields of the existing scene instead of rebuilding the model, which
    /// keeps slider drags cheap; nothing happens without a scene or a sensor model.
    /// </summary>
    private void RefreshFillPreview()
    {
        if (Scene is not { } current || _profile is null)
            return;
        int level = (int)FillLevel;
        bool byVolume = FillByTankVolume;
        // The level is truncated to an integer code before the lookup, matching the cast used in
        // FillVolume and RefreshPreview.
        double volume = byVolume ? FillVolume : _profile.VolumeAtSensorCode(level);
        double height = byVolume ? _profile.HeightAtVolumeLiters(volume) : _profile.SensorHeightAtCode(level);
        Scene = current with
        {
            FillPercent = FillPercent,
            SensorMeasurementRange = SensorMeasurementRange,
            FillLevel = level,
            FillByTankVolume = byVolume,
            FillVolumeLiters = volume,
            FillHeightCm = height
        };
        OnPropertyChanged(nameof(FillVolume));
        OnPropertyChanged(nameof(FillVolumeSliderValue));
        OnPropertyChanged(nameof(FillLevelSliderValue));
        OnPropertyChanged(nameof(FillLevelText));
        OnPropertyChanged(nameof(FillPercent));
        OnPropertyChanged(nameof(FillVolumeText));
    }

    private void UpdateScene(Func<Tank3dPreviewState, Tank3dPreviewState> update)
    {
        // A no-op while there is no scene, so camera and display toggles made during invalid input
        // only persist in the preferences.
        if (Scene is { } current)
            Scene = update(current);
    }

    // tankOnly builds the empty tank without the sensor, its neck and the
    // total volume; includeTable additionally takes the total volume into
    // account. The input is always filled in, even when a field is invalid.
    private bool TryBuildInput(out MathTankCalibrationInput input, bool tankOnly = false, bool includeTable = true)
    {
        // Defaults of 0 are what the input carries for any field skipped or failing to parse.
        double length = 0, visible = 0, wall = 0, corner = 0, endDepth = 0;
        double neck = 0, neckHeight = 0, angle = 0, bearing = 0;
        // A barrel skips the length and tank-only skips the sensor length; the && chain stops at
        // the first failure, leaving later values at 0.
        bool valid = (IsBarrel || TryDouble(LengthCm, out length))
            && (tankOnly || TryDouble(SensorLengthCm, out visible))
            && TryDouble(WallThicknessCm, out wall);
        if (!string.IsNullOrWhiteSpace(RectangularCornerRadiusCm))
            valid &= TryDouble(RectangularCornerRadiusCm, out corner);
        if (IsRectangular)
        {
            valid &= TryDouble(TopFrontLeftCornerRadiusCm, out _) && TryDouble(TopFrontRightCornerRadiusCm, out _)
                && TryDouble(TopRearLeftCornerRadiusCm, out _) && TryDouble(TopRearRightCornerRadiusCm, out _)
                && TryDouble(BottomFrontLeftCornerRadiusCm, out _) && TryDouble(BottomFrontRightCornerRadiusCm, out _)
                && TryDouble(BottomRearLeftCornerRadiusCm, out _) && TryDouble(BottomRearRightCornerRadiusCm, out _);
            // Edge values must parse as fillets only for the rectangular shape; other shapes
            // ignore them for validity but still copy them into the input.
            foreach (string property in EdgeProperties)
                valid &= Tank3dFillet.TryParse(EdgePreference(property), out _);
        }
        if (!tankOnly && HasSensorNeck)
            valid &= TryDouble(SensorNeckOuterDiameterCm, out neck) && TryDouble(SensorNeckHeightCm, out neckHeight);
        valid &= TryDouble(InclinationAngleDegrees, out angle) && TryDouble(InclinationBearingDegrees, out bearing);
        if (!string.IsNullOrWhiteSpace(TorisphericalEndDepthCm))
            valid &= TryDouble(TorisphericalEndDepthCm, out endDepth);
        // Separate width and height require both fields to parse; otherwise only the outer
        // diameter is checked.
        if (ShowWidth)
            valid &= TryDouble(WidthCm, out _) && TryDouble(HeightCm, out _);
        else
            valid &= TryDouble(OuterDiameterCm, out _);
        double? totalVolume = null;
        if (includeTable && !tankOnly && !string.IsNullOrWhiteSpace(TotalVolumeLiters))
        {
            // The parsed volume is assigned even when parsing fails, so the input carries 0 while
            // valid is false.
            valid &= TryDouble(TotalVolumeLiters, out double volume);
            totalVolume = volume;
        }
        double outerWidth = OuterWidth;
        // Y percent maps to an offset from the centre line: outer width 100 cm at 75 % gives +25
        // cm, at 50 % gives 0.
        double offset = (SensorPositionY / 100 - 0.5) * outerWidth;
        if (!IsRectangular && !IsBarrel && !tankOnly)
        {
            // The sensor axis must lie inside the inner cross-section.
            double innerRadiusLimit = outerWidth / 2 - wall;
            // For the two non-barrel round shapes the axis must be strictly inside the inner
            // radius: width 100 and wall 2 give a limit of 48 cm, so an offset of 48 or more is
            // rejected.
            if (innerRadiusLimit <= 0 || Math.Abs(offset) >= innerRadiusLimit)
                valid = false;
        }
        // Sensor geometry uses the same offset, neck height and outer size as the validity check,
        // so mount and floor refer to the same position.
        var sensor = Tank3dSensorGeometry.At((TankShape)ShapeIndex, ParseOrZero(HeightCm),
            ParseOrZero(OuterDiameterCm), wall, offset, HasSensorNeck, neckHeight, outerWidth, OuterHeight);
        // Distance to bottom is the mount height minus the visible sensor length; a negative
        // result is left for the calculator and HasSafeSensorLength to reject.
        double distance = sensor.Mount - visible;
        // A zero end depth means the preset applies and skips the range check; a positive depth
        // must lie within the width-derived bounds.
        if (IsTorispherical && endDepth > 0
            && (endDepth < TorisphericalDepthMinimum || endDepth > TorisphericalDepthMaximum))
            valid = false;
        // The input is always filled, even when invalid, so display properties and comparisons can
        // still read it; RowCount falls back to 50 when its text does not parse.
        input = new()
        {
            Shape = (TankShape)ShapeIndex, UseSeparateWidthAndHeight = HasEllipticalCrossSection,
            WidthCm = ParseOrZero(WidthCm), LengthCm = length,
            HeightCm = ParseOrZero(HeightCm), OuterDiameterCm = ParseOrZero(OuterDiameterCm),
            SensorLengthCm = visible, SensorHeadAllowanceCm = 0, DistanceToBottomCm = distance,
            WallThicknessCm = wall, RectangularCornerRadiusCm = corner,
            TorisphericalEndDepthCm = endDepth,
            TopFrontLeftCornerRadiusCm = ParseOrZero(TopFrontLeftCornerRadiusCm),
            TopFrontRightCornerRadiusCm = ParseOrZero(TopFrontRightCornerRadiusCm),
            TopRearLeftCornerRadiusCm = ParseOrZero(TopRearLeftCornerRadiusCm),
            TopRearRightCornerRadiusCm = ParseOrZero(TopRearRightCornerRadiusCm),
            BottomFrontLeftCornerRadiusCm = ParseOrZero(BottomFrontLeftCornerRadiusCm),
            BottomFrontRightCornerRadiusCm = ParseOrZero(BottomFrontRightCornerRadiusCm),
            BottomRearLeftCornerRadiusCm = ParseOrZero(BottomRearLeftCornerRadiusCm),
            BottomRearRightCornerRadiusCm = ParseOrZero(BottomRearRightCornerRadiusCm),
            TopFrontEdgeRadiusCm = EdgeRadiusValue(nameof(TopFrontEdgeRadiusCm)),
            TopRearEdgeRadiusCm = EdgeRadiusValue(nameof(TopRearEdgeRadiusCm)),
            TopLeftEdgeRadiusCm = EdgeRadiusValue(nameof(TopLeftEdgeRadiusCm)),
            TopRightEdgeRadiusCm = EdgeRadiusValue(nameof(TopRightEdgeRadiusCm)),
            BottomFrontEdgeRadiusCm = EdgeRadiusValue(nameof(BottomFrontEdgeRadiusCm)),
            BottomRearEdgeRadiusCm = EdgeRadiusValue(nameof(BottomRearEdgeRadiusCm)),
            BottomLeftEdgeRadiusCm = EdgeRadiusValue(nameof(BottomLeftEdgeRadiusCm)),
            BottomRightEdgeRadiusCm = EdgeRadiusValue(nameof(BottomRightEdgeRadiusCm)),
            FrontLeftVerticalEdgeRadiusCm = EdgeRadiusValue(nameof(FrontLeftVerticalEdgeRadiusCm)),
            FrontRightVerticalEdgeRadiusCm = EdgeRadiusValue(nameof(FrontRightVerticalEdgeRadiusCm)),
            RearLeftVerticalEdgeRadiusCm = EdgeRadiusValue(nameof(RearLeftVerticalEdgeRadiusCm)),
            RearRightVerticalEdgeRadiusCm = EdgeRadiusValue(nameof(RearRightVerticalEdgeRadiusCm)),
            HasSensorNeck = !tankOnly && HasSensorNeck, SensorNeckOuterDiameterCm = neck,
            SensorNeckHeightCm = neckHeight, SensorPositionXPercent = SensorPositionX,
            SensorPositionYPercent = SensorPositionY,
            InclinationAngleDegrees = angle, InclinationBearingDegrees = bearing,
            SensorMeasurementRange = SensorMeasurementRange,
            TotalVolumeLiters = totalVolume,
            RowCount = int.TryParse(RowCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rows) ? rows : 50
        };
        // Fillets are built in EdgeProperties order and carry each edge's chamfer flag; an
        // unparseable edge becomes the default fillet.
        input.EdgeFilletsCm = EdgeProperties.Select(EdgeFillet).ToArray();
        return valid;
    }

    /// <summary>
    /// Same order as EdgeProperties, so the scene's radius array lines up with the edge handle
    /// indices.
    /// </summary>
    private static double[] EdgeRadii(MathTankCalibrationInput input) => new[]
    {
        input.TopFrontEdgeRadiusCm, input.TopRearEdgeRadiusCm, input.TopLeftEdgeRadiusCm, input.TopRightEdgeRadiusCm,
        input.BottomFrontEdgeRadiusCm, input.BottomRearEdgeRadiusCm, input.BottomLeftEdgeRadiusCm, input.BottomRightEdgeRadiusCm,
        input.FrontLeftVerticalEdgeRadiusCm, input.FrontRightVerticalEdgeRadiusCm, input.RearLeftVerticalEdgeRadiusCm, input.RearRightVerticalEdgeRadiusCm
    };

    private void SetTorisphericalEndDepth(string value)
    {
        string normalized = value ?? string.Empty;
        // The property name is passed explicitly because CallerMemberName would otherwise report
        // this method's name.
        SetTextPreference(Preferences.TorisphericalEndDepthCm, normalized, next => Preferences.TorisphericalEndDepthCm = next, propertyName: nameof(TorisphericalEndDepthCm));
    }

    private void SetSensorPositionY(string value)
    {
        string normalized = value ?? string.Empty;
        SetTextPreference(Preferences.SensorPositionYPercent, normalized, next => Preferences.SensorPositionYPercent = next, positionChanged: true, propertyName: nameof(SensorPositionYPercent));
    }

    /// <summary>
    /// For the two non-barrel round shapes, narrows a Y percentage to the widest centred band where
    /// the sensor still reaches above the floor and a neck still clears the roof; other shapes, or
    /// unparseable inputs, only clamp to 0–100.
    /// </summary>
    private double ClampCylindricalSensorY(double position)
    {
        if (IsRectangular || IsBarrel
            || !TryDouble(CylinderWidthText, out double diameter)
            || !TryDouble(WallThicknessCm, out double wall)
            || !TryDouble(SensorLengthCm, out double tubeLength)
            || diameter <= 0)
            return ClampPercent(position);
        double outerRadius = diameter / 2;
        double innerRadius = outerRadius - wall;
        double neckHeight = HasSensorNeck ? ParseOrZero(SensorNeckHeightCm) : 0;
        // A sensor fits at an offset when its mount height minus the tube length stays at or above
        // the floor there.
        bool Fits(double offset)
        {
            var sensor = Tank3dSensorGeometry.At((TankShape)ShapeIndex, 0, diameter, wall, offset,
                HasSensorNeck, neckHeight, OuterWidth, OuterHeight);
            return sensor.Mount - tubeLength >= sensor.Floor;
        }
        // Scale the bisection margin with the cross-section rather than using
        // an absolute epsilon.
        if (innerRadius <= 0 || !Fits(0)) return 50;
        // The starting bound sits just inside the inner radius by a margin proportional to the
        // diameter.
        double maximum = Math.Max(0, innerRadius - diameter * 1e-7);
        if (!Fits(maximum))
        {
            double lo = 0, hi = maximum;
            // 48 halvings shrink the interval by a factor of 2^48, and lo always holds a fitting
            // offset, so the result never overshoots.
            for (int i = 0; i < 48; i++)
            {
                double mid = (lo + hi) / 2;
                if (Fits(mid)) lo = mid; else hi = mid;
            }
            maximum = lo;
        }
        if (HasSensorNeck)
        {
            // Neck radius is the neck's outer diameter minus both walls, halved; the axis must
            // leave room for it inside the inner radius.
            double neckRadius = Math.Max(0, (ParseOrZero(SensorNeckOuterDiameterCm) - 2 * wall) / 2);
            maximum = Math.Min(maximum, Math.Max(0, innerRadius - neckRadius - diameter * 1e-7));
            if (!Tank3dNeckGeometry.ClearsRoof(
                    innerRadius, maximum, neckRadius, neckHeight, OuterHeight / 2 - wall))
            {
                // Same bisection for the neck, using Tank3dNeckGeometry.ClearsRoof as the test and
                // keeping the largest offset that passes.
                double lo = 0, hi = maximum;
                for (int i = 0; i < 48; i++)
                {
                    double mid = (lo + hi) / 2;
                    if (Tank3dNeckGeometry.ClearsRoof(innerRadius, mid, neckRadius, neckHeight, OuterHeight / 2 - wall)) lo = mid;
                    else hi = mid;
                }
                maximum = lo;
            }
        }
        // The offset bound is mapped back to percentages symmetric about 50: diameter 100 and a
        // bound of 40 cm give 10 %–90 %.
        double minimum = 100 * (diameter / 2 - maximum) / diameter;
        double maximumPercent = 100 * (diameter / 2 + maximum) / diameter;
        return Math.Clamp(ClampPercent(position), minimum, maximumPercent);
    }

    // Clamps a dragged placement so the wall, the neck and the rounded edges
    // keep clear of the sensor.
    private (double XPercent, double YPercent) ClampPreviewPlacement(double xPercent, double yPercent)
    {
        // Starts from percentages clamped to 0–100; non-finite input becomes 50.
        double x = ClampPercent(xPercent);
        double y = ClampPercent(yPercent);
        double wall = Math.Max(0, ParseOrZero(WallThicknessCm));
        double neckRadius = HasSensorNeck ? Math.Max(0, (ParseOrZero(SensorNeckOuterDiameterCm) - 2 * wall) / 2) : 0;
        if (IsRectangular)
        {
            double length = ParseOrZero(LengthCm);
            double width = ParseOrZero(WidthCm);
            double maximumFillet = EdgeProperties.Select(property => Tank3dFillet.TryParse(EdgePreference(property), out var fillet) ? fillet.Maximum : 0).DefaultIfEmpty(0).Max();
            // The rectangular margin is wall plus neck radius plus the largest edge fillet: length
            // 200, wall 1, no neck and a 4 cm fillet give 5 cm, i.e. 2.5 %–97.5 % along X.
            double xOffset = wall + neckRadius + maximumFillet;
            double yOffset = wall + neckRadius + maximumFillet;
            // When the tank is too small for the margin on both sides, that axis is left
            // unclamped.
            if (length > 2 * xOffset)
                x = Math.Clamp(x, 100 * xOffset / length, 100 - 100 * xOffset / length);
            if (width > 2 * yOffset)
                y = Math.Clamp(y, 100 * yOffset / width, 100 - 100 * yOffset / width);
        }
        else if (IsBarrel && TryDouble(OuterDiameterCm, out double barrelDiameter) && barrelDiameter > 0)
        {
            // A barrel's placement is radial: a point outside the allowed radius is pulled toward
            // the centre along the same direction, keeping its angle.
            double maximumRadius = Math.Max(0, barrelDiameter / 2 - wall - neckRadius - barrelDiameter * 1e-7);
            double xCm = (x / 100 - 0.5) * barrelDiameter;
            double yCm = (y / 100 - 0.5) * barrelDiameter;
            double radius = Math.Sqrt(xCm * xCm + yCm * yCm);
            if (radius > maximumRadius && radius > 0)
            {
                double scale = maximumRadius / radius;
                xCm *= scale;
                yCm *= scale;
                x = 50 + xCm * 100 / barrelDiameter;
                y = 50 + yCm * 100 / barrelDiameter;
            }
        }
        else
        {
            if (TryDouble(LengthCm, out double length) && length > 0)
            {
                // Along a round tank's length the limit is half the inner length minus the neck
                // radius; length 200 and wall 1 without a neck give 99 cm, i.e. 0.5 %–99.5 %.
                double extent = Math.Max(0, (length - 2 * wall) / 2 - neckRadius);
                double minimum = 100 * (length / 2 - extent) / length;
                x = Math.Clamp(x, minimum, 100 - minimum);
            }
            // Across the section the bisected limits from ClampCylindricalSensorY apply.
            y = ClampCylindricalSensorY(y);
        }
        return (x, y);
    }

    private static bool PositiveText(string value) => TryDouble(value, out double parsed) && double.IsFinite(parsed) && parsed > 0;
    private static bool NonNegativeText(string value) => TryDouble(value, out double parsed) && double.IsFinite(parsed) && parsed >= 0;
    /// <summary>
    /// NaN fails the range pattern, so only finite values from 0 to 100 pass.
    /// </summary>
    private static bool PercentText(string value) => TryDouble(value, out double parsed) && parsed is >= 0 and <= 100;
    /// <summary>
    /// Invalid when the text is not a fillet or its larger setback exceeds the limit from
    /// MaximumSafeEdgeRadius.
    /// </summary>
    private bool IsEdgeInvalid(string value) => !Tank3dFillet.TryParse(value, out var fillet) || fillet.Maximum > MaximumSafeEdgeRadius();
    private bool HasSafeWall()
    {
        // Zero wall is an intentionally non-physical preview. It is useful to
        // observe only the outer shape, but a positive wall must leave the cavity
        // with strictly positive dimensions on every external axis.
        if (!TryDouble(WallThicknessCm, out double wall) || wall < 0)
            return false;
        // Axes checked per shape: length, width and height when width is shown; diameter and
        // height for a barrel; otherwise length and diameter.
        double[] outer = ShowWidth
            ? new[] { ParseOrZero(LengthCm), ParseOrZero(WidthCm), ParseOrZero(HeightCm) }
            : IsBarrel ? new[] { ParseOrZero(OuterDiameterCm), ParseOrZero(HeightCm) }
            : new[] { ParseOrZero(LengthCm), ParseOrZero(OuterDiameterCm) };
        // Zero or unparsed sizes are skipped because their own flags report them; a wall of 5
        // against a width of 10 fails because 10 is not greater than 10.
        return outer.Where(size => size > 0).All(size => wall * 2 < size);
    }
    private bool HasSafeSensorLength()
    {
        // When the input does not build, or below when the axis lies outside the cavity, this
        // returns true and leaves the report to the flags that own those problems.
        if (!TryBuildInput(out var input, tankOnly: false, includeTable: false))
            return true;
        double offset = (SensorPositionY / 100 - 0.5) * Tank3dCrossSection.Width(input);
        if (IsCylinder && !IsBarrel)
        {
            double innerRadiusLimit = Tank3dCrossSection.Width(input) / 2 - input.WallThicknessCm;
            if (innerRadiusLimit <= 0 || Math.Abs(offset) >= innerRadiusLimit)
                return true;
        }
        // The same support constraint used by the table input, including the
        // sensor neck.
        var sensor = Tank3dSensorGeometry.At(input.Shape, input.HeightCm, input.OuterDiameterCm,
            input.WallThicknessCm, offset, input.HasSensorNeck, input.SensorNeckHeightCm,
            Tank3dCrossSection.Width(input), Tank3dCrossSection.Height(input));
        // The tip may sit exactly on the floor, with a 1e-7 cm tolerance for rounding.
        return input.DistanceToBottomCm >= sensor.Floor - 1e-7;
    }
    /// <summary>
    /// The neck must be wider than two walls, so its bore has a positive radius.
    /// </summary>
    private bool HasSafeNeckDiameter() => TryDouble(SensorNeckOuterDiameterCm, out double diameter) && TryDouble(WallThicknessCm, out double wall) && diameter > 2 * wall;
    /// <summary>
    /// Only the two non-barrel round shapes are checked; whenever some text does not parse or the
    /// geometry is degenerate it returns true and leaves the report to other flags.
    /// </summary>
    private bool HasSafeNeckHeight()
    {
        if (IsRectangular || IsBarrel || !TryDouble(CylinderWidthText, out double diameter) || !TryDouble(WallThicknessCm, out double wall) || !TryDouble(SensorNeckOuterDiameterCm, out double neckDiameter) || !TryDouble(SensorNeckHeightCm, out double height)) return true;
        double innerRadius = diameter / 2 - wall;
        double neckRadius = (neckDiameter - 2 * wall) / 2;
        double offset = (SensorPositionY / 100 - 0.5) * diameter;
        if (innerRadius <= 0 || neckRadius <= 0 || Math.Abs(offset) >= innerRadius) return true;
        return Tank3dNeckGeometry.ClearsRoof(
            innerRadius, offset, neckRadius, height, OuterHeight / 2 - wall);
    }
    private bool HasSafePlacement()
    {
        // Both percentages must parse within 0–100, then the full sensor model must build; any
        // geometry failure therefore marks placement invalid too.
        if (!PercentText(SensorPositionXPercent) || !PercentText(SensorPositionYPercent)) return false;
        if (!TryBuildInput(out var input, tankOnly: false, includeTable: false)) return false;
        return Tank3dCalibrationCalculator.TryCreateModel(input, out _, out _);
    }
    private void RefreshValidation()
    {
        // Raises every flag listed in ValidationProperties so error styling follows each edit.
        foreach (string property in ValidationProperties) OnPropertyChanged(property);
    }

    /// <summary>
    /// Clamps between the minimum and maximum depths derived below.
    /// </summary>
    private double ClampTorisphericalEndDepth(double depth)
    {
        return Math.Clamp(depth, TorisphericalDepthMinimum, TorisphericalDepthMaximum);
    }
    /// <summary>
    /// Minimum is the larger of wall + 0.25 and 4 % of the width, maximum the larger of that
    /// minimum and 90 % of it: width 100 and wall 2 give 4–90 cm; an unknown width gives 0.25 and
    /// no upper limit.
    /// </summary>
    private double TorisphericalDepthMinimum => !TryDouble(CylinderWidthText, out double width) || width <= 0
        ? 0.25
        : Math.Max(ParseOrZero(WallThicknessCm) + 0.25, width * 0.04);
    private double TorisphericalDepthMaximum => !TryDouble(CylinderWidthText, out double width) || width <= 0
        ? double.MaxValue
        : Math.Max(TorisphericalDepthMinimum, width * 0.9);
    // The typed placement must parse as percentages within 0–100.
    private bool TryCreateValidPlacement(out double x, out double y)
    {
        // The out values are the clamped percentages; the result depends on the raw text, so "150"
        // returns false although x reads 100.
        x = SensorPositionX;
        y = SensorPositionY;
        return TryDouble(SensorPositionXPercent, out double selectedX)
            && TryDouble(SensorPositionYPercent, out double selectedY)
            && selectedX is >= 0 and <= 100
            && selectedY is >= 0 and <= 100;
    }

    private async Task GenerateAsync()
    {
        // Validates all three steps first; a failure already moved to the failing step and focused
        // its field.
        if (!ValidateThroughStep(2))
            return;
        if (!TryBuildInput(out var input, tankOnly: false, includeTable: true)
            || !int.TryParse(RowCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rows)
            || rows < 2
            || !TryCreateValidPlacement(out _, out _))
        {
            SetStatus("MathTankInvalidValue");
            return;
        }
        // The parsed row count replaces the fallback TryBuildInput uses for unparseable text.
        input.RowCount = rows;
        // Capture the displayed fields; the background calculation must not
        // authorize a different table if a control changes while it runs.
        MathTankCalibrationResult result = await _calculateTable(input);
        // A changed input or a disposed view model drops the result silently, with no status
        // message.
        if (!GenerationInputsMatch(input))
            return;
        if (!result.IsSuccess)
        {
            SetStatus(result.ErrorKey!);
            return;
        }

        // Ask for a file only after the table has been computed.
        string? path = _filePath;
        // The first generation asks for a file; later ones overwrite the same file without asking.
        if (string.IsNullOrWhiteSpace(path))
        {
            path = await AppBus.RequestTankCalibrationNewFileAsync("3d-tank-calibration.csv");
            if (string.IsNullOrWhiteSpace(path))
                return;
        }
        // The inputs may have changed while the file prompt was open.
        if (!GenerationInputsMatch(input))
            return;
        // The path is stored only after the second check, so a cancelled or stale generation never
        // adopts a file.
        _filePath = path;
        // Rows are replaced before writing so the file holds the new table.
        ReplaceRows(result.Rows);
        // A failed write leaves the error status set by WriteFileAsync, yet the stage still moves
        // to Results so the rows can be edited and saved again.
        _tableExported = await WriteFileAsync();
        Stage = ThreeDimensionalTankCalibrationStage.Results;
        if (_tableExported)
            SetStatus("Tank3dGenerated");
        RefreshWorkflow();
        RefreshResultProperties();
    }

    // The inputs captured before an await must still equal the current ones,
    // including fields that only affect the table (rows, total volume,
    // measurement range); otherwise the result is discarded.
    private bool GenerationInputsMatch(MathTankCalibrationInput captured)
    {
        // Disposal or an input that no longer builds counts as a mismatch.
        if (_disposed || !TryBuildInput(out MathTankCalibrationInput current, tankOnly: false, includeTable: true))
            return false;
        // StructuralEqualityComparer makes arrays such as EdgeFilletsCm compare element by element
        // instead of by reference.
        static bool InputsMatch(MathTankCalibrationInput a, MathTankCalibrationInput b) =>
            typeof(MathTankCalibrationInput).GetProperties().All(property =>
                StructuralComparisons.StructuralEqualityComparer.Equals(
                    property.GetValue(a), property.GetValue(b)));
        return InputsMatch(captured, current);
    }

    private void Back()
    {
        // From the results go back to the design page; otherwise leave the calculator.
        if (Stage == ThreeDimensionalTankCalibrationStage.Results)
            Stage = ThreeDimensionalTankCalibrationStage.Design;
        else
            _back();
    }

    public bool TryGoBack()
    {
        // Always reports the back request as handled, whichever branch Back takes.
        Back();
        return true;
    }

    private async Task FinishAsync()
    {
        if (!CanFinish)
            return;
        // The table is written again before closing; a failed write keeps the calculator open with
        // the error status shown.
        if (!await WriteFileAsync())
            return;
        _close();
    }

    private async Task ShareTableAsync()
    {
        if (!CanFinish)
            return;
        // The CSV is built before the file prompt opens, so row edits made while it is open are
        // not included.
        string csv = TdTankTable.ToSessionCsv(Rows);
        string? path = await AppBus.RequestTankTableExportFileAsync();
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            // Any exception from the write is reported through the status instead of propagating.
            await File.WriteAllTextAsync(path, csv, Encoding.UTF8);
            SetStatus("BleTankTableExported");
        }
        catch
        {
            SetStatus("TankCalibrationSaveFailed");
        }
    }

    private void AddRow()
    {
        // The row count is capped at the sensor maximum; a new row gets the next index and default
        // level and liters.
        if (Rows.Count >= SensorMeasurementRange)
            return;
        var row = new TdTankTableRow { Index = Rows.Count + 1 };
        AttachRow(row);
        Rows.Add(row);
        RefreshResultProperties();
        _ = QueueFileWriteAsync();
    }

    private void DeleteRow(TdTankTableRow? row)
    {
        if (row is null || !Rows.Remove(row))
            return;
        row.PropertyChanged -= OnRowPropertyChanged;
        // Remaining rows are renumbered from 1 so indices stay contiguous after a removal.
        for (int i = 0; i < Rows.Count; i++)
            Rows[i].Index = i + 1;
        RefreshResultProperties();
        _ = QueueFileWriteAsync();
    }

    /// <summary>
    /// Copies level and liters into new rows that this class owns, attaches the handler and
    /// renumbers from 1.
    /// </summary>
    private void ReplaceRows(IReadOnlyList<TdTankTableRow> rows)
    {
        // Writes are suppressed for the duration of the rebuild; GenerateAsync writes the file
        // itself afterwards.
        _suppressRowWrites = true;
        foreach (var existing in Rows)
            existing.PropertyChanged -= OnRowPropertyChanged;
        Rows.Clear();
        foreach (var source in rows)
        {
            var row = new TdTankTableRow { Index = Rows.Count + 1, Level = source.Level, Liters = source.Liters };
            AttachRow(row);
            Rows.Add(row);
        }
        _suppressRowWrites = false;
    }

    private void AttachRow(TdTankTableRow row) => row.PropertyChanged += OnRowPropertyChanged;
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only level and liters edits count; index renumbering and other properties neither
        // refresh nor write.
        if (!_suppressRowWrites && e.PropertyName is nameof(TdTankTableRow.Level) or nameof(TdTankTableRow.Liters))
        {
            RefreshResultProperties();
            _ = QueueFileWriteAsync();
        }
    }

    private async Task QueueFileWriteAsync()
    {
        // A call arriving while a write is running only marks another pass; e.g. three edits
        // during one write lead to exactly one more write with the latest rows.
        if (_writeInFlight)
        {
            _writePending = true;
            return;
        }
        _writeInFlight = true;
        try
        {
            do
            {
                // The flag is cleared before each write, so requests made during that write
                // trigger one more loop pass.
                _writePending = false;
                await WriteFileAsync();
            } while (_writePending);
        }
        finally
        {
            _writeInFlight = false;
        }
    }

    private async Task<bool> WriteFileAsync()
    {
        // Without a chosen file there is nothing to write, which counts as success.
        if (string.IsNullOrWhiteSpace(_filePath))
            return true;
        try
        {
            // The CSV is rebuilt from the current rows at write time, so a queued pass always
            // saves the latest edits.
            await File.WriteAllTextAsync(_filePath, TdTankTable.ToSessionCsv(Rows), Encoding.UTF8);
            return true;
        }
        catch
        {
            SetStatus("TankCalibrationSaveFailed");
            return false;
        }
    }

    private void RefreshResultProperties()
    {
        OnPropertyChanged(nameof(CanFinish));
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(FileFolder));
    }

    private void SetStatus(string key)
    {
        // The key is kept beside the translated text so the success and error flags, and a later
        // translation, can be derived from it.
        _statusKey = key;
        Status = LanguageManager.GetString(key);
        OnPropertyChanged(nameof(IsSuccessStatus));
        OnPropertyChanged(nameof(IsErrorStatus));
    }

    public void RefreshTexts()
    {
        // Localized texts are re-raised after a language change; other properties keep their
        // values.
        RefreshWorkflow();
        RefreshGuide();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CapacityText));
        OnPropertyChanged(nameof(FillVolumeText));
        OnPropertyChanged(nameof(UsableHeightText));
        OnPropertyChanged(nameof(SensorRangeText));
        OnPropertyChanged(nameof(BottomClearanceText));
    }

    /// <summary>
    /// Tries the current culture, then invariant culture: in a comma-decimal culture "2,5" parses
    /// as 2.5, and "2.5" fails there (Float allows no group separators) and then parses invariantly
    /// as 2.5.
    /// </summary>
    private static bool TryDouble(string? value, out double result)
        => double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out result)
           || double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);

    private static double ParseOrZero(string value) => TryDouble(value, out double parsed) ? parsed : 0;

    private static double ParseOrDefault(string value, double fallback)
        => TryDouble(value, out double parsed) ? parsed : fallback;

    /// <summary>
    /// Non-finite values become 50, so the preview never receives NaN coordinates.
    /// </summary>
    private static double ClampPercent(double value)
        => double.IsFinite(value) ? Math.Clamp(value, 0, 100) : 50;

    /// <summary>
    /// Rounds to whole liters with group separators from the current culture, e.g. 1234.6 shows as
    /// "1,235" in an English culture.
    /// </summary>
    private static string FormatLiters(double liters)
        => Math.Round(liters).ToString("N0", CultureInfo.CurrentCulture) + " " + LanguageManager.GetString("Tank3dUnitLiters");

    public void Dispose()
    {
        // Repeat calls return early; the first call unhooks events and drops the models and the
        // scene.
        if (_disposed)
            return;
        _disposed = true;
        AppBus.LanguageChanged -= RefreshTexts;
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowPropertyChanged;
        _profile = null;
        _tankProfile = null;
        Scene = null;
    }

    /// <summary>
    /// These commands stay null until InitializeWorkflow runs in the constructor.
    /// </summary>
    public ICommand SelectStepCommand { get; private set; } = null!;
    public ICommand SelectTankTabCommand { get; private set; } = null!;
    public ICommand SelectSensorTabCommand { get; private set; } = null!;
    public ICommand SelectShapeCommand { get; private set; } = null!;
    public ICommand NextStepCommand { get; private set; } = null!;
    public ICommand PreviousStepCommand { get; private set; } = null!;
    public ICommand CenterSensorCommand { get; private set; } = null!;
    public ICommand FocusMeasurementCommand { get; private set; } = null!;
    /// <summary>
    /// Raised with a measurement name after the step, tab and ActiveField have been switched to it,
    /// so the view can move keyboard focus there.
    /// </summary>
    public event Action<string>? FocusFieldRequested;

    private void InitializeWorkflow()
    {
        // Command parameters must be integer strings; int.Parse throws on any other text,
        // including null.
        SelectStepCommand = new RelayCommand<string>(value => SelectStep(int.Parse(value!)));
        SelectTankTabCommand = new RelayCommand<string>(value => TankTab = int.Parse(value!));
        SelectSensorTabCommand = new RelayCommand<string>(value => SensorTab = int.Parse(value!));
        SelectShapeCommand = new RelayCommand<string>(value => ShapeIndex = int.Parse(value!));
        NextStepCommand = new RelayCommand(NextEditorPage);
        PreviousStepCommand = new RelayCommand(PreviousEditorPage);
        CenterSensorCommand = new RelayCommand(() => SetSensorPositionFromDiagram(50, 50));
        FocusMeasurementCommand = new RelayCommand<string>(FocusMeasurement);
    }

    private void NextEditorPage()
    {
        // The form tab always advances to dimensions; choosing the shape itself cannot be invalid.
        if (IsTankStep && IsFormTab)
        {
            TankTab = 1;
        }
        else if (IsTankStep && (IsDimensionsTab || IsEdgesTab || IsDepthTab))
        {
            // Checks only the fields of the visible tab: edges on the edges tab, end depth on the
            // depth tab, and on dimensions everything except edges, inclination and end depth.
            var firstInvalid = TankFields
                .Where(field => IsEdgesTab ? EdgeProperties.Contains(field)
                    : IsDepthTab ? field == nameof(TorisphericalEndDepthCm)
                    : !EdgeProperties.Contains(field) && !field.StartsWith("Inclination") && field != nameof(TorisphericalEndDepthCm))
                .FirstOrDefault(IsFieldInvalid);
            if (firstInvalid is not null)
            {
                _attemptedSteps.Add(0);
                FocusMeasurement(firstInvalid);
                RefreshWorkflow();
            }
            else
                TankTab = IsDimensionsTab && HasShapeDetailsTab ? 2 : 3;
        }
        else if (IsSensorStep && IsSensorMainTab)
        {
            string? firstInvalid = FirstInvalidSensorField(includeNeck: false);
            if (firstInvalid is not null)
            {
                _attemptedSteps.Add(1);
                FocusMeasurement(firstInvalid);
                RefreshWorkflow();
            }
            else
                SensorTab = 1;
        }
        else if (ValidateThroughStep(DesignStep))
            DesignStep = Math.Min(2, DesignStep + 1);
    }

    private void PreviousEditorPage()
    {
        // On the tank step, the angle tab goes back to dimensions when there is no details tab,
        // and the form tab stays at 0.
        if (IsTankStep)
            TankTab = IsAngleTab && !HasShapeDetailsTab ? 1 : Math.Max(0, TankTab - 1);
        else if (IsSensorStep && IsNeckTab)
            SensorTab = 0;
        else
        {
            // Leaving a step backwards lands on its last tab: the tank angle tab, or the sensor
            // neck tab.
            DesignStep--;
            if (IsTankStep)
                TankTab = 3;
            else if (IsSensorStep)
                SensorTab = 1;
        }
    }

    public int DesignStep
    {
        get => _designStep;
        private set
        {
            if (SetProperty(ref _designStep, value))
            {
                RefreshWorkflow();
                // Each step opens with a guide field: length, the sensor length or neck diameter
                // depending on the sensor tab, or the total volume.
                ActiveField = value == 0 ? nameof(LengthCm)
                    : value == 1 ? (IsNeckTab ? nameof(SensorNeckOuterDiameterCm) : nameof(SensorLengthCm))
                    : nameof(TotalVolumeLiters);
            }
        }
    }
    public int TankTab
    {
        get => _tankTab;
        set
        {
            // Tab 2 collapses to 1 for shapes without details, e.g. a barrel or flat cylinder;
            // other values are clamped to 0–3.
            int normalized = value == 2 && !HasShapeDetailsTab ? 1 : Math.Clamp(value, 0, 3);
            if (SetProperty(ref _tankTab, normalized))
            {
                RefreshWorkflow();
                // The guide follows the tab: inclination on the angle tab, end depth or the first
                // edge on the details tab, otherwise the diameter for a barrel or the length.
                ActiveField = normalized == 3 ? nameof(InclinationAngleDegrees)
                    : normalized == 2 ? IsTorispherical ? nameof(TorisphericalEndDepthCm) : nameof(TopFrontEdgeRadiusCm)
                    : IsBarrel ? nameof(OuterDiameterCm) : nameof(LengthCm);
            }
        }
    }
    public int SensorTab
    {
        get => _sensorTab;
        set
        {
            if (SetProperty(ref _sensorTab, Math.Clamp(value, 0, 1)))
            {
                RefreshWorkflow();
                ActiveField = IsNeckTab ? nameof(SensorNeckOuterDiameterCm) : nameof(SensorLengthCm);
            }
        }
    }
    // With no end depth entered, a torispherical tank shows the 12% length
    // preset; entering a value overrides it and clearing restores the preset.
    public string TorisphericalEndDepthDisplayCm
    {
        // The displayed text shows the preset only while the field is blank and a preset exists;
        // writes always go to the stored end depth.
        get => !string.IsNullOrWhiteSpace(TorisphericalEndDepthCm) || !HasTorisphericalDefaultDepth
            ? TorisphericalEndDepthCm
            : DefaultTorisphericalDepthCm.ToString("G12", CultureInfo.CurrentCulture);
        set => TorisphericalEndDepthCm = value;
    }
    /// <summary>
    /// Preset end depth is 12 % of the length, e.g. 200 cm gives 24 cm.
    /// </summary>
    private double DefaultTorisphericalDepthCm => ParseOrZero(LengthCm) * 0.12;
    public bool HasTorisphericalDefaultDepth => IsTorispherical && PositiveText(LengthCm);
    public string TorisphericalDefaultDepthText => HasTorisphericalDefaultDepth
        ? string.Format(CultureInfo.CurrentCulture,
            LanguageManager.GetString("Tank3dEndDepthDefault"),
            DefaultTorisphericalDepthCm.ToString("G12", CultureInfo.CurrentCulture))
        : string.Empty;
    /// <summary>
    /// The position in EdgeProperties is the handle index; the label comes from
    /// Tank3dPreviewState.EdgeHandleLabel with the edge's chamfer flag, and any other name gives an
    /// empty code.
    /// </summary>
    public string EdgeCode(string field)
        => Array.IndexOf(EdgeProperties, field) is >= 0 and var index
            ? Tank3dPreviewState.EdgeHandleLabel(index, ChamferPreference(field.Replace("RadiusCm", "IsChamfer")))
            : string.Empty;
    public string MeasurementLabel(string field)
    {
        string code = EdgeCode(field);
        // Edge fields get their handle code in front of the label, so the guide matches the
        // letters shown in the preview.
        return code.Length == 0 ? FieldLabel(field) : code + " · " + FieldLabel(field);
    }
    public string TopFrontEdgeCode => EdgeCode(nameof(TopFrontEdgeRadiusCm));
    public string TopRearEdgeCode => EdgeCode(nameof(TopRearEdgeRadiusCm));
    public string TopLeftEdgeCode => EdgeCode(nameof(TopLeftEdgeRadiusCm));
    public string TopRightEdgeCode => EdgeCode(nameof(TopRightEdgeRadiusCm));
    public string BottomFrontEdgeCode => EdgeCode(nameof(BottomFrontEdgeRadiusCm));
    public string BottomRearEdgeCode => EdgeCode(nameof(BottomRearEdgeRadiusCm));
    public string BottomLeftEdgeCode => EdgeCode(nameof(BottomLeftEdgeRadiusCm));
    public string BottomRightEdgeCode => EdgeCode(nameof(BottomRightEdgeRadiusCm));
    public string FrontLeftVerticalEdgeCode => EdgeCode(nameof(FrontLeftVerticalEdgeRadiusCm));
    public string FrontRightVerticalEdgeCode => EdgeCode(nameof(FrontRightVerticalEdgeRadiusCm));
    public string RearLeftVerticalEdgeCode => EdgeCode(nameof(RearLeftVerticalEdgeRadiusCm));
    public string RearRightVerticalEdgeCode => EdgeCode(nameof(RearRightVerticalEdgeRadiusCm));
    public bool IsSensorMainTab => SensorTab == 0;
    public bool TopEdgesExpanded { get => _topEdgesExpanded; set => SetProperty(ref _topEdgesExpanded, value); }
    public bool BottomEdgesExpanded { get => _bottomEdgesExpanded; set => SetProperty(ref _bottomEdgesExpanded, value); }
    public bool VerticalEdgesExpanded { get => _verticalEdgesExpanded; set => SetProperty(ref _verticalEdgesExpanded, value); }
    public bool IsNeckTab => SensorTab == 1;
    public bool HasShapeDetailsTab => IsRectangular || IsTorispherical;
    public bool IsDepthTab => TankTab == 2 && IsTorispherical;
    public bool ShowEdgeMeasurementGuide => IsTankStep && IsEdgesTab;
    public bool ShowStandardMeasurementGuide => ShowMeasurementGuide && !ShowEdgeMeasurementGuide;
    public bool IsTankStep => DesignStep == 0;
    public bool CanGoToPrevious => DesignStep > 0 || TankTab > 0;
    public bool IsSensorStep => DesignStep == 1;
    public bool IsTableStep => DesignStep == 2;
    public bool IsFormTab => TankTab == 0;
    public bool IsFlatCylinder => ShapeIndex == 1;
    public bool IsRectangularOrBarrel => IsRectangular || IsBarrel;
    public bool ShowMeasurementGuide => !IsTankStep || !IsFormTab;
    public bool IsDimensionsTab => TankTab == 1;
    public bool IsEdgesTab => TankTab == 2 && IsRectangular;
    public bool IsAngleTab => TankTab == 3;
    public bool TankComplete => _tankProfile is not null;
    /// <summary>
    /// Beyond a sensor model, the custom range and both centimetre projections must also be valid.
    /// </summary>
    public bool SensorComplete => HasValidSensor && !IsCustomRangeInvalid && !IsSensorPositionXCmInvalid && !IsSensorPositionYCmInvalid;
    public bool TableInputsValid => SensorComplete && !IsRowCountInvalid && !IsTotalVolumeInvalid;
    public bool TableComplete => _tableExported;
    /// <summary>
    /// An error badge appears only after the step was attempted and is still incomplete; before
    /// that an incomplete step shows its number.
    /// </summary>
    public bool TankStepError => _attemptedSteps.Contains(0) && !TankComplete;
    public bool SensorStepError => _attemptedSteps.Contains(1) && !SensorComplete;
    public bool TableStepError => _attemptedSteps.Contains(2) && !TableInputsValid;
    public string TankStepBadge => TankStepError ? "!" : TankComplete ? "✓" : "1";
    public string SensorStepBadge => SensorStepError ? "!" : SensorComplete ? "✓" : "2";
    public string TableStepBadge => TableStepError ? "!" : TableComplete ? "✓" : "3";
    public string ShapeSummary => LanguageManager.GetString(
        ShapeIndex == 0 ? "Tank3dShapeRectangular" : ShapeIndex == 1 ? "Tank3dShapeCylinder"
        : ShapeIndex == 2 ? "Tank3dShapeConvex" : "Tank3dShapeBarrel");
    public string DimensionSummary => TankComplete
        ? !ShowWidth
            ? IsBarrel ? $"Ø {OuterDiameterCm} × {HeightCm} {LanguageManager.GetString("Tank3dUnitCm")}" : $"{LengthCm} × Ø {OuterDiameterCm} {LanguageManager.GetString("Tank3dUnitCm")}"
            : $"{LengthCm} × {WidthCm} × {HeightCm} {LanguageManager.GetString("Tank3dUnitCm")}"
        : LanguageManager.GetString("Tank3dAwaitingDimensions");
    public string PositionXPercentText => $"{SensorPositionX:0.#} %";
    public string PositionYPercentText => $"{SensorPositionY:0.#} %";
    /// <summary>
    /// A barrel places along its diameter; other shapes along their length.
    /// </summary>
    public double PlacementLengthCm => ParseOrZero(IsBarrel ? OuterDiameterCm : LengthCm);
    public double PlacementWidthCm => OuterWidth;
    private string? _positionXEdit;
    private string? _positionYEdit;
    public string SensorPositionXCm
    {
        // The typed edit text wins while editing; otherwise the percentage is projected, e.g. X 25
        // % of a 200 cm length shows "50".
        get => _positionXEdit ?? (SensorPositionX * PlacementLengthCm / 100).ToString("0.##", CultureInfo.CurrentCulture);
        set => SetPositionCm(value, true);
    }
    public string SensorPositionYCm
    {
        get => _positionYEdit ?? (SensorPositionY * PlacementWidthCm / 100).ToString("0.##", CultureInfo.CurrentCulture);
        set => SetPositionCm(value, false);
    }
    public bool IsSensorPositionXCmInvalid => !ValidOffset(SensorPositionXCm, PlacementLengthCm) || IsSensorPositionXInvalid;
    public bool IsSensorPositionYCmInvalid => !ValidOffset(SensorPositionYCm, PlacementWidthCm) || IsSensorPositionYInvalid;

    /// <summary>
    /// Accepts only finite values from 0 to the placement size, which must itself be positive.
    /// </summary>
    private static bool ValidOffset(string value, double maximum)
        => TryDouble(value, out double cm) && double.IsFinite(cm) && maximum > 0 && cm >= 0 && cm <= maximum;

    // SensorPositionX/Y remain the stored values. The centimetre fields are an
    // edit projection of them; the typed text is kept while it is edited even
    // if the percentage setter normalizes the stored value.
    private void SetPositionCm(string value, bool x)
    {
        // The edit text is stored before the percent setter runs, so the projection read during
        // notifications shows what was typed.
        if (x) _positionXEdit = value;
        else _positionYEdit = value;
        double maximum = x ? PlacementLengthCm : PlacementWidthCm;
        if (TryDouble(value, out double cm) && double.IsFinite(cm) && maximum > 0)
        {
            // A parseable value is converted to a percent with up to eight invariant decimals,
            // e.g. 50 cm of 200 cm becomes "25"; other text passes through raw and makes the
            // percent field invalid too.
            string percent = (cm * 100 / maximum).ToString("0.########", CultureInfo.InvariantCulture);
            if (x) SensorPositionXPercent = percent;
            else SensorPositionYPercent = percent;
        }
        else if (x) SensorPositionXPercent = value;
        else SensorPositionYPercent = value;
        // Stored again because the percent setter clears this text through positionChanged;
        // without it the field would jump to the re-projected value mid-typing.
        if (x) _positionXEdit = value;
        else _positionYEdit = value;
        RefreshWorkflow();
    }

    public bool SetSensorPositionFromDiagram(double xPercent, double yPercent)
    {
        // A diagram drag is ignored until a sensor model exists.
        if (!HasValidSensor)
            return false;
        // The drag is first clamped into the allowed region and then applied with the model check
        // and rollback of SetSensorPositionFromPreview.
        var placement = ClampPreviewPlacement(xPercent, yPercent);
        bool accepted = SetSensorPositionFromPreview(placement.XPercent, placement.YPercent);
        if (accepted)
        {
            _positionXEdit = _positionYEdit = null;
            RefreshWorkflow();
        }
        return accepted;
    }

    public bool MoveSensorByCentimeters(double x, double y)
        => PlacementLengthCm > 0 && PlacementWidthCm > 0 && SetSensorPositionFromDiagram(SensorPositionX + x * 100 / PlacementLengthCm, SensorPositionY + y * 100 / PlacementWidthCm);
    /// <summary>
    /// Clearance bands by sensor bottom height: below 1.5 cm is low, below 1.5 or above 30 is the
    /// danger band, and 1.5–5 is the good band; 5–30 falls in neither of the latter two.
    /// </summary>
    public bool HasLowClearance => _profile is not null && _profile.SensorBottomCm < 1.5;
    public bool HasDangerClearance => _profile is not null && (_profile.SensorBottomCm < 1.5 || _profile.SensorBottomCm > 30);
    public bool HasSafeClearance => _profile is not null && _profile.SensorBottomCm is >= 1.5 and <= 5;
    public bool HasUnmeasuredFuel => _profile is not null && _profile.SensorBottomCm > 0;
    public string UnmeasuredFuelText
    {
        get
        {
            if (_profile is null)
                return string.Empty;
            // Volume below the sensor tip, formatted with one decimal and as a share of full
            // capacity, e.g. 8 L of 800 L gives "8.0" and "1".
            double volume = _profile.VolumeAtSensorHeightCm(_profile.SensorBottomCm);
            return string.Format(CultureInfo.CurrentCulture,
                LanguageManager.GetString("Tank3dUnmeasuredFuel"),
                volume.ToString("N1"),
                (100 * volume / _profile.FullVolumeLiters).ToString("0.#"));
        }
    }

    /// <summary>
    /// When every field passes but the model still fails, a single generic geometry issue pointing
    /// at the length is returned so the list is never empty.
    /// </summary>
    public IReadOnlyList<Tank3dFieldIssue> TankIssues => TankFields.Where(IsFieldInvalid)
        .Select(measurement => new Tank3dFieldIssue(measurement, FieldLabel(measurement)))
        .DefaultIfEmpty(new Tank3dFieldIssue(nameof(LengthCm), LanguageManager.GetString("Tank3dGeometryInvalid")))
        .ToArray();
    /// <summary>
    /// The order here decides which field NextEditorPage and ValidateThroughStep focus first.
    /// </summary>
    private IEnumerable<string> TankFields
    {
        get
        {
            if (!IsBarrel)
                yield return nameof(LengthCm);
            if (ShowWidth) yield return nameof(WidthCm);
            if (ShowHeight) yield return nameof(HeightCm);
            if (ShowDiameter) yield return nameof(OuterDiameterCm);
            yield return nameof(WallThicknessCm);
            if (IsTorispherical)
                yield return nameof(TorisphericalEndDepthCm);
            if (IsRectangular)
            {
                foreach (string edge in EdgeProperties)
                    yield return edge;
            }
            yield return nameof(InclinationAngleDegrees);
            yield return nameof(InclinationBearingDegrees);
        }
    }

    public void SelectStep(int step)
    {
        int normalized = Math.Clamp(step, 0, 2);
        // Moving back is always allowed; moving forward requires every step before the target to
        // validate.
        if (normalized <= DesignStep || ValidateThroughStep(normalized - 1))
            DesignStep = normalized;
    }
    public bool ValidateThroughStep(int step)
    {
        for (int candidate = 0; candidate <= step; candidate++)
        {
            // Each step is marked attempted until the first failure, so error badges and field
            // errors appear only for steps the user tried to pass.
            _attemptedSteps.Add(candidate);
            if (!(candidate == 0 ? TankComplete : candidate == 1 ? SensorComplete : TableInputsValid))
            {
                DesignStep = candidate;
                string? firstInvalid = candidate == 0 ? TankFields.FirstOrDefault(IsFieldInvalid)
                    : candidate == 1 ? FirstInvalidSensorField()
                    : new[] { nameof(RowCount), nameof(TotalVolumeLiters) }.FirstOrDefault(IsFieldInvalid);
                // If no single field is to blame, focus falls back to the step's main field: the
                // length for the tank, the sensor length otherwise.
                if (firstInvalid is null)
                    firstInvalid = candidate == 0 ? nameof(LengthCm) : nameof(SensorLengthCm);
                FocusMeasurement(firstInvalid);
                RefreshWorkflow();
                return false;
            }
        }
        RefreshWorkflow();
        return true;
    }

    private string? FirstInvalidSensorField(bool includeNeck = true)
    {
        // An invalid neck field first sends the user to the main sensor fields (length, positions,
        // custom range) before the neck itself.
        string? neck = SensorFields.Where(field => field.StartsWith("SensorNeck")).FirstOrDefault(IsFieldInvalid);
        if (neck is not null)
        {
            if (!PositiveText(SensorLengthCm))
                return nameof(SensorLengthCm);
            // Keep the optional neck in its own editor until it is structurally
            // plausible before reaching into the Sensor page for placement.
            if (!ValidOffset(SensorPositionXCm, PlacementLengthCm) || !PercentText(SensorPositionXPercent))
                return nameof(SensorPositionXCm);
            if (!ValidOffset(SensorPositionYCm, PlacementWidthCm) || !PercentText(SensorPositionYPercent))
                return nameof(SensorPositionYCm);
            if (IsCustomRangeInvalid)
                return nameof(CustomSensorMeasurementRange);
            // With includeNeck false a neck problem alone returns null, so Next on the main tab
            // can still open the neck tab.
            return includeNeck ? neck : null;
        }
        return SensorFields.FirstOrDefault(IsFieldInvalid);
    }

    public bool IsFieldInvalid(string measurement)
    {
        // Measurement names map to their flags; edge names fall through to a built name, e.g.
        // "TopFrontEdgeRadiusCm" becomes "IsTopFrontEdgeInvalid".
        string property = measurement switch
        {
            nameof(WidthCm) => nameof(IsWidthInvalid),
            nameof(LengthCm) => nameof(IsLengthInvalid),
            nameof(HeightCm) => nameof(IsHeightInvalid),
            nameof(OuterDiameterCm) => nameof(IsDiameterInvalid),
            nameof(WallThicknessCm) => nameof(IsWallInvalid),
            nameof(TorisphericalEndDepthCm) => nameof(IsEndDepthInvalid),
            nameof(SensorLengthCm) => nameof(IsSensorLengthInvalid),
            nameof(SensorPositionXCm) => nameof(IsSensorPositionXCmInvalid),
            nameof(SensorPositionYCm) => nameof(IsSensorPositionYCmInvalid),
            nameof(SensorNeckOuterDiameterCm) => nameof(IsNeckDiameterInvalid),
            nameof(SensorNeckHeightCm) => nameof(IsNeckHeightInvalid),
            nameof(InclinationAngleDegrees) => nameof(IsInclinationInvalid),
            nameof(InclinationBearingDegrees) => nameof(IsBearingInvalid),
            nameof(RowCount) => nameof(IsRowCountInvalid),
            nameof(TotalVolumeLiters) => nameof(IsTotalVolumeInvalid),
            nameof(CustomSensorMeasurementRange) => nameof(IsCustomRangeInvalid),
            _ => "Is" + measurement.Replace("RadiusCm", "") + "Invalid"
        };
        // The flag is read by reflection; a name with no matching property reads as valid.
        return GetType().GetProperty(property)?.GetValue(this) is true;
    }
    /// <summary>
    /// Marks the field edited so its error may show before the step is attempted.
    /// </summary>
    public void MarkFieldEdited(string measurement) { _editedFields.Add(measurement); RefreshWorkflow(); }
    /// <summary>
    /// An invalid field shows its error once edited, once its step was attempted (fields not in the
    /// tank or sensor lists count as step 2), or while its text is non-blank.
    /// </summary>
    public bool ShouldShowFieldError(string measurement)
        => IsFieldInvalid(measurement)
            && (_editedFields.Contains(measurement)
                || _attemptedSteps.Contains(TankFields.Contains(measurement) ? 0 : SensorFields.Contains(measurement) ? 1 : 2)
                || GetType().GetProperty(measurement)?.GetValue(this) as string is { } text
                && !string.IsNullOrWhiteSpace(text));

    public string FieldErrorText(string measurement) => LanguageManager.GetString(measurement switch
    {
        nameof(WallThicknessCm) => "MathTankWallHint",
        nameof(InclinationAngleDegrees) => "Tank3dInclinationAngleHint",
        nameof(InclinationBearingDegrees) => "Tank3dInclinationBearingHint",
        nameof(RowCount) => "Tank3dRowsHint",
        nameof(CustomSensorMeasurementRange) => "Tank3dCustomRangeHint",
        nameof(SensorPositionXCm) or nameof(SensorPositionYCm) => "Tank3dPlacementInvalid",
        _ when measurement.EndsWith("EdgeRadiusCm") => "Tank3dFilletHint",
        _ => "Tank3dFieldInvalid"
    });

    /// <summary>
    /// The index of each name here is the edge index used by the preview handles, EdgeRadii,
    /// EdgeFillet order and SetEdgeRadiusFromPreview.
    /// </summary>
    private static readonly string[] EdgeProperties = new[]
    {
        nameof(TopFrontEdgeRadiusCm), nameof(TopRearEdgeRadiusCm), nameof(TopLeftEdgeRadiusCm), nameof(TopRightEdgeRadiusCm),
        nameof(BottomFrontEdgeRadiusCm), nameof(BottomRearEdgeRadiusCm), nameof(BottomLeftEdgeRadiusCm), nameof(BottomRightEdgeRadiusCm),
        nameof(FrontLeftVerticalEdgeRadiusCm), nameof(FrontRightVerticalEdgeRadiusCm), nameof(RearLeftVerticalEdgeRadiusCm), nameof(RearRightVerticalEdgeRadiusCm)
    };

    /// <summary>
    /// Changing the active field re-raises the guide title, text and diagram.
    /// </summary>
    public string ActiveField { get => _activeField; set { if (SetProperty(ref _activeField, value)) RefreshGuide(); } }
    public string GuideTitle => MeasurementLabel(ActiveField);
    /// <summary>
    /// Arms are tried in order, so edge fields get the fillet help and the length gets its own hint
    /// only for the torispherical shape.
    /// </summary>
    public string GuideText => LanguageManager.GetString(ActiveField switch
    {
        nameof(SensorLengthCm) => "Tank3dSensorLengthHint",
        nameof(WallThicknessCm) => "Tank3dGuideWall",
        nameof(TorisphericalEndDepthCm) => "Tank3dEndDepthHint",
        nameof(SensorNeckOuterDiameterCm) => "Tank3dNeckDiameterHint",
        nameof(SensorNeckHeightCm) => "Tank3dNeckHeightHint",
        nameof(SensorPositionXCm) or nameof(SensorPositionYCm) => "Tank3dGuidePosition",
        nameof(InclinationAngleDegrees) => "Tank3dInclinationAngleHint",
        nameof(InclinationBearingDegrees) => "Tank3dInclinationBearingHint",
        nameof(TotalVolumeLiters) => "Tank3dTotalVolumeHint",
        nameof(RowCount) => "Tank3dRowsHint",
        nameof(CustomSensorMeasurementRange) => "Tank3dCustomRangeHint",
        _ when ActiveField.EndsWith("EdgeRadiusCm") => "Tank3dFilletMeasurementHelp",
        nameof(LengthCm) when IsTorispherical => "MathTankTorisphericalLengthHint",
        _ => "MathTankExternalDimensionsHint"
    });
    public bool GuideHasDiagram => ActiveField is not (
        nameof(RowCount) or nameof(TotalVolumeLiters) or nameof(CustomSensorMeasurementRange));
    public double GuideDiagramHeight => IsRectangular ? 100 : 100;
    /// <summary>
    /// Names not listed build their key from the name, e.g. "TopFrontEdgeRadiusCm" becomes
    /// "Tank3dTopFrontEdge".
    /// </summary>
    public static string FieldLabel(string measurement) => LanguageManager.GetString(measurement switch
    {
        nameof(WidthCm) => "MathTankWidth",
        nameof(LengthCm) => "MathTankLength",
        nameof(HeightCm) => "MathTankHeight",
        nameof(OuterDiameterCm) => "MathTankDiameter",
        nameof(WallThicknessCm) => "MathTankWall",
        nameof(TorisphericalEndDepthCm) => "Tank3dEndDepth",
        nameof(SensorLengthCm) => "MathTankSensorLength",
        nameof(SensorPositionXCm) => "Tank3dOffsetX",
        nameof(SensorPositionYCm) => "Tank3dOffsetY",
        nameof(SensorNeckOuterDiameterCm) => "Tank3dNeckDiameter",
        nameof(SensorNeckHeightCm) => "Tank3dNeckHeight",
        nameof(InclinationAngleDegrees) => "Tank3dInclinationAngle",
        nameof(InclinationBearingDegrees) => "Tank3dInclinationBearing",
        nameof(RowCount) => "MathTankRows",
        nameof(TotalVolumeLiters) => "MathTankTotalVolume",
        nameof(CustomSensorMeasurementRange) => "Tank3dRangeMaximum",
        _ => "Tank3d" + measurement.Replace("RadiusCm", "")
    });
    private void FocusMeasurement(string? measurement)
    {
        if (measurement is null) return;
        // Tank fields open the tank step on the matching tab: edges and end depth on 2,
        // inclination on 3, other dimensions on 1.
        if (TankFields.Contains(measurement))
        {
            DesignStep = 0;
            TankTab = measurement.Contains("EdgeRadius") || measurement == nameof(TorisphericalEndDepthCm) ? 2 : measurement.Contains("Inclination") ? 3 : 1;
        }
        else if (SensorFields.Contains(measurement))
        {
            DesignStep = 1;
            // Neck fields open the neck tab; other sensor fields the main tab.
            SensorTab = measurement.StartsWith("SensorNeck") ? 1 : 0;
        }
        // Set after the step and tab setters, which assign their own default field, so the
        // requested field is the one that stays active.
        ActiveField = measurement;
        FocusFieldRequested?.Invoke(measurement);
    }

    private void RefreshGuide()
    {
        OnPropertyChanged(nameof(GuideTitle));
        OnPropertyChanged(nameof(GuideText));
        OnPropertyChanged(nameof(GuideHasDiagram));
        OnPropertyChanged(nameof(GuideDiagramHeight));
    }

    /// <summary>
    /// Every flag raised after an edit; a new validation flag must be added here or its error
    /// styling will not update.
    /// </summary>
    private static readonly string[] ValidationProperties =
    {
        nameof(IsWidthInvalid), nameof(IsLengthInvalid), nameof(IsHeightInvalid), nameof(IsDiameterInvalid), nameof(IsWallInvalid), nameof(IsEndDepthInvalid),
        nameof(IsSensorLengthInvalid), nameof(IsSensorPositionXInvalid), nameof(IsSensorPositionYInvalid), nameof(IsNeckDiameterInvalid), nameof(IsNeckHeightInvalid),
        nameof(IsInclinationInvalid), nameof(IsBearingInvalid), nameof(IsTotalVolumeInvalid), nameof(IsRowCountInvalid), nameof(IsCustomRangeInvalid),
        nameof(IsTopFrontEdgeInvalid), nameof(IsTopRearEdgeInvalid), nameof(IsTopLeftEdgeInvalid), nameof(IsTopRightEdgeInvalid),
        nameof(IsBottomFrontEdgeInvalid), nameof(IsBottomRearEdgeInvalid), nameof(IsBottomLeftEdgeInvalid), nameof(IsBottomRightEdgeInvalid),
        nameof(IsFrontLeftVerticalEdgeInvalid), nameof(IsFrontRightVerticalEdgeInvalid), nameof(IsRearLeftVerticalEdgeInvalid), nameof(IsRearRightVerticalEdgeInvalid)
    };
    /// <summary>
    /// Fields belonging to the sensor step; ShouldShowFieldError and FocusMeasurement use this list
    /// to find a field's step.
    /// </summary>
    private static readonly string[] SensorFields =
        { nameof(SensorLengthCm), nameof(SensorPositionXCm), nameof(SensorPositionYCm), nameof(SensorNeckOuterDiameterCm), nameof(SensorNeckHeightCm), nameof(CustomSensorMeasurementRange) };
    /// <summary>
    /// Every property raised by RefreshWorkflow; a new property derived from step, tab or model
    /// state must be listed here to update.
    /// </summary>
    private static readonly string[] WorkflowProperties =
    {
        nameof(TorisphericalEndDepthDisplayCm), nameof(HasTorisphericalDefaultDepth), nameof(TorisphericalDefaultDepthText),
        nameof(SensorTab), nameof(IsSensorMainTab), nameof(IsNeckTab), nameof(HasShapeDetailsTab), nameof(IsDepthTab), nameof(ShowEdgeMeasurementGuide), nameof(ShowStandardMeasurementGuide),
        nameof(DesignStep), nameof(TankTab), nameof(CanGoToPrevious), nameof(IsTankStep), nameof(IsSensorStep), nameof(IsTableStep),
        nameof(IsFormTab), nameof(IsDimensionsTab), nameof(IsEdgesTab), nameof(IsAngleTab),
        nameof(TankComplete), nameof(SensorComplete), nameof(TableInputsValid), nameof(TableComplete),
        nameof(TankStepError), nameof(SensorStepError), nameof(TableStepError), nameof(TankStepBadge), nameof(SensorStepBadge), nameof(TableStepBadge),
        nameof(ShapeSummary), nameof(DimensionSummary), nameof(TankIssues), nameof(HasValidSensor),
        nameof(SensorPositionXCm), nameof(SensorPositionYCm), nameof(PositionXPercentText), nameof(PositionYPercentText),
        nameof(HasLowClearance), nameof(HasDangerClearance), nameof(HasSafeClearance), nameof(HasUnmeasuredFuel), nameof(UnmeasuredFuelText)
    };
    /// <summary>
    /// The chamfer flag is added from its own preference; unparseable text gives the default
    /// fillet.
    /// </summary>
    private Tank3dFillet EdgeFillet(string property) => Tank3dFillet.TryParse(EdgePreference(property), out var fillet)
        ? fillet with { IsChamfer = ChamferPreference(property.Replace("RadiusCm", "IsChamfer")) } : default;

    /// <summary>
    /// Only the first setback feeds the single-radius input fields; the full fillet goes through
    /// EdgeFilletsCm.
    /// </summary>
    private double EdgeRadiusValue(string property) => Tank3dFillet.TryParse(EdgePreference(property), out var fillet) ? fillet.First : 0;

    private int _designStep, _tankTab, _sensorTab;
    private bool _tableExported;
    private string _activeField = nameof(LengthCm);
    private readonly HashSet<string> _editedFields = new();
    private readonly HashSet<int> _attemptedSteps = new();
    /// <summary>
    /// Last non-zero fillet per edge index, used to keep a two-value proportion through drags.
    /// </summary>
    private readonly Dictionary<int, Tank3dFillet> _edgeDragRatios = new();
    private bool _topEdgesExpanded, _bottomEdgesExpanded, _verticalEdgesExpanded;
    private void ResetWorkflow()
    {
        // Fields are written directly, without raising; ResetAllValuesAsync raises every property
        // afterwards.
        _designStep = _tankTab = _sensorTab = 0;
        _tableExported = false;
        _positionXEdit = _positionYEdit = null;
        _editedFields.Clear();
        _attemptedSteps.Clear();
        TopEdgesExpanded = BottomEdgesExpanded = VerticalEdgesExpanded = false;
        ActiveField = nameof(LengthCm);
    }
    private void InvalidateTableExport()
    {
        // Raises only on an actual change, so repeated refreshes do not flood the view.
        if (_tableExported)
        {
            _tableExported = false;
            OnPropertyChanged(nameof(TableComplete));
            OnPropertyChanged(nameof(TableStepBadge));
        }
    }
    private void RefreshWorkflow()
    {
        // Tab 2 is dropped silently when the shape lost its details tab; TankTab and the tab flags
        // are raised below through WorkflowProperties.
        if (!HasShapeDetailsTab && _tankTab == 2)
            _tankTab = 1;
        OnPropertyChanged(nameof(IsFlatCylinder));
        OnPropertyChanged(nameof(IsRectangularOrBarrel));
        OnPropertyChanged(nameof(CanUseSeparateWidthAndHeight));
        OnPropertyChanged(nameof(HasEllipticalCrossSection));
        OnPropertyChanged(nameof(ShowWidth));
        OnPropertyChanged(nameof(ShowHeight));
        OnPropertyChanged(nameof(ShowDiameter));
        OnPropertyChanged(nameof(ShowMeasurementGuide));
        // Edge code names come from the radius names, e.g. "TopFrontEdgeRadiusCm" raises
        // "TopFrontEdgeCode".
        foreach (string edge in EdgeProperties)
            OnPropertyChanged(edge.Replace("RadiusCm", "Code"));
        foreach (string property in WorkflowProperties)
            OnPropertyChanged(property);
        // Roundedness is task-selected in Tank -> Edges. Retain the entered
        // radii, but hide the corner affordance outside that form so it never
        // competes with the active measurement or drill-in interactions.
        bool edges = IsTankStep && IsEdgesTab;
        bool depth = IsTankStep && IsDepthTab;
        // The scene is replaced only when a flag actually differs, avoiding a redundant preview
        // update on every refresh.
        if (Scene is { } current && (current.EditRoundedCornersInPreview != edges || current.ShowEndDepthHandle != depth))
            UpdateScene(scene => scene with { EditRoundedCornersInPreview = edges, ShowEndDepthHandle = depth });
        RefreshGuide();
    }
}
