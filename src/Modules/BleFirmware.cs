/*
 * Describes the outcome of a TD firmware check: its state and, when known, the current and latest
 * version text and the package address; Hidden and Checking are shared instances.
 */
namespace ValraDor.Modules;

public enum BleFirmwareUpdateState
{
    Hidden,
    NotInstalled,
    Checking,
    Recent,
    UpdateAvailable,
    ServerUnavailable,
    UploadSupported,
    UploadUnsupported,
    UploadEvaluating,
    /// <summary>
    /// Unknown has the same underlying value as Hidden, so the two compare equal.
    /// </summary>
    Unknown = Hidden
}

public sealed record BleFirmwareUpdateStatus(
    BleFirmwareUpdateState State,
    string? CurrentVersion = null,
    string? LatestVersion = null,
    Uri? PackageUri = null)
{
    public static BleFirmwareUpdateStatus Hidden { get; } = new(BleFirmwareUpdateState.Hidden);
    public static BleFirmwareUpdateStatus Checking { get; } = new(BleFirmwareUpdateState.Checking);
}
