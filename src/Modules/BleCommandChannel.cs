/*
 * Turns a text-based BLE transport into a request/response channel: outgoing commands are sent as
 * one comma-joined line, and incoming text is split into lines by the accumulator, parsed and
 * routed. Each received line goes first to an active streaming request, then to the pending
 * request whose acknowledgements it matches, and otherwise is raised as an unsolicited message.
 * The _gate lock guards the accumulator and both request slots, which the sending tasks and the
 * transport callbacks share. Replies become BleCommandResult outcomes, with WRN read as
 * unauthorized and GLE ending a stream as rejected.
 */
using System.Text;

namespace ValraDor.Modules;

public sealed class BleCommandChannel : IDisposable
{
    public static readonly TimeSpan LocalTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RcsTimeout = TimeSpan.FromSeconds(30);
    private const string WarningCommand = "WRN";
    private readonly IBleTransport _transport;
    private readonly TimeSpan _timeout;
    private readonly BleGaLineAccumulator _accumulator = new();
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most one request awaiting a reply; assigning a new one replaces the previous, whose
    /// task can then end only by its own timeout or cancellation.
    /// </summary>
    private Pending? _pending;
    private StreamingPending? _streaming;
    private bool _disposed;

    public BleCommandChannel(IBleTransport transport, TimeSpan? timeout = null)
    {
        _transport = transport;
        _timeout = timeout ?? LocalTimeout;
        // These handlers stay attached until Dispose, so the transport keeps this channel alive
        // until then.
        _transport.TextReceived += OnTextReceived;
        _transport.StatusChanged += OnTransportStatusChanged;
    }

    public event Action<string, byte[]>? RawReceived;
    public event Action<BleGaMessage>? MessageReceived;
    public event Action<string>? CommandStarted;
    public event Action<string, BleCommandResult>? CommandCompleted;
    public bool IsConnected => _transport.IsConnected;

    public async Task<BleCommandResult> SendAsync(string command, IReadOnlyList<BleGaArgument> arguments,
        IReadOnlyList<string> acks, CancellationToken cancellationToken = default, bool reportProgress = true)
    {
        // An unconnected transport returns NotSent without raising CommandStarted or
        // CommandCompleted.
        if (!_transport.IsConnected)
            return BleCommandResult.NotSent;
        if (reportProgress)
            CommandStarted?.Invoke(command);

        var result = await ConfiguratorCommandQueue.RunAsync(async () =>
        {
            // TrySetResult is called under _gate from the transport callback; running
            // continuations asynchronously keeps the awaiting code from running inline inside that
            // lock on the receive thread.
            var completion = new TaskCompletionSource<BleGaMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var pending = new Pending(acks, completion);
            // The slot is filled before sending, so a reply that arrives right after the write
            // still finds its waiter.
            lock (_gate) _pending = pending;
            try
            {
                if (!await _transport.SendTextAsync(Format(command, arguments), true).ConfigureAwait(false))
                    return BleCommandResult.NotSent;
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(_timeout);
                // Both the timeout and caller cancellation complete with null, which Classify
                // reports as Timeout rather than throwing; the clock starts only after the send
                // has finished.
                using var registration = timeoutSource.Token.Register(() => completion.TrySetResult(null));
                return Classify(await completion.Task.ConfigureAwait(false), acks);
            }
            finally
            {
                // The reference check keeps this cleanup from clearing a newer request installed
                // in the meantime.
                lock (_gate)
                    if (ReferenceEquals(_pending, pending))
                        _pending = null;
            }
        }, cancellationToken).ConfigureAwait(false);
        // If RunAsync throws, this line is skipped and no CommandCompleted is raised.
        if (reportProgress)
            CommandCompleted?.Invoke(command, result);
        return result;
    }

    public async Task<BleCommandResult> SendStreamingAsync(string command, IReadOnlyList<BleGaArgument> arguments,
        Func<string, BleGaMessage?, bool> onLine, TimeSpan idleTimeout, CancellationToken cancellationToken = default,
        Func<bool>? madeProgress = null)
    {
        if (!_transport.IsConnected)
            return BleCommandResult.NotSent;
        return await ConfiguratorCommandQueue.RunAsync(async () =>
        {
            // Streaming has no single response line: every record must arrive within idleTimeout of the last.
            var completion = new TaskCompletionSource<BleGaMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
            StreamingPending pending;
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Every incoming line re-arms the timer, because each CancelAfter call replaces the
            // previous deadline; once the token has fired it is left alone.
            pending = new StreamingPending(onLine, completion, () =>
            {
                if (!timeoutSource.IsCancellationRequested)
                    timeoutSource.CancelAfter(idleTimeout);
            }, madeProgress);
            lock (_gate) _streaming = pending;
            try
            {
                if (!await _transport.SendTextAsync(Format(command, arguments), true).ConfigureAwait(false))
                    return BleCommandResult.NotSent;
                // Example: with a 5 s idle timeout and lines at 1 s and 4 s after this point, the
                // deadline moves to 9 s.
                timeoutSource.CancelAfter(idleTimeout);
                using var registration = timeoutSource.Token.Register(() => completion.TrySetResult(null));
                var terminator = await completion.Task.ConfigureAwait(false);
                // Unlike SendAsync, caller cancellation surfaces as OperationCanceledException
                // here instead of a Timeout result.
                cancellationToken.ThrowIfCancellationRequested();
                if (terminator is null)
                    return new BleCommandResult { Outcome = IsConnected ? BleCommandOutcome.Timeout : BleCommandOutcome.Disconnected };
                if (string.Equals(terminator.Command, WarningCommand, StringComparison.OrdinalIgnoreCase))
                    return new BleCommandResult { Outcome = BleCommandOutcome.Unauthorized, Message = terminator };
                if (string.Equals(terminator.Command, "GLE", StringComparison.OrdinalIgnoreCase))
                    return new BleCommandResult { Outcome = BleCommandOutcome.Rejected, Message = terminator };
                return new BleCommandResult { Outcome = BleCommandOutcome.Success, Message = terminator };
            }
            finally
            {
                lock (_gate)
                    if (ReferenceEquals(_streaming, pending))
                        _streaming = null;
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Goes around the queue and both request slots, so any reply reaches callers only through the
    /// events.
    /// </summary>
    public Task<bool> SendRawTextAsync(string command, CancellationToken cancellationToken = default) =>
        _transport.IsConnected ? _transport.SendTextAsync(command, true) : Task.FromResult(false);

    private static BleCommandResult Classify(BleGaMessage? answer, IReadOnlyList<string> acks)
    {
        if (answer is null)
            return new BleCommandResult { Outcome = BleCommandOutcome.Timeout };
        if (string.Equals(answer.Command, WarningCommand, StringComparison.OrdinalIgnoreCase))
            return new BleCommandResult { Outcome = BleCommandOutcome.Unauthorized, Message = answer };
        // Only the first acknowledgement counts as success. Example: with acks ["OK", "ERR"], an
        // "ERR" reply completes the wait through Pending.Matches but is classified Rejected.
        var success = acks.Count > 0 && MatchesAcknowledgement(answer.Command, acks[0]);
        return new BleCommandResult { Outcome = success ? BleCommandOutcome.Success : BleCommandOutcome.Rejected, Message = answer };
    }

    /// <summary>
    /// Each argument is appended as its ToString text after a comma, so command X with arguments a
    /// and b becomes "X,a,b".
    /// </summary>
    internal static string Format(string command, IReadOnlyList<BleGaArgument>? arguments)
    {
        if (arguments is null || arguments.Count == 0)
            return command;
        var builder = new StringBuilder(command);
        foreach (var argument in arguments)
            builder.Append(',').Append(argument);
        return builder.ToString();
    }

    private void OnTextReceived(string text, byte[] bytes)
    {
        // Fires for every raw chunk before line splitting, so subscribers also see partial lines.
        RawReceived?.Invoke(text, bytes);
        IReadOnlyList<string> lines;
        lock (_gate)
            lines = _accumulator.Append(text);
        foreach (var line in lines)
        {
            // Unparsable lines still reach a streaming handler as raw text, but are otherwise
            // dropped.
            var message = BleGaParser.TryParse(line);
            // A streaming command consumes every line itself; nothing else observes those records, so they must
            // neither complete a concurrent request nor reach the unsolicited-message stream.
            if (TryCompleteStreaming(line, message))
                continue;
            if (message is not null && !TryComplete(message))
                MessageReceived?.Invoke(message);
        }
    }

    /// <summary>
    /// Only a stream is ended on disconnect; a SendAsync waiter keeps waiting until its own
    /// timeout.
    /// </summary>
    private void OnTransportStatusChanged(string status)
    {
        if (_transport.IsConnected)
            return;
        lock (_gate)
            _streaming?.Completion.TrySetResult(null);
    }

    private bool TryComplete(BleGaMessage message)
    {
        lock (_gate)
        {
            if (_pending is not { } pending || !pending.Matches(message.Command))
                return false;
            // The slot is cleared before completing, so a second matching line goes to
            // MessageReceived instead.
            _pending = null;
            return pending.Completion.TrySetResult(message);
        }
    }

    private bool TryCompleteStreaming(string line, BleGaMessage? message)
    {
        lock (_gate)
        {
            if (_streaming is not { } pending)
                return false;
            // WRN and GLE end the stream at once, and onLine never sees them.
            if (message is not null && (string.Equals(message.Command, WarningCommand, StringComparison.OrdinalIgnoreCase)
                || string.Equals(message.Command, "GLE", StringComparison.OrdinalIgnoreCase)))
            {
                _streaming = null;
                pending.Completion.TrySetResult(message);
                return true;
            }
            var done = pending.OnLine(line, message);
            // A null MadeProgress or a true result refreshes the idle timer; only an explicit
            // false leaves it running.
            if (pending.MadeProgress?.Invoke() != false)
                pending.RefreshIdleTimeout?.Invoke();
            if (!done)
                return true;
            _streaming = null;
            // An unparsed final line is replaced by a synthetic OK message, so SendStreamingAsync
            // reports Success.
            pending.Completion.TrySetResult(message ?? new BleGaMessage { Command = "OK" });
            return true;
        }
    }

    /// <summary>
    /// Drops any partial line held by the accumulator.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
            _accumulator.Clear();
    }

    // Sends GS and waits until no data has arrived for an idle period, then discards what is still buffered.
    // A `false` means the request could not be sent, the link dropped, or the data did not settle within the budget.
    public async Task<bool> StopBlackBoxStreamAsync(CancellationToken cancellationToken = default)
    {
        // Starting at the current time makes the loop wait at least idleMs even when no data
        // arrives. Example: chunks arriving 0.5 s and 1.2 s after the send end the wait near 3.2
        // s, while a stream that never pauses hits the 10 s ceiling and returns false.
        long lastReceived = Environment.TickCount64;
        // Interlocked is used because this handler runs on the transport's receive thread while
        // the loop reads the value.
        void OnReceived(string _, byte[] __) => Interlocked.Exchange(ref lastReceived, Environment.TickCount64);
        RawReceived += OnReceived;
        const int idleMs = 2000;
        const int ceilingMs = 10000;
        try
        {
            if (!IsConnected || !await SendRawTextAsync("GS", cancellationToken).ConfigureAwait(false))
                return false;
            var start = Environment.TickCount64;
            while (Environment.TickCount64 - Interlocked.Read(ref lastReceived) < idleMs)
            {
                if (!IsConnected || Environment.TickCount64 - start >= ceilingMs)
                {
                    // The token is checked only when the loop ends, so cancellation shows up as an
                    // exception instead of false.
                    cancellationToken.ThrowIfCancellationRequested();
                    return false;
                }
                await Task.Delay(50).ConfigureAwait(false);
            }
            // Clearing both the transport buffer and the accumulator keeps trailing stream data
            // from being parsed as replies to the next command.
            _transport.DiscardBufferedInput();
            Reset();
            cancellationToken.ThrowIfCancellationRequested();
            return true;
        }
        finally
        {
            RawReceived -= OnReceived;
        }
    }

    private sealed class Pending(IReadOnlyList<string> acks, TaskCompletionSource<BleGaMessage?> completion)
    {
        public TaskCompletionSource<BleGaMessage?> Completion { get; } = completion;

        /// <summary>
        /// A WRN reply completes any pending request. With an empty ack list, nothing else does, so
        /// the request runs into its timeout.
        /// </summary>
        public bool Matches(string command) =>
            string.Equals(command, WarningCommand, StringComparison.OrdinalIgnoreCase)
            || acks.Any(ack => MatchesAcknowledgement(command, ack));
    }

    private sealed class StreamingPending(Func<string, BleGaMessage?, bool> onLine,
        TaskCompletionSource<BleGaMessage?> completion, Action? refreshIdleTimeout = null, Func<bool>? madeProgress = null)
    {
        public Func<string, BleGaMessage?, bool> OnLine { get; } = onLine;
        public TaskCompletionSource<BleGaMessage?> Completion { get; } = completion;
        public Action? RefreshIdleTimeout { get; } = refreshIdleTimeout;
        public Func<bool>? MadeProgress { get; } = madeProgress;
    }

    /// <summary>
    /// This is a case-insensitive prefix test, so ack "GS" matches "GSX", and an empty
    /// acknowledgement matches every command.
    /// </summary>
    private static bool MatchesAcknowledgement(string command, string acknowledgement) =>
        string.Equals(command, acknowledgement, StringComparison.OrdinalIgnoreCase)
        || command.StartsWith(acknowledgement, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only detaches the handlers; waiting requests are not completed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _transport.TextReceived -= OnTextReceived;
        _transport.StatusChanged -= OnTransportStatusChanged;
    }
}
