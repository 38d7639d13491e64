/*
 * Turns raw traffic and app diagnostics into timestamped text lines and hands them to LineRecorded
 * subscribers, but only while GlobalData.Mode is "configurator" in any letter case. Byte traffic
 * is shown as text or hex. BLE payloads, and BLE data nested in RCS bodies, are encoded with
 * BleLogCodec under the support password.
 */
using System;
using System.Linq;
using ValraDor;

namespace ValraDor.Modules;

/// <summary>
/// Records configurator transmitted and received bytes as diagnostic log lines.
/// </summary>
public static class ConfiguratorDiagnosticLog
{
    /// <summary>
    /// Fixed support password used to encode BLE payloads in diagnostic log lines.
    /// It is not a device address or address password.
    /// </summary>
    public const string SupportPassword = "SUPPORT_PASSWORD_PLACEHOLDER";
    /// <summary>
    /// Receives each finished line; with no subscriber the line is dropped.
    /// </summary>
    public static event Action<string>? LineRecorded;

    public static void RecordCom(byte[] bytes, bool sent, DateTimeOffset occurredAt, string transport)
    {
        Record(transport, sent, FormatBytes(bytes), occurredAt);
    }

    public static void RecordBle(byte[] bytes, bool sent, DateTimeOffset occurredAt)
    {
        Record("BLE", sent, BleLogCodec.Encode(bytes, SupportPassword), occurredAt);
    }

    public static void RecordDiagnostic(ApplicationDiagnostic entry)
    {
        if (!string.Equals(GlobalData.Mode, "configurator", StringComparison.OrdinalIgnoreCase))
            return;
        LineRecorded?.Invoke($"[{entry.OccurredAt:yyyy-MM-dd HH:mm:ss.fff zzz}] APP {entry.Area}: {entry.Message}");
    }

    /// <summary>
    /// When the body starts with either BLE data prefix, in any case, the hex after it is decoded
    /// and re-encoded like a BLE payload. Text that is not valid hex is encoded from its ASCII
    /// bytes instead, and the prefix is written back in upper case.
    /// </summary>
    public static void RecordRcs(byte[] body, bool sent, DateTimeOffset occurredAt)
    {
        var text = FormatCRC.FormatRcsBody(body).TrimEnd('\r', '\n');
        var prefix = text.StartsWith("*!BLE DATA,HEX,", StringComparison.OrdinalIgnoreCase)
            ? "*!BLE DATA,HEX,"
            : text.StartsWith("*&BLE DATA,HEX,", StringComparison.OrdinalIgnoreCase)
                ? "*&BLE DATA,HEX," : null;
        if (prefix != null)
        {
            var hex = text[prefix.Length..].Trim();
            byte[] nested;
            try { nested = Convert.FromHexString(hex); }
            catch (FormatException) { nested = System.Text.Encoding.ASCII.GetBytes(hex); }
            text = prefix + BleLogCodec.Encode(nested, SupportPassword);
        }
        Record("RCS", sent, text, occurredAt);
    }

    private static void Record(string transport, bool sent, string text, DateTimeOffset occurredAt)
    {
        if (!string.Equals(GlobalData.Mode, "configurator", StringComparison.OrdinalIgnoreCase))
            return;
        var direction = sent ? "TX" : "RX";
        var line = $"[{occurredAt:yyyy-MM-dd HH:mm:ss.fff zzz}] {transport} {direction}: {text}";
        LineRecorded?.Invoke(line);
    }

    /// <summary>
    /// All-printable input, counting tab, LF and CR, is logged as ASCII; anything else becomes
    /// spaced hex, so {0x01, 0xAB} gives "01 AB". An empty array counts as printable and yields an
    /// empty string.
    /// </summary>
    private static string FormatBytes(byte[] bytes)
    {
        if (bytes.All(b => b is >= 32 and <= 126 or 09 or 10 or 13))
            return System.Text.Encoding.ASCII.GetString(bytes).TrimEnd('\0');

        return string.Concat(BitConverter.ToString(bytes).Replace("-", " ", StringComparison.Ordinal));
    }
}
