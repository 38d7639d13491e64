/*
 * Turns tank and sensor measurements into a table that maps sensor level codes to liters.
 * Calculate first checks the row count. TryCreateModel then validates every dimension and builds a
 * Tank3dVolumeModel from inner sizes, which are the outer sizes minus twice the wall. Calculate
 * samples that model's volume at each sensor code from 1 to the measurement range and keeps the
 * requested number of rows. TryCreateTankModel runs the same geometry validation with the sensor
 * checks skipped. Tank3dCrossSection chooses which entered dimensions form each shape's profile,
 * and Tank3dCutaway decides which preview faces to draw for a yaw angle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValraDor.Modules;

public static class Tank3dCalibrationCalculator
{
    /// <summary>
    /// Validates both the sensor and the tank fields. On failure model is null and errorKey names
    /// the failure; on success errorKey is empty.
    /// </summary>
    public static bool TryCreateModel(MathTankCalibrationInput input,
        out Tank3dVolumeModel? model, out string errorKey)
    {
        return TryCreateModelCore(input, true, out model, out errorKey);
    }

    public static bool TryCreateTankModel(MathTankCalibrationInput input,
        out Tank3dVolumeModel? model, out string errorKey)
    {
        // Passes false for includeSensor, so no sensor check runs and the neck radius stays 0;
        // only the geometry from ForTankGeometry decides the result.
        return TryCreateModelCore(input.ForTankGeometry(), false, out model, out errorKey);
    }

    static bool TryCreateModelCore(MathTankCalibrationInput input,
        bool includeSensor, out Tank3dVolumeModel? model, out string errorKey)
    {
        model = null;
        // This key covers values that are wrong on their own; later steps switch to
        // MathTankInvalidGeometry when the values are individually acceptable but don't fit
        // together.
        errorKey = "MathTankInvalidValue";
        // The IsFinite checks must stay, because NaN fails both halves of "is < 0 or > 100" and
        // would otherwise pass the percent range test.
        if (includeSensor && (input.SensorMeasurementRange is < 2 or > 4095 ||
            !Positive(input.SensorLengthCm) ||
            !NonNegative(input.DistanceToBottomCm, input.SensorNeckOuterDiameterCm, input.SensorNeckHeightCm) ||
            !double.IsFinite(input.SensorPositionXPercent) || !double.IsFinite(input.SensorPositionYPercent) ||
            input.SensorPositionXPercent is < 0 or > 100 || input.SensorPositionYPercent is < 0 or > 100))
            return false;
        // A barrel needs a positive HeightCm, while every other shape needs a positive LengthCm.
        // TotalVolumeLiters is optional, but when present it must be finite, above 0 and at most
        // int.MaxValue.
        if (input.Shape is not (TankShape.Rectangular or TankShape.Barrel or
            TankShape.TorisphericalCylinder or TankShape.EllipticalCylinder) ||
            !(input.Shape == TankShape.Barrel ? Positive(input.HeightCm) : Positive(input.LengthCm)) ||
            !NonNegative(input.WallThicknessCm,
                input.RectangularCornerRadiusCm, input.TorisphericalEndDepthCm,
                input.InclinationAngleDegrees, input.InclinationBearingDegrees,
                input.TopFrontLeftCornerRadiusCm, input.TopFrontRightCornerRadiusCm,
                input.TopRearLeftCornerRadiusCm, input.TopRearRightCornerRadiusCm,
                input.BottomFrontLeftCornerRadiusCm, input.BottomFrontRightCornerRadiusCm,
                input.BottomRearLeftCornerRadiusCm, input.BottomRearRightCornerRadiusCm,
                input.TopFrontEdgeRadiusCm, input.TopRearEdgeRadiusCm,
                input.TopLeftEdgeRadiusCm, input.TopRightEdgeRadiusCm,
                input.BottomFrontEdgeRadiusCm, input.BottomRearEdgeRadiusCm,
                input.BottomLeftEdgeRadiusCm, input.BottomRightEdgeRadiusCm,
                input.FrontLeftVerticalEdgeRadiusCm, input.FrontRightVerticalEdgeRadiusCm,
                input.RearLeftVerticalEdgeRadiusCm, input.RearRightVerticalEdgeRadiusCm) ||
            input.InclinationAngleDegrees > 45 || input.InclinationBearingDegrees > 360 ||
            input.TotalVolumeLiters is { } total &&
            (!double.IsFinite(total) || total <= 0 || total > int.MaxValue))
            return false;

        bool rectangular = input.Shape == TankShape.Rectangular;
        bool round = input.Shape == TankShape.Barrel;
        if (!Positive(Tank3dCrossSection.Width(input), Tank3dCrossSection.Height(input))) return false;
        if (round && !Positive(input.HeightCm)) return false;
        double wall = input.WallThicknessCm;
        // For a barrel the length axis comes from the outer diameter. Example: outer length 200
        // with wall 0.5 gives an inner length of 199.
        double length = round ? input.OuterDiameterCm - 2 * wall : input.LengthCm - 2 * wall;
        double width = Tank3dCrossSection.Width(input) - 2 * wall;
        double height = Tank3dCrossSection.Height(input) - 2 * wall;
        if (!Positive(length, width, height)) { errorKey = "MathTankInvalidGeometry"; return false; }
        // A horizontal radius of 0 marks the rectangular profile; the other shapes use half the
        // inner width.
        double horizontalRadius = rectangular ? 0 : width / 2;
        // When no end depth is given it falls back to 12% of the outer length, and the wall is
        // then subtracted. Example: length 300 and wall 1 give 36 − 1 = 35.
        double capStraight = input.Shape == TankShape.TorisphericalCylinder
            ? (input.TorisphericalEndDepthCm > 0 ? input.TorisphericalEndDepthCm : input.LengthCm * .12) - wall : 0;
        if (input.Shape == TankShape.TorisphericalCylinder && capStraight <= 0)
        { errorKey = "MathTankInvalidGeometry"; return false; }
        double legacy = input.RectangularCornerRadiusCm;
        // A zero radius on a corner inherits the single legacy radius, so setting only
        // RectangularCornerRadiusCm rounds all eight corners.
        double cornerOrLegacy(double value) => value > 0 ? value : legacy;
        double[] outerCorners =
        {
            cornerOrLegacy(input.TopFrontLeftCornerRadiusCm), cornerOrLegacy(input.TopFrontRightCornerRadiusCm),
            cornerOrLegacy(input.TopRearLeftCornerRadiusCm), cornerOrLegacy(input.TopRearRightCornerRadiusCm),
            cornerOrLegacy(input.BottomFrontLeftCornerRadiusCm), cornerOrLegacy(input.BottomFrontRightCornerRadiusCm),
            cornerOrLegacy(input.BottomRearLeftCornerRadiusCm), cornerOrLegacy(input.BottomRearRightCornerRadiusCm)
        };
        // Outer corners are checked against the outer length and width here; the wall-reduced
        // corners are checked against the inner size below.
        if (rectangular && (!outerCorners.All(v => double.IsFinite(v) && v >= 0) ||
            !ValidCorners(outerCorners, input.LengthCm, input.WidthCm)))
        { errorKey = "MathTankInvalidGeometry"; return false; }
        // The wall thickness comes off each inner corner radius, clamped at 0. Example: radius 3
        // with wall 5 gives 0.
        Func<double, double> capOffset = v => Math.Max(0, v - wall);
        double[] corners = outerCorners.Select(capOffset).ToArray();
        if (rectangular && !ValidCorners(corners, length, width))
        { errorKey = "MathTankInvalidGeometry"; return false; }
        var resolved = Tank3dFillet.Resolve(input);
        double outerLimit = Tank3dFillet.MaximumSafeSetback(input.LengthCm, input.WidthCm, input.HeightCm);
        // A rectangular tank needs exactly twelve resolved edge fillets, each valid and no larger
        // than the setback limit for the outer box.
        if (rectangular && (resolved.Length != 12 || resolved.Any(f => !f.IsValid || f.Maximum > outerLimit)))
        { errorKey = "MathTankInvalidGeometry"; return false; }
        Tank3dFillet[] fillets = resolved.Select(f => f.Inset(wall)).ToArray();
        // After the wall inset, each fillet must stay strictly below half the smallest inner
        // dimension. Example: an inner box of 100×80×60 gives a limit of 30.
        double edgeLimit = Math.Min(length, Math.Min(width, height)) / 2;
        if (rectangular && fillets.Any(f => f.Maximum >= edgeLimit))
        { errorKey = "MathTankInvalidGeometry"; return false; }
        // Converts the percent positions into offsets from the tank center. Example: 75% along a
        // length of 200 gives (0.75 − 0.5)·200 = 50.
        double sx = (input.SensorPositionXPercent / 100 - .5) * (round ? input.OuterDiameterCm : input.LengthCm);
        double sy = (input.SensorPositionYPercent / 100 - .5) * Tank3dCrossSection.Width(input);
        // The neck radius is the inner radius left after removing the wall from both sides of the
        // neck.
        double neckRadius = includeSensor && input.HasSensorNeck
            ? (input.SensorNeckOuterDiameterCm - 2 * wall) / 2 : 0;
        if (includeSensor && input.HasSensorNeck)
        {
            if (!Positive(input.SensorNeckHeightCm, neckRadius) ||
                input.SensorNeckOuterDiameterCm <= 2 * wall)
            { errorKey = "MathTankInvalidGeometry"; return false; }
        }
        // Rectangular and barrel tanks put the sensor base at the full inner height. Elliptical
        // profiles use the ellipse height at offset sy, and an offset beyond the horizontal radius
        // gives 0. Example: height 80, radius 50 and sy 30 give 40 + 32 = 72.
        double chord = rectangular || round ? height
            : Math.Abs(sy) < horizontalRadius
                ? height / 2 + Tank3dCrossSection.Chord(horizontalRadius, height / 2, sy) : 0;
        double sensorY = chord + (input.HasSensorNeck ? input.SensorNeckHeightCm : 0);
        // The model is built first with 1 as the last argument, to check placement and measure the
        // geometric full volume. It is then rebuilt with that full volume in place of the 1.
        var unitModel = new Tank3dVolumeModel(input, length, width, height,
            horizontalRadius, capStraight, neckRadius, corners, fillets, sx, sy, sensorY, 1);
        if (includeSensor && !unitModel.IsValidPlacement())
        { errorKey = "MathTankInvalidGeometry"; return false; }
        double full = unitModel.GeometricFullVolume();
        // The volume must fit in an int, because the table stores liters as int.
        if (!double.IsFinite(full) || full <= 0 || full > int.MaxValue)
        { errorKey = "MathTankInvalidGeometry"; return false; }
        model = new Tank3dVolumeModel(input, length, width, height, horizontalRadius,
            capStraight, neckRadius, corners, fillets, sx, sy, sensorY, full);
        errorKey = string.Empty;
        return true;
    }

    public static MathTankCalibrationResult Calculate(MathTankCalibrationInput input)
    {
        // Requires at least two rows and no more rows than there are sensor codes.
        if (input.RowCount < 2 || input.RowCount > input.SensorMeasurementRange)
            return MathTankCalibrationResult.Failed("MathTankTooManyRowsForRange");
        if (!TryCreateModel(input, out var model, out string error))
            return MathTankCalibrationResult.Failed(error);
        // Each index is a sensor code. Slot 0 is never sampled and stays 0.
        var volumes = new double[input.SensorMeasurementRange + 1];
        for (int code = 1; code < volumes.Length; code++)
        {
            double volume = model!.VolumeAtSensorCode(code);
            if (!double.IsFinite(volume) || volume < 0 || volume > int.MaxValue)
                return MathTankCalibrationResult.Failed("MathTankInvalidGeometry");
            volumes[code] = volume;
        }

        // The loop below rejects the sampled codes unless they strictly increase and their rounded
        // liters never decrease.
        int[] selectedCodes = Tank3dTableSampling.SelectCodes(volumes, input.RowCount);
        var rows = new List<TdTankTableRow>();
        // Starting lastLevel at 0 rules out code 0 in the table, and starting lastVolume at −1
        // lets the first row hold 0 liters.
        int lastLevel = 0;
        int lastVolume = -1;
        for (int index = 0; index < input.RowCount; index++)
        {
            int code = selectedCodes[index];
            // Rounds half away from zero, so 12.5 becomes 13. Neighbouring rows may end up with
            // equal liters.
            int liters = (int)Math.Round(volumes[code], MidpointRounding.AwayFromZero);
            if (code <= lastLevel || liters < lastVolume)
                return MathTankCalibrationResult.Failed("MathTankInvalidGeneratedTable");
            rows.Add(new TdTankTableRow
            {
                Index = index + 1,
                Level = code.ToString(CultureInfo.InvariantCulture),
                Liters = liters.ToString(CultureInfo.InvariantCulture)
            });
            lastLevel = code;
            lastVolume = liters;
        }
        return MathTankCalibrationResult.Success(rows);
    }

    /// <summary>
    /// c holds the top corners at 0–3 and the bottom corners at 4–7, each as front-left,
    /// front-right, rear-left, rear-right. Pairs on the same side must fit the span they share.
    /// Example: with width 100, front-left 60 plus front-right 50 gives 110 and fails.
    /// </summary>
    static bool ValidCorners(double[] c, double length, double width)
    {
        for (int end = 0; end <= 4; end += 4)
        {
            if (c[end] + c[end + 1] > width || c[end + 2] + c[end + 3] > width ||
                c[end] + c[end + 2] > length || c[end + 1] + c[end + 3] > length)
                return false;
        }
        return true;
    }

    /// <summary>
    /// IsFinite rejects NaN and infinities; an empty list counts as valid.
    /// </summary>
    static bool Positive(params double[] values) =>
        values.All(v => double.IsFinite(v) && v > 0);

    static bool NonNegative(params double[] values) =>
        values.All(v => double.IsFinite(v) && v >= 0);
}

/// Shared profile dimensions for rectangular, elliptical and torispherical cuts.
static class Tank3dCrossSection
{
    /// <summary>
    /// Because "or" belongs to the pattern, this is true only when separate is set and the shape is
    /// elliptical or torispherical.
    /// </summary>
    internal static bool IsElliptical(TankShape shape, bool separate) =>
        separate && shape is TankShape.EllipticalCylinder or TankShape.TorisphericalCylinder;

    /// <summary>
    /// A barrel takes its width from the diameter and its height from HeightCm. Elliptical or
    /// torispherical tanks without separate sizes use the diameter both ways, which makes their
    /// profile circular.
    /// </summary>
    internal static double Width(TankShape shape, bool separate, double width, double diameter) =>
        shape == TankShape.Rectangular || IsElliptical(shape, separate) ? width : diameter;

    internal static double Height(TankShape shape, bool separate, double height, double diameter) =>
        shape == TankShape.Rectangular || shape == TankShape.Barrel || IsElliptical(shape, separate)
            ? height : diameter;

    /// <summary>
    /// Gives the ellipse's half-height at horizontal offset z as b·√(1 − z²/a²), clamped to 0
    /// beyond a. Example: a 50, b 40 and z 30 give 32.
    /// </summary>
    internal static double Chord(double horizontalRadius, double verticalRadius, double z) =>
        horizontalRadius <= 0 || verticalRadius <= 0 ? 0 :
            verticalRadius * Math.Sqrt(Math.Max(0, 1 - z * z / (horizontalRadius * horizontalRadius)));

    internal static double Width(MathTankCalibrationInput input) => Width(
        input.Shape, input.UseSeparateWidthAndHeight, input.WidthCm, input.OuterDiameterCm);

    internal static double Height(MathTankCalibrationInput input) => Height(
        input.Shape, input.UseSeparateWidthAndHeight, input.HeightCm, input.OuterDiameterCm);

    /// <summary>
    /// These overloads let the preview scene use the same profile rules as the calculation.
    /// </summary>
    internal static double Width(Tank3dPreviewState scene) => Width(
        scene.Shape, scene.UseSeparateWidthAndHeight, scene.WidthCm, scene.OuterDiameterCm);

    internal static double Height(Tank3dPreviewState scene) => Height(
        scene.Shape, scene.UseSeparateWidthAndHeight, scene.HeightCm, scene.OuterDiameterCm);
}

static class Tank3dCutaway
{
    public static bool ShouldRender(Tank3dCutawayFaceKind kind,
        double normalX, double normalZ, double yawDegrees)
    {
        // End caps and unclassified faces are drawn at every yaw.
        if (kind is Tank3dCutawayFaceKind.Other or Tank3dCutawayFaceKind.EndCap) return true;
        double yaw = yawDegrees * Math.PI / 180;
        double sin = Math.Sin(yaw), cos = Math.Cos(yaw);
        // A rectangular wall is judged only by the dominant axis of its normal and the sign of sin
        // or cos, so it flips visibility only when that sign changes. Example: at yaw 90 a wall
        // with normal +x is hidden and one with normal −x is drawn.
        if (kind == Tank3dCutawayFaceKind.RectangularWall)
        {
            return Math.Abs(normalX) >= Math.Abs(normalZ)
                ? normalX * (sin >= 0 ? 1 : -1) <= 0
                : normalZ * (cos >= 0 ? 1 : -1) <= 0;
        }
        // Any other face is hidden when its normal has a positive dot product with (sin yaw, cos
        // yaw).
        return normalX * sin + normalZ * cos <= 0;
    }

}
