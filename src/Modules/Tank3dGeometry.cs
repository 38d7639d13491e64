using System;
using System.Globalization;
using System.Linq;

namespace ValraDor.Modules
{
    /// <summary>One edge profile: first and second setback, cm. Zero means square.</summary>
    public readonly record struct Tank3dFillet(double First, double Second, bool IsChamfer = false)
    {
        /// <summary>Larger of the two setbacks, cm.</summary>
        public double Maximum => Math.Max(First, Second);
        /// <summary>True when both setbacks are finite, non-negative and either both zero or both non-zero.</summary>
        public bool IsValid => double.IsFinite(First) && double.IsFinite(Second) && First >= 0 && Second >= 0 && First == 0 == (Second == 0);
        /// <summary>Returns copy scaled by one model-space tool factor.</summary>
        public Tank3dFillet Scale(double scale) => new Tank3dFillet(First * scale, Second * scale, IsChamfer);
        /// <summary>Returns copy shrunk by a wall thickness.</summary>
        public Tank3dFillet Inset(double wall) => new Tank3dFillet(Math.Max(0, First - wall), Math.Max(0, Second - wall), IsChamfer);
        /// <summary>Setback of the profile at a distance along the second side, cm.</summary>
        public double Cut(double distance)
        {
            // A square edge, or a distance at or past the second setback, cuts nothing. Negative
            // distances are clamped to 0 below, so they give the full first setback.
            if (First <= 0 || Second <= 0 || distance >= Second) return 0;
            // A chamfer falls off linearly. With First 2 and Second 4, distance 2 gives 1.
            if (IsChamfer) return First * (1 - Math.Max(0, distance) / Second);
            // Quarter-ellipse profile. With First 2 and Second 4, distance 0 gives the full 2,
            // distance 2 gives 2 × (1 − √0.75) ≈ 0.27, and distance 4 gives 0.
            return First * (1 - Math.Sqrt(Math.Max(0, 1 - Math.Pow(1 - Math.Max(0, distance) / Second, 2))));
        }
        /// <summary>
        /// Exchanges the two setbacks so the same profile can be measured along the other side.
        /// </summary>
        public Tank3dFillet Swapped => new Tank3dFillet(Second, First, IsChamfer);

        /// <summary>Largest setback that still leaves a margin inside the smallest box dimension.</summary>
        public static double MaximumSafeSetback(double length, double width, double height)
            => Math.Max(0, Math.Min(length, Math.Min(width, height)) / 2 - 0.01);

        /// <summary>Parses one value or a backslash-separated pair of values.</summary>
        public static bool TryParse(string text, out Tank3dFillet fillet)
        {
            fillet = default;
            var parts = (text ?? "").Split('\\');
            // Split always returns at least one part, so this rejects more than one backslash and
            // an unparsable first value.
            if (parts.Length is < 1 or > 2 || !Number(parts[0], out var first)) return false;
            // A single value gives a symmetric profile.
            var second = first;
            if (parts.Length == 2 && !Number(parts[1], out second)) return false;
            // Parsed profiles are always rounded, never chamfered.
            fillet = new Tank3dFillet(first, second);
            return fillet.IsValid;
        }
        /// <summary>Reads a number in the current culture, falling back to the invariant culture.</summary>
        private static bool Number(string text, out double value)
        {
            // Current culture is tried first, so a local decimal comma is read as such, and the
            // invariant culture accepts a dot.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Explicit edge profiles, or ones built from the per-edge radii: top, bottom, then vertical edges.</summary>
        public static Tank3dFillet[] Resolve(MathTankCalibrationInput input)
        {
            // Explicit profiles replace all the radii. Otherwise each radius becomes a symmetric
            // rounded profile in this fixed order of twelve edges.
            var edges = input.EdgeFilletsCm
                ?? new[] { input.TopFrontEdgeRadiusCm, input.TopRearEdgeRadiusCm, input.TopLeftEdgeRadiusCm,
                    input.TopRightEdgeRadiusCm, input.BottomFrontEdgeRadiusCm, input.BottomRearEdgeRadiusCm,
                    input.BottomLeftEdgeRadiusCm, input.BottomRightEdgeRadiusCm,
                    input.FrontLeftVerticalEdgeRadiusCm, input.FrontRightVerticalEdgeRadiusCm,
                    input.RearLeftVerticalEdgeRadiusCm, input.RearRightVerticalEdgeRadiusCm }
                    .Select(radius => new Tank3dFillet(radius, radius)).ToArray();
            return edges;
        }
    }

    internal static class Tank3dNeckGeometry
    {
        /// <summary>Smallest straight height that keeps a neck of the given radius clear of the rounded cross-section.</summary>
        internal static double MinimumHeight(double radius, double sensorZ, double neckRadius, double? verticalRadius = null)
        {
            // The edge of the neck nearest the centre line, clamped to 0 when the neck spans the
            // centre.
            var departure = Math.Max(0, Math.Abs(sensorZ) - neckRadius);
            // Both chords use the same radii, so the result is the rise between the neck's inner
            // edge and the sensor centre.
            return Tank3dCrossSection.Chord(radius, verticalRadius ?? radius, departure) - Tank3dCrossSection.Chord(radius, verticalRadius ?? radius, sensorZ);
        }

        /// <summary>True when the given height reaches the minimum neck height.</summary>
        internal static bool ClearsRoof(double radius, double sensorZ, double neckRadius, double height, double? verticalRadius = null)
            => height + 1e-7 >= MinimumHeight(radius, sensorZ, neckRadius, verticalRadius);
    }
}
