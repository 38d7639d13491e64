/*
 * Collects the text commands and answer prefixes exchanged with the device, plus helpers that
 * build outgoing command strings; byte payloads go out as uppercase hex with no separators.
 */
using System.Collections.Generic;
using System.Text;

namespace ValraDor.Modules;

public static class RcsProtocol
{
    public const string RegisterSend = "*!RCSC";
    public const string RegisterAnswer = "*#RCSC";
    public const string TrackerStatusAnswer = "*#RCSD";
    /// <summary>
    /// Six equals the length of the six-character prefixes such as RegisterAnswer, so this offset
    /// lands right after the prefix.
    /// </summary>
    public const int SessionIdOffset = 6;
    public const int SessionIdLength = 8;
    public const byte TrackerAttached = 0;
    public const byte TrackerDetached = 99;

    public const string PasswordRequest = "*?PASS";
    public const string PasswordAccepted = "*!PASS";
    public const string PasswordSend = "*>PASS:";

    public const string MainInfoRequest = "*?V";
    public const string Rs485Send = "*!UC RS485,";
    public const string Rs485Answer = "*@UC RS485,";

    public const string BleConnectSend = "*!BLE CNCT,";
    public const string BleDisconnectArgument = "0";
    public const string BleConnectAcceptedAnswer = "*@BLE CNCT,OK";
    public const string BleConnectBusyAnswer = "*@BLE CNCT,BUSY";
    public const string BleConnectAlreadyAnswer = "*@BLE CNCT,ALREADY";
    public const string BleConnectFailedAnswer = "*@BLE CNCT,FAIL";
    public const string BleAttemptFailedAnswer = "*@BTARCH 4";
    public const string BleConnectStateAnswer = "*&BLE CNCT,";
    public const string BleDataSend = "*!BLE DATA,HEX,";
    public const string BleDataAnswer = "*&BLE DATA,HEX,";
    public const string BleCrLfHex = "0D0A";
    public const string DeviceReset = "*!DEV_RESET";

    public const string ConnectTracker = "*!CNCT_RCS";

    public static string FormatConnectCommand(string host, int port, string sessionId)
    {
        // A blank session id yields an empty string instead of a command, so callers must check
        // for empty before sending; for host " h ", port 8100 and id "AB" the result is
        // "*!CNCT_RCS h,8100,AB".
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return string.Empty;
        }

        return $"{ConnectTracker} {host.Trim()},{port},{sessionId.Trim()}";
    }

    public static string FormatRs485Send(byte[] frame) => Rs485Send + ToHex(frame);

    public static string FormatBleDataSend(string payload, bool appendCrLf)
    {
        // A null payload is sent as empty data; payload "AB" becomes hex "4142", or "41420D0A"
        // when appendCrLf is set.
        string hex = ToHex(Encoding.ASCII.GetBytes(payload ?? string.Empty));
        return BleDataSend + (appendCrLf ? hex + BleCrLfHex : hex);
    }

    /// <summary>
    /// BitConverter emits pairs like "0A-FF"; removing the dashes gives "0AFF".
    /// </summary>
    private static string ToHex(byte[] bytes) => System.BitConverter.ToString(bytes).Replace("-", string.Empty);

    /// <summary>
    /// Four read requests, one per numbered channel; only the first also reads GLOBAL and CHANNEL1.
    /// </summary>
    public static readonly IReadOnlyList<string> BluetoothConfigurationRequests =
    [
        "*!READ BLUETOOTH:GLOBAL,CHANNEL1,SENS1,FS1,TS1,AS1,AXS1,FWS1,US1,HS1,AIN1",
        "*!READ BLUETOOTH:SENS2,FS2,TS2,AS2,AXS2,FWS2,US2,HS2,AIN2",
        "*!READ BLUETOOTH:SENS3,FS3,TS3,AS3,AXS3,FWS3,US3,HS3,AIN3",
        "*!READ BLUETOOTH:SENS4,FS4,TS4,AS4,AXS4,FWS4,US4,HS4,AIN4"
    ];
}
