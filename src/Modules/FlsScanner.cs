/*
 * Finds sensors on the bus by sending one scan request, collecting every byte that comes back, and
 * treating each byte other than 0x00 and 0xFF as an address. Each address is then queried in turn
 * for status. If the status marks a supported wired device, the address is also queried for
 * identity, with short pauses between requests and one retry per request. The capture step runs
 * inside ObteTec.RunExclusiveAsync, and a null result from it is reported as AlreadyRunning.
 * Serial and RCS transports differ in how the reply is gathered and in per-request timeouts, and
 * every public entry point first checks the transport through CheckTransport.
 */
using ValraDor.Res.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValraDor.Modules;

/// Discovers FLS sensors on the wired bus and enriches every responding address with status and identity.
public static class FlsScanner
{
    // One extra attempt protects a sensor from a stale foreign frame or a momentary serial timeout.
    private const int RequestAttempts = 2;
    /// <summary>
    /// Idle gap and overall limit passed to COM.BeginRawCapture for the serial scan reply.
    /// </summary>
    private static readonly TimeSpan CaptureIdleGap = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan CaptureMaxDuration = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Per-request timeout on serial; RequestTimeout picks between this and the RCS value.
    /// </summary>
    private static readonly TimeSpan ComRequestTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Pause between the status and identity requests of one address, and again after the identity
    /// request before the next address is queried.
    /// </summary>
    private static readonly TimeSpan InterRequestGap = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Wait between the two attempts in RetryAsync; no wait follows the last attempt.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(75);
    private static readonly TimeSpan RcsRequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The RCS capture ends once some data has arrived and nothing new has come for this long, or
    /// after the 15-second maximum, whichever comes first.
    /// </summary>
    private static readonly TimeSpan RcsCaptureIdleGap = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RcsCaptureMaxDuration = TimeSpan.FromSeconds(15);

    // RCS round trips are slow, so a generous per-request deadline is needed there.
    private static TimeSpan RequestTimeout =>
        GlobalData.Transport == TransportKind.Rcs ? RcsRequestTimeout : ComRequestTimeout;

    /// <summary>
    /// Returns the first failing precondition, or null when scanning may proceed. Order matters: a
    /// transport other than Serial or Rcs is reported before the port state, and the RCS readiness
    /// check applies only once the port is open, so COM.IsOpen must be true on both transports.
    /// </summary>
    private static FlsScanOutcome? CheckTransport()
    {
        if (GlobalData.Transport != TransportKind.Serial && GlobalData.Transport != TransportKind.Rcs)
        {
            return FlsScanOutcome.WrongTransport;
        }

        if (!COM.IsOpen)
        {
            return FlsScanOutcome.PortClosed;
        }

        if (GlobalData.Transport == TransportKind.Rcs && !GlobalData.RcsReady)
        {
            return FlsScanOutcome.TrackerNotConnected;
        }

        return null;
    }

    public static async Task<FlsScanResult> ScanAsync(
        IProgress<Sensor>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (CheckTransport() is { } precondition)
        {
            return FlsScanResult.Failed(precondition);
        }

        // Listen before transmitting: a very fast responder can answer inside the send call itself.
        byte[]? captured = GlobalData.Transport == TransportKind.Rcs
            ? await CaptureRcsScanReplyAsync(cancellationToken).ConfigureAwait(false)
            : await CaptureScanReplyAsync(cancellationToken).ConfigureAwait(false);
        // A null capture means no reply could be collected at all, either because the capture did
        // not start or because the exclusive run returned null, and it is mapped to
        // AlreadyRunning. An empty array is not null and leads to a completed scan with no
        // sensors.
        if (captured is null)
        {
            return FlsScanResult.Failed(FlsScanOutcome.AlreadyRunning);
        }

        var addresses = ExtractAddresses(captured);
        var sensors = new List<Sensor>();
        // Addresses are queried one after another in ascending order, because ExtractAddresses
        // sorts them. Progress receives each sensor as soon as it is built, including placeholders
        // for addresses that gave no usable status.
        foreach (var address in addresses)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sensor = await InterrogateAsync(address, cancellationToken).ConfigureAwait(false);
            sensors.Add(sensor);
            progress?.Report(sensor);
        }

        // Defensive de-duplication; ExtractAddresses already removes repeated addresses.
        var uniqueSensors = sensors
            .GroupBy(static sensor => sensor.Address)
            .Select(static group => group.First())
            .ToList();
        return new FlsScanResult(FlsScanOutcome.Completed, uniqueSensors);
    }

    public static async Task<FlsScanResult> InterrogateAddressAsync(
        byte address,
        CancellationToken cancellationToken = default)
    {
        if (CheckTransport() is { } precondition)
        {
            return FlsScanResult.Failed(precondition);
        }

        var sensor = await InterrogateAsync(address, cancellationToken).ConfigureAwait(false);
        // The outcome is Completed even when the address does not answer; the single sensor is
        // then the unidentified placeholder from InterrogateAsync.
        return new FlsScanResult(FlsScanOutcome.Completed, [sensor]);
    }

    private static Task<byte[]?> CaptureRcsScanReplyAsync(CancellationToken cancellationToken)
    {
        return ObteTec.RunExclusiveAsync<byte[]?>(async () =>
        {
            // The payload handler can run on a different thread from the polling loop, so both the
            // buffer and the arrival time are only touched under this lock.
            var sync = new object();
            var collected = Array.Empty<byte>();
            var lastArrival = DateTime.UtcNow;

            void OnPayload(byte[] frame)
            {
                lock (sync)
                {
                    collected = FormatCRC.AddsArrays(collected, frame);
                    lastArrival = DateTime.UtcNow;
                }
            }

            COM.RcsPayloadReceived += OnPayload;
            try
            {
                COM.SendFrame(Gen.GenerateScanRequest());

                var deadline = DateTime.UtcNow + RcsCaptureMaxDuration;
                // Polls every 200 ms. Example: frames arriving at 0.4 s and 1.1 s end the loop at
                // the first poll after 4.1 s, while with no data at all the loop runs the full 15
                // s and returns an empty array. Cancellation makes Task.Delay throw instead of
                // returning partial data.
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                    lock (sync)
                    {
                        if (collected.Length > 0 &&
                            DateTime.UtcNow - lastArrival > RcsCaptureIdleGap)
                        {
                            break;
                        }
                    }
                }

                lock (sync)
                {
                    return collected;
                }
            }
            finally
            {
                // Unsubscribing in finally stops later payloads from being appended to a buffer
                // that has already been returned.
                COM.RcsPayloadReceived -= OnPayload;
            }
        }, cancellationToken);
    }

    private static Task<byte[]?> CaptureScanReplyAsync(CancellationToken cancellationToken)
    {
        return ObteTec.RunExclusiveAsync<byte[]?>(async () =>
        {
            var captured =
                new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The capture is started before the scan request is sent, so a reply arriving during
            // SendFrame is not lost. TrySetResult tolerates the callback firing after cancellation
            // has already completed the task.
            var capture = COM.BeginRawCapture(
                bytes => captured.TrySetResult(bytes),
                CaptureIdleGap,
                CaptureMaxDuration);
            try
            {
                if (capture is null)
                {
                    return null;
                }

                COM.SendFrame(Gen.GenerateScanRequest());

                // Cancellation completes the capture with an empty array instead of throwing, so a
                // cancelled serial capture yields no addresses and ScanAsync returns Completed
                // with no sensors.
                using var cancellationRegistration = cancellationToken.Register(static state =>
                    ((TaskCompletionSource<byte[]>)state!).TrySetResult([]), captured);
                return await captured.Task.ConfigureAwait(false);
            }
            finally
            {
                capture?.Dispose();
            }
        }, cancellationToken);
    }

    private static List<byte> ExtractAddresses(byte[] captured)
    {
        var remaining = captured.AsSpan();
        var sensorSearchRequest = Gen.GenerateScanRequest();
        // If the capture starts with the exact bytes of the scan request, as when the sent frame
        // is echoed back, those bytes are skipped so they are not read as addresses. Example: the
        // request bytes followed by 05 03 05 FF give the list 3, 5.
        if (remaining.Length >= sensorSearchRequest.Length &&
            remaining[..sensorSearchRequest.Length].SequenceEqual(sensorSearchRequest))
        {
            remaining = remaining[sensorSearchRequest.Length..];
        }

        return remaining.ToArray()
            .Where(static address => address is not 0x00 and not 0xFF)
            .Distinct()
            .OrderBy(static address => address)
            .ToList();
    }

    public static async Task<FlsIdentity?> RequestIdentityAsync(
        byte address,
        CancellationToken cancellationToken = default)
    {
        // Returns null both when a precondition fails and when the sensor gives no parseable
        // identity after both attempts, so callers cannot tell these cases apart.
        if (CheckTransport() is not null)
        {
            return null;
        }

        return await RequestIdentityWithRetryAsync(address, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<Sensor> InterrogateAsync(byte address, CancellationToken cancellationToken)
    {
        var status = await RequestStatusWithRetryAsync(address, cancellationToken).ConfigureAwait(false);
        // A missing status (no reply, or a failed parse after both attempts) or a status without
        // IsSupportedWiredTd produces a placeholder sensor, and no identity request is sent.
        if (status is not { IsSupportedWiredTd: true })
        {
            return CreateUnidentifiedSensor(address);
        }

        await Task.Delay(InterRequestGap, cancellationToken).ConfigureAwait(false);
        var identity = await RequestIdentityWithRetryAsync(address, cancellationToken).ConfigureAwait(false);

        await Task.Delay(InterRequestGap, cancellationToken).ConfigureAwait(false);

        // Identity may still be null here; the sensor then keeps the model taken from the status
        // but has a null serial and an empty firmware version.
        return new Sensor(
            address,
            identity?.Serial,
            identity?.FirmwareVersion ?? string.Empty,
            status.ModelCode,
            status.ModelName,
            status);
    }

    private static Sensor CreateUnidentifiedSensor(byte address)
    {
        return new Sensor(
            address,
            null,
            string.Empty,
            null,
            LanguageManager.GetString("FlsUnidentifiedSensor"),
            null);
    }

    /// <summary>
    /// Calls request up to RequestAttempts times and stops at the first non-null result. A null
    /// result, whether from no reply or a failed parse, counts as a failure. Exceptions and
    /// cancellation are not caught and end the retries at once. With two attempts, the worst case
    /// is two request timeouts plus one RetryDelay.
    /// </summary>
    internal static async Task<T?> RetryAsync<T>(
        Func<CancellationToken, Task<T?>> request,
        CancellationToken cancellationToken = default)
        where T : class
    {
        for (var attempt = 0; attempt < RequestAttempts; attempt++)
        {
            var response = await request(cancellationToken).ConfigureAwait(false);
            if (response is not null)
            {
                return response;
            }

            if (attempt + 1 < RequestAttempts)
            {
                await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        return null;
    }

    private static async Task<FlsStatus?> RequestStatusWithRetryAsync(byte address, CancellationToken cancellationToken)
    {
        return await RetryAsync(async token =>
        {
            // Sends a request built from 0x00 and the address, then waits for a reply matched by
            // the address and 0xF0, which TryParseF0 decodes.
            var response = await ObteTec.RequestAsync(
                    Gen.GenerateSimpleRequest(0x00, address),
                    address,
                    0xF0,
                    RequestTimeout,
                    token)
                .ConfigureAwait(false);
            return response is null ? null : Parse.TryParseF0(response);
        }, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<FlsIdentity?> RequestIdentityWithRetryAsync(byte address, CancellationToken cancellationToken)
    {
        return await RetryAsync(async token =>
        {
            // Follows the same pattern as the status request, but is built from 0x01, matched
            // against 0xFC and decoded by TryParseFC.
            var response = await ObteTec.RequestAsync(
                    Gen.GenerateSimpleRequest(0x01, address),
                    address,
                    0xFC,
                    RequestTimeout,
                    token)
                .ConfigureAwait(false);
            return response is null ? null : Parse.TryParseFC(response);
        }, cancellationToken).ConfigureAwait(false);
    }
}
