/*
 * Holds an immutable snapshot of a tank's shape, dimensions, sensor, fill, inclination and camera
 * settings for a 3D preview. It also carries init-only flags and a helper that names edge handles.
 * Fillets come from the explicit array when set, else from the per-edge radii.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Linq;

namespace ValraDor.Modules;

public sealed record Tank3dPreviewState(TankShape Shape, double WidthCm, double LengthCm, double HeightCm,
                                        double OuterDiameterCm, double WallThicknessCm, double SensorLengthCm,
                                        double DistanceToBottomCm, double RectangularCornerRadiusCm,
                                        double TopFrontLeftCornerRadiusCm, double TopFrontRightCornerRadiusCm,
                                        double TopRearLeftCornerRadiusCm, double TopRearRightCornerRadiusCm,
                                        double BottomFrontLeftCornerRadiusCm, double BottomFrontRightCornerRadiusCm,
                                        double BottomRearLeftCornerRadiusCm, double BottomRearRightCornerRadiusCm,
                                        double[] EdgeRadiiCm, double TorisphericalEndDepthCm,
                                        double SensorPositionXPercent, double SensorPositionYPercent, double FillPercent, int SensorMeasurementRange, int FillLevel, bool FillByTankVolume, double FillVolumeLiters, double FillHeightCm, bool ShowVolumeAbove, bool IsCutaway, bool EditRoundedCornersInPreview,
                                        bool HasSensorNeck, double SensorNeckOuterDiameterCm, double SensorNeckHeightCm,
                                        double InclinationAngleDegrees, double InclinationBearingDegrees,
                                        double CameraYaw, double CameraPitch, double CameraZoom)
{
    /// <summary>
    /// Builds a one-based label for one of twelve edges, prefixed C for a chamfer or R otherwise;
    /// for example, index 3 with isChamfer false gives R4.
    /// </summary>
    public static string EdgeHandleLabel(int edgeIndex, bool isChamfer)
    {
        if (edgeIndex < 0 || edgeIndex > 11)
            throw new ArgumentOutOfRangeException(nameof(edgeIndex));

        return $"{(isChamfer ? "C" : "R")}{edgeIndex + 1}";
    }

public bool UseSeparateWidthAndHeight
{
    get;
    init;
}

public bool ShowEndDepthHandle
{
    get;
    init;
}
/// <summary>
/// Defaults to true, so a state built without setting it keeps the sensor; HasFill behaves the same
/// way.
/// </summary>
public bool HasSensor
{
    get;
    init;
} = true;
public bool HasFill
{
    get;
    init;
} = true;

    public Tank3dFillet[] EdgeFilletsCm { get; init; } = null;

    /// <summary>
    /// Without explicit fillets, each radius r becomes a fillet with r in both size arguments and
    /// false, building a new array on every read.
    /// </summary>
    public Tank3dFillet[] Fillets => EdgeFilletsCm ?? EdgeRadiiCm.Select(r => new Tank3dFillet(r, r, false)).ToArray();
}
