namespace ValraDor.Modules;

public sealed record DfuProgress(DfuPhase Phase, int BytesSent, int BytesTotal)
{
    /// <summary>
    /// An empty or unknown total reports 0 rather than dividing by zero.
    /// </summary>
    public double Fraction => BytesTotal <= 0 ? 0 : (double)BytesSent / BytesTotal;
}

public static class Dfu
{
    public static bool IsSupported => true;

    public static IDfuSession CreateSession() => new BleDfuSession();
}

/// <summary>
/// One firmware update run: find the bootloader that the sensor restarts into, then send it the
/// package.
/// </summary>
public interface IDfuSession : IDisposable
{
    Task<string?> WaitForBootloaderAsync(ulong bootloaderAddress, TimeSpan timeout, CancellationToken cancellationToken);

    Task<bool> UpdateAsync(string deviceId, DfuPackage package, IProgress<DfuProgress>? progress,
        CancellationToken cancellationToken);
}
