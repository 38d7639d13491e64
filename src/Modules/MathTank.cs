/*
 * Holds the data passed to and from the tank calculators. MathTankCalibrationInput carries parsed
 * numeric geometry in centimetres plus the sensor placement, range and row count. The two
 * preference classes keep matching fields as raw strings and flags, so a page can restore exactly
 * what was typed, including blanks. MathTankVolumeProfile wraps a supplied volume-by-height
 * function with the inner height and full volume, and it clamps every query height before calling
 * that function. ForTankGeometry produces a copy stripped of sensor-specific values for computing
 * the bare tank.
 */
using System;

namespace ValraDor.Modules;

/// <summary>All geometry data needed by the pure mathematical tank calculator.</summary>
public sealed class MathTankCalibrationInput
{
    public bool UseSeparateWidthAndHeight { get; set; }
    public TankShape Shape { get; set; }

    /// <summary>
    /// Copies this input without the sensor, its position and the sensor neck,
    /// leaving only the tank geometry.
    /// </summary>
    internal MathTankCalibrationInput ForTankGeometry()
    {
        // MemberwiseClone is a shallow copy: the EdgeFilletsCm array, if set, is shared with the
        // original, while the numeric fields are independent.
        var input = (MathTankCalibrationInput)MemberwiseClone();
        // The chained assignment sets all four sensor and neck dimensions to 0 in one statement.
        input.SensorLengthCm = input.DistanceToBottomCm =
            input.SensorNeckOuterDiameterCm = input.SensorNeckHeightCm = 0;
        // The positions return to their defaults of 50. Fields not reset here, such as
        // inclination, wall thicknesses, head allowance, range and row count, keep the source
        // values.
        input.SensorPositionXPercent = input.SensorPositionYPercent = 50;
        input.HasSensorNeck = false;
        // Null drops any total volume the user supplied from the geometry copy.
        input.TotalVolumeLiters = null;
        return input;
    }
    public double WidthCm { get; set; }
    public double LengthCm { get; set; }
    public double HeightCm { get; set; }
    public double OuterDiameterCm { get; set; }
    public double SensorLengthCm { get; set; }
    public double SensorTopWallThicknessCm { get; set; }
    public double DistanceToBottomCm { get; set; }
    public double WallThicknessCm { get; set; }
    public double RectangularCornerRadiusCm { get; set; }
    public double TopFrontLeftCornerRadiusCm { get; set; }
    public double TopFrontRightCornerRadiusCm { get; set; }
    public double TopRearLeftCornerRadiusCm { get; set; }
    public double TopRearRightCornerRadiusCm { get; set; }
    public double BottomFrontLeftCornerRadiusCm { get; set; }
    public double BottomFrontRightCornerRadiusCm { get; set; }
    public double BottomRearLeftCornerRadiusCm { get; set; }
    public double BottomRearRightCornerRadiusCm { get; set; }
    /// <summary>
    /// Because ForTankGeometry clones shallowly, changes to the elements of this array show through
    /// both the copy and the source.
    /// </summary>
    public Tank3dFillet[]? EdgeFilletsCm { get; set; }
    public double TopFrontEdgeRadiusCm { get; set; }
    public double TopRearEdgeRadiusCm { get; set; }
    public double TopLeftEdgeRadiusCm { get; set; }
    public double TopRightEdgeRadiusCm { get; set; }
    public double BottomFrontEdgeRadiusCm { get; set; }
    public double BottomRearEdgeRadiusCm { get; set; }
    public double BottomLeftEdgeRadiusCm { get; set; }
    public double BottomRightEdgeRadiusCm { get; set; }
    public double FrontLeftVerticalEdgeRadiusCm { get; set; }
    public double FrontRightVerticalEdgeRadiusCm { get; set; }
    public double RearLeftVerticalEdgeRadiusCm { get; set; }
    public double RearRightVerticalEdgeRadiusCm { get; set; }
    public double TorisphericalEndDepthCm { get; set; }
    /// <summary>
    /// This value is nullable, unlike the other dimensions, and ForTankGeometry clears it to null.
    /// </summary>
    public double? TotalVolumeLiters { get; set; }

    /// <summary>Sensor neck fitting on top of the tank.</summary>
    public bool HasSensorNeck { get; set; }
    /// <summary>
    /// Used together with HasSensorNeck; ForTankGeometry zeroes both neck dimensions and clears the
    /// flag.
    /// </summary>
    public double SensorNeckOuterDiameterCm { get; set; }
    public double SensorNeckHeightCm { get; set; }
    public double InclinationAngleDegrees { get; set; }
    public double InclinationBearingDegrees { get; set; }
    /// <summary>
    /// Defaults to 1.0 cm and is not reset by ForTankGeometry.
    /// </summary>
    public double SensorHeadAllowanceCm { get; set; } = 1.0;
    /// <summary>
    /// Defaults to 4095, the same default used in both preference classes.
    /// </summary>
    public int SensorMeasurementRange { get; set; } = 4095;
    /// <summary>
    /// Defaults to 50, and the preference classes store the same default as the string "50".
    /// </summary>
    public int RowCount { get; set; } = 50;
    /// <summary>
    /// Both position percentages default to 50, the value that ForTankGeometry restores.
    /// </summary>
    public double SensorPositionXPercent { get; set; } = 50;
    public double SensorPositionYPercent { get; set; } = 50;
}

/// <summary>
/// In-memory settings restored into the mathematical calculator for the
/// current application session.
/// </summary>
public sealed class MathTankCalibrationPreferences
{
    /// <summary>
    /// These are stored as strings, not doubles, so unparsed or empty user text survives the
    /// session unchanged; an empty string is the initial blank state.
    /// </summary>
    public string WidthCm { get; set; } = string.Empty;
    public string LengthCm { get; set; } = string.Empty;
    public string HeightCm { get; set; } = string.Empty;
    public string OuterDiameterCm { get; set; } = string.Empty;
    public string SensorLengthCm { get; set; } = string.Empty;
    public string DistanceToBottomCm { get; set; } = string.Empty;
    public string WallThicknessCm { get; set; } = string.Empty;
    /// <summary>
    /// Shape is kept as an int here, whereas the input type uses TankShape.
    /// </summary>
    public int Shape { get; set; }
    public int SensorMeasurementRange { get; set; } = 4095;
    public string TotalVolumeLiters { get; set; } = string.Empty;
    public string RowCount { get; set; } = "50";
}

/// <summary>
/// In-memory settings restored into the 3D tank calculator for the current
/// application session.
/// </summary>
public sealed class ThreeDimensionalTankCalibrationPreferences
{
    /// <summary>
    /// Extends the fields of MathTankCalibrationPreferences with per-corner and per-edge radii,
    /// chamfer flags, neck and inclination settings, and preview state for the 3D view.
    /// </summary>
    public bool UseSeparateWidthAndHeight { get; set; }
    public string WidthCm { get; set; } = string.Empty;
    public string LengthCm { get; set; } = string.Empty;
    public string HeightCm { get; set; } = string.Empty;
    public string OuterDiameterCm { get; set; } = string.Empty;
    public string SensorLengthCm { get; set; } = string.Empty;
    public string DistanceToBottomCm { get; set; } = string.Empty;
    public string WallThicknessCm { get; set; } = string.Empty;
    public int Shape { get; set; }
    public string RectangularCornerRadiusCm { get; set; } = string.Empty;
    public string TopFrontLeftCornerRadiusCm { get; set; } = string.Empty;
    public string TopFrontRightCornerRadiusCm { get; set; } = string.Empty;
    public string TopRearLeftCornerRadiusCm { get; set; } = string.Empty;
    public string TopRearRightCornerRadiusCm { get; set; } = string.Empty;
    public string BottomFrontLeftCornerRadiusCm { get; set; } = string.Empty;
    public string BottomFrontRightCornerRadiusCm { get; set; } = string.Empty;
    public string BottomRearLeftCornerRadiusCm { get; set; } = string.Empty;
    public string BottomRearRightCornerRadiusCm { get; set; } = string.Empty;
    public string TopFrontEdgeRadiusCm { get; set; } = string.Empty;
    public string TopRearEdgeRadiusCm { get; set; } = string.Empty;
    public string TopLeftEdgeRadiusCm { get; set; } = string.Empty;
    public string TopRightEdgeRadiusCm { get; set; } = string.Empty;
    public string BottomFrontEdgeRadiusCm { get; set; } = string.Empty;
    public string BottomRearEdgeRadiusCm { get; set; } = string.Empty;
    public string BottomLeftEdgeRadiusCm { get; set; } = string.Empty;
    public string BottomRightEdgeRadiusCm { get; set; } = string.Empty;
    public string FrontLeftVerticalEdgeRadiusCm { get; set; } = string.Empty;
    public string FrontRightVerticalEdgeRadiusCm { get; set; } = string.Empty;
    public string RearLeftVerticalEdgeRadiusCm { get; set; } = string.Empty;
    public string RearRightVerticalEdgeRadiusCm { get; set; } = string.Empty;
    /// <summary>
    /// Each chamfer flag pairs with the edge radius string of the same name.
    /// </summary>
    public bool TopFrontEdgeIsChamfer { get; set; }
    public bool TopRearEdgeIsChamfer { get; set; }
    public bool TopLeftEdgeIsChamfer { get; set; }
    public bool TopRightEdgeIsChamfer { get; set; }
    public bool BottomFrontEdgeIsChamfer { get; set; }
    public bool BottomRearEdgeIsChamfer { get; set; }
    public bool BottomLeftEdgeIsChamfer { get; set; }
    public bool BottomRightEdgeIsChamfer { get; set; }
    public bool FrontLeftVerticalEdgeIsChamfer { get; set; }
    public bool FrontRightVerticalEdgeIsChamfer { get; set; }
    public bool RearLeftVerticalEdgeIsChamfer { get; set; }
    public bool RearRightVerticalEdgeIsChamfer { get; set; }
    public bool EditRoundedCornersInPreview { get; set; }
    public bool HasSensorNeck { get; set; }
    /// <summary>
    /// Unlike most dimensions these start non-empty: the neck fields start at "15" and the angles
    /// at "0".
    /// </summary>
    public string SensorNeckOuterDiameterCm { get; set; } = "15";
    public string SensorNeckHeightCm { get; set; } = "15";
    public string InclinationAngleDegrees { get; set; } = "0";
    public string InclinationBearingDegrees { get; set; } = "0";
    public string TorisphericalEndDepthCm { get; set; } = string.Empty;
    /// <summary>
    /// Holds the range as an int, while CustomSensorMeasurementRange keeps the typed text; both
    /// start at 4095.
    /// </summary>
    public int SensorMeasurementRange { get; set; } = 4095;
    /// <summary>-1 follows the sensor-head range.</summary>
    public int SensorRangeMode { get; set; } = -1;
    public string CustomSensorMeasurementRange { get; set; } = "4095";
    public string TotalVolumeLiters { get; set; } = string.Empty;
    public string RowCount { get; set; } = "50";
    public string SensorPositionXPercent { get; set; } = "50";
    public string SensorPositionYPercent { get; set; } = "50";
    public string FillPercent { get; set; } = "50";
    /// <summary>
    /// The preview camera state is kept as numbers, not text.
    /// </summary>
    public double CameraYaw { get; set; } = -35;
    public double CameraPitch { get; set; } = 24;
    public double CameraZoom { get; set; } = 1.0;

    public string SensorPreviewLevel { get; set; } = string.Empty;
    public string FillVolumeLiters { get; set; } = string.Empty;
    public bool FillByTankVolume { get; set; }
    public bool ShowVolumeAbove { get; set; }
    public bool IsTransparent { get; set; }
    public bool IsCutaway { get; set; }
}

/// <summary>Numerical calibration view derived from the active 3D tank contour.</summary>
public sealed class MathTankVolumeProfile
{
    /// <summary>
    /// Supplied by whoever creates the profile; this class never calls it with a height outside 0
    /// to InnerHeightCm.
    /// </summary>
    private readonly Func<double, double> _volumeAtHeightCm;

    /// <summary>
    /// Internal, so profiles are only built inside this assembly; the arguments are stored as
    /// given, without validation.
    /// </summary>
    internal MathTankVolumeProfile(double innerHeightCm, double fullVolumeLiters,
        Func<double, double> volumeAtHeightCm)
    {
        InnerHeightCm = innerHeightCm;
        FullVolumeLiters = fullVolumeLiters;
        _volumeAtHeightCm = volumeAtHeightCm;
    }

    /// <summary>
    /// This is the upper clamp bound: with an InnerHeightCm of 120, a query at 150 evaluates the
    /// function at 120 and a query at -3 evaluates it at 0.
    /// </summary>
    public double InnerHeightCm { get; }
    /// <summary>
    /// Stored as passed in and never recomputed from the function.
    /// </summary>
    public double FullVolumeLiters { get; }

    /// <summary>
    /// Volume at the given height, clamped to the tank's inner height.
    /// </summary>
    public double VolumeAtHeightCm(double heightCm) =>
        _volumeAtHeightCm(Math.Clamp(heightCm, 0, InnerHeightCm));
}
