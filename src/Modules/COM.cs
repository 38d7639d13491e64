/*
 * Keeps one COM instance that owns at most one live link at a time: a serial port, a TCP socket,
 * or the RcsClient connection. Opening any link first closes the others. Background read loops
 * pass incoming bytes to ProcessIncoming. There the bytes are split into CRC-checked frames, or
 * flushed as one block after 50 ms of quiet, and queued to GlobalData with timestamps. A
 * one-second port checker spots serial ports that vanish while open. Failures go to
 * ConnectionRecovery with a delegate that reopens the same link. _connectionLock guards the link
 * objects and the suppressed-port sets, and _bufferLock guards the receive buffer and the raw
 * capture; when both are held, _connectionLock is taken first.
 */
using ValraDor.Res.Languages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using static System.Buffer;
using static System.Net.WebRequestMethods;

namespace ValraDor.Modules
{
    public partial class COM
    {
        /// <summary>
        /// Once this token is cancelled, the read loops and the port checker stop, and
        /// ReportSerialFailure and ReportIpFailure report nothing.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// One-shot timer, restarted whenever unframed bytes remain, so it fires only after 50 ms
        /// with no new data. It then queues the leftover bytes as a single frame.
        /// </summary>
        private readonly System.Timers.Timer _flushTimer;
        /// <summary>
        /// Read and replaced only under _bufferLock; while it is set, ProcessIncoming skips framing
        /// and sends every byte to the capture.
        /// </summary>
        private RawCapture? _rawCapture;
        private TcpClient? _tcpClient;
        private NetworkStream? _tcpStream;
        private CancellationTokenSource? _ipCts;
        private readonly RcsClient _rcsClient;
        /// <summary>
        /// ClosePort does not clear this, so ReportSerialFailure can still build a reopen delegate
        /// after the port has been torn down.
        /// </summary>
        private SerialSettings? _lastSerialSettings;
        /// <summary>
        /// Each serial read loop compares this field to the port it was started with and exits once
        /// it points elsewhere or is null.
        /// </summary>
        public static SerialPort? _serialPort;

        /// <summary>
        /// Set by the constructor, so the most recently built COM is the one every static member
        /// uses.
        /// </summary>
        public static COM? Instance { get; private set; }

        public static bool IsOpen => Instance?.IsConnectionOpen() ?? false;

        private readonly object _bufferLock = new();
        private readonly object _connectionLock = new();
        /// <summary>
        /// Ports hidden from GetAvailablePorts because they disappeared while open. One leaves this
        /// set only after it has been missing from enumeration once and then reported again.
        /// </summary>
        private readonly HashSet<string> _suppressedPorts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Suppressed ports seen absent from enumeration at least once; being in here is what lets
        /// a returning port become visible again.
        /// </summary>
        private readonly HashSet<string> _missingSuppressedPorts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Received bytes not yet queued as a frame; only touched under _bufferLock.
        /// </summary>
        private byte[] _receiveBuffer = Array.Empty<byte>();
        /// <summary>
        /// Port list from the last PortsListChanged event, used to raise the event only when the
        /// sorted list changes.
        /// </summary>
        private string[] _oldPorts = Array.Empty<string>();

        /// <summary>
        /// A static field initializer, so this starts when the COM type is initialized; queued
        /// frames carry its Elapsed time, not wall-clock time.
        /// </summary>
        public static readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private sealed record SerialSettings(string PortName, int BaudRate, Parity Parity, int DataBits, StopBits StopBits);

        public COM(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            // AutoReset false makes Elapsed fire once per Start, so RestartFlushTimer acts as a
            // debounce.
            _flushTimer = new System.Timers.Timer(50) { AutoReset = false };
            _flushTimer.Elapsed += (_, _) => FlushReceiveBuffer();
            _rcsClient = new RcsClient(cancellationToken);
            // Instance must be assigned before the checker starts, because the checker calls
            // IsOpen, which reads Instance.
            Instance = this;
            // Start the port checker in the background
            _ = PortCheckerAsync();
        }

        public string[] GetAvailablePorts()
        {
            try
            {
                // The suppressed sets are refreshed from this raw list before filtering, so a port
                // that just returned can be shown in the same call.
                var ports = SerialPort.GetPortNames();
                RefreshSuppressedPorts(ports);
                // Duplicates are removed case-insensitively, and COM ports are sorted by number,
                // so COM2 comes before COM10. Names without a COM number sort last,
                // alphabetically.
                return ports
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(IsPortVisible)
                    .OrderBy(GetPortSortKey)
                    .ThenBy(port => port, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                // Enumeration can throw; callers then see no ports instead of an exception.
                return Array.Empty<string>();
            }
        }

        public void OpenPort(string portName, int baudRate, Parity parity, int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            // Remembered separately from the open port so a dropped connection can be restored automatically.
            _lastSerialSettings = new SerialSettings(portName, baudRate, parity, dataBits, stopBits);

            SerialPort? oldSerialPort;
            try
            {
                // Every transport is torn down inside the lock before the new port is assigned, so
                // no two links are open at once.
                lock (_connectionLock)
                {
                    oldSerialPort = DetachSerialPort();
                    DisposeSerialPort(oldSerialPort);
                    CloseIp();
                    CloseRcs();

                    // DTR and RTS are asserted on open, and reads and writes time out after 100
                    // ms.
                    _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                    {
                        ReadTimeout = 100,
                        WriteTimeout = 100,
                        DtrEnable = true,
                        RtsEnable = true
                    };

                    _serialPort.Open();
                    // Bytes left in the driver buffers from before the open are dropped, so the
                    // read loop sees only new traffic.
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    // Fire-and-forget; the loop holds this exact SerialPort object and ends once
                    // _serialPort is replaced or cleared.
                    _ = ReadSerialLoopAsync(_serialPort);
                }

                lock (_bufferLock)
                {
                    _receiveBuffer = Array.Empty<byte>();
                }

                GlobalData.LastPort = portName;
                AppBus.RaisePortOpened();

            }
            catch (Exception ex)
            {
                lock (_connectionLock)
                {
                    // _serialPort already points at the port that failed to open, so this detaches
                    // and disposes that new object, not a previous one.
                    oldSerialPort = DetachSerialPort();
                }
                DisposeSerialPort(oldSerialPort);

                // wasConnected is false because the open itself failed; no link was ever working.
                ReportSerialFailure(portName, ConnectionErrorMessage.ReasonFrom(ex), wasConnected: false);
                AppBus.RaisePortClosed();
            }
        }

        /// <summary>
        /// Detaches the serial port and closes IP and RCS under the lock, then disposes the serial
        /// port outside it. PortClosed is raised in finally, even when nothing was open.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                SerialPort? oldSerialPort;
                lock (_connectionLock)
                {
                    oldSerialPort = DetachSerialPort();
                    CloseIp();
                    CloseRcs();
                }

                DisposeSerialPort(oldSerialPort);
            }
            catch
            {
                // the port is already unusable if closing throws; there is nothing more to do
            }
            finally
            {
                AppBus.RaisePortClosed();
            }
        }

        private void ReportSerialFailure(string portName, string reason, bool wasConnected)
        {
            // An application-initiated close (language change, port switch, app exit) is not a failure.
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The settings are copied into a local now, so the reopen delegate reuses the settings
            // current at report time.
            var settings = _lastSerialSettings;
            ConnectionRecovery.Report(
                new ConnectionFailure(portName, reason, wasConnected),
                settings == null
                    ? null
                    : () =>
                    {
                        // OpenPort is synchronous and reports its own failures, so the delegate
                        // just returns a completed task.
                        OpenPort(settings.PortName, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits);
                        return Task.CompletedTask;
                    });
        }

        private void ReportIpFailure(string host, int port, string reason, bool wasConnected)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The delegate calls OpenIpAsync with the same host and port; that method closes any
            // current link before connecting.
            ConnectionRecovery.Report(
                new ConnectionFailure($"{host}:{port}", reason, wasConnected),
                () => OpenIpAsync(host, port));
        }

        /// <summary>
        /// Writes a request frame using either the active serial port or TCP/IP.
        /// </summary>
        /// <param name="bytes">Complete request frame to write.</param>
        /// <returns><see langword="true"/> when the write succeeds; otherwise <see langword="false"/>.</returns>
        public static bool SendFrame(byte[] bytes)
        {
            var instance = Instance;
            if (instance == null)
            {
                SetError.Error(Res.Languages.Lang.Com_Port_is_closed);
                return false;
            }

            // RCS frames go through the RS-485 path of RcsClient; serial and IP frames go through
            // SendData.
            return GlobalData.Transport == TransportKind.Rcs
                ? instance._rcsClient.SendRs485Frame(bytes)
                : SendData(bytes);
        }

        /// <summary>
        /// This accessor and the similar RCS events below attach handlers to the RcsClient of the
        /// current Instance. With no Instance, the add or remove does nothing.
        /// </summary>
        public static event Action<byte[]>? RcsFrameReceived
        {
            add
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.Rs485FrameReceived += value;
                }
            }
            remove
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.Rs485FrameReceived -= value;
                }
            }
        }

        public static event Action<byte[]>? RcsPayloadReceived
        {
            add
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.Rs485PayloadReceived += value;
                }
            }
            remove
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.Rs485PayloadReceived -= value;
                }
            }
        }

        public static event Action<byte[]>? RcsBleDataReceived
        {
            add
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.BleDataReceived += value;
                }
            }
            remove
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.BleDataReceived -= value;
                }
            }
        }

        public static void DiscardRcsBleBufferedInput()
        {
            Instance?._rcsClient.DiscardBleBufferedInput();
        }

        public static event Action<RcsBleConnectState, string?>? RcsBleConnectStateChanged
        {
            add
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.BleConnectStateChanged += value;
                }
            }
            remove
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.BleConnectStateChanged -= value;
                }
            }
        }

        public static event Action<string>? RcsTrackerCommandReceived
        {
            add
            {
                var instance = Instance;
                if (instance == null)
                {
                    return;
                }

                // After subscribing, the new handler is called once right away with the cached
                // tracker-info response, if there is one. Other handlers are not called again.
                instance._rcsClient.TrackerCommandReceived += value;
                var cached = instance._rcsClient.LastTrackerInfoResponse;
                if (cached != null && value != null)
                {
                    value(cached);
                }
            }
            remove
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.TrackerCommandReceived -= value;
                }
            }
        }

        public static event Action? RcsTrackerAuthenticated
        {
            add
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.TrackerAuthenticated += value;
                }
            }
            remove
            {
                var instance = Instance;
                if (instance != null)
                {
                    instance._rcsClient.TrackerAuthenticated -= value;
                }
            }
        }

        /// <summary>
        /// Picks the path from GlobalData.Transport. RCS here uses SendCommand, which differs from
        /// the RS-485 path of SendFrame.
        /// </summary>
        public static bool SendData(byte[] bytes)
        {
            var instance = Instance;
            if (instance == null)
            {
                SetError.Error(Res.Languages.Lang.Com_Port_is_closed);
                return false;
            }

            if (GlobalData.Transport == TransportKind.Ip)
            {
                return instance.SendIpData(bytes);
            }

            if (GlobalData.Transport == TransportKind.Rcs)
            {
                return instance._rcsClient.SendCommand(bytes);
            }

            SerialPort? serialPort;

            // The port is read under the lock, but the write happens outside it, so a slow write
            // does not block open or close.
            lock (instance._connectionLock)
            {
                serialPort = _serialPort;
                // Usable means open and still listed by the OS, so a port whose device was
                // unplugged is refused before the write.
                if (!IsSerialPortUsable(serialPort))
                {
                    serialPort = null;
                }
            }

            if (serialPort != null)
            {
                try
                {
                    serialPort.Write(bytes, 0, bytes.Length);
                    // Only a write that completes is logged as a sent frame.
                    instance.QueueFrame(bytes, sent: true);
                    return true;
                }
                catch
                {
                    // The write failed mid-frame; the port can no longer be trusted.
                    string failedPort = serialPort.PortName;
                    // The port name is read before ClosePort, because ClosePort detaches and
                    // disposes the port.
                    instance.ClosePort();
                    instance.ReportSerialFailure(
                        failedPort, Res.Languages.Lang.Error_writing_to_port, wasConnected: true);
                    return false;
                }
            }
            else
            {
                SetError.Error(Res.Languages.Lang.Com_Port_is_closed);
                return false;
            }
        }

        public static bool SendRcsCommand(string command)
        {
            var instance = Instance;
            if (instance == null)
            {
                SetError.Error(Res.Languages.Lang.Com_Port_is_closed);
                return false;
            }

            return instance._rcsClient.SendTextCommand(command);
        }

        public async Task OpenIpAsync(string host, int port)
        {
            try
            {
                // Closes every current link first, which also raises PortClosed before the new
                // connection is attempted.
                ClosePort();

                var client = new TcpClient();
                // Linked to the app token, so the connect stops on shutdown or after 5 seconds,
                // whichever comes first.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
                await client.ConnectAsync(host, port, timeoutCts.Token);

                var stream = client.GetStream();
                // Token source owned by this connection; CloseIp cancels it to stop the read loop
                // started below.
                var ipCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);

                // The fields are published only after the connect succeeds, so SendIpData never
                // sees a half-open socket.
                lock (_connectionLock)
                {
                    _tcpClient = client;
                    _tcpStream = stream;
                    _ipCts = ipCts;
                }

                lock (_bufferLock)
                {
                    _receiveBuffer = Array.Empty<byte>();
                }

                GlobalData.IpHost = host;
                GlobalData.IpPort = port;
                AppBus.RaisePortOpened();

                // Started after PortOpened is raised, so listeners are told of the link before any
                // received frame is queued.
                _ = ReadIpLoopAsync(stream, ipCts.Token);
            }
            catch (Exception ex)
            {
                // If the app token caused the failure, ReportIpFailure returns at once and no
                // recovery is scheduled.
                CloseIp();
                AppBus.RaisePortClosed();
                ReportIpFailure(host, port, ConnectionErrorMessage.ReasonFrom(ex), wasConnected: false);
            }
        }

        public Task OpenRcsAsync(string host, int port)
        {
            ClosePort();
            return _rcsClient.OpenAsync(host, port);
        }

        private bool SendIpData(byte[] bytes)
        {
            NetworkStream? stream;
            TcpClient? client;

            lock (_connectionLock)
            {
                stream = _tcpStream;
                client = _tcpClient;
            }

            // Both a null stream and a client that no longer reports Connected count as closed.
            if (stream == null || client?.Connected != true)
            {
                SetError.Error(Res.Languages.Lang.Com_Port_is_closed);
                return false;
            }

            try
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                QueueFrame(bytes, sent: true);
                return true;
            }
            catch
            {
                CloseIp();
                AppBus.RaisePortClosed();
                // Host and port come from GlobalData, as stored by the last successful
                // OpenIpAsync.
                ReportIpFailure(
                    GlobalData.IpHost, GlobalData.IpPort, Res.Languages.Lang.Error_writing_to_port, wasConnected: true);
                return false;
            }
        }

        private async Task ReadIpLoopAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            // One 1024-byte buffer is reused for every read, so each chunk is copied by the range
            // slice before it is handed on.
            byte[] buffer = new byte[1024];
            string? disconnectReason = null;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                    // A read of zero bytes means the peer closed the connection.
                    if (bytesRead <= 0)
                    {
                        disconnectReason = LanguageManager.GetString("RemoteConnectionClosed");
                        break;
                    }

                    ProcessIncoming(buffer[..bytesRead]);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Closed on purpose.
            }
            catch (Exception ex)
            {
                disconnectReason = ConnectionErrorMessage.ReasonFrom(ex);
            }
            finally
            {
                // A superseded read loop must never tear down the connection that replaced it.
                if (!cancellationToken.IsCancellationRequested)
                {
                    CloseIp();
                    AppBus.RaisePortClosed();
                    ReportIpFailure(
                        GlobalData.IpHost, GlobalData.IpPort,
                        disconnectReason ?? LanguageManager.GetString("UnknownConnectionError"),
                        wasConnected: true);
                }
            }
        }

        /// <summary>
        /// Takes the three objects and clears the fields under the lock, then tears them down
        /// outside it. Each step has its own try, so one failure does not skip the rest.
        /// </summary>
        private void CloseIp()
        {
            CancellationTokenSource? ipCts;
            NetworkStream? stream;
            TcpClient? client;

            lock (_connectionLock)
            {
                ipCts = _ipCts;
                stream = _tcpStream;
                client = _tcpClient;
                _ipCts = null;
                _tcpStream = null;
                _tcpClient = null;
            }

            try
            {
                // Cancelling first lets the read loop see a cancelled token, so its finally block
                // reports no failure for this deliberate close.
                ipCts?.Cancel();
            }
            catch
            {
                // the token source may already have been disposed by a superseded read loop
            }

            try
            {
                stream?.Dispose();
            }
            catch
            {
                // the stream may already have been closed or aborted
            }

            try
            {
                client?.Close();
            }
            catch
            {
                // the client may already have been closed or aborted
            }

            try
            {
                ipCts?.Dispose();
            }
            catch
            {
                // the token source may already have been disposed by a superseded read loop
            }
        }

        private void CloseRcs()
        {
            // Reconnecting is stopped before the close, so the client does not reconnect after
            // being closed on request.
            _rcsClient.AbortReconnect();
            _rcsClient.Close("requested");
        }

        /// <summary>
        /// Polls the OS port list once a second until the app token is cancelled; a failure in one
        /// pass waits for the next.
        /// </summary>
        private async Task PortCheckerAsync()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    string[] ports = GetAvailablePorts();
                    string? disconnectedPort = GetDisconnectedSerialPortName(ports);
                    if (!string.IsNullOrWhiteSpace(disconnectedPort))
                    {
                        // The vanished port is hidden before the list is raised, so it is not
                        // offered again until it has gone missing and come back.
                        SuppressPort(disconnectedPort);
                        ClosePort();
                        ReportSerialFailure(
                            disconnectedPort, LanguageManager.GetString("PortNoLongerAvailable"), wasConnected: true);
                        // Queried again after closing, so the list raised below matches the state
                        // after the close.
                        ports = GetAvailablePorts();
                    }

                    if (!ports.SequenceEqual(_oldPorts))
                    {
                        _oldPorts=ports;
                        // The second argument is true when no link is open after this pass.
                        AppBus.RaisePortsListChanged(ports, !IsOpen);
                    }
                }
                catch
                {
                    // System.IO.Ports.SerialPort.GetPortNames() may fail while another app enumerates
                    // COM ports. Keep the app responsive and retry on the next check.
                }

                try
                {
                    await Task.Delay(1000, _cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Delay throws when the app token is cancelled, which ends the loop.
                    break;
                }
            }
        }

        /// <summary>
        /// Polls BytesToRead, reading whatever is waiting, or sleeping 10 ms when nothing is, until
        /// the port is closed, replaced, or the app token is cancelled.
        /// </summary>
        private async Task ReadSerialLoopAsync(SerialPort serialPort)
        {
            while (!_cancellationToken.IsCancellationRequested && serialPort == _serialPort)
            {
                try
                {
                    if (!serialPort.IsOpen)
                    {
                        break;
                    }

                    int bytesToRead = serialPort.BytesToRead;
                    if (bytesToRead > 0)
                    {
                        byte[] buffer = new byte[bytesToRead];
                        // Read may return fewer bytes than were available, so only the part
                        // actually read is passed on.
                        int bytesRead = serialPort.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            ProcessIncoming(buffer[..bytesRead]);
                        }
                    }
                    else
                    {
                        await Task.Delay(10, _cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Only report a failure if this loop still owns the open port; a superseded or
                    // deliberately closed port throws here too, and must not reopen a connection.
                    if (serialPort == _serialPort)
                    {
                        string failedPort = serialPort.PortName;
                        string reason = ConnectionErrorMessage.ReasonFrom(ex);
                        ClosePort();
                        ReportSerialFailure(failedPort, reason, wasConnected: true);
                    }

                    break;
                }
            }
        }


        /// <summary>
        /// Runs on whichever read loop got the bytes, and holds _bufferLock throughout, so chunks
        /// from one loop are handled one at a time.
        /// </summary>
        private void ProcessIncoming(byte[] incoming)
        {
            lock (_bufferLock)
            {
                if (_rawCapture != null)
                {
                    // During a raw capture each chunk is logged as received as it comes, not
                    // joined into frames.
                    _rawCapture.Append(incoming);
                    QueueFrame(incoming, sent: false);
                    return;
                }

                _receiveBuffer = FormatCRC.AddsArrays(_receiveBuffer, incoming);

                // Format 2 skips CRC framing: the bytes pile up and are flushed as one frame once
                // 50 ms pass with no new data.
                if (GlobalData.format != 2)
                {
                    // Takes as many complete frames as the buffer holds; a 12-byte buffer made of
                    // a 5-byte and a 6-byte frame yields two frames and leaves 1 byte.
                    while (TryGetFrameLength(_receiveBuffer, out int frameLength))
                    {
                        byte[] frame = _receiveBuffer[..frameLength];
                        _receiveBuffer = _receiveBuffer[frameLength..];
                        QueueFrame(frame, sent: false);
                    }

                    // A partial frame is left; if no more bytes come within 50 ms, it is flushed
                    // as it is.
                    if (_receiveBuffer.Length > 0)
                    {
                        RestartFlushTimer();
                    }
                    else
                    {
                        // Nothing is pending, so a flush that is still armed would have nothing to
                        // send.
                        _flushTimer.Stop();
                    }
                }
                else
                {
                    RestartFlushTimer();
                }
            }
        }

        /// <summary>
        /// Tries prefixes from 4 bytes up and takes the shortest one whose CRC comes out zero:
        /// CRC-8 for format 0, Modbus CRC-16 for format 1. Every other format value returns false,
        /// so its bytes are only ever flushed by the timer.
        /// </summary>
        private bool TryGetFrameLength(byte[] buffer, out int frameLength)
        {
            frameLength = 0;

            if (buffer.Length < 4 || GlobalData.format == 2)
            {
                return false;
            }

            for (int length = 4; length <= buffer.Length; length++)
            {
                // Each pass copies a new prefix and runs the CRC over it, so a long buffer with no
                // valid frame costs one full CRC per length.
                byte[] candidate = buffer[..length];
                bool valid = GlobalData.format switch
                {
                    0 => FormatCRC.CalculateCrc8(candidate) == 0,
                    1 => FormatCRC.CalculateCRC16Modbusushort(candidate) == 0,
                    _ => false,
                };

                if (valid)
                {
                    frameLength = length;
                    break;
                }
            }

            return frameLength > 0;
        }

        /// <summary>
        /// Runs on a timer thread, so it takes the same lock as ProcessIncoming before reading and
        /// clearing the buffer.
        /// </summary>
        private void FlushReceiveBuffer()
        {
            lock (_bufferLock)
            {
                if (_receiveBuffer.Length == 0)
                {
                    return;
                }

                QueueFrame(_receiveBuffer, sent: false);
                _receiveBuffer = Array.Empty<byte>();
            }
        }

        private void QueueFrame(byte[] frame, bool sent)
        {
            // Empty input is dropped, so neither the log nor the queue gets zero-length entries.
            if (frame.Length == 0)
            {
                return;
            }

            var sentAt = AppClock.Now;
            // Every transport other than IP, RCS included, is labelled COM.
            var source = GlobalData.Transport == TransportKind.Ip ? "IP" : "COM";
            ConfiguratorDiagnosticLog.RecordCom(frame, sent, sentAt, source);

            GlobalData.EnqueueComData(
                new ComData
                {
                    sent = sent,
                    Elapsed = _stopwatch.Elapsed,
                    Bytes = frame.ToArray(),
                });
        }

        private void RestartFlushTimer()
        {
            // Stop then Start resets the countdown, so the 50 ms run from the latest chunk.
            _flushTimer.Stop();
            _flushTimer.Start();
        }

        /// <summary>
        /// Captures everything the target port sends until it goes quiet, so an upload can verify
        /// what actually reached the device even when its bootloader speaks a different protocol.
        /// </summary>
        /// <param name="onComplete">Receives the raw capture once the port has been idle for <paramref name="idleGap"/>.</param>
        /// <param name="idleGap">Quiet period that ends the capture.</param>
        /// <param name="maxDuration">Hard upper bound on one capture.</param>
        /// <returns><see langword="null"/> when no port is open or the port is busy; otherwise a disposable that ends the capture.</returns>
        public static IDisposable? BeginRawCapture(Action<byte[]> onComplete, TimeSpan idleGap, TimeSpan maxDuration)
        {
            // Returns null when no Instance exists or a capture is already running.
            return Instance?.StartRawCapture(onComplete, idleGap, maxDuration);
        }

        private IDisposable? StartRawCapture(Action<byte[]> onComplete, TimeSpan idleGap, TimeSpan maxDuration)
        {
            lock (_bufferLock)
            {
                if (_rawCapture != null)
                {
                    return null;
                }

                // None of the normal receive buffering applies during a raw capture; whatever was
                // buffered belongs to an earlier exchange and must not be mixed in here.
                _flushTimer.Stop();
                _receiveBuffer = Array.Empty<byte>();
                _rawCapture = new RawCapture(onComplete, idleGap, maxDuration, this);
                return _rawCapture;
            }
        }

        /// <summary>
        /// Clears the slot only if this capture still holds it, so a late-ending old capture cannot
        /// remove a newer one.
        /// </summary>
        private void EndRawCapture(RawCapture capture)
        {
            lock (_bufferLock)
            {
                if (_rawCapture == capture)
                {
                    _rawCapture = null;
                }
            }
        }

        private bool IsConnectionOpen()
        {
            lock (_connectionLock)
            {
                // True if any one of the serial, TCP or RCS links is live.
                return IsSerialPortUsable(_serialPort) || _tcpClient?.Connected == true || _rcsClient.IsOpen;
            }
        }

        /// <summary>
        /// Returns null when no serial port is assigned. Otherwise it returns the port name when
        /// the name is missing from the given list, or when IsOpen is false or throws.
        /// </summary>
        private string? GetDisconnectedSerialPortName(string[] availablePorts)
        {
            lock (_connectionLock)
            {
                if (_serialPort == null)
                {
                    return null;
                }

                string portName = _serialPort.PortName;
                bool portExists = availablePorts.Contains(portName, StringComparer.OrdinalIgnoreCase);
                bool portOpen;

                try
                {
                    portOpen = _serialPort.IsOpen;
                }
                catch
                {
                    portOpen = false;
                }

                return portExists && portOpen ? null : portName;
            }
        }

        /// <summary>
        /// Callers hold _connectionLock, and this takes _bufferLock inside it, which keeps the lock
        /// order used throughout the class. A running read loop sees the null field and exits.
        /// </summary>
        private SerialPort? DetachSerialPort()
        {
            _flushTimer.Stop();

            lock (_bufferLock)
            {
                _receiveBuffer = Array.Empty<byte>();
            }

            var oldSerialPort = _serialPort;
            _serialPort = null;
            return oldSerialPort;
        }

        /// <summary>
        /// Close and Dispose are guarded separately, so a failed Close still lets Dispose run.
        /// </summary>
        private static void DisposeSerialPort(SerialPort? serialPort)
        {
            if (serialPort == null)
            {
                return;
            }

            try
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }
            catch
            {
                // The serial driver may already have removed the port.
            }

            try
            {
                serialPort.Dispose();
            }
            catch
            {
                // Ignore disposal failures for disconnected drivers.
            }
        }

        private static bool IsSerialPortUsable(SerialPort? serialPort)
        {
            if (serialPort == null || !serialPort.IsOpen)
            {
                return false;
            }

            try
            {
                // The OS port list is fetched again on each check, so each serial write starts
                // with one enumeration. An enumeration error counts as unusable.
                return SerialPort.GetPortNames()
                    .Contains(serialPort.PortName, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps COM7 to 7. Bare COM, COMX, or names not starting with COM get int.MaxValue, so they
        /// sort after every numbered port.
        /// </summary>
        private static int GetPortSortKey(string port)
        {
            if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(port.AsSpan(3), out int number))
            {
                return number;
            }

            return int.MaxValue;
        }

        private bool IsPortVisible(string portName)
        {
            lock (_connectionLock)
            {
                return !_suppressedPorts.Contains(portName);
            }
        }

        /// <summary>
        /// The missing mark is cleared, so a freshly suppressed port must vanish from enumeration
        /// again before it can come back.
        /// </summary>
        private void SuppressPort(string portName)
        {
            lock (_connectionLock)
            {
                _suppressedPorts.Add(portName);
                _missingSuppressedPorts.Remove(portName);
            }
        }

        /// <summary>
        /// Example for a suppressed COM4: while still listed, it stays hidden; in a scan without
        /// it, it is marked missing; in a later scan where it is listed again, it is removed from
        /// both sets and shows again.
        /// </summary>
        private void RefreshSuppressedPorts(string[] reportedPorts)
        {
            lock (_connectionLock)
            {
                if (_suppressedPorts.Count == 0)
                {
                    return;
                }

                // Iterates over a copy, because entries may be removed from the set inside the
                // loop.
                foreach (string portName in _suppressedPorts.ToArray())
                {
                    bool stillReported = reportedPorts.Contains(portName, StringComparer.OrdinalIgnoreCase);
                    if (!stillReported)
                    {
                        _missingSuppressedPorts.Add(portName);
                        continue;
                    }

                    if (_missingSuppressedPorts.Contains(portName))
                    {
                        _suppressedPorts.Remove(portName);
                        _missingSuppressedPorts.Remove(portName);
                    }
                }
            }
        }
    }
}
