/*
 * Makes a Bluetooth link available through an RCS session that is already open, by sending "*!BLE
 * CNCT" commands through COM and reacting to COM's static data and connection-state events. A
 * connect sends the target MAC inside ConfiguratorCommandQueue and waits on a TaskCompletionSource
 * that OnConnectState, DisconnectAndWaitAsync, CancelConnectAttempt or a timeout completes. A
 * disconnect sends the same command with 0 and can wait for the Disconnected state. The MACs, the
 * waiters and the retry counter are shared between callers and the event handler under _sync, and
 * events are raised outside the lock. SetTargetMac has to be called before ConnectAsync, and the
 * instance stays subscribed to COM until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValraDor.Modules;

/// <summary>
/// <see cref="IBleTransport"/> carried through an open RCS base station: the
/// RCS hosts the Bluetooth link and pipes tracker traffic through the USB/UDP
/// handset session, so this transport is only usable while that session is up.
/// </summary>
public sealed class RcsBleTransport : IBleTransport, IDisposable
{
    /// <summary>
    /// The longest ConnectAsync waits for a terminal connection state before failing with
    /// "RcsBleConnectTimeout".
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
    private readonly object _sync = new();
    private string _targetMac = string.Empty;
    private string _targetDeviceId = string.Empty;
    /// <summary>
    /// Empty means no link; IsConnected and SendTextAsync depend on this being non-empty.
    /// </summary>
    private string _connectedMac = string.Empty;
    /// <summary>
    /// Non-null while a connect is pending; concurrent ConnectAsync calls share this one waiter
    /// instead of sending a second command.
    /// </summary>
    private TaskCompletionSource<bool>? _connectWaiter;
    private TaskCompletionSource<bool>? _disconnectWaiter;
    /// <summary>
    /// Limits a Disconnected state during a pending connect to a single automatic resend of the
    /// connect command.
    /// </summary>
    private int _disconnectedConnectRetries;

    public event Action<string, byte[]>? TextReceived;
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Subscribes to static COM events, so an instance that is not disposed stays reachable from
    /// COM and keeps receiving data.
    /// </summary>
    public RcsBleTransport()
    {
        COM.RcsBleDataReceived += OnData;
        COM.RcsBleConnectStateChanged += OnConnectState;
    }

    // Scanning is not supported; this transport operates on the tracker set
    // through SetTargetMac.
    public bool SupportsScan => false;

    /// <summary>
    /// A localization key for the last failure, cleared when a new connect starts or an attempt is
    /// cancelled.
    /// </summary>
    public string LastFailureKey { get; private set; } = string.Empty;

    public void DiscardBufferedInput()
    {
        COM.DiscardRcsBleBufferedInput();
    }

    public bool IsConnected => _connectedMac.Length > 0;

    /// <summary>
    /// True while linked or while a connect is pending, so callers can tell that a disconnect
    /// command is needed even before a link exists.
    /// </summary>
    public bool RequiresDisconnect
    {
        get
        {
            lock (_sync)
                return _connectedMac.Length > 0 || _connectWaiter != null;
        }
    }

    public string TargetDeviceId
    {
        get
        {
            lock (_sync)
                return _targetDeviceId;
        }
    }

    public string ConnectedDeviceId
    {
        get
        {
            lock (_sync)
                return MacFormat.ToHex(_connectedMac);
        }
    }

    /// <summary>
    /// Stores the normalized MAC and its hex device id together, under the lock, so readers never
    /// see one without the other.
    /// </summary>
    public void SetTargetMac(string mac)
    {
        lock (_sync)
        {
            _targetMac = MacFormat.Normalize(mac);
            _targetDeviceId = MacFormat.ToHex(_targetMac);
        }
    }

    /// <summary>
    /// Returns the single configured target as the only "device", or an empty list when no target
    /// is set, because this transport cannot scan.
    /// </summary>
    public IReadOnlyList<BleDeviceInfo> GetDevices()
    {
        string mac, id;
        lock (_sync)
        {
            mac = _targetMac;
            id = _targetDeviceId;
        }

        if (mac.Length == 0)
            return Array.Empty<BleDeviceInfo>();

        return
        [
            new BleDeviceInfo
            {
                DeviceId = id,
                Name = string.Empty,
                DisplayName = mac,
                Rssi = null,
                Advertising = null,
                Seen = DateTimeOffset.Now
            }
        ];
    }

    public void StartScan()
    {
    }

    public void StopScan()
    {
    }

    /// <summary>
    /// The deviceId argument is not used; the MAC comes from SetTargetMac.
    /// </summary>
    public async Task<bool> ConnectAsync(string deviceId)
    {
        string mac;
        lock (_sync)
            mac = _targetMac;

        // Fails fast without queuing when there is no target, the port is closed, or the RCS
        // transport is not selected or not ready.
        if (mac.Length == 0 || !COM.IsOpen
            || GlobalData.Transport != TransportKind.Rcs || !GlobalData.RcsReady)
        {
            LastFailureKey = "RcsBleNoSession";
            return false;
        }

        return await ConfiguratorCommandQueue.RunAsync(
            async () =>
            {
                TaskCompletionSource<bool> waiter;
                bool isOwner;
                lock (_sync)
                {
                    // The first caller owns the attempt: it resets the link state and sends the
                    // command, while later callers only await the same waiter.
                    isOwner = _connectWaiter == null;
                    if (isOwner)
                    {
                        _connectWaiter = new TaskCompletionSource<bool>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        _connectedMac = string.Empty;
                        _disconnectedConnectRetries = 0;
                        LastFailureKey = string.Empty;
                    }

                    waiter = _connectWaiter;
                }

                // If the send fails the waiter is cleared and completed with false, so any caller
                // already sharing it also returns false.
                if (isOwner && !COM.SendRcsCommand("*!BLE CNCT," + mac))
                {
                    lock (_sync)
                        _connectWaiter = null;
                    LastFailureKey = "RcsBleNoSession";
                    waiter.TrySetResult(false);
                    return false;
                }

                // When the timeout fires it only completes the waiter; a state that arrives later
                // finds it already completed, and TrySetResult then has no effect.
                using var timeout = new CancellationTokenSource(ConnectTimeout);
                using var registration = timeout.Token.Register(
                    () =>
                    {
                        LastFailureKey = "RcsBleConnectTimeout";
                        waiter.TrySetResult(false);
                    });
                var connected = await waiter.Task.ConfigureAwait(false);
                // Only the owner clears the waiter, and only if it is still the same one, so a
                // newer attempt that replaced it is left alone.
                if (isOwner)
                {
                    lock (_sync)
                    {
                        if (ReferenceEquals(_connectWaiter, waiter))
                            _connectWaiter = null;
                    }
                }

                return connected;
            },
            CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the link locally and reports "Disconnected" right away, without waiting; the command
    /// is sent only while the RCS session is usable.
    /// </summary>
    public void Disconnect()
    {
        lock (_sync)
            _connectedMac = string.Empty;

        if (COM.IsOpen && GlobalData.Transport == TransportKind.Rcs && GlobalData.RcsReady)
            COM.SendRcsCommand("*!BLE CNCT,0");

        StatusChanged?.Invoke("Disconnected");
    }

    /// <summary>
    /// Completes any pending connect with false before queuing, so a caller blocked in ConnectAsync
    /// is not left waiting.
    /// </summary>
    public async Task<bool> DisconnectAndWaitAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        TaskCompletionSource<bool>? connectWaiter;
        lock (_sync)
        {
            connectWaiter = _connectWaiter;
            _connectWaiter = null;
            _connectedMac = string.Empty;
        }
        connectWaiter?.TrySetResult(false);

        return await ConfiguratorCommandQueue.RunAsync(async () =>
        {
            // With no usable session there is no link to end, so this counts as success.
            if (!COM.IsOpen || GlobalData.Transport != TransportKind.Rcs || !GlobalData.RcsReady)
                return true;

            // OnConnectState completes this waiter with true on Disconnected and with false on
            // Rejected or AttemptFailed.
            var waiter = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
                _disconnectWaiter = waiter;
            if (!COM.SendRcsCommand("*!BLE CNCT,0"))
            {
                lock (_sync)
                {
                    if (ReferenceEquals(_disconnectWaiter, waiter))
                        _disconnectWaiter = null;
                }
                return false;
            }

            // The timeout and the caller's token are combined, so either one ends the wait.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                return await waiter.Task.WaitAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A timeout returns false, while cancellation by the caller's own token is not
                // caught here and propagates.
                return false;
            }
            finally
            {
                lock (_sync)
                {
                    if (ReferenceEquals(_disconnectWaiter, waiter))
                        _disconnectWaiter = null;
                }
            }
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves any waiting connect as failed at once, then queues the disconnect command so it
    /// runs in order with other queued RCS commands without being awaited.
    /// </summary>
    public void CancelConnectAttempt()
    {
        TaskCompletionSource<bool>? waiter;
        lock (_sync)
        {
            waiter = _connectWaiter;
            _connectWaiter = null;
            _connectedMac = string.Empty;
            LastFailureKey = string.Empty;
        }
        waiter?.TrySetResult(false);
        _ = ConfiguratorCommandQueue.RunAsync(
            () => Task.Run(SendTrackerDisconnect),
            CancellationToken.None);
        StatusChanged?.Invoke("Disconnected");
    }

    private static void SendTrackerDisconnect()
    {
        if (COM.IsOpen && GlobalData.Transport == TransportKind.Rcs && GlobalData.RcsReady)
            COM.SendRcsCommand("*!BLE CNCT,0");
    }

    /// <summary>
    /// Sends only while linked and while the RCS session is usable; the result reflects whether the
    /// command was sent, not whether the tracker received it.
    /// </summary>
    public Task<bool> SendTextAsync(string text, bool appendCrLf)
    {
        if (!IsConnected || !COM.IsOpen
            || GlobalData.Transport != TransportKind.Rcs || !GlobalData.RcsReady)
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(
            COM.SendRcsCommand(RcsProtocol.FormatBleDataSend(text, appendCrLf)));
    }

    /// <summary>
    /// Payload bytes are decoded as ASCII for the text argument, and the raw bytes are passed
    /// alongside.
    /// </summary>
    private void OnData(byte[] payload)
    {
        TextReceived?.Invoke(Encoding.ASCII.GetString(payload), payload);
    }

    /// <summary>
    /// Maps a reported connection state onto the link fields and the waiters: state is updated
    /// under the lock, and events and waiter completion happen afterwards from local copies.
    /// </summary>
    private void OnConnectState(RcsBleConnectState state, string mac)
    {
        TaskCompletionSource<bool>? waiter;
        TaskCompletionSource<bool>? disconnectWaiter;
        var retryConnect = false;
        var connectedToTarget = false;
        string targetMac;
        lock (_sync)
        {
            waiter = _connectWaiter;
            disconnectWaiter = _disconnectWaiter;
            targetMac = _targetMac;
            switch (state)
            {
                case RcsBleConnectState.Connected:
                    // A Connected report whose MAC is not complete after normalizing is treated as
                    // a failure; a complete one becomes both the connected and the target MAC,
                    // replacing the earlier target.
                    var connected = MacFormat.Normalize(mac);
                    if (!MacFormat.IsComplete(connected))
                    {
                        _connectedMac = string.Empty;
                        break;
                    }
                    _connectedMac = connected;
                    _targetMac = connected;
                    _targetDeviceId = MacFormat.ToHex(connected);
                    connectedToTarget = true;
                    break;
                // "Already" gives no MAC, so the current target is taken as the connected device.
                case RcsBleConnectState.Already:
                    _connectedMac = targetMac;
                    break;
                case RcsBleConnectState.Rejected:
                case RcsBleConnectState.AttemptFailed:
                case RcsBleConnectState.Disconnected:
                    // A true failure or link loss leaves no usable session.
                    _connectedMac = string.Empty;
                    // The first Disconnected while a connect is still pending triggers one resend;
                    // a second Disconnected in the same attempt fails it, because the counter is
                    // reset only when an attempt starts.
                    if (state == RcsBleConnectState.Disconnected
                        && waiter is not null
                        && !waiter.Task.IsCompleted
                        && _disconnectedConnectRetries == 0)
                    {
                        _disconnectedConnectRetries++;
                        retryConnect = true;
                    }
                    break;
            }
        }

        switch (state)
        {
            case RcsBleConnectState.Connected:
                if (connectedToTarget)
                {
                    StatusChanged?.Invoke("Connected");
                    waiter?.TrySetResult(true);
                }
                else
                {
                    LastFailureKey = "RcsBleConnectFailed";
                    StatusChanged?.Invoke("Failed");
                    waiter?.TrySetResult(false);
                }
                break;
            case RcsBleConnectState.Already:
                StatusChanged?.Invoke("Connected");
                waiter?.TrySetResult(true);
                break;
            case RcsBleConnectState.Busy:
                // Not terminal, so this resolves nothing.
                StatusChanged?.Invoke("Busy");
                break;
            case RcsBleConnectState.Rejected:
                LastFailureKey = "BleCnctFail";
                StatusChanged?.Invoke("Failed");
                waiter?.TrySetResult(false);
                disconnectWaiter?.TrySetResult(false);
                break;
            case RcsBleConnectState.AttemptFailed:
                LastFailureKey = "BleCnctAttemptFailed";
                StatusChanged?.Invoke("Failed");
                waiter?.TrySetResult(false);
                disconnectWaiter?.TrySetResult(false);
                break;
            case RcsBleConnectState.Disconnected:
                // On a retry, the connect waiter stays pending unless the resend cannot be sent.
                if (retryConnect)
                {
                    StatusChanged?.Invoke("Connecting");
                    if (!COM.SendRcsCommand("*!BLE CNCT," + targetMac))
                    {
                        LastFailureKey = "RcsBleNoSession";
                        waiter?.TrySetResult(false);
                    }
                }
                else
                {
                    StatusChanged?.Invoke("Disconnected");
                    waiter?.TrySetResult(false);
                }
                // Any disconnect waiter succeeds on Disconnected, whether or not a connect retry
                // was started.
                disconnectWaiter?.TrySetResult(true);
                break;
            case RcsBleConnectState.Connecting:
                StatusChanged?.Invoke("Connecting");
                break;
        }
    }

    /// <summary>
    /// Unsubscribes from COM and fails any pending connect or disconnect wait, so awaiting callers
    /// return false.
    /// </summary>
    public void Dispose()
    {
        COM.RcsBleDataReceived -= OnData;
        COM.RcsBleConnectStateChanged -= OnConnectState;
        _connectWaiter?.TrySetResult(false);
        _disconnectWaiter?.TrySetResult(false);
    }
}
