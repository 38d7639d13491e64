using System;

namespace ValraDor.Modules;

/// <summary>
/// Describes a soft inconsistency between the saved fuel calibration range and
/// the value measured by the sensor during the last stable reading.
/// </summary>
public sealed record CalibrationRangeHint(bool IsVisible, string TextKey)
{
    /// <summary>
    /// Smallest CNT deviation tolerated beyond a saved range endpoint; the
    /// proportional 5% margin never drops below this value.
    /// </summary>
    public const double MinimumRangeHintDeviation = 1200;

    /// <summary>
    /// A hidden, neutral value.
    /// </summary>
    public static CalibrationRangeHint None { get; } = new(false, string.Empty);

    /// <summary>
    /// Compares the two saved range endpoints with the temperature-compensated
    /// CNT currently reported by the sensor.  The hint is purely advisory:
    /// when the required values are unavailable or the CNT lies inside the
    /// margin around the range, none is returned.
    /// </summary>
    public static CalibrationRangeHint Evaluate(
        uint? sensorType,
        int? temperature,
        uint? cnt,
        uint? empty,
        uint? full)
    {
        // Only the two saved endpoints are needed for the shape checks, so a missing endpoint
        // hides the hint even when sensor data is present.
        if (!empty.HasValue || !full.HasValue)
            return None;

        // An inverted pair and an extremely narrow pair are not useful as a
        // gauge span.
        if (full.Value < empty.Value)
            return new CalibrationRangeHint(true, "FlsCalibrationFullBelowEmpty");
        // The full endpoint must be at least 120% of empty; both sides are widened to ulong so the
        // products cannot overflow uint. Example: empty 1000 needs full of at least 1200.
        if (full.Value * 100ul < empty.Value * 120ul)
            return new CalibrationRangeHint(true, "FlsCalibrationRangeTooSmall");

        // Unknown sensor types have no coefficients, so no numerical inference is made.
        if (!sensorType.HasValue || !temperature.HasValue || !cnt.HasValue ||
            !AutoCalibrationData.TryGetCoefficients(sensorType.Value, out _))
        {
            return None;
        }

        // Each margin is 5% of its own endpoint with a floor of 1200 CNT. Example: empty 10000
        // gives 500, raised to 1200; full 40000 gives 2000.
        double minimumMargin = Math.Max(empty.Value * 0.05d, MinimumRangeHintDeviation);
        double maximumMargin = Math.Max(full.Value * 0.05d, MinimumRangeHintDeviation);
        double compensatedCnt = AutoCalibrationData.CompensateCurrentCnt(
            sensorType.Value, temperature.Value, cnt.Value);

        // The comparison is done in double, so an empty endpoint smaller than its margin yields a
        // negative lower bound instead of a uint underflow.
        if (compensatedCnt < empty.Value - minimumMargin || compensatedCnt > full.Value + maximumMargin)
            return new CalibrationRangeHint(true, "FlsCalibrationRangeHint");

        return None;
    }
}
