// Stand-in (not product code): the stand-in tracker's Bluetooth side. "*!BLE CNCT,<mac>" connects
// the tracker to one of the shared BLE sensor sims ("*@BLE CNCT,OK", then "*&BLE CNCT,<mac>", or
// "*@BTARCH 4" when no such sensor answers; "ALREADY" for the connected one; "0" disconnects and is
// confirmed with "*&BLE CNCT,0"). "*!BLE DATA,HEX,<hex>" carries text to the sensor and the
// sensor's text comes back as "*&BLE DATA,HEX,<hex>" chunks. "*!READ BLUETOOTH:<groups>" lists the
// tracker's configured sensor slots: "*@READ BLUETOOTH:<group>=<values>;..." with
// SENSn=<type>,<MAC>,<name> (type 1 fuel level, 2 temperature; "0,," for an empty slot).
using System.Text;
using StandIn.Ble;

namespace StandIn;

public sealed partial class RcsTracker
{
    private BleSensorSim? _bleSensor;
    private BleSensorSession? _bleSession;

    /// <summary>Slots 1-4 hold the first fuel-level and temperature sensors within reach.</summary>
    private IEnumerable<BleSensorSim> ConfiguredSensors => world.BleSensors.Where(sensor => sensor.Type is "TD" or "TQ" or "TW" or "TH").Take(4);

    partial void HandleBle(NtcbPeer link, string text)
    {
        if (text.StartsWith("*!READ BLUETOOTH:"))
            link.Send("*@READ BLUETOOTH:" + string.Join(";", text["*!READ BLUETOOTH:".Length..].Split(',').Select(group => group + "=" + Slot(group))));
        else if (text.StartsWith("*!BLE CNCT,"))
            ConnectBle(link, text["*!BLE CNCT,".Length..].Trim());
        else if (text.StartsWith("*!BLE DATA,HEX,"))
            _bleSession?.Receive(Encoding.ASCII.GetString(Convert.FromHexString(text["*!BLE DATA,HEX,".Length..])));
    }

    private string Slot(string group)
    {
        if (!group.StartsWith("SENS") || !int.TryParse(group[4..], out int slot))
            return "0";
        var sensor = ConfiguredSensors.ElementAtOrDefault(slot - 1);
        return sensor == null ? "0,," : $"{(sensor.Type == "TH" ? 2 : 1)},{sensor.Mac},{sensor.Name}";
    }

    private void ConnectBle(NtcbPeer link, string mac)
    {
        string hex = string.Concat(mac.Where(char.IsAsciiHexDigit)).ToUpperInvariant();
        if (_bleSensor != null && _bleSensor.Mac.Replace(":", "") == hex)
        {
            link.Send("*@BLE CNCT,ALREADY");
            return;
        }
        CloseBle();
        if (mac == "0")
        {
            link.Send("*&BLE CNCT,0");
            return;
        }
        link.Send("*@BLE CNCT,OK");
        var sensor = world.BleSensors.FirstOrDefault(candidate => candidate.Mac.Replace(":", "") == hex);
        if (sensor == null)
        {
            link.Send("*@BTARCH 4");
            return;
        }
        var session = sensor.Connect(reply =>
        {
            var bytes = Encoding.ASCII.GetBytes(reply);
            for (int i = 0; i < bytes.Length; i += 120)
                link.Send("*&BLE DATA,HEX," + Convert.ToHexString(bytes, i, Math.Min(120, bytes.Length - i)));
        });
        // A sensor that restarts (e.g. into its bootloader) drops the tracker's connection.
        session.Closed += () =>
        {
            if (_bleSession == session)
            {
                _bleSession = null;
                _bleSensor = null;
                link.Send("*&BLE CNCT,0");
            }
        };
        _bleSensor = sensor;
        _bleSession = session;
        link.Send("*&BLE CNCT," + sensor.Mac);
    }

    partial void CloseBle()
    {
        _bleSession?.Dispose();
        _bleSession = null;
        _bleSensor = null;
    }
}
