/*
 * Turns tank dimensions and sensor settings into a calibration table that maps sensor levels to
 * liters. Calculate checks the sensor range and row count, asks TryCreateVolumeProfile for a
 * function from fill height in cm to liters, and then GenerateRows samples that function at evenly
 * spaced sensor levels. Lengths are given in centimetres and converted to metres, walls are
 * subtracted on both sides to get inner sizes, and cubic metres are multiplied by 1000 for liters.
 * When a total volume is given, every volume is scaled so the full tank matches it. Failures come
 * back as error keys rather than exceptions.
 */
using System.Linq;

namespace ValraDor.Modules;

public sealed record MathTankCalibrationResult(bool IsSuccess, IReadOnlyList<TdTankTableRow> Rows, string ErrorKey)
{
    /// <summary>
    /// A failed result carries an empty row list, so callers can read Rows without a null check.
    /// </summary>
    public static MathTankCalibrationResult Failed(string errorKey) => new(false, Array.Empty<TdTankTableRow>(), errorKey);
    public static MathTankCalibrationResult Success(IReadOnlyList<TdTankTableRow> rows) => new(true, rows, string.Empty);
}

public static class MathTankCalibrationCalculator
{
    private const double CompoundHeightMeters = 0.01;

    public static MathTankCalibrationResult Calculate(MathTankCalibrationInput input)
    {
        // At least two rows are needed because GenerateRows spaces rows by dividing by RowCount -
        // 1.
        if (input.SensorMeasurementRange is not (1023 or 4095) || input.RowCount < 2)
            return MathTankCalibrationResult.Failed("MathTankInvalidValue");

        if (!TryCreateVolumeProfile(input, out var profile, out var error))
            return MathTankCalibrationResult.Failed(error);

        // The usable sensor length is the sensor length minus the top wall and the head allowance.
        var sensorLength = UsableSensorLength(input);
        var bottom = ToMeters(input.DistanceToBottomCm);
        if (sensorLength <= 0)
            return MathTankCalibrationResult.Failed("MathTankInvalidGeometry");

        var innerHeight = ToMeters(profile.InnerHeightCm);
        // The profile height includes any sensor neck, so the bottom offset is compared with the
        // tallest point of the inner space.
        if (bottom >= innerHeight)
            return MathTankCalibrationResult.Failed("MathTankInvalidGeometry");

        // GenerateRows works in metres but the profile takes centimetres, so the height is
        // tilt-corrected first and then multiplied by 100.
        return GenerateRows(input, innerHeight, bottom, sensorLength,
            partialHeight => profile.VolumeAtHeightCm(ApplyInclinationHeight(input, partialHeight) * 100));
    }

    public static bool TryCreateVolumeProfile(MathTankCalibrationInput input, out MathTankVolumeProfile? profile, out string errorKey)
    {
        profile = null;
        // Bad or out-of-range parameters report MathTankInvalidValue; shapes that do not fit
        // together switch this to MathTankInvalidGeometry before returning.
        errorKey = "MathTankInvalidValue";
        // Null counts as invalid in Positive and NonNegative. Tilt is limited to 0–45 degrees and
        // bearing to 0–360. A total volume, when given, must be finite and above zero.
        if (input.SensorMeasurementRange is not (1023 or 4095) ||
            !Positive(input.LengthCm, input.SensorLengthCm) ||
            !NonNegative(input.DistanceToBottomCm, input.WallThicknessCm, input.SensorTopWallThicknessCm, input.SensorHeadAllowanceCm, input.RectangularCornerRadiusCm, input.TorisphericalEndDepthCm,
                input.TopFrontLeftCornerRadiusCm, input.TopFrontRightCornerRadiusCm, input.TopRearLeftCornerRadiusCm, input.TopRearRightCornerRadiusCm,
                input.BottomFrontLeftCornerRadiusCm, input.BottomFrontRightCornerRadiusCm, input.BottomRearLeftCornerRadiusCm, input.BottomRearRightCornerRadiusCm,
                input.SensorNeckOuterDiameterCm, input.SensorNeckHeightCm, input.InclinationAngleDegrees, input.InclinationBearingDegrees) ||
            input.InclinationAngleDegrees > 45 || input.InclinationBearingDegrees > 360 ||
            input.TotalVolumeLiters is { } totalLiters && (!double.IsFinite(totalLiters) || totalLiters <= 0))
        {
            return false;
        }

        var wall = ToMeters(input.WallThicknessCm);
        var length = ToMeters(input.LengthCm);
        if (input.Shape == TankShape.Rectangular)
        {
            if (!Positive(input.WidthCm, input.HeightCm))
                return false;

            // Inner size is outer size minus a wall on each side. For example, 100 cm with a 0.5
            // cm wall gives 0.99 m.
            var rectLength = length - 2 * wall;
            var rectWidth = ToMeters(input.WidthCm) - 2 * wall;
            var rectHeight = ToMeters(input.HeightCm) - 2 * wall;
            if (!ValidTankGeometry(rectLength, rectWidth, rectHeight, ToMeters(input.DistanceToBottomCm), UsableSensorLength(input)))
            {
                errorKey = "MathTankInvalidGeometry";
                return false;
            }

            // Corner radii are checked against the outer footprint first. Then each radius is
            // reduced by the wall, with a floor of 0, and checked again against the inner
            // footprint.
            var cornerRadii = CornerRadii(input);
            if (!ValidCornerRadii(cornerRadii, length, ToMeters(input.WidthCm)))
            {
                errorKey = "MathTankInvalidGeometry";
                return false;
            }

            var innerCorners = cornerRadii.Select(a => Math.Max(0, a - wall)).ToArray();
            if (!ValidCornerRadii(innerCorners, rectLength, rectWidth))
            {
                errorKey = "MathTankInvalidGeometry";
                return false;
            }

            // Passing rectHeight as both the filled height and the full height integrates the
            // whole body up to the roof.
            var roofVolume = IntegrateRoundedRectangleVolume(rectLength, rectWidth, rectHeight, rectHeight, innerCorners);
            var neckVolume = TryGetNeckVolume(input, rectLength, rectWidth, rectHeight, out var neckTop, out var neckValid);
            if (!neckValid)
            {
                errorKey = "MathTankInvalidGeometry";
                return false;
            }

            roofVolume += neckVolume;
            // The scale is based on the body plus the neck, so the reported full volume equals
            // TotalVolumeLiters when that value is set.
            var scale = VolumeScale(input.TotalVolumeLiters, roofVolume);
            profile = new MathTankVolumeProfile(Math.Max(rectHeight, neckTop) * 100,
                roofVolume * 1000 * scale,
                heightCm =>
                {
                    // Heights above the roof fill only the neck, because the body term is capped
                    // at rectHeight.
                    var height = Math.Clamp(heightCm / 100, 0, Math.Max(rectHeight, neckTop));
                    var tank = IntegrateRoundedRectangleVolume(rectLength, rectWidth, Math.Min(height, rectHeight), rectHeight, innerCorners);
                    var neck = neckVolume <= 0 ? 0 : NeckVolumeAtHeight(input, height, rectHeight);
                    return (tank + neck) * 1000 * scale;
                });
            return true;
        }

        // Any shape other than the two cylinder kinds reports MathTankInvalidValue.
        if (input.Shape is not (TankShape.Cylinder or TankShape.TorisphericalCylinder) || !Positive(input.OuterDiameterCm))
            return false;

        var diameter = ToMeters(input.OuterDiameterCm);
        var cylinderLength = length - 2 * wall;
        // The cylinder lies on its side, so its inner height is the inner diameter and its length
        // runs along the axis.
        var cylinderHeight = diameter - 2 * wall;
        var cylinderRadius = diameter / 2 - wall;
        if (!ValidTankGeometry(cylinderLength, cylinderRadius, cylinderHeight, ToMeters(input.DistanceToBottomCm), UsableSensorLength(input)) || ToMeters(input.DistanceToBottomCm) > 2 * cylinderRadius)
        {
            errorKey = "MathTankInvalidGeometry";
            return false;
        }

        var torispherical = input.Shape == TankShape.TorisphericalCylinder;
        var cylinderVolume = Math.PI * cylinderRadius * cylinderRadius * cylinderLength;
        // When no end depth is given, it defaults to 12% of the outer length. For example, 300 cm
        // gives 0.36 m.
        var endDepth = input.TorisphericalEndDepthCm > 0 ? ToMeters(input.TorisphericalEndDepthCm) : length * .12;
        var innerHeadDepth = Math.Max(0, endDepth - wall);
        if (torispherical && innerHeadDepth <= 0)
        {
            errorKey = "MathTankInvalidGeometry";
            return false;
        }

        // Filling each end to the full inner diameter gives the volume of a whole end. The result
        // is doubled for the two ends.
        var endVolume = torispherical ? 2 * TorisphericalEndVolume(2 * cylinderRadius, cylinderRadius, innerHeadDepth) : 0;
        var cylinderNeckVolume = TryGetNeckVolume(input, cylinderLength, 2 * cylinderRadius, cylinderHeight, out var cylinderNeckTop, out var cylinderNeckValid);
        if (!cylinderNeckValid)
        {
            errorKey = "MathTankInvalidGeometry";
            return false;
        }

        var cylinderScale = VolumeScale(input.TotalVolumeLiters, cylinderVolume + endVolume + cylinderNeckVolume);
        profile = new MathTankVolumeProfile(Math.Max(cylinderHeight, cylinderNeckTop) * 100,
            (cylinderVolume + endVolume + cylinderNeckVolume) * 1000 * cylinderScale,
            heightCm =>
            {
                // The shell and end terms are clamped to the inner diameter. The neck term
                // receives the unclamped height, so heights above the shell reach into the neck.
                var height = Math.Clamp(heightCm / 100, 0, cylinderHeight);
                var cyl = CylinderSegmentVolume(height, cylinderRadius, cylinderLength);
                var ends = torispherical ? 2 * TorisphericalEndVolume(height, cylinderRadius, innerHeadDepth) : 0;
                var neck = NeckVolumeAtHeight(input, heightCm / 100, cylinderHeight);
                return (cyl + ends + neck) * 1000 * cylinderScale;
            });
        return true;
    }

    /// <summary>
    /// Treats the box as having straight walls, so the volume grows linearly with height.
    /// </summary>
    private static MathTankCalibrationResult CalculateRectangular(
        MathTankCalibrationInput input, double outerLength, double sensorLength, double bottom, double wall)
    {
        if (!Positive(input.WidthCm, input.HeightCm))
            return MathTankCalibrationResult.Failed("MathTankInvalidValue");

        var length = outerLength - 2 * wall;
        var width = ToMeters(input.WidthCm) - 2 * wall;
        var innerHeight = ToMeters(input.HeightCm) - 2 * wall;
        if (!ValidTankGeometry(length, width, innerHeight, bottom, sensorLength))
            return MathTankCalibrationResult.Failed("MathTankInvalidGeometry");

        var physicalVolume = length * width * innerHeight;
        var volumeScale = VolumeScale(input.TotalVolumeLiters, physicalVolume);
        return GenerateRows(input, innerHeight, bottom, sensorLength,
            partialHeight => partialHeight * width * length * 1000 * volumeScale);
    }

    /// <summary>
    /// Builds the volume from a horizontal cylinder segment plus the head volume from
    /// TorisphericalHeadsVolume, and scales both to the optional total.
    /// </summary>
    private static MathTankCalibrationResult CalculateCylinder(
        MathTankCalibrationInput input, double outerLength, double sensorLength, double bottom, double wall, bool torispherical)
    {
        if (!Positive(input.OuterDiameterCm))
            return MathTankCalibrationResult.Failed("MathTankInvalidValue");

        var diameter = ToMeters(input.OuterDiameterCm);
        var length = outerLength - 2 * wall;
        var innerHeight = diameter - 2 * wall;
        var radius = diameter / 2 - wall;
        if (!ValidTankGeometry(length, radius, innerHeight, bottom, sensorLength) || bottom > 2 * radius)
            return MathTankCalibrationResult.Failed("MathTankInvalidGeometry");

        var cylinderVolume = Math.PI * radius * radius * length;
        var headsVolume = torispherical ? TorisphericalHeadsVolume(diameter, 2 * radius, wall, radius) : 0;
        var volumeScale = VolumeScale(input.TotalVolumeLiters, cylinderVolume + headsVolume);
        return GenerateRows(input, innerHeight, bottom, sensorLength,
            partialHeight =>
            {
                var cylinder = CylinderSegmentVolume(partialHeight, radius, length);
                var heads = torispherical ? TorisphericalHeadsVolume(diameter, partialHeight, wall, radius) : 0;
                return (cylinder + heads) * 1000 * volumeScale;
            });
    }

    private static MathTankCalibrationResult GenerateRows(
        MathTankCalibrationInput input, double innerHeight, double bottom, double sensorLength,
        Func<double, double> volumeAtHeight)
    {
        // fullScaleLevel is the sensor count that matches the span from the bottom offset to the
        // inner height. For example, with range 4095, a 0.9 m span and a 1.8 m usable sensor,
        // 2047.5 rounds away from zero to 2048.
        var fullScaleLevel = (int)Math.Round(input.SensorMeasurementRange * (innerHeight - bottom) / sensorLength, MidpointRounding.AwayFromZero);
        var usableLevels = Math.Min(fullScaleLevel, input.SensorMeasurementRange);
        // The result fails if the span covers one level or fewer, or if more rows are requested
        // than there are distinct levels.
        if (fullScaleLevel <= 1 || usableLevels <= 1 || input.RowCount > usableLevels)
            return MathTankCalibrationResult.Failed("MathTankTooManyRowsForRange");

        var rows = new List<TdTankTableRow>();
        var previousLevel = -1;
        var previousLiters = -1;
        for (var i = 0; i < input.RowCount; i++)
        {
            // The first row is always level 1 at the bottom offset. The later rows are spread
            // evenly up to usableLevels. For example, with 5 rows and 2048 levels the rows are 1,
            // 512, 1024, 1536 and 2048.
            var level = i == 0
                ? 1
                : (int)Math.Round(i * usableLevels / (double)(input.RowCount - 1), MidpointRounding.AwayFromZero);
            level = Math.Clamp(level, 1, input.SensorMeasurementRange);
            // A level maps back to height in proportion to fullScaleLevel. For example, level 1024
            // of 2048 sits halfway up the span above the bottom.
            var height = i == 0
                ? bottom
                : level / (double)fullScaleLevel * (innerHeight - bottom) + bottom;
            var liters = volumeAtHeight(height);
            // Liters must be finite, not negative, and small enough to fit in an int before
            // rounding.
            if (!double.IsFinite(liters) || liters < 0 || liters > int.MaxValue)
                return MathTankCalibrationResult.Failed("MathTankInvalidGeometry");
            var litersInt = (int)Math.Round(liters, MidpointRounding.AwayFromZero);
            // Levels must strictly increase and liters must never decrease. Otherwise the table is
            // rejected.
            if (level <= previousLevel || litersInt < previousLiters)
                return MathTankCalibrationResult.Failed("MathTankInvalidGeneratedTable");

            // Row indexes start at 1. Numbers are written with the invariant culture so the text
            // does not depend on locale.
            rows.Add(new TdTankTableRow
            {
                Index = i + 1,
                Level = level.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Liters = litersInt.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
            previousLevel = level;
            previousLiters = litersInt;
        }
        return MathTankCalibrationResult.Success(rows);
    }

    /// <summary>
    /// Returns the area of a circular segment filled to the given depth, times the length. For
    /// example, height = radius gives acos(0) = π/2, which is half the circle.
    /// </summary>
    private static double CylinderSegmentVolume(double height, double radius, double length)
    {
        height = Math.Clamp(height, 0, radius * 2);
        return (radius * radius * Math.Acos((radius - height) / radius) -
               (radius - height) * Math.Sqrt(Math.Max(0, 2 * radius * height - height * height))) * length;
    }

    /// <summary>
    /// Each of the four quarter-round corners removes (1 − π/4)r², so together they remove (4 −
    /// π)r². The radius is limited to half the shorter side.
    /// </summary>
    private static double RoundedRectangleArea(double length, double width, double radius)
    {
        radius = Math.Clamp(radius, 0, Math.Min(length, width) / 2);
        return length * width - (4 - System.Math.PI) * radius * radius;
    }

    /// <summary>
    /// Returns eight radii in metres: top front-left, front-right, rear-left, rear-right, then the
    /// bottom corners in the same order. A corner value of 0 or less falls back to the shared
    /// RectangularCornerRadiusCm.
    /// </summary>
    private static double[] CornerRadii(MathTankCalibrationInput input)
    {
        var legacy = ToMeters(input.RectangularCornerRadiusCm);
        double Pick(double value) => value > 0 ? ToMeters(value) : legacy;
        return [
            Pick(input.TopFrontLeftCornerRadiusCm),
            Pick(input.TopFrontRightCornerRadiusCm),
            Pick(input.TopRearLeftCornerRadiusCm),
            Pick(input.TopRearRightCornerRadiusCm),
            Pick(input.BottomFrontLeftCornerRadiusCm),
            Pick(input.BottomFrontRightCornerRadiusCm),
            Pick(input.BottomRearLeftCornerRadiusCm),
            Pick(input.BottomRearRightCornerRadiusCm)
        ];
    }

    private static bool ValidCornerRadii(double[] corners, double length, double width)
    {
        // The list must hold exactly eight finite radii that are not negative.
        if (corners.Length != 8 || corners.Any(radius => !double.IsFinite(radius) || radius < 0))
            return false;
        // For the top group and then the bottom group, the front pair and the rear pair must fit
        // along the length, and the left pair and the right pair must fit across the width.
        for (var i = 0; i < 8; i += 4)
        {
            var f0 = corners[i]; var f1 = corners[i + 1]; var r0 = corners[i + 2]; var r1 = corners[i + 3];
            if (f0 + f1 > length || r0 + r1 > length || f0 + r0 > width || f1 + r1 > width)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Simpson's rule over 32 slices of the filled height, with each corner radius interpolated
    /// linearly from the floor (t=0) to the roof at fullHeight (t=1). A quarter-round corner removes
    /// (1 - pi/4) r^2 of area.
    /// </summary>
    private static double IntegrateRoundedRectangleVolume(double length, double width, double height, double fullHeight, double[] corners)
    {
        // A zero or negative fill height returns 0 at once.
        if (height <= 0) return 0;
        const int segments = 32;
        var dh = height / segments;
        double sum = 0;
        for (var i = 0; i <= segments; i++)
        {
            // t is measured against the full height, so a partly filled tank follows the same
            // corner taper as a full one.
            var t = i * dh / fullHeight;
            var r0 = corners[4] + (corners[0] - corners[4]) * t;
            var r1 = corners[5] + (corners[1] - corners[5]) * t;
            var r2 = corners[6] + (corners[2] - corners[6]) * t;
            var r3 = corners[7] + (corners[3] - corners[7]) * t;
            var area = length * width - (1 - System.Math.PI / 4) * (r0 * r0 + r1 * r1 + r2 * r2 + r3 * r3);
            // Simpson weights run 1, 4, 2, 4, …, 4, 1. This needs an even slice count.
            sum += (i == 0 || i == segments ? 1 : i % 2 == 0 ? 2 : 4) * area;
        }
        return sum * dh / 3;
    }

    /// <summary>
    /// The neck diameter is its outer diameter minus two walls. Its position is a percentage across
    /// the inner footprint, shifted so 50% is the centre. The neck must fit fully inside the
    /// footprint, or valid is set to false.
    /// </summary>
    private static double TryGetNeckVolume(MathTankCalibrationInput input, double innerLength, double innerWidth, double roofHeight, out double neckTop, out bool valid)
    {
        neckTop = roofHeight;
        valid = true;
        // Without a neck, the volume is zero and neckTop stays at the roof.
        if (!input.HasSensorNeck) return 0;
        var outerNeck = input.SensorNeckOuterDiameterCm - 2 * input.WallThicknessCm;
        if (!Positive(outerNeck, input.SensorNeckHeightCm))
        {
            valid = false;
            return 0;
        }
        var radius = ToMeters(outerNeck) / 2;
        var x = -innerLength / 2 + innerLength * input.SensorPositionXPercent / 100;
        var y = -innerWidth / 2 + innerWidth * input.SensorPositionYPercent / 100;
        if (Math.Abs(x) + radius > innerLength / 2 || Math.Abs(y) + radius > innerWidth / 2)
        {
            valid = false;
            return 0;
        }
        // The neck is a straight cylinder that raises the top of the fillable space by its height.
        neckTop = roofHeight + ToMeters(input.SensorNeckHeightCm);
        return Math.PI * radius * radius * ToMeters(input.SensorNeckHeightCm);
    }

    /// <summary>
    /// Returns the filled part of the neck, from the roof up to the neck height at most.
    /// </summary>
    private static double NeckVolumeAtHeight(MathTankCalibrationInput input, double height, double roofHeight)
    {
        if (!input.HasSensorNeck) return 0;
        var outerNeck = input.SensorNeckOuterDiameterCm - 2 * input.WallThicknessCm;
        if (!Positive(outerNeck, input.SensorNeckHeightCm)) return 0;
        var radius = ToMeters(outerNeck) / 2;
        var partial = Math.Clamp(height - roofHeight, 0, ToMeters(input.SensorNeckHeightCm));
        return Math.PI * radius * radius * partial;
    }

    /// <summary>
    /// Lifts the height by the sensor's offset from the tank centre, measured along the tilt
    /// bearing and multiplied by tan(angle). For example, at 45° with a 0.2 m offset along bearing
    /// 0, the rise is 0.2 m. The result never goes below 0.
    /// </summary>
    private static double ApplyInclinationHeight(MathTankCalibrationInput input, double height)
    {
        if (input.InclinationAngleDegrees <= 0) return height;
        var bearing = input.InclinationBearingDegrees * Math.PI / 180;
        var x = (input.SensorPositionXPercent / 100 - .5) * ToMeters(input.LengthCm);
        var outerWidth = input.Shape == TankShape.Rectangular ? input.WidthCm : input.OuterDiameterCm;
        var y = (input.SensorPositionYPercent / 100 - .5) * ToMeters(outerWidth);
        var rise = Math.Tan(input.InclinationAngleDegrees * Math.PI / 180) * (x * Math.Cos(bearing) + y * Math.Sin(bearing));
        return Math.Max(0, height + rise);
    }

    /// <summary>
    /// Integrates over the end's depth, normalised from 0 to 1, using 128 Simpson slices. Each
    /// slice is a circle of radius·√(1 − h²), filled to the height left above that slice's lowest
    /// point. The sum is scaled by the real depth.
    /// </summary>
    private static double TorisphericalEndVolume(double height, double radius, double depth)
    {
        if (height <= 0 || radius <= 0 || depth <= 0) return 0;
        const int segments = 128;
        var dh = 1.0 / segments;
        double sum = 0;
        for (var i = 0; i <= segments; i++)
        {
            var h = i * dh;
            var crown = radius * Math.Sqrt(Math.Max(0, 1 - h * h));
            var area = CircleSegmentArea(height - (radius - crown), crown);
            sum += (i == 0 || i == segments ? 1 : i % 2 == 0 ? 2 : 4) * area;
        }
        return depth * dh / 3 * sum;
    }

    private static double CircleSegmentArea(double height, double radius)
    {
        // A zero radius returns 0 before the division by radius.
        if (radius <= 0) return 0;
        height = Math.Clamp(height, 0, radius * 2);
        return radius * radius * Math.Acos((radius - height) / radius) -
               (radius - height) * Math.Sqrt(Math.Max(0, 2 * radius * height - height * height));
    }

    private static double TorisphericalHeadsVolume(double diameter, double partialHeight, double wallThickness, double radius)
    {
        var t = wallThickness / diameter;
        var kTop = .30939 + 1.7197 * ((wallThickness - .06 * diameter) / (2 * radius) - .16116 * t + .98997 * t * t);
        // h is the fill fraction of the inner diameter. The factor 3h² − 2h³ is 0 when empty, 0.5
        // at half and 1 when full, and the final ×2 counts both heads.
        var h = Math.Clamp(partialHeight / (2 * radius), 0, 1);
        return Math.Pow(2 * radius, 3) * kTop * (Math.PI / 12) * (3 * h * h - 2 * h * h * h) * 2;
    }

    /// <summary>
    /// The scale is the given liters divided by the computed volume. For example, 1000 L against
    /// 0.8 m³ gives 1.25. Without a total the scale is 1.
    /// </summary>
    private static double VolumeScale(double? actualLiters, double calculatedCubicMeters) =>
        actualLiters is { } value ? value / 1000 / calculatedCubicMeters : 1;

    private static bool ValidTankGeometry(double length, double crossSection, double height, double bottom, double sensorLength) =>
        Positive(length, crossSection, height) && bottom >= 0 && bottom < height && sensorLength > 0;

    private static bool Positive(params double?[] values)
        => values.All(value => value is { } number && double.IsFinite(number) && number > 0);

    private static bool NonNegative(params double?[] values)
        => values.All(value => value is { } number && double.IsFinite(number) && number >= 0);

    private static double ToMeters(double centimetres) => centimetres / 100;

    private static double UsableSensorLength(MathTankCalibrationInput input) =>
        ToMeters(input.SensorLengthCm - input.SensorTopWallThicknessCm - input.SensorHeadAllowanceCm);
}
