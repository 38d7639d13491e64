/*
 * Holds a value copy of the five RCS session fields read from GlobalData, so callers can compare
 * or pattern-match one consistent set instead of reading the globals field by field.
 */
namespace ValraDor.Modules;

/// <summary>
/// Immutable snapshot of the current RCS session state.
/// Captures the RCS fields of <see cref="GlobalData"/> at a single moment.
/// </summary>
public readonly record struct RcsConnectionState
{
    public RcsConnectionState(
        string SessionId,
        string Status,
        string TrackerStatus,
        bool TrackerConnected,
        bool Ready)
    {
        this.SessionId = SessionId;
        this.Status = Status;
        this.TrackerStatus = TrackerStatus;
        this.TrackerConnected = TrackerConnected;
        this.Ready = Ready;
    }

    public string SessionId { get; init; }
    public string Status { get; init; }
    public string TrackerStatus { get; init; }
    public bool TrackerConnected { get; init; }
    public bool Ready { get; init; }

    /// <summary>
    /// Reads the globals in the constructor's parameter order; nothing is cached, so every call
    /// takes a fresh snapshot.
    /// </summary>
    public static RcsConnectionState Capture() => new(
        GlobalData.RcsSessionId,
        GlobalData.RcsStatus,
        GlobalData.RcsTrackerStatus,
        GlobalData.RcsTrackerConnected,
        GlobalData.RcsReady);

    /// <summary>
    /// Lets callers write var (id, status, trackerStatus, connected, ready) = state, with the out
    /// order matching the constructor.
    /// </summary>
    public void Deconstruct(
        out string SessionId,
        out string Status,
        out string TrackerStatus,
        out bool TrackerConnected,
        out bool Ready)
    {
        SessionId = this.SessionId;
        Status = this.Status;
        TrackerStatus = this.TrackerStatus;
        TrackerConnected = this.TrackerConnected;
        Ready = this.Ready;
    }
}
