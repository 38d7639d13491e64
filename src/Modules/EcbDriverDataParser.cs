/*
 * Turns ECB BLE messages into vehicle data: ParseConfiguration counts axle-type fields,
 * ParseWeights collects indexed weight fields, and ImagePath builds an image URI from a truck and
 * a trailer configuration. Each parser returns an empty result for a null message instead of
 * throwing. All numbers are read with the invariant culture.
 */
using System.Globalization;

namespace ValraDor.Modules {
    public static class EcbDriverDataParser {
        public static bool IsEcbDevice(BleDeviceInfo device) {
            return device.Name.StartsWith("ECB_", StringComparison.OrdinalIgnoreCase);
        }

        public static EcbVehicleConfiguration ParseConfiguration(BleGaMessage? message) {
            if (message == null) {
                return new EcbVehicleConfiguration(string.Empty, 0, 0);
            }

            string label = message.GetString("NM") ?? string.Empty;
            int truckAxles = 0;
            int trailerAxles = 0;

            foreach ((string key, BleGaField field) in message.Fields) {
                // Only keys made of AT plus an integer whose value is a nonzero integer count as
                // axles, so AT3=0 or ATX=4 is skipped.
                if (!key.StartsWith("AT", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(key.AsSpan(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
                    !int.TryParse(field.RawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawValue) ||
                    rawValue == 0) {
                    continue;
                }

                // Values 4 and 5 count as truck axles, and any other nonzero value, including
                // negatives, counts as a trailer axle.
                if (rawValue is 4 or 5) {
                    truckAxles++;
                }
                else {
                    trailerAxles++;
                }
            }

            return new EcbVehicleConfiguration(label, truckAxles, trailerAxles);
        }

        public static IReadOnlyList<double> ParseWeights(BleGaMessage? message, int maxAxles) {
            if (message == null || maxAxles <= 0) {
                return Array.Empty<double>();
            }

            // Weights are ordered by their numeric suffix rather than by field order, so W10 comes
            // after W2, and unparsable values are dropped before Take, so they never use up an
            // axle slot.
            return message.Fields
                .Where(pair => pair.Key.StartsWith("W", StringComparison.OrdinalIgnoreCase))
                .Where(pair => int.TryParse(pair.Key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                .Select(pair => new { Index = int.Parse(pair.Key.AsSpan(1), CultureInfo.InvariantCulture), pair.Value.RawValue })
                .Where(pair => double.TryParse(pair.RawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .OrderBy(pair => pair.Index)
                .Take(maxAxles)
                .Select(pair => double.Parse(pair.RawValue, CultureInfo.InvariantCulture))
                .ToArray();
        }

        public static string? ImagePath(EcbVehicleConfiguration truck, EcbVehicleConfiguration trailer) {
            // Returns null unless a truck with axles is paired with a trailer with axles.
            if (!truck.IsTruck || truck.TotalAxles == 0) {
                return null;
            }

            if (trailer.IsTrailer && trailer.TotalAxles > 0) {
                string trailerKind = trailer.Kind == 'H' ? "bg_ts" : "bg_tt";
                return $"avares://ValraDor/Res/Images/Ecb/{trailerKind}_{truck.FrontAxles}f_{truck.RearAxles}t_{trailer.RearAxles}s.png";
            }

            return null;
        }
    }
}
