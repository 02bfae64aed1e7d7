/*
 * Declares an immutable record describing one pending swap, its directories and start time.
 */
namespace MinoLor.Update;

/// <summary>
/// Equality is value-based across all nine components, including the start timestamp.
/// </summary>
public sealed record PendingSwap(
    SwapPhase Phase,
    string Version,
    long Sequence,
    string InstallDir,
    string StagedDir,
    string PreviousDir,
    string Tag,
    string Nonce,
    DateTimeOffset StartedUtc);
