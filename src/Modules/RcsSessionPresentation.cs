using ValraDor.MVVM.ViewModels;

namespace ValraDor.Modules;

public static class RcsSessionPresentation
{
    /// <summary>
    /// The waiting hint shows only in the session stage while the session is open and the tracker
    /// is not yet ready.
    /// </summary>
    public static bool ShowsTrackerWaiting(RcsStage stage, bool sessionOpen, bool trackerReady) =>
        stage == RcsStage.Session && sessionOpen && !trackerReady;

    /// <summary>
    /// The reopen prompt shows whenever the session stage has no open session (closed by the user or
    /// lost), so a session can always be opened again.
    /// </summary>
    public static bool ShowsOpenPrompt(RcsStage stage, bool sessionOpen) =>
        stage is RcsStage.Session or RcsStage.Open && !sessionOpen;
}
