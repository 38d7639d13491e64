namespace ValraDor.Modules {
    /// <summary>
    /// Sends an UP1/UP2 frame and captures the transport's response frame
    /// from that same operation.
    /// </summary>
    /// <remarks>
    /// Cancellation is cooperative. A cancelled request no longer waits in the
    /// global command queue. A command already in progress is never aborted
    /// mid-frame; cancellation only ends the wait for its response.
    /// </remarks>
    public static class ObteTec {
        /// <summary>
        /// Runs <paramref name="operation"/> while holding the exclusive lock for
        /// a UP1/UP2 request (including frame transmission) that does not expect a
        /// response from the destination device (for example, re-locking the
        /// device after a configuration write). If the lock cannot be acquired
        /// before <paramref name="cancellationToken"/> fires, the operation is
        /// not invoked.
        /// </summary>
        public static async Task<T> RunExclusiveAsync<T>(
            Func<Task<T>> operation,
            CancellationToken cancellationToken = default) {
            // Goes through the same global queue as requests, so no other frame is sent while the
            // operation runs.
            return await ConfiguratorCommandQueue.RunAsync(operation, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends an UP1/UP2 frame whose destination device is identified by
        /// <paramref name="address"/> and waits up to <paramref name="timeout"/>
        /// for a response with that address and <paramref name="command"/>.
        /// Returns <see langword="null"/> on timeout or cancellation.
        /// </summary>
        public static Task<byte[]?> RequestAsync(
            byte[] frame,
            byte address,
            byte command,
            TimeSpan timeout,
            CancellationToken cancellationToken = default) {
            // A single command is wrapped in a one-element set so both overloads share one
            // matching path.
            return RequestAnyAsync(frame, address, new HashSet<byte> { command }, timeout, cancellationToken);
        }

        /// <summary>
        /// Sends an UP1/UP2 frame and returns the first frame received from the device
        /// identified by <paramref name="address"/> whose command byte belongs to
        /// <paramref name="commands"/>, or <see langword="null"/> if no response
        /// arrives before <paramref name="timeout"/>. Unlike the single-command
        /// overload above, this accepts a response carrying any of several
        /// command bytes.
        /// </summary>
        public static async Task<byte[]?> RequestAnyAsync(
            byte[] frame,
            byte address,
            IReadOnlySet<byte> commands,
            TimeSpan timeout,
            CancellationToken cancellationToken = default) {
            // The whole send-and-wait holds the queue, so a reply cannot be taken by a concurrent
            // request for the same address and command.
            return await ConfiguratorCommandQueue.RunAsync(async () => {
                // Continuations run asynchronously so that completing from the receive event does
                // not run the awaiting code on the transport's thread.
                var completion = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

                // The subscription to incoming frames must precede sending the
                // frame, because the response can arrive as soon as the frame
                // is out.
                bool overRcs = GlobalData.Transport == TransportKind.Rcs;

                void OnRcsFrame(byte[] bytes) {
                    // A reply must start with '>', then the address, then one of the accepted
                    // command bytes; shorter frames are ignored.
                    if (bytes.Length < 3 || bytes[0] != (byte)'>' || bytes[1] != address || !commands.Contains(bytes[2])) {
                        return;
                    }

                    // TrySetResult keeps the first match; later frames, or the timeout firing
                    // after a match, change nothing.
                    completion.TrySetResult(bytes);
                }

                void OnSerialFrame(ComData data) {
                    // The serial bus also echoes frames this side sent, and those must not count
                    // as the reply.
                    if (data.sent) {
                        return;
                    }

                    OnRcsFrame(data.Bytes);
                }

                if (overRcs) {
                    COM.RcsFrameReceived += OnRcsFrame;
                }
                else {
                    AppBus.FrameReceived += OnSerialFrame;
                }

                try {
                    // The send result is not checked, so a rejected send simply ends in a timeout
                    // and a null result.
                    COM.SendFrame(frame);

                    using CancellationTokenSource timeoutSource =
                        CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The linked source ends the wait on either the caller's token or the timeout,
                    // and both yield null rather than an exception.
                    timeoutSource.CancelAfter(timeout);

                    using CancellationTokenRegistration _ = timeoutSource.Token.Register(
                        () => completion.TrySetResult(null));

                    return await completion.Task.ConfigureAwait(false);
                }
                finally {
                    // Both handlers are removed again on every path, including exceptions, so no
                    // stale handler keeps matching later traffic.
                    if (overRcs) {
                        COM.RcsFrameReceived -= OnRcsFrame;
                    }
                    else {
                        AppBus.FrameReceived -= OnSerialFrame;
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends an UP1/UP2 frame without expecting any protocol response (for example,
        /// "Lock Local") and returns whether transmission was accepted. If
        /// <paramref name="cancellationToken"/> is cancelled while the command waits
        /// in the global queue, the frame is not sent.
        /// </summary>
        public static async Task<bool> SendWithoutResponseAsync(
            byte[] frame,
            CancellationToken cancellationToken = default) {
            // The send runs inside the queue so it never interleaves with a request awaiting its
            // reply.
            return await ConfiguratorCommandQueue.RunAsync(
                () => Task.FromResult(COM.SendFrame(frame)),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
