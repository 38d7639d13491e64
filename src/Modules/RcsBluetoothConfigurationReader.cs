namespace ValraDor.Modules;

/// <summary>
/// Reads the BLE sensors configured on the tracker (slots 1-4) with
/// <see cref="RcsProtocol.BluetoothConfigurationRequests"/>. The tracker answers each request with
/// <c>*@READ BLUETOOTH:TAG=v1,v2;TAG=...</c>; <c>SENSn=type,mac,name</c> describes slot n, and a
/// slot with type 0 or no MAC is empty. The requests run in the configurator command queue so they
/// never interleave with a BLE connect.
/// </summary>
public sealed class RcsBluetoothConfigurationReader : IDisposable
{
    private const string AnswerPrefix = "*@READ BLUETOOTH:";
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);
    private TaskCompletionSource<string>? _answer;
    private int _generation;

    public RcsBluetoothConfigurationReader() => COM.RcsTrackerCommandReceived += OnTrackerCommand;

    public event Action? Changed;

    public IReadOnlyList<RcsConfiguredBleSensor> Sensors { get; private set; } = [];
    public bool IsLoading { get; private set; }
    public bool HasLoaded { get; private set; }
    public string? ErrorKey { get; private set; }

    /// <summary>Drops the list; a refresh still running is discarded when it ends.</summary>
    public void Clear()
    {
        Interlocked.Increment(ref _generation);
        _answer?.TrySetCanceled();
        Sensors = [];
        IsLoading = HasLoaded = false;
        ErrorKey = null;
        Changed?.Invoke();
    }

    public async Task RefreshAsync()
    {
        if (IsLoading)
            return;
        var generation = Interlocked.Increment(ref _generation);
        IsLoading = true;
        ErrorKey = null;
        Changed?.Invoke();
        var sensors = new List<RcsConfiguredBleSensor>();
        string? error = null;
        try
        {
            await ConfiguratorCommandQueue.RunAsync(async () =>
            {
                foreach (var request in RcsProtocol.BluetoothConfigurationRequests)
                {
                    var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _answer = answer;
                    if (!COM.IsOpen || GlobalData.Transport != TransportKind.Rcs || !GlobalData.RcsReady
                        || !COM.SendRcsCommand(request))
                    {
                        error = "RcsBleNoSession";
                        return;
                    }
                    sensors.AddRange(Parse(await answer.Task.WaitAsync(AnswerTimeout)));
                }
            });
        }
        catch (TimeoutException)
        {
            error = "RcsBleConnectTimeout";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _answer = null;
        }

        if (generation != Volatile.Read(ref _generation))
            return;
        Sensors = error is null ? sensors : [];
        ErrorKey = error;
        IsLoading = false;
        HasLoaded = true;
        Changed?.Invoke();
    }

    /// <summary>Parses the SENSn groups of one answer; other groups (GLOBAL, FSn, TSn...) are not needed here.</summary>
    public static IEnumerable<RcsConfiguredBleSensor> Parse(string answer)
    {
        foreach (var group in answer.Trim().TrimEnd('\0')[AnswerPrefix.Length..].Split(';', StringSplitOptions.TrimEntries))
        {
            var pair = group.Split('=', 2);
            if (pair.Length != 2 || !pair[0].StartsWith("SENS", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(pair[0][4..], out var slot))
                continue;
            var fields = pair[1].Split(',', 3, StringSplitOptions.TrimEntries);
            var mac = fields.Length > 1 ? MacFormat.Normalize(fields[1]) : string.Empty;
            if (fields[0] is "" or "0" || !MacFormat.IsComplete(mac))
                continue;
            yield return new RcsConfiguredBleSensor(slot, fields[0], mac, fields.Length > 2 ? fields[2] : string.Empty);
        }
    }

    private void OnTrackerCommand(string text)
    {
        if (text.TrimStart().StartsWith(AnswerPrefix, StringComparison.OrdinalIgnoreCase))
            _answer?.TrySetResult(text.Trim());
    }

    public void Dispose()
    {
        COM.RcsTrackerCommandReceived -= OnTrackerCommand;
        Clear();
    }
}
