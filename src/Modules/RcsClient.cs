using System.Net.Sockets;
using System.Text;
using ValraDor.Res.Languages;

namespace ValraDor.Modules;

public sealed class RcsClient : IDisposable
{
    private const uint ConfiguratorType = 6052026;
    private const uint ConfiguratorSenderId = 1;
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan TrackerProbeInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TrackerProbeTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan SilenceTimeout = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan[] ReconnectDelays =
    [
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8)
    ];

    private readonly CancellationToken _appCancellationToken;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _openGate = new(1, 1);
    private readonly RcsBleFramer _bleFramer = new();
    private TcpClient? _tcpClient;
    private NetworkStream? _stream;
    private CancellationTokenSource? _connectionCts;
    private bool _emptyPasswordAttempted;
    private bool _passwordPromptOpen;
    private bool _mainInfoReadSent;
    private bool _trackerAuthenticated;
    private string? _lastTrackerInfoResponse;
    // 1 while an active session is trying to recover on its own; a manual attempt waits for it to end.
    private int _reconnecting;
    // Cancels that automatic recovery when the user takes over (switch transport, Force disconnect).
    private CancellationTokenSource? _reconnectAbortCts;
    private long _lastReceivedTicks;
    private long _lastTrackerProbeSentTicks;
    private long _lastTrackerProbeCompletedTicks;
    private byte[] _receiveBuffer = [];
    // Incremented on every Close(). Lets callers detect disconnection after an
    // await without capturing _stream directly (which may already be null).
    private long _connectionGeneration;
    // Single source of truth for whether this client session is still active.
    // 0 means closed/replaced; every successful connection receives a non-zero
    // monotonic generation. Continuations compare the local generation against
    // this field instead of repeatedly reloading the public connection snapshot.
    private long _activeGeneration;
    // Latest TCP Open request. A slow older connector must not mask a newer
    // cancellation or replacement request that arrived while it was waiting.
    private int _openRequestVersion;

    public RcsClient(CancellationToken appCancellationToken)
    {
        _appCancellationToken = appCancellationToken;
        _bleFramer.PayloadReady += payload => BleDataReceived?.Invoke(payload);
    }

    public event Action<byte[]>? Rs485FrameReceived;
    public event Action<byte[]>? Rs485PayloadReceived;
    public event Action<byte[]>? BleDataReceived;
    public event Action<RcsBleConnectState, string>? BleConnectStateChanged;
    /// <summary>
    /// Every RCS body text received from the tracker on this session, raised before tunnelled
    /// RS485/BLE payloads are dispatched.
    /// </summary>
    public event Action<string>? TrackerCommandReceived;
    /// <summary>Last parsed <c>*!V</c> response received on this session (sender type, firmware, serial…).</summary>
    public string? LastTrackerInfoResponse
    {
        get { lock (_sync) return _lastTrackerInfoResponse; }
    }

    /// <summary>
    /// Raised when the tracker accepts the configurator: a <c>*!PASS</c> response on this session.
    /// </summary>
    public event Action? TrackerAuthenticated;

    public bool IsOpen
    {
        // Snapshot the two fields under lock so Close() can't null _stream between the two reads.
        get { lock (_sync) return _tcpClient?.Connected == true && _stream != null; }
    }

    /// <summary>
    /// Opens the tracker TCP endpoint. A newer request supersedes an older one still waiting for the gate.
    /// </summary>
    public async Task OpenAsync(string host, int port)
    {
        // A direct (manual) attempt supersedes any automatic recovery already in progress: abort it so
        // it doesn't race this attempt, e.g. after picking a different transport mid-recovery.
        AbortReconnect();

        // Claim this as the newest request before waiting. If a user switches transports while an
        // older connect is waiting for the gate, the older method must neither connect nor alert.
        var requestVersion = Interlocked.Increment(ref _openRequestVersion);

        try
        {
            await _openGate.WaitAsync(_appCancellationToken).ConfigureAwait(false);
            try
            {
                // A newer OpenAsync incremented the version while this one waited for the gate, so
                // this request is abandoned without connecting.
                if (requestVersion != Volatile.Read(ref _openRequestVersion)) return;
                await ConnectCoreAsync(host, port).ConfigureAwait(false);
            }
            finally
            {
                _openGate.Release();
            }
        }
        catch (Exception ex)
        {
            // On any failure, including a connect that times out after 10 s, the half-built state
            // is torn down and listeners told the port closed before anyone is alerted.
            Close();
            AppBus.RaisePortClosed();
            // Only the newest request reports; a superseded one fails silently so the operator
            // never sees an alert for a connection they already replaced.
            if (requestVersion == Volatile.Read(ref _openRequestVersion))
                ReportFailure(host, port, ConnectionErrorMessage.ReasonFrom(ex), wasConnected: false);
        }
    }

    private async Task ConnectCoreAsync(string host, int port)
    {
        LogDiagnostic($"Opening RCS TCP connection to {host}:{port}.");
        // Closing first bumps nothing but zeroes _activeGeneration, so continuations of the
        // previous socket stop before the new one is installed under the same lock.
        Close();
        var client = new TcpClient();
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_appCancellationToken);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
        await client.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
        CancellationToken cancellationToken;
        long generation;
        lock (_sync)
        {
            _tcpClient = client;
            _stream = client.GetStream();
            _connectionCts = CancellationTokenSource.CreateLinkedTokenSource(_appCancellationToken);
            _receiveBuffer = [];
            _emptyPasswordAttempted = false;
            _passwordPromptOpen = false;
            _mainInfoReadSent = false;
            _trackerAuthenticated = false;
            _lastTrackerInfoResponse = null;
            _lastTrackerProbeSentTicks = 0;
            // Counting the probe interval from connect time delays the first *?V by
            // TrackerProbeInterval instead of sending it on the first keep-alive tick.
            _lastTrackerProbeCompletedTicks = DateTime.UtcNow.Ticks;
            GlobalData.RcsTrackerIdentity = null;
            // Each connection gets a fresh, strictly increasing generation; a reconnect to the
            // same endpoint therefore never revives callbacks from the dropped socket.
            generation = Interlocked.Increment(ref _connectionGeneration);
            _activeGeneration = generation;
            cancellationToken = _connectionCts.Token;
        }

        LogDiagnostic($"RCS TCP connected: endpoint={host}:{port}, generation={generation}.");
        // Start the silence window when TCP connects, so the watchdog can notice an accepted socket
        // that never sends anything and recover it as an ordinary, bounded reconnect.
        Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);

        GlobalData.RcsHost = host;
        GlobalData.RcsPort = port;
        GlobalData.RcsSessionId = string.Empty;
        GlobalData.RcsReady = false;
        SetTrackerStatus("RcsTrackerWaiting", connected: false);
        SetStatus("RcsStatusConnectedRequestingSession");
        AppBus.RaisePortOpened();

        // Both loops are started fire-and-forget with this generation and token; they end on their
        // own when Close() cancels the token or replaces the generation.
        _ = ReadLoopAsync(generation, cancellationToken);
        _ = KeepAliveLoopAsync(generation, cancellationToken);
        // Registration is sent only after the loops start, so a fast *#RCSC reply is already being
        // read.
        SendConfiguratorRegistration();
    }

    /// <summary>
    /// Loss of an established RCS session is first retried automatically in place. A failed first
    /// connection, a session on another transport, or exhausted retries are handed to the central
    /// connection manager, which asks the operator.
    /// </summary>
    private void ReportFailure(string host, int port, string reason, bool wasConnected)
    {
        // Cancellation of the app token means shutdown, so nothing is reported or retried.
        if (_appCancellationToken.IsCancellationRequested) return; // our own disposal/cancellation, not a failure
        if (!wasConnected || GlobalData.Transport != TransportKind.Rcs)
        {
            ReportToRecovery(host, port, reason, wasConnected);
            return;
        }

        // Only one automatic recovery runs at a time; a second failure during it is absorbed
        // because the running loop keeps retrying.
        if (Interlocked.CompareExchange(ref _reconnecting, 1, 0) != 0) return;
        _ = AutoReconnectAsync(host, port, reason);
    }

    /// <summary>Hand a failure to the connection manager, which owns recovery and the operator's decision.</summary>
    private void ReportToRecovery(string host, int port, string reason, bool wasConnected) =>
        ConnectionRecovery.Report(
            new ConnectionFailure($"{LanguageManager.GetString("RCS")} — {host}:{port}", reason, wasConnected),
            () => OpenAsync(host, port));

    private async Task AutoReconnectAsync(string host, int port, string reason)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_appCancellationToken);
        lock (_sync) _reconnectAbortCts = cts;
        try
        {
            // Three attempts after 2, 4 and 8 seconds, about 14 s of waiting plus up to 10 s per
            // connect, before the operator is asked.
            for (int attempt = 1; attempt <= ReconnectDelays.Length; attempt++)
            {
                if (cts.IsCancellationRequested || GlobalData.Transport != TransportKind.Rcs) return; // no longer ours

                SetStatus("RcsStatusReconnecting", $"{attempt}/{ReconnectDelays.Length}");
                try { await Task.Delay(ReconnectDelays[attempt - 1], cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; } // a manual attempt took over
                // Re-checked AFTER the wait: the delay is the riskiest window, since a manual attempt is
                // one click away. Switching transport or force-closing aborts this by cancelling `cts`; the
                // transport check is a second line of defence so a missed abort can never leave a stale
                // retry running in the background over another transport or the manual page.
                if (GlobalData.Transport != TransportKind.Rcs) return;

                try
                {
                    // Waiting on the gate with cts lets a manual OpenAsync cancel this attempt
                    // even while it is queued behind another connect.
                    await _openGate.WaitAsync(cts.Token).ConfigureAwait(false);
                    try
                    {
                        // Re-check AFTER acquiring the gate instead of checking before the await: a manual
                        // connect queued while we were retrying can have grabbed the gate in between, and
                        // by the time we're through here it is that newer connection we'd be touching.
                        if (cts.IsCancellationRequested || GlobalData.Transport != TransportKind.Rcs) return;
                        await ConnectCoreAsync(host, port).ConfigureAwait(false);
                        return;
                    }
                    finally { _openGate.Release(); }
                }
                catch (OperationCanceledException) when (_appCancellationToken.IsCancellationRequested)
                {
                    return; // app shutting down
                }
                catch (Exception ex)
                {
                    // The latest failure reason replaces the original one so the final report
                    // shows why the last attempt failed.
                    reason = ConnectionErrorMessage.ReasonFrom(ex);
                    Close();
                }
            }

            // Persistent failure: hand off to the central manager, which asks the operator (keep working
            // offline or manage the connection).
            AppBus.RaisePortClosed();
            ReportToRecovery(host, port, reason, wasConnected: true);
        }
        finally
        {
            // Only clear the shared handle if it is still ours, so a newer recovery's token is not
            // dropped.
            lock (_sync) { if (_reconnectAbortCts == cts) _reconnectAbortCts = null; }
            cts.Dispose();
            // Reset last, after cts is disposed, so a new failure can start a fresh recovery only
            // once this one is fully finished.
            Interlocked.Exchange(ref _reconnecting, 0);
        }
    }

    /// <summary>
    /// Cancels an in-progress automatic reconnect so a manual action (switching transport, Force disconnect)
    /// takes over immediately instead of queueing behind its backoff delays and its 10-second connect.
    /// Safe to call any time; a no-op when nothing is reconnecting.
    /// </summary>
    public void AbortReconnect()
    {
        CancellationTokenSource? cts;
        lock (_sync) cts = _reconnectAbortCts;
        // The token may be disposed between reading it and cancelling when the recovery finishes
        // concurrently.
        try { cts?.Cancel(); } catch { /* already disposed */ }
    }

    public bool SendCommand(byte[] bytes)
    {
        if (!IsOpen) { SetError.Error(Lang.Com_Port_is_closed); return false; }
        // The bytes are trimmed as ASCII text, so leading and trailing whitespace or line endings
        // are never sent; all-blank input sends nothing.
        string text = Encoding.ASCII.GetString(bytes).Trim();
        if (string.IsNullOrWhiteSpace(text)) return false;
        return SendBody(Encoding.ASCII.GetBytes(text));
    }

    public bool SendRs485Frame(byte[] frame)
    {
        if (!IsOpen) { SetError.Error(Lang.Com_Port_is_closed); return false; }
        // An empty frame is refused without sending and returns false.
        return frame.Length != 0 && SendTextCommand(RcsProtocol.FormatRs485Send(frame));
    }

    public bool SendTextCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        return SendBody(Encoding.ASCII.GetBytes(command.Trim()));
    }

    public void Close(string reason = "requested")
    {
        long closedGeneration;
        // wasConnected is taken under the lock so only a call that actually tore down a socket
        // logs the close; repeated Close() calls stay silent.
        bool wasConnected;
        lock (_sync)
        {
            closedGeneration = _activeGeneration;
            wasConnected = _tcpClient != null || _stream != null;
            try { _connectionCts?.Cancel(); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _tcpClient?.Close(); } catch { }
            try { _connectionCts?.Dispose(); } catch { }
            _connectionCts = null;
            _stream = null;
            _tcpClient = null;
            _receiveBuffer = [];
            _emptyPasswordAttempted = false;
            _passwordPromptOpen = false;
            _mainInfoReadSent = false;
            _trackerAuthenticated = false;
            _lastTrackerInfoResponse = null;
            GlobalData.RcsTrackerIdentity = null;
            // Zeroing the active generation makes every loop, pending write and queued password
            // holding the old generation see itself as stale, since IsCurrent rejects 0 and any
            // mismatch.
            _activeGeneration = 0;
        }

        if (wasConnected)
            LogDiagnostic(
                $"RCS TCP connection closed: reason={reason}, generation={closedGeneration}, session={GlobalData.RcsSessionId}, trackerConnected={GlobalData.RcsTrackerConnected}.");

        Interlocked.Exchange(ref _lastReceivedTicks, 0);
        GlobalData.RcsSessionId = string.Empty;
        GlobalData.RcsReady = false;
        _bleFramer.Clear();
        SetStatus("RcsStatusDisconnected");
        SetTrackerStatus("RcsTrackerWaiting", connected: false);
    }

    /// <summary>
    /// Discards any partial BLE payload the framer is still holding.
    /// </summary>
    public void DiscardBleBufferedInput()
    {
        _bleFramer.Clear();
    }

    public void Dispose()
    {
        AbortReconnect();
        Close();
        _bleFramer.Dispose();
    }

    private void SendConfiguratorRegistration()
    {
        // Body is the 6 ASCII bytes of *!RCSC followed by the 4-byte ConfiguratorType in machine
        // byte order, 10 bytes in total.
        byte[] body = new byte[10];
        Encoding.ASCII.GetBytes("*!RCSC").CopyTo(body, 0);
        BitConverter.GetBytes(ConfiguratorType).CopyTo(body, 6);
        LogDiagnostic("TX RCS registration request (*!RCSC).");
        SendBody(body);
    }

    private bool SendBody(byte[] body, bool logToTerminal = true)
    {
        NetworkStream? stream;
        long generation;
        // Stream and generation are captured together so a failed write can tell a real error from
        // a Close() that raced it.
        lock (_sync) { stream = _stream; generation = _activeGeneration; }
        if (stream == null) { SetError.Error(Lang.Com_Port_is_closed); return false; }

        try
        {
            byte[] packet = new NtcbPacket(0, ConfiguratorSenderId, body).ToBytes();
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
            // Empty keep-alive packets are an implementation/diagnostic detail, not operator-visible
            // traffic. Keep them out of the Commands terminal while still leaving the protocol unchanged.
            if (logToTerminal && body.Length != 0) QueueBody(body, sent: true);
            return true;
        }
        catch (Exception ex)
        {
            // A generation change means this write failed because the socket was closed on
            // purpose, so nothing is reported.
            if (!IsCurrent(generation))
                // Close() disposed the stream while this write was in flight. It is a
                // requested disconnect (on this thread or the device's), not a failure.
                return false;
            LogDiagnostic("RCS TCP write failed: " + ConnectionErrorMessage.ReasonFrom(ex) + ".");
            Close("write failure");
            AppBus.RaisePortClosed();
            ReportFailure(GlobalData.RcsHost, GlobalData.RcsPort, Lang.Error_writing_to_port, wasConnected: true);
            return false;
        }
    }

    private async Task ReadLoopAsync(long generation, CancellationToken cancellationToken)
    {
        var buffer = new byte[2048];
        string? disconnectReason = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                NetworkStream? stream;
                // The stream is re-read each pass and only while this generation is active, so the
                // loop never reads from a newer connection's socket.
                lock (_sync) stream = _activeGeneration == generation ? _stream : null;
                if (stream == null) break;
                int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                // A zero-byte read is the peer's orderly shutdown, not an error.
                if (read <= 0)
                {
                    disconnectReason = LanguageManager.GetString("RemoteConnectionClosed");
                    LogDiagnostic(
                        $"RCS TCP read returned {read}; remote endpoint closed the connection. generation={generation}.");
                    break;
                }
                ProcessIncoming(generation, buffer[..read]);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            disconnectReason = ConnectionErrorMessage.ReasonFrom(ex);
            LogDiagnostic($"RCS TCP read failed: {disconnectReason}. generation={generation}.");
        }
        finally
        {
            // Only the loop of the live session reports; a cancelled or replaced generation ends
            // silently so a user close is never treated as a lost link.
            if (!cancellationToken.IsCancellationRequested && IsCurrent(generation))
            {
                LogDiagnostic(
                    $"RCS session lost from read loop: reason={disconnectReason ?? LanguageManager.GetString("UnknownConnectionError")}, generation={generation}, session={GlobalData.RcsSessionId}, trackerConnected={GlobalData.RcsTrackerConnected}.");
                Close("read loop ended");
                AppBus.RaisePortClosed();
                ReportFailure(GlobalData.RcsHost, GlobalData.RcsPort,
                    disconnectReason ?? LanguageManager.GetString("UnknownConnectionError"),
                    wasConnected: true);
            }
        }
    }

    private async Task KeepAliveLoopAsync(long generation, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(KeepAliveInterval, cancellationToken).ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested || !IsCurrent(generation)) break;
                // Unlike Bluetooth, RCS is a stream with a logical session above TCP. A half-open
                // TCP connection can accept writes for a long time. Require something from the tracker
                // within the silence timeout; otherwise drop the stale logical session and hand it
                // to the connection manager.
                long lastReceived = Interlocked.Read(ref _lastReceivedTicks);
                // Zero means Close() ran, so the watchdog does not fire on a closed client. With a
                // 12 s tick the drop happens between 4:00 and about 4:12 of silence.
                if (lastReceived != 0 && DateTime.UtcNow - new DateTime(lastReceived, DateTimeKind.Utc) > SilenceTimeout)
                {
                    // Endpoint is captured before Close(), which the report needs once state is
                    // cleared.
                    string lostHost = GlobalData.RcsHost;
                    int lostPort = GlobalData.RcsPort;
                    if (!IsCurrent(generation)) break;
                    LogDiagnostic(
                        $"RCS silence watchdog expired: no inbound bytes for {(DateTime.UtcNow - new DateTime(lastReceived, DateTimeKind.Utc)).TotalSeconds:F1}s; threshold={SilenceTimeout.TotalSeconds:F0}s, generation={generation}.");
                    Close("silence watchdog timeout");
                    AppBus.RaisePortClosed();
                    // Silence goes straight to the connection manager rather than the in-place
                    // retry loop.
                    ReportToRecovery(lostHost, lostPort, LanguageManager.GetString("RcsSessionTimedOut"), wasConnected: true);
                    break;
                }
                ProbeTrackerIfDue(generation);
                // An empty NTCB body is the keep-alive; it is kept out of the terminal log.
                bool sent = SendBody([], logToTerminal: false);
                LogDiagnostic($"TX RCS keep-alive: empty NTCB packet, sent={sent}, generation={generation}.");
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void ProcessIncoming(long generation, byte[] bytes)
    {
        if (!IsCurrent(generation)) return;
        // Any inbound bytes, including empty keep-alives, reset the silence watchdog.
        Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);

        List<byte[]>? complete = null;
        int emptyFrames = 0;
        lock (_sync)
        {
            // Re-checked under the lock because Close() may have run since the check above, and
            // appending to a cleared buffer would mix sessions.
            if (_activeGeneration != generation) return;
            _receiveBuffer = FormatCRC.AddsArrays(_receiveBuffer, bytes);
            // Partial packets stay in _receiveBuffer until the rest arrives; bodies are handled
            // outside the lock so handlers can call back into the client.
            while (NtcbPacket.TryRead(ref _receiveBuffer, out var packet))
                if (packet != null && packet.Body.Length > 0)
                    (complete ??= []).Add(packet.Body);
                else if (packet != null)
                    // Keep-alive traffic is transport noise, not an encoded RCS body.
                    emptyFrames++;
        }

        if (emptyFrames != 0)
            LogDiagnostic(
                $"RX empty NTCB packet(s)={emptyFrames}; no keep-alive response is expected by the RCS protocol, generation={generation}.");

        if (complete == null) return;
        foreach (var body in complete)
        {
            // A handled body may close the session, so remaining bodies from the same read are
            // dropped.
            if (!IsCurrent(generation)) return;
            HandleBody(generation, body);
        }
    }

    private void HandleBody(long generation, byte[] body)
    {
        if (!IsCurrent(generation)) return;
        var received = AppClock.Now;
        ConfiguratorDiagnosticLog.RecordRcs(body, sent: false, received);
        string text = Encoding.ASCII.GetString(body);

        // The firmware's `*!V` self-identification is the authoritative tracker identity.
        if (RcsTrackerInfo.TryParse(text, out var trackerInfo))
        {
            bool identityAccepted;
            lock (_sync)
            {
                identityAccepted = _activeGeneration == generation;
                if (identityAccepted)
                {
                    _lastTrackerInfoResponse = text;
                    GlobalData.RcsTrackerIdentity = trackerInfo;
                }
            }

            if (identityAccepted)
            {
                // Any *!V counts as the answer to an outstanding probe and restarts the probe
                // interval.
                Interlocked.Exchange(ref _lastTrackerProbeSentTicks, 0);
                Interlocked.Exchange(ref _lastTrackerProbeCompletedTicks, DateTime.UtcNow.Ticks);
                // A tracker marked lost by the probe watchdog is restored only once it was already
                // authenticated on this session.
                if (_trackerAuthenticated && !GlobalData.RcsTrackerConnected)
                {
                    LogDiagnostic(
                        $"RX tracker watchdog response: tracker recovered, generation={generation}, session={GlobalData.RcsSessionId}.");
                    SetTrackerStatus("RcsTrackerConnected", connected: true);
                    UpdateReadyState(generation);
                }
                AppBus.RaiseRcsStateChanged();
            }
        }

        if (text.StartsWith("*#RCSC", StringComparison.Ordinal) && text.Length >= 14)
        {
            // The session id is the eight characters after the *#RCSC prefix, so a reply shorter
            // than 14 characters is ignored.
            GlobalData.RcsSessionId = text.Substring(6, 8);
            LogDiagnostic($"RX RCS session granted: session={GlobalData.RcsSessionId}, generation={generation}.");
            SetStatus("RcsStatusConnected");
            UpdateReadyState(generation);
        }
        else if (text.StartsWith("*?PASS", StringComparison.Ordinal))
        {
            _ = HandlePasswordRequestAsync(generation);
        }
        else if (text.StartsWith("*!PASS", StringComparison.Ordinal))
        {
            _emptyPasswordAttempted = false;
            _passwordPromptOpen = false;
            _trackerAuthenticated = true;
            UpdateReadyState(generation);
            ReadMainInfoAfterPassword(generation);
            TrackerAuthenticated?.Invoke();
        }
        else if (body.Length >= 7 && text.StartsWith("*#RCSD", StringComparison.Ordinal))
        {
            // Byte 6 follows the *#RCSD prefix and is the status code; only 0x00 and 0x63 change
            // tracker state.
            switch (body[6])
            {
                case 0x00:
                    LogDiagnostic($"RX tracker status: ATTACHED (code=0x{body[6]:X2}), generation={generation}.");
                    GlobalData.RcsReady = false;
                    Interlocked.Exchange(ref _lastTrackerProbeSentTicks, 0);
                    Interlocked.Exchange(ref _lastTrackerProbeCompletedTicks, DateTime.UtcNow.Ticks);
                    SetTrackerStatus("RcsTrackerConnected", connected: true);
                    // Each attach restarts the login with an empty password, so a later *?PASS
                    // prompts the operator.
                    SendEmptyPasswordAfterTrackerConnect(generation);
                    break;
                case 0x63:
                    LogDiagnostic(
                        $"RX tracker status: DETACHED (code=0x{body[6]:X2}), generation={generation}, session={GlobalData.RcsSessionId}.");
                    lock (_sync)
                    {
                        if (_activeGeneration == generation)
                        {
                            _lastTrackerInfoResponse = null;
                            GlobalData.RcsTrackerIdentity = null;
                        }
                    }
                    GlobalData.RcsReady = false;
                    Interlocked.Exchange(ref _lastTrackerProbeSentTicks, 0);
                    SetTrackerStatus("RcsTrackerDisconnected", connected: false);
                    // Detach forgets authentication so the next attach must log in again and
                    // re-read *!V.
                    _trackerAuthenticated = false;
                    _emptyPasswordAttempted = false;
                    _passwordPromptOpen = false;
                    _mainInfoReadSent = false;
                    break;
                default:
                    LogDiagnostic($"RX tracker status: unknown code=0x{body[6]:X2}, generation={generation}.");
                    SetStatus("RcsStatusCode", body[6].ToString("X2"));
                    break;
            }
        }

        DispatchTunnelledBody(generation, text);

        // Already recorded in the diagnostic log above; only the terminal copy is queued here.
        QueueBody(body, sent: false, recordDiagnostic: false);
    }

    private void DispatchTunnelledBody(long generation, string text)
    {
        // Every body is raised here first, before tunnelled RS485 or BLE handling.
        TrackerCommandReceived?.Invoke(text);
        if (text.StartsWith("*@UC RS485,", StringComparison.OrdinalIgnoreCase))
        {
            RaiseRs485Frame(text.Substring("*@UC RS485,".Length));
        }
        else if (text.StartsWith("*&BLE DATA,HEX,", StringComparison.OrdinalIgnoreCase))
        {
            _bleFramer.Append(text.Substring("*&BLE DATA,HEX,".Length));
        }
        else
        {
            // Any non-BLE-data body ends a run of *&BLE DATA chunks, so the framer emits what it
            // holds.
            _bleFramer.Flush();
            if (text.StartsWith("*&BLE CNCT,", StringComparison.OrdinalIgnoreCase))
            {
                string mac = text.Substring("*&BLE CNCT,".Length).Trim().TrimEnd('\r', '\n', '\0');
                // An empty address or "0" in *&BLE CNCT means the sensor disconnected.
                bool disconnected = mac.Length == 0 || mac == "0";
                LogDiagnostic(
                    $"RX BLE sensor state: {(disconnected ? "DISCONNECTED" : "CONNECTED")}, mac={(disconnected ? "-" : mac)}, generation={generation}, trackerConnected={GlobalData.RcsTrackerConnected}.");
                BleConnectStateChanged?.Invoke(disconnected ? RcsBleConnectState.Disconnected : RcsBleConnectState.Connected,
                    disconnected ? string.Empty : mac);
            }
            else if (text.StartsWith("*@BLE CNCT,ALREADY", StringComparison.OrdinalIgnoreCase))
            {
                BleConnectStateChanged?.Invoke(RcsBleConnectState.Already, string.Empty);
            }
            else if (text.StartsWith("*@BLE CNCT,OK", StringComparison.OrdinalIgnoreCase))
            {
                BleConnectStateChanged?.Invoke(RcsBleConnectState.Connecting, string.Empty);
            }
            else if (text.StartsWith("*@BLE CNCT,BUSY", StringComparison.OrdinalIgnoreCase))
            {
                BleConnectStateChanged?.Invoke(RcsBleConnectState.Busy, string.Empty);
            }
            else if (text.StartsWith("*@BLE CNCT,FAIL", StringComparison.OrdinalIgnoreCase))
            {
                BleConnectStateChanged?.Invoke(RcsBleConnectState.Rejected, string.Empty);
            }
            else if (text.StartsWith("*@BTARCH 4", StringComparison.OrdinalIgnoreCase))
            {
                BleConnectStateChanged?.Invoke(RcsBleConnectState.AttemptFailed, string.Empty);
            }
        }
    }

    private void RaiseRs485Frame(string hex)
    {
        byte[] bytes = Parse.TryHexToBytes(hex);
        // Unparsable or empty hex is dropped without raising either event.
        if (bytes.Length == 0) return;
        Rs485PayloadReceived?.Invoke(bytes);
        // Raw payload always goes out; a frame event needs at least 4 bytes and a CRC-8 over all
        // bytes of 0, i.e. a trailing CRC that checks.
        if (bytes.Length >= 4 && FormatCRC.CalculateCrc8(bytes) == 0)
            Rs485FrameReceived?.Invoke(bytes);
    }

    private static void QueueBody(byte[] body, bool sent, bool recordDiagnostic = true)
    {
        var now = AppClock.Now;
        if (recordDiagnostic) ConfiguratorDiagnosticLog.RecordRcs(body, sent, now);
        GlobalData.EnqueueComData(new ComData
        {
            sent = sent,
            Elapsed = COM._stopwatch.Elapsed,
            Bytes = body.ToArray()
        });
    }

    private static void LogDiagnostic(string message)
        => ApplicationDiagnostics.Record("RCS", message);

    // Staleness test in one expression: no generations ever issued (0) is "not current" for any value.
    private bool IsCurrent(long generation)
    {
        // Generation 0 is never issued, so it is never current, even when the client is closed and
        // _activeGeneration is also 0.
        lock (_sync) return generation != 0 && _activeGeneration == generation;
    }

    /// <summary>Recomputes the aggregate ready flag from source of truth (tracker connected && session &&
    /// the password accepted). De-dupes the AppBus publish so handlers don't fire twice when the tracker
    /// handshake and the RCSC session land close together, and stays false until *!PASS is received.</summary>
    private void UpdateReadyState(long generation)
    {
        if (!IsCurrent(generation)) return;
        bool ready = _trackerAuthenticated && GlobalData.RcsTrackerConnected
                     && !string.IsNullOrWhiteSpace(GlobalData.RcsSessionId);
        // Publishing only on a change keeps near-simultaneous session and authentication replies
        // from raising the event twice.
        if (GlobalData.RcsReady == ready) return;
        GlobalData.RcsReady = ready;
        AppBus.RaiseRcsStateChanged();
    }

    private void ProbeTrackerIfDue(long generation)
    {
        if (!IsCurrent(generation) || !_trackerAuthenticated || !GlobalData.RcsTrackerConnected) return;

        long now = DateTime.UtcNow.Ticks;
        long waitingProbe = Interlocked.Read(ref _lastTrackerProbeSentTicks);
        // While a probe is outstanding no new one is sent; the compare-exchange lets only one
        // caller expire a given probe.
        if (waitingProbe != 0)
        {
            TimeSpan responseAge = new(now - waitingProbe);
            if (responseAge >= TrackerProbeTimeout
                && Interlocked.CompareExchange(ref _lastTrackerProbeSentTicks, 0, waitingProbe) == waitingProbe)
            {
                LogDiagnostic(
                    $"RCS tracker watchdog expired: no response to *?V for {responseAge.TotalSeconds:F1}s, generation={generation}, session={GlobalData.RcsSessionId}.");
                // After 45 s without *!V the tracker alone is marked lost; the TCP session stays
                // up.
                MarkTrackerDisconnectedFromWatchdog(generation);
            }
            return;
        }
        long lastCompleted = Interlocked.Read(ref _lastTrackerProbeCompletedTicks);
        // Next probe is due 30 s after the last answer.
        if (lastCompleted != 0 && new TimeSpan(now - lastCompleted) < TrackerProbeInterval) return;

        if (!SendTextCommand("*?V"))
        {
            LogDiagnostic(
                $"TX tracker watchdog probe failed: command=*?V, generation={generation}.");
            return;
        }
        // The send time is stored only after a successful write, so a failed probe never starts
        // the timeout.
        Interlocked.Exchange(ref _lastTrackerProbeSentTicks, now);
        LogDiagnostic(
            $"TX tracker watchdog probe: command=*?V, generation={generation}.");
    }

    private void MarkTrackerDisconnectedFromWatchdog(long generation)
    {
        if (!IsCurrent(generation) || !GlobalData.RcsTrackerConnected) return;
        lock (_sync)
        {
            if (_activeGeneration == generation)
            {
                _lastTrackerInfoResponse = null;
                GlobalData.RcsTrackerIdentity = null;
            }
        }
        GlobalData.RcsReady = false;
        SetTrackerStatus("RcsTrackerDisconnected", connected: false);
    }

    private static void SetStatus(string key, string argument = "")
    {
        GlobalData.RcsStatusKey = key;
        GlobalData.RcsStatusArgument = argument;
        GlobalData.RcsStatus = GlobalData.FormatRcsStatus();
        AppBus.RaiseRcsStateChanged();
    }

    private static void SetTrackerStatus(string key, bool connected)
    {
        GlobalData.RcsTrackerStatusKey = key;
        GlobalData.RcsTrackerStatus = GlobalData.FormatRcsTrackerStatus();
        GlobalData.RcsTrackerConnected = connected;
        AppBus.RaiseRcsStateChanged();
    }

    private async Task HandlePasswordRequestAsync(long generation)
    {
        if (!IsCurrent(generation)) return;
        bool tryEmpty;
        lock (_sync)
        {
            // First *?PASS of a session answers with an empty password; only a repeated request
            // asks the operator.
            if (!_emptyPasswordAttempted)
            {
                _emptyPasswordAttempted = true;
                tryEmpty = true;
            }
            else
            {
                _mainInfoReadSent = false;
                // A second prompt is not opened while one is already showing.
                if (_passwordPromptOpen) return;
                _passwordPromptOpen = true;
                tryEmpty = false;
            }
        }

        if (tryEmpty)
        {
            await SendPasswordQueuedAsync(string.Empty, generation).ConfigureAwait(false);
            return;
        }

        try
        {
            await ConfiguratorCommandQueue.RunAsync(async () =>
            {
                string? password = await AppBus.RequestRcsPasswordAsync().ConfigureAwait(false);
                // The password is sent only if the session that asked is still live when the
                // operator answers.
                if (password != null && IsCurrent(generation)) SendPassword(password, generation);
            }, _appCancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (_sync)
            {
                // A newer session's prompt flag is left alone.
                if (_activeGeneration == generation)
                    _passwordPromptOpen = false;
            }
        }
    }

    private void SendEmptyPasswordAfterTrackerConnect(long generation)
    {
        _emptyPasswordAttempted = true;
        _mainInfoReadSent = false;
        _ = SendPasswordQueuedAsync(string.Empty, generation);
    }

    private async Task SendPasswordQueuedAsync(string password, long generation)
    {
        try
        {
            await ConfiguratorCommandQueue.RunAsync(() =>
            {
                SendPassword(password, generation);
                return Task.CompletedTask;
            }, _appCancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The lane closed before the password wait began. The disconnect path owns state cleanup.
        }
    }

    private void SendPassword(string password, long generation)
    {
        if (!IsCurrent(generation)) return;
        string command = "*>PASS:" + password;
        SendBody(Encoding.ASCII.GetBytes(command));
    }

    // Requests the tracker's identification reply (*!V) once per session, after the password
    // has been accepted (*!PASS).
    private void ReadMainInfoAfterPassword(long generation)
    {
        if (!IsCurrent(generation)) return;
        // *?V is requested once per session; detach and repeated password requests clear the flag
        // so it is sent again.
        if (_mainInfoReadSent) return;
        _mainInfoReadSent = true;
        _ = SendTextCommand("*?V");
    }

}
