/*
 * Chooses which indices of a volumes array become table rows, so that straight lines through the
 * chosen rows follow the volume curve closely. SelectCodes builds three sorted candidate sets,
 * each starting at index 1 and ending at the last index, so index 0 is never chosen. The first set
 * is evenly spaced. The second is greedy and repeatedly adds the point farthest from the current
 * segments. The third is greedy over indices whose volumes round to distinct whole numbers.
 * Better, which relies on Error, decides which set is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraDor.Modules;

internal static class Tank3dTableSampling
{
    internal static int[] SelectCodes(double[] volumes, int rowCount)
    {
        var maximum = volumes.Length - 1;
        // When the requested rows equal the usable indices, every index from 1 to the last is
        // returned.
        if (rowCount == maximum)
        {
            return Enumerable.Range(1, maximum).ToArray();
        }

        // Even spacing maps the first and last row to 1 and maximum. With 11 volumes and rowCount
        // 4, index*9/3 gives 0, 3, 6 and 9, which produces codes 1, 4, 7 and 10.
        var uniform = Enumerable.Range(0, rowCount)
            .Select(index => 1 + (int)Math.Round(index * (maximum - 1d) / (rowCount - 1), MidpointRounding.AwayFromZero))
            .ToArray();
        var selected = new List<int>(2) { 1, maximum };
        while (selected.Count < rowCount)
        {
            var worst = -1d;
            var insertAt = 0;
            for (var index = 1; index < selected.Count; index++)
            {
                var previous = selected[index - 1];
                var next = selected[index];
                var slope = (volumes[next] - volumes[previous]) / (next - previous);
                for (var point = previous + 1; point < next; point++)
                {
                    var deviation = Math.Abs(volumes[point] - (volumes[previous] + slope * (point - previous)));
                    // The 1e-10 margin means that on a tie the earlier point keeps the slot.
                    if (deviation > worst + 1e-10)
                    {
                        worst = deviation;
                        insertAt = point;
                    }
                }
            }

            // Once every remaining deviation is at most 0.02, the code stops chasing error and
            // halves the widest gap instead. The gap 1..10 gives (1+10)/2 = 5, and the strict >
            // keeps the first of equally wide gaps.
            if (worst <= 0.02)
            {
                var widest = 0;
                for (var index = 1; index < selected.Count; index++)
                {
                    if (selected[index] - selected[index - 1] > widest)
                    {
                        widest = selected[index] - selected[index - 1];
                        insertAt = (selected[index] + selected[index - 1]) / 2;
                    }
                }
            }

            selected.Add(insertAt);
            selected.Sort();
        }

        var selectedCodes = selected.ToArray();
        // A replacement needs a strict win in Better, so on a tie the even spacing stays, and then
        // the earlier choice stays over the aligned set.
        var codes = Better(volumes, selectedCodes, uniform) ? selectedCodes : uniform;
        var aligned = IntegerAlignedCodes(volumes, rowCount);
        if (Better(volumes, aligned, codes))
        {
            codes = aligned;
        }

        return codes;
    }

    /// <summary>
    /// Candidates are interior indices whose whole-number volume lies strictly between the rounded
    /// first and last volumes. For each whole number, only the index closest to it is kept. For
    /// example, 3.9 and 4.2 both round to 4, and 3.9 wins because it is 0.1 away.
    /// </summary>
    private static int[] IntegerAlignedCodes(double[] volumes, int rowCount)
    {
        var last = volumes.Length - 1;
        var firstVolume = Math.Round(volumes[1], MidpointRounding.AwayFromZero);
        var lastVolume = Math.Round(volumes[last], MidpointRounding.AwayFromZero);
        var targetCodes = new Dictionary<double, int>();
        for (var index = 2; index < last; index++)
        {
            var target = Math.Round(volumes[index], MidpointRounding.AwayFromZero);
            if (target <= firstVolume || target >= lastVolume)
            {
                continue;
            }

            if (!targetCodes.TryGetValue(target, out var existing)
                || Math.Abs(volumes[index] - target) < Math.Abs(volumes[existing] - target) - 1e-10)
            {
                targetCodes[target] = index;
            }
        }

        var candidate = new bool[volumes.Length];
        foreach (var code in targetCodes.Values)
        {
            candidate[code] = true;
        }

        var selected = new List<int>(2) { 1, last };
        while (selected.Count < rowCount)
        {
            var insertAt = 0;
            var worst = -1d;
            for (var index = 1; index < selected.Count; index++)
            {
                var previous = selected[index - 1];
                var next = selected[index];
                var start = volumes[previous];
                var slope = (volumes[next] - start) / (next - previous);
                for (var code = previous + 1; code < next; code++)
                {
                    if (!candidate[code])
                    {
                        continue;
                    }

                    var deviation = Math.Abs(volumes[code] - start - slope * (code - previous));
                    if (deviation > worst + 1e-10)
                    {
                        worst = deviation;
                        insertAt = code;
                    }
                }
            }

            // Flat recorded spans can have no selectable table level. In that
            // case choose a deterministic midpoint from the widest source span.
            if (worst <= 0.02)
            {
                // BalancedCode returns 0 when no gap holds a candidate. In that case any index in
                // the widest gap is used.
                insertAt = BalancedCode(selected, candidate);
            }

            if (insertAt == 0)
            {
                insertAt = BalancedCode(selected, null);
            }

            selected.Add(insertAt);
            selected.Sort();
        }

        return selected.ToArray();
    }

    /// <summary>
    /// Scans the gaps left to right and keeps the widest one that has an allowed interior index,
    /// preferring the index nearest its centre. Equally wide later gaps are skipped. The result is
    /// 0 if no gap qualifies.
    /// </summary>
    private static int BalancedCode(List<int> selected, bool[]? available)
    {
        var bestCode = 0;
        var widestGap = 0;
        for (var index = 1; index < selected.Count; index++)
        {
            var previous = selected[index - 1];
            var next = selected[index];
            var gap = next - previous;
            if (gap <= widestGap)
            {
                continue;
            }

            var middle = 0;
            var distance = int.MaxValue;
            for (var code = previous + 1; code < next; code++)
            {
                if (available != null && !available[code])
                {
                    continue;
                }

                // This is twice the distance from the centre, which keeps the arithmetic in
                // integers. For the gap 1..10, codes 5 and 6 both score 1, and the strict < keeps
                // 5.
                var candidate = Math.Abs(2 * code - previous - next);
                if (candidate < distance)
                {
                    middle = code;
                    distance = candidate;
                }
            }

            if (middle != 0)
            {
                bestCode = middle;
                widestGap = gap;
            }
        }

        return bestCode;
    }

    /// <summary>
    /// The candidate must not worsen the one-decimal error. It must then lower the maximum error,
    /// or match the maximum and lower the squared-error total returned as RMS.
    /// </summary>
    private static bool Better(double[] volumes, int[] candidate, int[] current)
    {
        var (candidateMaximum, candidateRMS, candidateTarget) = Error(volumes, candidate);
        var (currentMaximum, currentRMS, currentTarget) = Error(volumes, current);
        return candidateTarget <= currentTarget + 1e-10
               && (candidateMaximum < currentMaximum - 1e-10
                   || (Math.Abs(candidateMaximum - currentMaximum) <= 1e-10
                       && candidateRMS < currentRMS - 1e-10));
    }

    /// <summary>
    /// Rebuilds every index by interpolating between endpoint volumes rounded to whole numbers. For
    /// example, 0.4 at code 1 and 10.6 at code 5 become 0 and 11, with a slope of 2.75 per index.
    /// </summary>
    private static (double Maximum, double RMS, double TargetMaximum) Error(double[] volumes, int[] codes)
    {
        var maximum = 0d;
        var total = 0d;
        var targetMaximum = 0d;
        for (var span = 1; span < codes.Length; span++)
        {
            var start = codes[span - 1];
            var end = codes[span];
            var startVolume = Math.Round(volumes[start], MidpointRounding.AwayFromZero);
            var slope = (Math.Round(volumes[end], MidpointRounding.AwayFromZero) - startVolume) / (end - start);
            for (var code = start; code <= end; code++)
            {
                var reconstructed = startVolume + (code - start) * slope;
                var difference = reconstructed - volumes[code];
                maximum = Math.Max(maximum, Math.Abs(difference));
                // Shared span endpoints enter the squared total once, in the span they start. The
                // final endpoint is added in the last span.
                if (code < end || span == codes.Length - 1)
                {
                    total += difference * difference;
                }

                // This applies the same one-decimal rounding that TdTankTable.TryConvertLevel
                // applies to its result.
                targetMaximum = Math.Max(targetMaximum,
                    Math.Abs(Math.Round(reconstructed, 1, MidpointRounding.AwayFromZero) - volumes[code]));
            }
        }

        return (maximum, total, targetMaximum);
    }
}
