/*
 * Picks view hints: waiting for the tracker in an open, unready Session stage, and the open prompt
 * at the Open stage without a session.
 */
using ValraDor.MVVM.ViewModels;

namespace ValraDor.Modules;

public static class RcsSessionPresentation
{
    public static bool ShowsTrackerWaiting(RcsStage stage, bool sessionOpen, bool trackerReady) =>
        stage == RcsStage.Session && sessionOpen && !trackerReady;

    public static bool ShowsOpenPrompt(RcsStage stage, bool sessionOpen) =>
        stage == RcsStage.Open && !sessionOpen;
}
