/*
 * Describes one serial port for a picker by pairing the system port name with a descriptive name.
 * The descriptive name supplies the display text, substring-based device hints and brushes that
 * highlight matching ports. GetAvailablePorts takes the system's port names and hands them to
 * FromPorts. FromPorts drops blank and duplicate names and sorts the rest. On Windows it also
 * looks up descriptive names in the device registry; on other systems each port keeps its bare
 * name.
 */
using Avalonia.Media;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Versioning;

namespace ValraDor.Modules
{
    public sealed class ComPortOption
    {
        /// <summary>
        /// Case-insensitive substrings matched against FullName to flag a port as one of the two
        /// recognized devices.
        /// </summary>
        private const string C200M2NamePattern = "USB-SERIAL CH34";
        private const string C200MNamePattern = "STMicroelectronics Virtual COM Port";

        private static readonly IBrush NormalBackgroundBrush = Brushes.Transparent;
        /// <summary>
        /// Brushes are static and shared by every option.
        /// </summary>
        private static readonly IBrush RecommendedBackgroundBrush = new SolidColorBrush(Color.FromArgb(0x0A, 0x07, 0xA7, 0x64));
        private static readonly IBrush NormalTextBrush = new SolidColorBrush(Color.FromRgb(10, 10, 10));
        private static readonly IBrush RecommendedTextBrush = new SolidColorBrush(Color.FromRgb(10, 10, 10));
        private static readonly IBrush RecommendedAccentBrush = new SolidColorBrush(Color.FromRgb(7, 132, 78));
        private static readonly IBrush MutedBrush = new SolidColorBrush(Color.FromRgb(138, 138, 150));

        public ComPortOption(string portName, string fullName)
        {
            PortName = portName;
            // A blank descriptive name falls back to the port name, so FullName is never empty for
            // a non-empty port.
            FullName = string.IsNullOrWhiteSpace(fullName) ? portName : fullName;
        }

        public string PortName { get; }

        public string FullName { get; }

        public string DisplayName
        {
            get
            {
                // Removes every "(PORT)" token, ignoring case, then appends it once at the end.
                // "USB-SERIAL CH340 (COM3)" stays the same, while a FullName of just "COM3" or
                // "(COM3)" gives "COM3".
                string portToken = "(" + PortName + ")";
                string cleaned = FullName.Trim();

                while (true)
                {
                    int portIndex = cleaned.IndexOf(portToken, StringComparison.OrdinalIgnoreCase);
                    if (portIndex < 0)
                        break;

                    cleaned = cleaned.Remove(portIndex, portToken.Length).Trim();
                }

                return string.IsNullOrWhiteSpace(cleaned)
                    || string.Equals(cleaned, PortName, StringComparison.OrdinalIgnoreCase)
                    ? PortName
                    : cleaned + " " + portToken;
            }
        }

        public bool IsC200M2 => FullName.Contains(C200M2NamePattern, StringComparison.OrdinalIgnoreCase);

        public bool IsC200M => FullName.Contains(C200MNamePattern, StringComparison.OrdinalIgnoreCase);

        public bool IsRecommended => IsC200M2 || IsC200M;

        /// <summary>
        /// Shows the hint for exactly the ports marked as recommended.
        /// </summary>
        public bool HasDeviceHint => IsRecommended;

        /// <summary>
        /// The first pattern is checked first, so a name matching both patterns is hinted as
        /// C-200M2.
        /// </summary>
        public string DeviceHint => IsC200M2 ? "C-200M2" : IsC200M ? "C-200M" : string.Empty;

        public IBrush HighlightBackground => IsRecommended ? RecommendedBackgroundBrush : NormalBackgroundBrush;

        public IBrush PrimaryTextBrush => IsRecommended ? RecommendedTextBrush : NormalTextBrush;

        public IBrush SecondaryTextBrush => IsRecommended ? RecommendedTextBrush : MutedBrush;

        public IBrush DeviceHintBrush => IsRecommended ? RecommendedAccentBrush : MutedBrush;

        public override string ToString() => DisplayName;

        public static IReadOnlyList<ComPortOption> GetAvailablePorts()
        {
            return FromPorts(SerialPort.GetPortNames());
        }

        public static IReadOnlyList<ComPortOption> FromPorts(IEnumerable<string> ports)
        {
            // The registry map uses case-insensitive keys, so "com3" from SerialPort still finds
            // the "COM3" entry.
            Dictionary<string, string> friendlyNames = OperatingSystem.IsWindows()
                ? GetWindowsSerialPortNames()
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Sorting is ordinal and ignores case, so "COM10" sorts before "COM2". Only the first
            // spelling of a duplicate name is kept.
            return ports
                .Where(port => !string.IsNullOrWhiteSpace(port))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
                .Select(port => new ComPortOption(
                    port,
                    friendlyNames.TryGetValue(port, out var friendlyName) ? friendlyName : port))
                .ToArray();
        }

        [SupportedOSPlatform("windows")]
        private static Dictionary<string, string> GetWindowsSerialPortNames()
        {
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The map is filled in place, so an exception partway through still returns the
                // names found before the failure.
                ReadRegistrySerialPortNames(result);
            }
            catch
            {
                return result;
            }

            return result;
        }

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum breadth-first, reading
        /// FriendlyName values and mapping each "(COMn)" port to its name.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static Dictionary<string, string> ReadRegistrySerialPortNames(Dictionary<string, string> result)
        {
            using RegistryKey? enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            if (enumKey == null)
                return result;

            // Keys are read breadth-first, and a port's first name found is kept, so a shallower
            // key wins over a deeper one.
            Queue<RegistryKey> queue = new();
            queue.Enqueue(enumKey);

            while (queue.Count > 0)
            {
                using RegistryKey parent = queue.Dequeue();

                foreach (string childName in parent.GetSubKeyNames())
                {
                    RegistryKey? child = null;
                    try
                    {
                        child = parent.OpenSubKey(childName);
                        if (child == null)
                            continue;

                        if (child.GetValue("FriendlyName") is string friendlyName
                            && !string.IsNullOrWhiteSpace(friendlyName))
                        {
                            string? portName = ExtractPortName(friendlyName);
                            if (!string.IsNullOrWhiteSpace(portName)
                                && !result.ContainsKey(portName))
                            {
                                result[portName] = friendlyName;
                            }
                        }

                        queue.Enqueue(child);
                        // Clearing the local variable stops the finally block from disposing a key
                        // the queue now owns. The key is disposed later, when it is dequeued.
                        child = null; // ownership moved to the queue
                    }
                    finally
                    {
                        child?.Dispose();
                    }
                }
            }

            return result;
        }

        private static string? ExtractPortName(string friendlyName)
        {
            // Take the last "(COMn)" occurrence — device friendly names can
            // contain other parenthesized parts.
            int token = friendlyName.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
            if (token < 0)
                return null;

            int closeIndex = friendlyName.IndexOf(')', token);
            return closeIndex > token
                ? friendlyName.Substring(token + 1, closeIndex - token - 1)
                : null;
        }
    }
}
