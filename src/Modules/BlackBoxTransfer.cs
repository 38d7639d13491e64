/*
 * Two immutable records describe a block transfer: one reports progress per attempt, the other the
 * final outcome.
 */
namespace ValraDor.Modules;

/// <summary>
/// RetryDelaySeconds defaults to zero when omitted.
/// </summary>
public sealed record BlackBoxTransferProgress(
    int Attempt,
    int ReceivedBlocks,
    int RecoveredBlocks,
    int ExpectedBlocks,
    BlackBoxTransferOutcome State,
    int RetryDelaySeconds = 0);

/// <summary>
/// Download defaults to null unless supplied.
/// </summary>
public sealed record BlackBoxTransferResult(
    BlackBoxTransferOutcome Outcome,
    int MissingBlocks,
    BlackBoxDownload? Download = null,
    bool Recovered = false,
    int Attempts = 0);
