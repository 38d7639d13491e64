using System.Threading.Tasks;

namespace ValraDor.Modules;

public interface IBleTransport : System.IDisposable
{
    event System.Action<string, byte[]> TextReceived;
    event System.Action<string> StatusChanged;
    bool IsConnected { get; }
    bool SupportsScan { get; }
    void StartScan();
    void StopScan();
    System.Collections.Generic.IReadOnlyList<BleDeviceInfo> GetDevices();
    System.Threading.Tasks.Task<bool> ConnectAsync(string deviceId);
    void CancelConnectAttempt();
    void Disconnect();
    System.Threading.Tasks.Task<bool> SendTextAsync(string text, bool appendCrLf = true);

    /// <summary>Drop any un-dispatched inbound notifications. No-op by default.</summary>
    void DiscardBufferedInput() { }
}

/// <summary>
/// Platform result returned by <see cref="Ble.GetAvailabilityAsync"/>.
/// </summary>
public readonly record struct BleAvailabilityResult(BleAvailability Status)
{
    public bool IsAvailable => Status == BleAvailability.Available;
}

/// <summary>
/// Precedence contract: hardware absence wins over every software state, then hardware-off,
/// missing default adapter, missing LE support and finally stack availability.
/// </summary>
public static class BleAvailabilityClassifier
{
    public static BleAvailabilityResult FromFacts(
        bool hasBluetoothRadio,
        bool hasEnabledBluetoothRadio,
        bool hasDefaultAdapter,
        bool supportsLowEnergy,
        bool stackAvailable)
        => new(hasBluetoothRadio
            ? !hasEnabledBluetoothRadio ? BleAvailability.Disabled
            : !hasDefaultAdapter ? BleAvailability.NotPresent
            : !supportsLowEnergy ? BleAvailability.NotSupported
            : !stackAvailable ? BleAvailability.ServiceUnavailable
            : BleAvailability.Available
            : BleAvailability.NotPresent);
}

/// <summary>
/// Shared BLE transport for the Tordarix protocol.
/// </summary>
public static class Ble
{
    public static IBleTransport Instance => BleTransport.Instance;

    /// <summary>
    /// Creates a separate link from the shared instance; the caller owns it and disposes it.
    /// </summary>
    public static IBleTransport CreateLink() => BleTransport.Instance.CreateLink();

    public static bool IsSupported => true;
    public static Task<BleAvailabilityResult> GetAvailabilityAsync() => BleTransport.GetBluetoothAvailabilityAsync();
    public static Task ShutdownAsync() => BleTransport.Instance.ShutdownAsync();
    /// <summary>
    /// Collapses every unavailable reason into false; call GetAvailabilityAsync when the reason
    /// matters.
    /// </summary>
    public static async Task<bool> IsAvailableAsync() => (await GetAvailabilityAsync()).IsAvailable;
}
